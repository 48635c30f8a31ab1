/*
 * Drives the web services management window: a one-time probe in Init decides whether the session
 * is remote or behind SSL, and those facts plus the logged-in user's permissions decide which
 * actions and notices the UI shows. It also runs pause, resume, restart and undeploy across the
 * user's selection. Server calls are asynchronous, and each callback hops back to the UI
 * dispatcher before touching bound properties. One shared TaskCounter tracks outstanding work and
 * feeds IsBusy. A set of property nodes linked in the constructor carries change notifications
 * from each stored flag to the computed properties that read it.
 */
namespace WebServicesManagement.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;
    using System.Xml.XPath;
    using NationalInstruments.Security.Authentication.Client;
    using WebServicesManagement.Models;
    using WebServicesManagement.Views;

    /// <summary>
    /// This is the main view model that communicates and shares data with the Models (e.g. WebService)
    /// to facilitate Data Binding between the UI and those models.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged
    {
        #region Fields:

        // NIAuthenticator for access to NI Web Services
        private NIAuthenticator _niAuth;

        // Used to determine when this class is busy with some task (e.g. communicating with the server)
        private TaskCounter _TaskCounter;
        /// <summary>
        /// Backing field for IsBusy; it mirrors the shared TaskCounter's busy state and is written
        /// only from TcBusyStatusChanged on the dispatcher.
        /// </summary>
        private bool _IsBusy = false;

        // Model to manage all services (e.g. show a list of WebServices)
        private WebServicesManager _WebServicesManager;

        #endregion

        #region Properties (INotifyPropertyChanged Members):

        /// <summary>
        /// Determines whether or not this class is busy performing some task.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return _IsBusy;
            }
            private set
            {
                // Raising only on a real change keeps repeated busy reports from the counter from
                // re-notifying bindings.
                if (value != _IsBusy)
                {
                    _IsBusy = value;
                    OnPropertyChanged("IsBusy");
                }
            }
        }

        /// <summary>
        /// Gets the list of web services.
        /// </summary>
        public BulkObservableCollection<WebService> WebServicesList
        {
            get
            {
                // Exposes the manager's collection; the undeploy command removes services through
                // this property once the server confirms the undeploy.
                return _WebServicesManager.WebServicesList;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The null check avoids a NullReferenceException when no binding has subscribed yet; the
        /// dependency nodes are handed this method as their callback, so their notifications also
        /// arrive here.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

        #region Properties (General):

        /// <summary>
        /// Determines whether or not the app is running on a Remote Desktop Session (i.e. connected via RDP).
        /// </summary>
        private bool _ConnectedToRemoteDesktop;
        public bool ConnectedToRemoteDesktop
        {
            get
            {
                return _ConnectedToRemoteDesktop;
            }
            private set
            {
                if (value != _ConnectedToRemoteDesktop)
                {
                    _ConnectedToRemoteDesktop = value;
                    // Notification goes through the node rather than straight to
                    // OnPropertyChanged; the constructor links this node to CanViewWebServices and
                    // DisplayRemoteDesktopMessage, which have no setters and are raised by no
                    // other code in this class.
                    _ConnectedToRemoteDesktopDTN.FirePropertyChangedEvent(OnPropertyChanged);
                }
            }
        }

        private Models.PropertyDependencyTree.Node _ConnectedToRemoteDesktopDTN = new Models.PropertyDependencyTree.Node("ConnectedToRemoteDesktop");

        /// <summary>
        /// Determines whether or not the app is going over a SSL port and whether or not we're SSL enabled.
        /// </summary>
        private bool _CommunicatingOverSSL;
        public bool CommunicatingOverSSL
        {
            get
            {
                return _CommunicatingOverSSL;
            }
            private set
            {
                if (value != _CommunicatingOverSSL)
                {
                    _CommunicatingOverSSL = value;
                    // Goes through the node so that CanViewWebServices and
                    // DisplaySSLEnabledMessage, linked to it in the constructor, can be notified
                    // as well.
                    _CommunicatingOverSSLDTN.FirePropertyChangedEvent(OnPropertyChanged);
                }
            }
        }

        private Models.PropertyDependencyTree.Node _CommunicatingOverSSLDTN = new Models.PropertyDependencyTree.Node("CommunicatingOverSSL");

        /// <summary>
        /// Determines whether or not the logged in user can perform operations that get/generate a WSAPI key.
        /// </summary>
        private bool _CanGetWSAPIKey;
        public bool CanGetWSAPIKey
        {
            get
            {
                return _CanGetWSAPIKey;
            }
            private set
            {
                if (value != _CanGetWSAPIKey)
                {
                    _CanGetWSAPIKey = value;
                    // Goes through the node so that CanViewWebServices and DisplayAPIKeyMessage,
                    // linked to it in the constructor, can be notified as well.
                    _CanGetWSAPIKeyDTN.FirePropertyChangedEvent(OnPropertyChanged);
                }
            }
        }

        private Models.PropertyDependencyTree.Node _CanGetWSAPIKeyDTN = new Models.PropertyDependencyTree.Node("CanGetWSAPIKey");

        /// <summary>
        /// Node for the computed CanViewWebServices; there is no setter behind it, and it is the
        /// link between the three source flags and the two role-based permissions.
        /// </summary>
        private Models.PropertyDependencyTree.Node _CanViewWebServicesDTN = new Models.PropertyDependencyTree.Node("CanViewWebServices");

        /// <summary>
        /// Determines whether or not the ManageWS role has been assigned to the currently logged in user.
        /// </summary>
        private bool _CanChangeWebServiceStatus;
        public bool CanChangeWebServiceStatus
        {
            get
            {
                // The stored role alone is not enough, because the getter also requires
                // CanViewWebServices. A user holding ManageWS therefore still reads false on a
                // remote session or over SSL. Since the value read can change without this setter
                // running, the constructor makes this node depend on CanViewWebServices.
                return CanViewWebServices && _CanChangeWebServiceStatus;
            }
            private set
            {
                if (value != _CanChangeWebServiceStatus)
                {
                    _CanChangeWebServiceStatus = value;
                    _CanChangeWebServiceStatusDTN.FirePropertyChangedEvent(OnPropertyChanged);
                }
            }
        }
        private Models.PropertyDependencyTree.Node _CanChangeWebServiceStatusDTN = new Models.PropertyDependencyTree.Node("CanChangeWebServiceStatus");

        /// <summary>
        /// Determines whether or not the UndeployWS role has been assigned to the currently logged in user.
        /// </summary>
        private bool _CanUndeployWebService;
        public bool CanUndeployWebService
        {
            get
            {
                // Same rule as CanChangeWebServiceStatus: the UndeployWS role counts only while
                // CanViewWebServices is true.
                return CanViewWebServices && _CanUndeployWebService;
            }
            private set
            {
                if (value != _CanUndeployWebService)
                {
                    _CanUndeployWebService = value;
                    _CanUndeployWebServiceDTN.FirePropertyChangedEvent(OnPropertyChanged);
                }
            }
        }

        private Models.PropertyDependencyTree.Node _CanUndeployWebServiceDTN = new Models.PropertyDependencyTree.Node("CanUndeployWebService");

        /// <summary>
        /// Nodes for the message flags; each of these properties has only a getter, so these nodes,
        /// linked in the constructor, are what carry their change notifications.
        /// </summary>
        private Models.PropertyDependencyTree.Node _DisplayRemoteDesktopMessageDTN = new Models.PropertyDependencyTree.Node("DisplayRemoteDesktopMessage");
        private Models.PropertyDependencyTree.Node _DisplaySSLEnabledMessageDTN = new Models.PropertyDependencyTree.Node("DisplaySSLEnabledMessage");
        private Models.PropertyDependencyTree.Node _DisplayAPIKeyMessageDTN = new Models.PropertyDependencyTree.Node("DisplayAPIKeyMessage");
        private Models.PropertyDependencyTree.Node _DisplayManageWSMessageDTN = new Models.PropertyDependencyTree.Node("DisplayManageWSMessage");
        private Models.PropertyDependencyTree.Node _DisplayUndeployWSMessageDTN = new Models.PropertyDependencyTree.Node("DisplayUndeployWSMessage");

        #endregion

        #region Dependent Properties:

        /// <summary>
        /// Determines whether or not the logged in user can view Web Services
        /// and we are NOT on a Remote Desktop Session or going over an SSL port.
        /// </summary>
        public bool CanViewWebServices
        {
            get
            {
                // Example: not remote, not SSL and GetWSAPIKey held gives true; any one of remote
                // session, SSL, or missing key gives false.
                return !ConnectedToRemoteDesktop
                    && !CommunicatingOverSSL
                    && CanGetWSAPIKey;
            }
        }

        public bool DisplayRemoteDesktopMessage
        {
            get
            {
                return ConnectedToRemoteDesktop;
            }
        }

        public bool DisplaySSLEnabledMessage
        {
            get
            {
                return CommunicatingOverSSL;
            }
        }

        public bool DisplayAPIKeyMessage
        {
            get
            {
                // The remote-session notice takes precedence: on a remote session this reads false
                // even when the key permission is missing, so the two notices are never shown
                // together.
                return !DisplayRemoteDesktopMessage
                    && !CanGetWSAPIKey;
            }
        }

        public bool DisplayManageWSMessage
        {
            get
            {
                // Trace: not remote, key held, ManageWS held, but SSL on gives CanViewWebServices
                // false, so CanChangeWebServiceStatus is false and this message reads true
                // alongside the SSL notice.
                return !DisplayRemoteDesktopMessage
                    && !DisplayAPIKeyMessage
                    && !CanChangeWebServiceStatus;
            }
        }

        public bool DisplayUndeployWSMessage
        {
            get
            {
                // Mirrors DisplayManageWSMessage with the UndeployWS role; without the key
                // permission it stays false, because DisplayAPIKeyMessage already covers that
                // case.
                return !DisplayRemoteDesktopMessage
                    && !DisplayAPIKeyMessage
                    && !CanUndeployWebService;
            }
        }

        #endregion

        #region Properties (Service Helpers):

        /// <summary>
        /// Gets the user's selection(s) of Web Services.
        /// Intended to be applied to the multiselect ComboBox's SelectedItems listbox.
        /// To update this list, use:
        /// (comboBox as LVToolbox.UI.Silverlight.Controls.MultiSelectComboBox).UpdateSelectedItems();
        /// </summary>
        public ObservableCollection<object> SelectedWebServiceList { get; set; }

        private WebService _selectedWebService;
        /// <summary>
        /// Gets or sets the selected Web Service
        /// </summary>
        public WebService SelectedWebService
        {
            get { return _selectedWebService; }
            set
            {
                // Reference comparison; assigning the same instance again raises nothing.
                if (_selectedWebService != value)
                {
                    _selectedWebService = value;
                    OnPropertyChanged("SelectedWebService");
                }
            }
        }

        /// <summary>
        /// Synchronizes the multi-select combo box's selections and the SingleItemSelected and ItemsSelected properties.
        /// </summary>
        private void SelectedList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Recomputed from the count on every change. For example, adding a second service
            // gives Count 2, so SingleItemSelected turns false while ItemsSelected stays true;
            // clearing the selection makes both false.
            SingleItemSelected = SelectedWebServiceList.Count == 1;
            ItemsSelected = SelectedWebServiceList.Count > 0;
        }

        private bool _singleItemSelected;

        /// <summary>
        /// Gets the boolean determining whether or not a single item is selected (within the combo box).
        /// </summary>
        public bool SingleItemSelected
        {
            get
            {
                return _singleItemSelected;
            }
            private set
            {
                if (_singleItemSelected != value)
                {
                    _singleItemSelected = value;
                    OnPropertyChanged("SingleItemSelected");
                }
            }
        }

        private bool _itemsSelected;

        /// <summary>
        /// Gets the boolean determining whether or not items are selected (within the combo box).
        /// </summary>
        public bool ItemsSelected
        {
            get
            {
                return _itemsSelected;
            }
            private set
            {
                if (_itemsSelected != value)
                {
                    _itemsSelected = value;
                    OnPropertyChanged("ItemsSelected");
                }
            }
        }

        #endregion

        #region Properties (Invoke Helpers):

        private WebMethod _selectedWebMethod;
        /// <summary>
        /// Gets or sets the selected Web Method
        /// </summary>
        public WebMethod SelectedWebMethod
        {
            get { return _selectedWebMethod; }
            set
            {
                if (_selectedWebMethod != value)
                {
                    _selectedWebMethod = value;
                    OnPropertyChanged("SelectedWebMethod");
                    // Derived after the SelectedWebMethod notification; setting null clears it,
                    // which makes the OpenInvokeDialog command's can-execute check return false.
                    WebMethodSelected = _selectedWebMethod != null;
                }
            }
        }

        private bool _webMethodSelected;

        /// <summary>
        /// Gets the boolean determining whether or not a Web Method is selected.
        /// </summary>
        public bool WebMethodSelected
        {
            get
            {
                return _webMethodSelected;
            }
            private set
            {
                if (_webMethodSelected != value)
                {
                    _webMethodSelected = value;
                    OnPropertyChanged("WebMethodSelected");
                }
            }
        }


        #endregion

        #region Constructor:

        /// <summary>
        /// Initializes a new instance of the MainViewModel class.
        /// </summary>
        public MainViewModel()
        {
           // Each call names a source node and a node computed from it. For example, a change in
           // ConnectedToRemoteDesktop must reach CanViewWebServices, which in turn reaches the two
           // role-based permissions whose getters read it.
           PropertyDependencyTree.CreateDependency(_ConnectedToRemoteDesktopDTN, _CanViewWebServicesDTN);
            PropertyDependencyTree.CreateDependency(_CommunicatingOverSSLDTN, _CanViewWebServicesDTN);
            PropertyDependencyTree.CreateDependency(_CanGetWSAPIKeyDTN, _CanViewWebServicesDTN);
            PropertyDependencyTree.CreateDependency(_CanViewWebServicesDTN, _CanChangeWebServiceStatusDTN);
            PropertyDependencyTree.CreateDependency(_CanViewWebServicesDTN, _CanUndeployWebServiceDTN);

            // The message links follow the getters: DisplayManageWSMessage reads
            // DisplayRemoteDesktopMessage, DisplayAPIKeyMessage and CanChangeWebServiceStatus, so
            // it is linked to all three.
            PropertyDependencyTree.CreateDependency(_ConnectedToRemoteDesktopDTN, _DisplayRemoteDesktopMessageDTN);
            PropertyDependencyTree.CreateDependency(_DisplayRemoteDesktopMessageDTN, _DisplayAPIKeyMessageDTN);
            PropertyDependencyTree.CreateDependency(_CanGetWSAPIKeyDTN, _DisplayAPIKeyMessageDTN);
            PropertyDependencyTree.CreateDependency(_DisplayRemoteDesktopMessageDTN, _DisplayManageWSMessageDTN);
            PropertyDependencyTree.CreateDependency(_DisplayAPIKeyMessageDTN, _DisplayManageWSMessageDTN);
            PropertyDependencyTree.CreateDependency(_CanChangeWebServiceStatusDTN, _DisplayManageWSMessageDTN);
            PropertyDependencyTree.CreateDependency(_DisplayRemoteDesktopMessageDTN, _DisplayUndeployWSMessageDTN);
            PropertyDependencyTree.CreateDependency(_DisplayAPIKeyMessageDTN, _DisplayUndeployWSMessageDTN);
            PropertyDependencyTree.CreateDependency(_CanUndeployWebServiceDTN, _DisplayUndeployWSMessageDTN);
            PropertyDependencyTree.CreateDependency(_CommunicatingOverSSLDTN, _DisplaySSLEnabledMessageDTN);

            // The authenticator is a shared instance; each handler below moves its work onto the
            // dispatcher before touching bound properties.
            _niAuth = NIAuthenticator.Instance;
            _niAuth.LoginCompleted += new NIAuthenticator.LoginCompletedEventHandler(_niAuth_LoginCompleted);
            _niAuth.LogoutCompleted += new NIAuthenticator.LogoutCompletedEventHandler(_niAuth_LogoutCompleted);
            _niAuth.PermissionsChanged += new NIAuthenticator.PermissionsChangedEventHandler(_niAuth_PermissionsChanged);

            // This counter is shared by Init, refreshes and the action commands, and its
            // busy-status changes drive IsBusy.
            _TaskCounter = new TaskCounter();
            _TaskCounter.BusyStatusChanged += TcBusyStatusChanged;

            // The manager is built with the same authenticator that the server probes in Init use.
            _WebServicesManager = new WebServicesManager(_niAuth);

            // Its change handler keeps SingleItemSelected and ItemsSelected in step with the
            // selection.
            SelectedWebServiceList = new ObservableCollection<object>();
            SelectedWebServiceList.CollectionChanged += SelectedList_CollectionChanged;

            // Seeds the permission flags from what the authenticator already holds, so they are
            // right for a user who logged in before this view model existed, without waiting for a
            // login event.
            UpdatePermFlags(_niAuth.Permissions);
        }

        /// <summary>
        /// Initialization method - Checks the connection and refreshes the UI when complete.
        /// </summary>
        public void Init()
        {
            // Prevent double initialization from occurring.
            if (_TaskCounter.IsBusy)
            {
                // Any outstanding task, including a refresh or an action command, makes this
                // return, not only a second Init.
                return;
            }
            // This task is ended in exactly one of the four dispatcher callbacks below, one per
            // exit path of the request chain.
            _TaskCounter.BeginTask();

            // Captured once so every fallback path can use it; the comparison ignores case, so a
            // scheme of HTTPS also matches.
            bool schemeIsHTTPS = (string.Equals(_niAuth.Host.Scheme, "https", StringComparison.InvariantCultureIgnoreCase));

            Uri serverTimeURI = new UriBuilder(_niAuth.Host)
            {
                Path = "/LVWSSysAdmin/GetServerTime",
            }.Uri;
            // Three requests run in sequence, each issued from the previous one's callback: server
            // time, then the web server list, then the application server configuration. Failing
            // either of the first two marks the session as remote; failing only the third keeps it
            // local.
            WSHTTP.GETRequest(_niAuth, null, serverTimeURI,
                (serverTimeAr) =>
                {
                    try
                    {
                        // Read the server time from the XML Response and convert to UInt64
                        string serverTimeXML = serverTimeAr.GetResult();
                        var doc = System.Xml.Linq.XDocument.Parse(serverTimeXML);
                        string serverTimeString = doc.XPathSelectElement("/Response/Terminal[Name='ServerTime']/Value").Value;
                        // The parsed value is discarded. Parsing only proves the reply holds a
                        // number, because a missing element or non-numeric text throws into the
                        // outer catch.
                        ulong unused = UInt64.Parse(serverTimeString);

                        Uri allWebServersURI = new UriBuilder(_niAuth.Host)
                        {
                            Path = "/LVWSSysAdmin/WebServers"
                        }.Uri;
                        WSHTTP.GETRequest(_niAuth, null, allWebServersURI,
                            (allWebServersAr) =>
                            {
                                try
                                {
                                    // The result itself is not read; GetResult is called for its
                                    // exception, which routes a failed request to the
                                    // remote-session catch below.
                                    allWebServersAr.GetResult();

                                    // Since the Web Server is not remotely disconnected, request the NI WS configurations, checking for SSL-ENABLED scenario
                                    Uri awsConfigURI = new UriBuilder(_niAuth.Host)
                                    {
                                        Path = "/LVWSSysAdmin/WebServers/Application/Config"
                                    }.Uri;
                                    WSHTTP.GETRequest(_niAuth, null, awsConfigURI,
                                        (awsConfigAr) =>
                                        {
                                            try
                                            {
                                                // SSL-disables case    : <Listen Enabled="true">    [inside NI Web Server tag] and <SSL Enabled="false"> [under <Node Type="VirtualHost">
                                                // SSL-enables case     : <Listen Enabled="false">   [inside NI Web Server tag] and <SSL Enabled="true">  [under <Node Type="VirtualHost">

                                                // retrieve the Listen element that's child to "WebServerConfig"/"GlobalDirectives"/"Ports" and grab Enabled attribute;  this is the HTTP (Non-SSL) case.
                                                string webServerConfig = awsConfigAr.GetResult();
                                                System.Xml.Linq.XDocument xDoc = System.Xml.Linq.XDocument.Parse(webServerConfig);
                                                // Both elements must be present for SSL to be
                                                // inferred from the configuration: plain HTTP
                                                // listening switched off and SSL switched on. A null
                                                // from either query leaves SSL to the scheme alone.
                                                System.Xml.Linq.XElement httpDisabledElem = xDoc.XPathSelectElement("/WebServerConfig/GlobalDirectives/Ports/Listen[@Enabled='false']");
                                                System.Xml.Linq.XElement httpsEnabledElem = xDoc.XPathSelectElement("/WebServerConfig/VirtualHost/SSL[@Enabled='true']");

                                                Deployment.Current.Dispatcher.BeginInvoke(() =>
                                                {
                                                    ConnectedToRemoteDesktop = false;
                                                    // Example: scheme http with Listen Enabled false and
                                                    // SSL Enabled true gives true; scheme http with
                                                    // Listen Enabled true gives false; scheme https
                                                    // gives true whatever the configuration says.
                                                    CommunicatingOverSSL = schemeIsHTTPS || ((httpDisabledElem != null) && (httpsEnabledElem != null));
                                                    // Read after both flags are set, so the check sees
                                                    // the fresh values; no refresh is started when the
                                                    // list could not be shown anyway.
                                                    if (CanViewWebServices)
                                                    {
                                                        BeginRefreshOfWebServicesManager();
                                                    }

                                                    // Ended after BeginRefreshOfWebServicesManager has
                                                    // begun its own task, so the shared counter does not
                                                    // drop to zero between the probe and the refresh.
                                                    _TaskCounter.EndTask();
                                                });
                                            }
                                            catch (Exception)
                                            {
                                                Deployment.Current.Dispatcher.BeginInvoke(() =>
                                                {
                                                    // Could not determine the SSL Status from the NI Web Server configs; fall back to the URI scheme.
                                                    ConnectedToRemoteDesktop = false;
                                                    CommunicatingOverSSL = schemeIsHTTPS;

                                                    _TaskCounter.EndTask();
                                                });
                                            }
                                        }
                                    , null);
                                }
                                catch (Exception)
                                {
                                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                                    {
                                        // Reaching the server time but then failing to get the web
                                        // server list is treated like a remote session.
                                        ConnectedToRemoteDesktop = true;
                                        CommunicatingOverSSL = schemeIsHTTPS;

                                        _TaskCounter.EndTask();
                                    });
                                }
                            }
                        , null);
                    }
                    catch (Exception gste)
                    {
                        // We cannot figure out the server status, but let the user know about the error
                        var e = gste;
                        Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            // Failed to retrieve the server time over a non-SSL port.  Must be located remotely, therefore...
                            ConnectedToRemoteDesktop = true;
                            CommunicatingOverSSL = schemeIsHTTPS;

                            // This is the only failure path in Init that shows an error window;
                            // the other paths only set flags.
                            DisplayError(e);

                            _TaskCounter.EndTask();
                        });
                    }
                },
                null);
        }

        #region NIAuthenticator Events

        private void _niAuth_LoginCompleted(Object sender, LoginCompletedEventArgs e)
        {
            // Permissions are reread from the authenticator rather than taken from the event
            // arguments. Because the flag setters raise notifications, the update runs on the
            // dispatcher.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                UpdatePermFlags(_niAuth.Permissions);
            });
        }

        private void _niAuth_LogoutCompleted(Object sender, LogoutCompletedEventArgs e)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                UpdatePermFlags(_niAuth.Permissions);
            });
        }

        private void _niAuth_PermissionsChanged(Object sender, PermissionsChangedEventArgs args)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                UpdatePermFlags(_niAuth.Permissions);
            });
        }

        /// <summary>
        /// Updates the Permissions related flags.
        /// </summary>
        private void UpdatePermFlags(Permission[] permsArr)
        {
            // Each flag is true when at least one permission has exactly that name, compared
            // case-sensitively. Duplicates change nothing, an empty array clears all three flags,
            // and a null array makes Where throw.
            CanGetWSAPIKey = (permsArr.Where((r) => (r.Name == "GetWSAPIKey")).Count() > 0);
            CanChangeWebServiceStatus = (permsArr.Where((r) => (r.Name == "ManageWS")).Count() > 0);
            CanUndeployWebService = (permsArr.Where((r) => (r.Name == "UndeployWS")).Count() > 0);
        }
        #endregion

        #endregion

        #region Utilities:

        /// <summary>
        /// Handler for the busy status changed event from the TaskCounter
        /// </summary>
        /// <param name="sender">the object which sent the event</param>
        /// <param name="diff">the difference in state of the busy status (delta from before the event)</param>
        /// <param name="total">the total busy count</param>
        /// <param name="isBusy">true if busy, false if free and ready</param>
        private void TcBusyStatusChanged(IPublicTaskCounter sender, int diff, int total, bool isBusy)
        {
            // Only isBusy is used; diff and total are ignored. IsBusy raises PropertyChanged, so
            // it is set on the dispatcher.
            Deployment.Current.Dispatcher.BeginInvoke(() => IsBusy = isBusy);
        }

        /// <summary>
        /// Displays an Error Window containing an error message caused by an Exception.
        /// </summary>
        /// <param name="e">The exception thrown during runtime.</param>
        private void DisplayError(Exception e)
        {
            // Called only from dispatcher callbacks in this class, because it creates and shows a
            // window.
            ErrorDisplay errorWindow = new ErrorDisplay(e);
            errorWindow.Show();
        }

        #endregion

        #region Refresh WebServices Manager Contents:

        private void BeginRefreshOfWebServicesManager()
        {
            // Begun synchronously before Connect, so the busy state is set before any callback can
            // end it; both outcomes end it on the dispatcher.
            _TaskCounter.BeginTask();
            _WebServicesManager.Connect(
                (a) =>
                {
                    try
                    {
                        // A failure surfacing from GetResult goes to the catch, which shows the
                        // error before ending the task.
                        a.GetResult();
                        Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            _TaskCounter.EndTask();
                        });
                    }
                    catch (Exception e)
                    {
                        Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            DisplayError(e);
                            _TaskCounter.EndTask();
                        });
                    }
                },
                null);
        }

        #endregion

        #region Changing Service Status:

        private void ChangeServiceStatusCommand(WebService.StatusChangeAction action)
        {
            _TaskCounter.BeginTask();
            // Sized one above the number of selected services. Each callback releases one slot,
            // and the extra slot is released at the end of this method after the handler is
            // attached, so callbacks that finish early cannot empty the counter before anyone
            // listens. Example: three services start it at 4, the callbacks bring it to 1, and the
            // final EndTask brings it to 0.
            TaskCounter actionTaskCounter = new TaskCounter(SelectedWebServiceList.Count + 1);
            List<Exception> exceptionList = new List<Exception>();

            foreach (WebService service in SelectedWebServiceList)
            {
                WebService.StatusChangeAction wsAction = action;
                service.ChangeStatus(wsAction,
                    (a) =>
                    {
                        try
                        {
                            a.GetResult();
                        }
                        catch (Exception e)
                        {
                            // This add runs in the request callback, not on the dispatcher, so it
                            // is guarded by a lock on the list itself.
                            lock (exceptionList)
                            {
                                exceptionList.Add(e);
                            }
                        }
                        finally
                        {
                            // In finally, so each service releases its slot whether it succeeded
                            // or failed; a missing release would keep the shared counter busy.
                            actionTaskCounter.EndTask();
                        }
                    },
                    null);
            }

            actionTaskCounter.BusyStatusChanged += delegate(IPublicTaskCounter sender, int diff, int total, bool isBusy)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    _TaskCounter.EndTask();
                    // Only the first collected exception is shown; any others are dropped.
                    if (exceptionList.Count > 0)
                    {
                        DisplayError(exceptionList[0]);
                    }
                });
            };
            // Releases the extra slot reserved when the counter was created.
            actionTaskCounter.EndTask();
        }

        #endregion

        #region Commands

        private ICommand _updateWebServicesListCommand;

        public ICommand UpdateWebServicesListCommand
        {
            get
            {
                // Created on first read and cached; a refresh has no can-execute condition.
                return _updateWebServicesListCommand ?? (_updateWebServicesListCommand = new ActionCommand((param) =>
                {
                    BeginRefreshOfWebServicesManager();
                }));
            }
        }

        private ICommand _pauseWebServiceCommand;

        public ICommand PauseWebServiceCommand
        {
            get
            {
                // Enabled only while at least one service is selected; the same condition guards
                // resume, restart and undeploy.
                return _pauseWebServiceCommand ?? (_pauseWebServiceCommand = new NotificationCommand(
                    this,
                    (param) =>
                    {
                        ChangeServiceStatusCommand(WebService.StatusChangeAction.PAUSE);
                    },
                    (param) =>
                    {
                        return ItemsSelected;
                    }));
            }
        }

        private ICommand _resumeWebServiceCommand;

        public ICommand ResumeWebServiceCommand
        {
            get
            {
                return _resumeWebServiceCommand ?? (_resumeWebServiceCommand = new NotificationCommand(
                    this,
                    (param) =>
                    {
                        ChangeServiceStatusCommand(WebService.StatusChangeAction.RESUME);
                    },
                    (param) =>
                    {
                        return ItemsSelected;
                    }));
            }
        }

        private ICommand _restartWebServiceCommand;

        public ICommand RestartWebServiceCommand
        {
            get
            {
                return _restartWebServiceCommand ?? (_restartWebServiceCommand = new NotificationCommand(
                    this,
                    (param) =>
                    {
                        ChangeServiceStatusCommand(WebService.StatusChangeAction.RESTART);
                    },
                    (param) =>
                    {
                        return ItemsSelected;
                    }));
            }
        }

        private ICommand _undeployWebServiceCommand;

        public ICommand UndeployWebServiceCommand
        {
            get
            {
                return _undeployWebServiceCommand ?? (_undeployWebServiceCommand = new NotificationCommand(
                    this,
                    (param) =>
                    {
                        // Fixed copy of the selection; the counter size and the loop both use it,
                        // while successful undeploys remove services from the list as other
                        // undeploys may still be running.
                        Collection<WebService> selectedList = new Collection<WebService>();
                        foreach (WebService webService in SelectedWebServiceList)
                        {
                            selectedList.Add(webService);
                        }

                        _TaskCounter.BeginTask();
                        // Same extra-slot scheme as ChangeServiceStatusCommand: one slot per
                        // service plus one released after the handler is attached.
                        TaskCounter undeployTaskCounter = new TaskCounter(selectedList.Count + 1);
                        List<Exception> exceptionList = new List<Exception>();

                        foreach (WebService webService in selectedList)
                        {
                            webService.Undeploy((ar) =>
                            {
                                try
                                {
                                    ar.GetResult();
                                    // The service comes back as the async state passed in below,
                                    // so each callback removes the service it was started for.
                                    WebService webServiceToRemove = (WebService)ar.AsyncState;
                                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                                    {

                                        // Removal and the counter release both run on the
                                        // dispatcher, so the bound list changes on the UI thread
                                        // and the counter reaches zero only after the removal.
                                        WebServicesList.Remove(webServiceToRemove);
                                        undeployTaskCounter.EndTask();
                                    });
                                }
                                catch (Exception e)
                                {
                                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                                    {
                                        // Added on the dispatcher, so no lock is taken here,
                                        // unlike in ChangeServiceStatusCommand.
                                        exceptionList.Add(e);
                                        undeployTaskCounter.EndTask();
                                    });
                                }
                            }, webService);
                        }
                        undeployTaskCounter.BusyStatusChanged += delegate(IPublicTaskCounter sender, int diff, int total, bool isBusy)
                        {
                            Deployment.Current.Dispatcher.BeginInvoke(() =>
                            {
                                _TaskCounter.EndTask();
                                if (exceptionList.Count > 0)
                                {
                                    DisplayError(exceptionList[0]);
                                }
                            });
                        };
                        undeployTaskCounter.EndTask();
                    },
                    (param) =>
                    {
                        return ItemsSelected;
                    }));
            }
        }

        private ICommand _openInvokeDialog;

        public ICommand OpenInvokeDialog
        {
            get
            {
                return _openInvokeDialog ?? (_openInvokeDialog = new NotificationCommand(
                    this,
                    (param) =>
                    {
                        // Passes the current service and method as they are; the command is
                        // enabled by WebMethodSelected alone, not by a selected service.
                        InvokeWindow invokeWindow = new InvokeWindow(SelectedWebService, SelectedWebMethod);
                        invokeWindow.Show();
                    },
                    (param) =>
                    {
                        return WebMethodSelected;
                    }));
            }
        }

        #endregion
    }
}
