/*
 * Code-behind for a message panel whose constructor only loads the XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace FileBrowser.Views
{
    public partial class MessagePane : UserControl
    {
        public MessagePane()
        {
            InitializeComponent();
        }
    }
}
