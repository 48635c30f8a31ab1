using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Xml.Linq;
using NationalInstruments.Security.Authentication.Client;
using NationalInstruments.Web.WebServerConfig.Models;
using NationalInstruments.WIF.Utils;

namespace NationalInstruments.Web.WebServerConfig.ViewModels
{
    /// <summary>
    /// The web servers VM: the target's System and Application web servers, its certificates and
    /// open certificate signing requests. It reads them from the target, checks the ports the
    /// servers use against each other, and sends the changes back.
    /// </summary>
    public class WebServers : INotifyPropertyChanged, IPortInputValidator
    {
        private const string SystemServerId = "System";

        private readonly DependencyObject _dispatcherObj;
        private string _targetOS = string.Empty;
        private bool _sslInstalled;

        public WebServers(DependencyObject dispatcherObj)
        {
            _dispatcherObj = dispatcherObj;
            // Host and port of the address that served the plug-in, as the console page finds them.
            App.ServerIP = new Uri(Application.Current.Host.Source.AbsoluteUri).GetComponents(UriComponents.Host | UriComponents.Port, UriFormat.UriEscaped);
            App.HttpScheme = new Uri(Application.Current.Host.Source.AbsoluteUri).GetComponents(UriComponents.Scheme, UriFormat.UriEscaped) + "://";
            CertificateList = new ObservableCollection<CertificateViewModel>();
            OpenCsrList = new ObservableCollection<OpenCsrViewModel>();
            ApplicationWebServers = new ObservableCollection<ApplicationWebServerSettingsViewModel>();
            NewCsr = new OpenCsrViewModel(_dispatcherObj.Dispatcher);
        }

        public SystemWebServerSettingsViewModel SystemWebServer { get; private set; }

        public ObservableCollection<ApplicationWebServerSettingsViewModel> ApplicationWebServers { get; private set; }

        public ObservableCollection<CertificateViewModel> CertificateList { get; private set; }

        public ObservableCollection<OpenCsrViewModel> OpenCsrList { get; private set; }

        /// <summary>
        /// The fields of the next certificate signing request.
        /// </summary>
        public OpenCsrViewModel NewCsr { get; private set; }

        private IEnumerable<SharedWebServerSettings> Servers
        {
            get
            {
                return (SystemWebServer == null ? new SharedWebServerSettings[0] : new SharedWebServerSettings[] { SystemWebServer }).Concat(ApplicationWebServers);
            }
        }

        /// <summary>
        /// True when some server has changes and every server with changes holds valid values.
        /// </summary>
        public bool ConfigChangesCanBeApplied
        {
            get
            {
                List<SharedWebServerSettings> changed = Servers.Where(server => server.ConfigChangesMade).ToList();
                return changed.Count > 0 && changed.All(server => server.ConfigChangesCanBeApplied);
            }
        }

        #region Reading the target

        /// <summary>
        /// Reads the target's OS, whether SSL is installed, the certificates and the servers, then
        /// the open CSRs.
        /// </summary>
        public void Load()
        {
            Get("/LVWSSysAdmin/TargetOS", os =>
            {
                _targetOS = os.Trim();
                Get("/LVWSSysAdmin/SSLInstalled", ssl =>
                {
                    _sslInstalled = bool.Parse(ssl.Trim());
                    Get("/LVWSSslAdmin/certificates", certificates =>
                    {
                        foreach (XElement certificate in XElement.Parse(certificates).Elements("Certificate"))
                        {
                            CertificateList.Add(new CertificateViewModel((string)certificate.Attribute("Name"), (string)certificate.Attribute("Path"), (string)certificate.Attribute("KeyPath")));
                        }
                        Get("/LVWSSysAdmin/WebServers", servers =>
                            LoadServers(new Queue<string>(servers.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Select(name => name.TrimEnd('+')))));
                    });
                });
            });
        }

        private void LoadServers(Queue<string> names)
        {
            if (names.Count == 0)
            {
                OpenCsrViewModel.GetOpenCsrs(this, _dispatcherObj.Dispatcher);
                return;
            }
            string name = names.Dequeue();
            Get("/LVWSSysAdmin/WebServers/" + name + "/Config", config =>
            {
                WebServerConfigModel model = WebServerConfigModel.Deserialize(config);
                if (name == SystemServerId)
                {
                    SystemWebServer = new SystemWebServerSettingsViewModel(_dispatcherObj, CertificateList, this);
                    SystemWebServer.SSLInstalled = _sslInstalled;
                    SystemWebServer.InitializeWithOS(model, _targetOS);
                    FireSystemPropertyChanged();
                    ServerLoaded(SystemWebServer, names);
                    return;
                }
                // Only an Application server's enabled state is read from the target.
                Get("/LVWSSysAdmin/WebServers/" + name + "/IsEnabled", enabled =>
                {
                    ApplicationWebServerSettingsViewModel application = new ApplicationWebServerSettingsViewModel(_dispatcherObj, CertificateList, name, this);
                    application.Initialize(model);
                    application.Initializing = true;
                    application.SSLInstalled = _sslInstalled;
                    application.IsEnabled = bool.Parse(enabled.Trim());
                    application.Initializing = false;
                    ApplicationWebServers.Add(application);
                    // A host added or removed changes whether the changes can be applied, also
                    // where the server's own notice is not raised again.
                    application.VirtualHosts.CollectionChanged += (sender, e) => OnPropertyChanged("ConfigChangesCanBeApplied");
                    ServerLoaded(application, names);
                });
            });
        }

        private void ServerLoaded(SharedWebServerSettings server, Queue<string> names)
        {
            server.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "ConfigChangesCanBeApplied")
                {
                    OnPropertyChanged("ConfigChangesCanBeApplied");
                }
            };
            LoadServers(names);
        }

        public void FireSystemPropertyChanged()
        {
            OnPropertyChanged("SystemWebServer");
        }

        public void FireApplicationPropertyChanged()
        {
            OnPropertyChanged("ApplicationWebServers");
        }

        #endregion

        #region Ports

        public bool IsPortValid(int value)
        {
            return value >= 1 && value <= 65535;
        }

        /// <summary>
        /// A port conflicts when a server listens on it, the System server's SSL uses it, or a
        /// virtual host does. The requestor's setters ask only for a port it does not hold already.
        /// </summary>
        public bool DoesPortConflict(int value, SharedWebServerSettings requestor)
        {
            return Servers.Any(server => server.Port == value)
                || (SystemWebServer != null && SystemWebServer.DefaultSslPort == value)
                || ApplicationWebServers.Any(server => server.VirtualHosts.Any(host => host.Port == value));
        }

        #endregion

        #region Sending changes

        /// <summary>
        /// Sends the config of each server with changes, and its enabled state where that changed.
        /// </summary>
        public void ApplyChanges()
        {
            WaitDialog waitDialog = new WaitDialog() { Title = StringLibrary.ApplyServerSettingsWaitDialogText };
            Queue<SharedWebServerSettings> changed = new Queue<SharedWebServerSettings>(Servers.Where(server => server.ConfigChangesMade));
            waitDialog.Show();
            PostNextConfig(changed, waitDialog);
        }

        private void PostNextConfig(Queue<SharedWebServerSettings> changed, WaitDialog waitDialog)
        {
            if (changed.Count == 0)
            {
                waitDialog.Close();
                return;
            }
            SharedWebServerSettings server = changed.Dequeue();
            server.PushChangesIntoModel(server.Model);
            PostConfigCompleteArgs args = new PostConfigCompleteArgs
            {
                PostRequest = Post("/LVWSSysAdmin/WebServers/" + server.ServerId + "/Config"),
                ViewModel = server,
                WaitDlg = waitDialog
            };
            Send(args.PostRequest, server.Model.Serialize(), response =>
            {
                Action posted = () =>
                {
                    args.ViewModel.ConfigChangePosted();
                    args.ViewModel.ClearChanges();
                    PostNextConfig(changed, args.WaitDlg);
                };
                if (args.ViewModel.IsEnabledChanged)
                {
                    Send(Post("/LVWSSysAdmin/WebServers/" + server.ServerId + "/IsEnabled"), args.ViewModel.IsEnabled ? "true" : "false", enabled => posted(), () => args.WaitDlg.Close());
                }
                else
                {
                    posted();
                }
            }, () => args.WaitDlg.Close());
        }

        /// <summary>
        /// Posts the new CSR's fields; the target makes the request, which then shows among the
        /// open CSRs.
        /// </summary>
        public void CreateCsr()
        {
            Send(Post("/LVWSSslAdmin/open_csrs"), NewCsr.SerializeCsrForPOST(), response =>
            {
                OpenCsrList.Clear();
                OpenCsrViewModel.GetOpenCsrs(this, _dispatcherObj.Dispatcher);
            }, null);
        }

        #endregion

        private WebRequest Post(string path)
        {
            WebRequest request = NIAuthenticator.Instance.CreateWebRequest(new Uri(App.HttpScheme + App.ServerIP + path));
            request.Method = "POST";
            request.ContentType = "text/xml";
            return request;
        }

        /// <summary>
        /// Writes the body once the request stream is ready, then sends the request.
        /// </summary>
        private void Send(WebRequest request, string body, Action<string> then, Action failed)
        {
            request.BeginGetRequestStream(result =>
            {
                try
                {
                    using (Stream stream = request.EndGetRequestStream(result))
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(body);
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
                catch (WebException e)
                {
                    Failed(e, failed);
                    return;
                }
                Send(request, then, failed);
            }, request);
        }

        private void Get(string path, Action<string> then)
        {
            Send(NIAuthenticator.Instance.CreateWebRequest(new Uri(App.HttpScheme + App.ServerIP + path)), then, null);
        }

        /// <summary>
        /// Sends a request; its answer goes to the UI thread. A failure is shown in a message box.
        /// </summary>
        private void Send(WebRequest request, Action<string> then, Action failed)
        {
            request.BeginGetResponse(result =>
            {
                try
                {
                    using (WebResponse response = request.EndGetResponse(result))
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        string text = reader.ReadToEnd();
                        _dispatcherObj.Dispatcher.BeginInvoke(() => then(text));
                    }
                }
                catch (WebException e)
                {
                    Failed(e, failed);
                }
            }, request);
        }

        private void Failed(WebException e, Action failed)
        {
            // An error response is shown by its message alone.
            if (e.Response != null)
            {
                e.Response.Close();
            }
            _dispatcherObj.Dispatcher.BeginInvoke(() =>
            {
                if (failed != null)
                {
                    failed();
                }
                MessageBox.Show(string.Format(CultureInfo.CurrentCulture, StringLibrary.WebServiceConfigErrorDialogFormatText, e.Message), StringLibrary.WebServiceErrorDialogTitle, MessageBoxButton.OK);
            });
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
