using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Media.Animation;

using NationalInstruments.DynamicNavigation;
using System.Windows.Navigation;
using WebServicesManagement.ViewModels;
using WebServicesManagement.Views;

namespace WebServicesManagement
{
    /// <summary>
    /// This is a custom dynamic page implementation for the Web Service Viewer.
    /// </summary>
    public partial class WebServicesManagementPage : DynamicPage
    {

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Depends on the names "MainPage" and "LayoutRoot" in the XAML and on a MainViewModel
            // DataContext; a rename or missing name throws here.
            var mainPage = (MainPage)this.FindName("MainPage");
            var layoutRoot = (Grid)mainPage.FindName("LayoutRoot");
            (((MainViewModel)layoutRoot.DataContext)).Init();
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
        }

        /// <summary>
        /// This is the default constructor for the custom page. It should not break
        /// and function as a regular page.
        /// </summary>
        public WebServicesManagementPage()
        {
            InitializeComponent();
        }
    }
}
