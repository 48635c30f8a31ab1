/*
 * Code-behind for the target's web server settings page. The constructor sets the localized
 * captions, binds the layout root to a WebServers view model and starts loading from the target.
 * The handlers pass apply, CSR creation and virtual host add and remove on to that view model or
 * to the Application server that owns the clicked button.
 */
using System.Windows;
using System.Windows.Controls;
using NationalInstruments.DynamicNavigation;
using NationalInstruments.Web.WebServerConfig.ViewModels;

namespace NationalInstruments.Web.WebServerConfig
{
    /// <summary>
    /// The web server settings of the target: the System and Application web servers, their
    /// virtual hosts and the certificate signing requests.
    /// </summary>
    public partial class WebServerSettingsPage : DynamicPage
    {
        private readonly WebServers _webServers;
        private VirtualHostViewModel _selectedVirtualHost;

        public WebServerSettingsPage()
        {
            InitializeComponent();
            Title = StringLibrary.WebServerConfigTabHeader;
            SystemServerTitle.Text = StringLibrary.SystemWebServerName;
            SystemHttpEnabledCheckBox.Content = StringLibrary.HTTPEnabledCheckboxText;
            SystemSslEnabledCheckBox.Content = StringLibrary.SSLEnabledCheckboxText;
            ApplyButton.Content = StringLibrary.ApplyButtonText;
            OpenCsrTitle.Text = StringLibrary.OpenCsrTitleText;
            CreateCsrButton.Content = StringLibrary.GenerateCertificateSigningRequestButtonText;

            // WebServers uses this page's dispatcher to run the target's replies on the UI thread.
            // The data context is set before Load, so the bindings already watch the collections
            // that the loading fills.
            _webServers = new WebServers(this);
            LayoutRoot.DataContext = _webServers;
            _webServers.Load();
        }

        private void ApplyClick(object sender, RoutedEventArgs e)
        {
            _webServers.ApplyChanges();
        }

        private void AddVirtualHostClick(object sender, RoutedEventArgs e)
        {
            ((ApplicationWebServerSettingsViewModel)((FrameworkElement)sender).DataContext).AddVirtualHost();
        }

        private void RemoveVirtualHostClick(object sender, RoutedEventArgs e)
        {
            ApplicationWebServerSettingsViewModel server = (ApplicationWebServerSettingsViewModel)((FrameworkElement)sender).DataContext;
            // One field holds the selection for every server's grid, so it may belong to another
            // server. The Contains check keeps a host from being removed from a server that does
            // not own it.
            if (_selectedVirtualHost != null && server.VirtualHosts.Contains(_selectedVirtualHost))
            {
                server.RemoveVirtualHost(_selectedVirtualHost);
            }
        }

        private void VirtualHostsSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataGrid grid = (DataGrid)sender;
            // When nothing is selected, or the item is not a host, the cast gives null, and Remove
            // then does nothing.
            _selectedVirtualHost = grid.SelectedItem as VirtualHostViewModel;
            ((ApplicationWebServerSettingsViewModel)grid.DataContext).SelectedVirtualHost = _selectedVirtualHost;
        }

        private void CreateCsrClick(object sender, RoutedEventArgs e)
        {
            _webServers.CreateCsr();
        }
    }
}
