/*
 * Backs a XAML user control whose constructor only builds the visual tree declared in the matching
 * markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using NationalInstruments.DynamicNavigation;

namespace WebServicesManagement.Views
{
    public partial class MainPage : UserControl
    {
        public MainPage()
        {
            // Creates the named XAML elements, so none of them may be touched before this call.
            InitializeComponent();
        }
    }
}
