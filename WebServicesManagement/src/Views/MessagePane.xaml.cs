/*
 * Code-behind for a user control that only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace WebServicesManagement.Views
{
    public partial class MessagePane : UserControl
    {
        public MessagePane()
        {
            InitializeComponent();
        }
    }
}
