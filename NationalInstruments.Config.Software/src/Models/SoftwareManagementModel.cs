/*
 * Holds the target's software state and talks to its software installation service over HTTP. Each
 * query and action that reaches the service goes through Send, which issues a GET or an XML POST
 * against the root of the host that served the plug-in. Send parses the reply's root element and
 * hands it to a per-query read delegate on the UI thread, and that delegate fills the observable
 * collections and raises PropertyChanged for the derived flags. The repository picked by
 * StartAvailableSoftwareQuery is remembered and appended to the later can-install, add-on and
 * update queries, so that query must run first for them to name one. Updates and formats go
 * through StartAction, which hands an accepted request to the progress manager.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Xml;
using System.Xml.Linq;
using NationalInstruments.Config.MAX;
using NationalInstruments.SystemApi;

namespace NationalInstruments.Config.Software.Models
{
    /// <summary>
    /// The software of the target: what is installed, what a repository offers, and the queries
    /// to the target's software installation service (/siws/) that install, uninstall and format.
    /// It is the page's DataContext. Every query answers its callback once, on the UI thread.
    /// </summary>
    public class SoftwareManagementModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Root of the serving host, such as the host root for a plug-in served from any path on
        /// it; every service path is resolved against it.
        /// </summary>
        private readonly Uri _targetUri;
        private bool _hasPermissionFSRead;
        /// <summary>
        /// Starts true, so actions stay allowed until the service answers 401 or 403.
        /// </summary>
        private bool _hasPermissionToOperate = true;
        /// <summary>
        /// Set from the CORRUPT attribute of the installed query and checked by
        /// StartUpdateSoftwareRequest when it is asked to.
        /// </summary>
        private bool _installedSoftwareCorrupt;
        /// <summary>
        /// Null until StartAvailableSoftwareQuery runs; until then RepositoryQuery sends an empty
        /// repository value.
        /// </summary>
        private string _repository;
        /// <summary>
        /// Starts as an empty array rather than null, so HasSoftwareSetInstalled reads false before
        /// the first installed query.
        /// </summary>
        private IEnumerable<XElement> _installedElements = new XElement[0];

        public SoftwareManagementModel()
        {
            // The target is the device that served the plug-in.
            _targetUri = new Uri(Application.Current.Host.Source, "/");
            ProgressManager = new UpdateProgressManager(_targetUri, this);
            // The no-server entry is created once and kept; StartAvailableSoftwareQuery compares
            // against this exact instance.
            NoServerImageServer = new ImageServer(StringLibrary.NoImageServerTitle, false);
            ImageServers = new ObservableCollection<ImageServer> { NoServerImageServer };
            InstalledSoftware = new ObservableCollection<VersionedComponent>();
            AvailableStartupApps = new OperationSelector<SoftwareComponent>();
            AvailableSoftwareSets = new OperationSelector<SoftwareSetUpdateOperation>();
        }

        public UpdateProgressManager ProgressManager { get; private set; }

        public event EventHandler PermissionToOperateChanged;

        public bool HasPermissionFSRead
        {
            get { return _hasPermissionFSRead; }
            set
            {
                // PropertyChanged is raised only on an actual change.
                if (_hasPermissionFSRead != value)
                {
                    _hasPermissionFSRead = value;
                    OnPropertyChanged("HasPermissionFSRead");
                }
            }
        }

        /// <summary>
        /// False once the service refuses the user; a change of permissions sets it again.
        /// </summary>
        public bool HasPermissionToOperate
        {
            get { return _hasPermissionToOperate; }
            set
            {
                // Only a real change raises PropertyChanged and then PermissionToOperateChanged,
                // in that order; Send clears it through the dispatcher, so both fire on the UI
                // thread.
                if (_hasPermissionToOperate != value)
                {
                    _hasPermissionToOperate = value;
                    OnPropertyChanged("HasPermissionToOperate");
                    if (PermissionToOperateChanged != null)
                    {
                        PermissionToOperateChanged(this, EventArgs.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// The image servers the repository combo box lists, the "no server" entry first.
        /// </summary>
        public ObservableCollection<ImageServer> ImageServers { get; private set; }

        public ImageServer RTImageServer { get; private set; }

        public ImageServer NoServerImageServer { get; private set; }

        public ObservableCollection<VersionedComponent> InstalledSoftware { get; private set; }

        public OperationSelector<SoftwareComponent> AvailableStartupApps { get; private set; }

        public OperationSelector<SoftwareSetUpdateOperation> AvailableSoftwareSets { get; private set; }

        /// <summary>
        /// These flags are derived and raise no notification of their own; the query read delegates
        /// raise PropertyChanged for them by name after refilling their sources.
        /// </summary>
        public bool HasAvailableStartupApps
        {
            get { return AvailableStartupApps.AvailableOperations.Count > 0; }
        }

        public bool HasAvailableSoftwareSets
        {
            get { return AvailableSoftwareSets.AvailableOperations.Count > 0; }
        }

        public bool HasStartupAppInstalled
        {
            get { return InstalledSoftware.Any(component => component.NodeType == NodeType.Startup); }
        }

        public bool HasSoftwareSetInstalled
        {
            // Looks at the raw elements of the last installed reply, not InstalledSoftware,
            // counting only top-level children named SOFTWARESET.
            get { return _installedElements.Any(element => element.Name == "SOFTWARESET"); }
        }

        public bool HasSoftwareInstalled
        {
            get { return InstalledSoftware.Count > 0; }
        }

        public UpdateOperation UninstallStartupOperation { get; private set; }

        public UpdateOperation UninstallAllOperation { get; private set; }

        #region Queries

        /// <summary>
        /// Rebuilds the list with the no-server entry first, then each IMAGESERVER in reply order.
        /// RTImageServer becomes the server whose Name equals the reply's DEFAULT attribute, or the
        /// no-server entry when none matches.
        /// </summary>
        public void StartImageServersQuery(QueryCompletedCallback callback)
        {
            Send("siws/imageservers", null, callback, StringLibrary.ResolveQuery_NotFoundError, StringLibrary.ResolveQuery_UnknownError, (state, response) =>
            {
                List<ImageServer> servers = response.Elements("IMAGESERVER").Select(element => new ImageServer(element)).ToList();
                ImageServers.Clear();
                ImageServers.Add(NoServerImageServer);
                foreach (ImageServer server in servers)
                {
                    ImageServers.Add(server);
                }
                RTImageServer = servers.FirstOrDefault(server => server.Name == (string)response.Attribute("DEFAULT")) ?? NoServerImageServer;
                OnPropertyChanged("RTImageServer");
                return new QueryCompletedArgs(state, QueryErrorCode.None);
            });
        }

        public void StartInstalledSoftwareQuery(QueryCompletedCallback callback)
        {
            Send("siws/installed", null, callback, StringLibrary.InstalledSoftwareQuery_NotFoundError, StringLibrary.InstalledSoftwareQuery_UnknownError, (state, response) =>
            {
                // The raw elements are kept so HasSoftwareSetInstalled and the uninstall-all body
                // can use them.
                _installedElements = response.Elements().ToList();
                // Only the exact value YES marks corruption; any other value, or no attribute,
                // counts as not corrupt.
                _installedSoftwareCorrupt = (string)response.Attribute("CORRUPT") == "YES";
                InstalledSoftware.Clear();
                foreach (XElement element in _installedElements)
                {
                    // TYPE STARTUP makes a startup component; any other value, or none, makes a
                    // standard one.
                    InstalledSoftware.Add(new VersionedComponent(element, (string)element.Attribute("TYPE") == "STARTUP" ? NodeType.Startup : NodeType.Standard));
                }
                // With no startup component installed, this operation is built around a null
                // component.
                UninstallStartupOperation = new UpdateOperation(InstalledSoftware.FirstOrDefault(component => component.NodeType == NodeType.Startup), Operation.Uninstall);
                UninstallAllOperation = new UpdateOperation(null, Operation.Uninstall);
                // Uninstall-all carries an empty WSINSTALL and a WSUNINSTALL holding every
                // installed element; three installed elements give a WSUNINSTALL with those three
                // children.
                UninstallAllOperation.CheckandSetWsElements(new XElement("WSINSTALL"), new XElement("WSUNINSTALL", _installedElements));
                OnPropertyChanged("HasStartupAppInstalled");
                OnPropertyChanged("HasSoftwareSetInstalled");
                OnPropertyChanged("HasSoftwareInstalled");
                // A corrupt install still fills the lists, but the callback gets Corrupt instead
                // of None.
                return new QueryCompletedArgs(state, _installedSoftwareCorrupt ? QueryErrorCode.Corrupt : QueryErrorCode.None);
            });
        }

        /// <summary>
        /// Reads what a repository offers: the one chosen in the list, or the one typed when the
        /// "no server" entry is chosen.
        /// </summary>
        public void StartAvailableSoftwareQuery(string repositoryText, ImageServer imageServer, QueryCompletedCallback callback)
        {
            // A null server or the no-server entry means the typed text names the repository; null
            // text becomes an empty name.
            ImageServer repository = (imageServer == null || imageServer == NoServerImageServer) ? new ImageServer(repositoryText ?? string.Empty, true) : imageServer;
            // Stored before the request, so later can-install, add-on and update queries use this
            // repository even if this reply fails.
            _repository = repository.Name;
            Send("siws/available?repository=" + Uri.EscapeDataString(_repository), null, callback, StringLibrary.AvailableSoftwareQuery_NotFoundError, StringLibrary.AvailableSoftwareQuery_UnknownError, (state, response) =>
            {
                List<XElement> packages = response.Elements("SOFTPKG").ToList();
                List<SoftwareComponent> startupApps = new List<SoftwareComponent>();
                // Startup packages are grouped by NAME: two SOFTPKG elements named A and one named
                // B give two components, A with two install operations and B with one.
                foreach (IGrouping<string, XElement> versions in packages.Where(package => (string)package.Attribute("TYPE") == "STARTUP").GroupBy(package => (string)package.Attribute("NAME")))
                {
                    List<UpdateOperation> operations = versions.Select(package => new UpdateOperation(new VersionedComponent(package, NodeType.Startup), Operation.Install)).ToList();
                    // Versions sort the newest first; that one is chosen.
                    operations.Sort((a, b) => a.RelativeVersionedComponent.Version.CompareTo(b.RelativeVersionedComponent.Version));
                    // Each group holds at least one package, so operations[0] exists; the first
                    // operation after the sort is the selected one.
                    startupApps.Add(new SoftwareComponent(versions.Key) { AvailableOperations = operations, SelectedOperation = operations[0] });
                }
                List<SoftwareSetUpdateOperation> softwareSets = new List<SoftwareSetUpdateOperation>();
                foreach (XElement set in response.Elements("SOFTWARESET"))
                {
                    SoftwareSetUpdateOperation operation = new SoftwareSetUpdateOperation(new VersionedComponent(set, NodeType.Standard));
                    // Each set checks its installability against every SOFTPKG in the reply,
                    // startup or not.
                    operation.UpdateInstallability(packages);
                    softwareSets.Add(operation);
                }
                // The selectors are replaced, not refilled, so the four notifications that follow
                // are what let bindings see the new lists and flags.
                AvailableStartupApps = new OperationSelector<SoftwareComponent>(startupApps, startupApps.FirstOrDefault());
                AvailableSoftwareSets = new OperationSelector<SoftwareSetUpdateOperation>(softwareSets, softwareSets.FirstOrDefault());
                OnPropertyChanged("AvailableStartupApps");
                OnPropertyChanged("AvailableSoftwareSets");
                OnPropertyChanged("HasAvailableStartupApps");
                OnPropertyChanged("HasAvailableSoftwareSets");
                return new QueryCompletedArgs(state, QueryErrorCode.None);
            });
        }

        /// <summary>
        /// Asks the target what an install or uninstall would change; the operation keeps the answer.
        /// </summary>
        public void StartCanInstallUninstallQuery(QueryCompletedCallback callback, UpdateOperation operation)
        {
            // The operation is reset before sending, so it is reset whether or not the request
            // succeeds.
            operation.ResetInstallUninstallState();
            Send(RepositoryQuery("siws/caninstalluninstall"), operation.GetInstallUninstallElement(), callback, StringLibrary.CanInstallUninstallQuery_NotFoundError, StringLibrary.CanInstallUninstallQuery_UnknownError, (state, response) =>
            {
                // The operation judges the reply's ERRORCODE and content; when it refuses, the
                // callback gets GeneralError with DescribeFailure's text.
                if (operation.CheckCanInstallUninstall(ErrorCodeOf(response), response))
                {
                    return new QueryCompletedArgs(state, QueryErrorCode.None);
                }
                return new QueryCompletedArgs(state, QueryErrorCode.GeneralError, DescribeFailure(operation));
            });
        }

        public void StartSoftwareSetAddonsQuery(QueryCompletedCallback callback, SoftwareSetUpdateOperation operation)
        {
            // Posts the set's original element as the body, against the remembered repository.
            Send(RepositoryQuery("siws/softwaresetaddons"), operation.RelativeVersionedComponent.OriginalElement, callback, StringLibrary.SoftwareSetAddonsQuery_NotFoundError, StringLibrary.SoftwareSetAddonsQuery_UnknownError, (state, response) =>
            {
                if (operation.SetAvailableAddons(ErrorCodeOf(response), response))
                {
                    return new QueryCompletedArgs(state, QueryErrorCode.None);
                }
                return new QueryCompletedArgs(state, QueryErrorCode.GeneralError, DescribeFailure(operation));
            });
        }

        /// <summary>
        /// Starts an update, then follows its progress until it ends. With checkCorrupt, software
        /// that is corrupt on the target answers Corrupt instead, so the user can format first.
        /// </summary>
        public void StartUpdateSoftwareRequest(QueryCompletedCallback callback, UpdateOperation operation, bool checkCorrupt)
        {
            // No request is sent; the Corrupt answer still goes through the dispatcher, so the
            // callback runs later on the UI thread and never inside this call.
            if (checkCorrupt && _installedSoftwareCorrupt)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() => callback(new QueryCompletedArgs(new QueryState(callback), QueryErrorCode.Corrupt)));
                return;
            }
            // The expected update is set up before the body is built; the body carries
            // ExpectedUpdateId as read after this call.
            ProgressManager.SetExpectedUpdate(false);
            StartAction(RepositoryQuery("siws/update"), operation.GetSoftwareUpdateElement(ProgressManager.ExpectedUpdateId), callback,
                StringLibrary.UpdateSoftwareQuery_NotFoundError, StringLibrary.UpdateSoftwareQuery_UnknownError);
        }

        public void StartFormatRequest(QueryCompletedCallback callback, MxSoftwareManagementOptions options)
        {
            // Format marks the expected update as a format; its id goes out as NAME and the
            // options as their integer value, and its path carries no repository.
            ProgressManager.SetExpectedUpdate(true);
            XElement format = new XElement("FORMAT");
            format.SetAttributeValue("NAME", ProgressManager.ExpectedUpdateId);
            format.SetAttributeValue("OPTIONS", (int)options);
            StartAction("siws/format", format, callback, StringLibrary.FormatQuery_NotFoundError, StringLibrary.FormatQuery_UnknownError);
        }

        #endregion

        /// <summary>
        /// Called by the progress manager once it knows whether the service answers.
        /// </summary>
        public void SetIsSiwsAvailable(QueryErrorCode errorCode, Exception ex)
        {
        }

        public void SetupHTTPRequestAsPost(WebRequest request, string contentType)
        {
            request.Method = "POST";
            request.ContentType = contentType;
        }

        /// <summary>
        /// The cast accepts any int; Enum.IsDefined decides the return, so an undefined result
        /// gives false while errorCode still holds the cast value.
        /// </summary>
        public bool TryMapResultToMxSysErrorCode(int result, out mxSysErrorCode errorCode)
        {
            errorCode = (mxSysErrorCode)result;
            return Enum.IsDefined(typeof(mxSysErrorCode), errorCode);
        }

        /// <summary>
        /// Five codes map to messages; any other code leaves message null and returns false.
        /// </summary>
        public bool TryMapMxSysErrorCodeToMessage(mxSysErrorCode errorCode, out string message)
        {
            switch (errorCode)
            {
                case mxSysErrorCode.DiskFull:
                    message = StringLibrary.E_DiskFull;
                    break;
                case mxSysErrorCode.DownloadError:
                    message = StringLibrary.E_DownloadError;
                    break;
                case mxSysErrorCode.ExecutionFailure:
                    message = StringLibrary.E_ExecutionFailure;
                    break;
                case mxSysErrorCode.InstallationCorrupt:
                    message = StringLibrary.E_InstallationCorrupt;
                    break;
                case mxSysErrorCode.IOError:
                    message = StringLibrary.E_IOError;
                    break;
                default:
                    message = null;
                    break;
            }
            return message != null;
        }

        private string RepositoryQuery(string path)
        {
            // A repository of my repo turns siws/update into siws/update?repository=my%20repo; a
            // null repository gives an empty value.
            return path + "?repository=" + Uri.EscapeDataString(_repository ?? string.Empty);
        }

        private static InstallUninstallErrorCode ErrorCodeOf(XElement response)
        {
            // The ERRORCODE attribute is read as an integer and cast without checking that it is a
            // defined member.
            return (InstallUninstallErrorCode)(int)response.Attribute("ERRORCODE");
        }

        /// <summary>
        /// The operation's error and the dependencies that stop it, a line each.
        /// </summary>
        private static string DescribeFailure(UpdateOperation operation)
        {
            // An empty ErrorMessage with two broken dependencies yields two lines, because empty
            // lines are dropped.
            IEnumerable<string> lines = new[] { operation.ErrorMessage };
            if (operation.BrokenDependencies != null)
            {
                lines = lines.Concat(operation.BrokenDependencies.Select(dependency => dependency.ToString()));
            }
            return string.Join("\n", lines.Where(line => !string.IsNullOrEmpty(line)));
        }

        /// <summary>
        /// Posts an update or format; once the target takes it, the progress manager follows it
        /// and answers the callback when it ends.
        /// </summary>
        private void StartAction(string pathAndQuery, XElement body, QueryCompletedCallback callback, string notFoundMessage, string unknownMessage)
        {
            // Send already delivers its answer on the UI thread, so the failure branch calls the
            // callback directly.
            Send(pathAndQuery, body, args =>
            {
                if (args.ErrorCode == QueryErrorCode.None)
                {
                    // Accepted: the progress manager follows the action with the query's UserData,
                    // and its answers are dispatched to the UI thread; the callback is not called
                    // here.
                    ProgressManager.StartUpdateProgressQuery(progressArgs => Deployment.Current.Dispatcher.BeginInvoke(() => callback(progressArgs)), args.State.UserData);
                }
                else
                {
                    // Rejected: the expected update set before the request is reset, and the error
                    // goes back to the caller unchanged.
                    ProgressManager.ResetExpectedUpdate();
                    callback(args);
                }
            }, notFoundMessage, unknownMessage, (state, response) =>
            {
                int result;
                // Only a Result attribute that parses as 0 counts as accepted; a missing or
                // non-numeric one fails with the unknown message.
                return int.TryParse((string)response.Attribute("Result"), out result) && result == 0
                    ? new QueryCompletedArgs(state, QueryErrorCode.None)
                    : new QueryCompletedArgs(state, QueryErrorCode.GeneralError, unknownMessage);
            });
        }

        /// <summary>
        /// One call to the service: a GET, or a POST of the XML body. The answer's root element is
        /// read on the UI thread, where the callback gets what read makes of it. A refusal takes
        /// away the permission to operate.
        /// </summary>
        private void Send(string pathAndQuery, XElement body, QueryCompletedCallback callback, string notFoundMessage, string unknownMessage, Func<QueryState, XElement, QueryCompletedArgs> read)
        {
            // The state carries the callback and later the request, and it is the async state of
            // both Begin calls.
            QueryState state = new QueryState(callback);
            Action<QueryCompletedArgs> answer = args => Deployment.Current.Dispatcher.BeginInvoke(() => callback(args));
            AsyncCallback responded = result =>
            {
                try
                {
                    // The reply is read to the end and parsed before the response and reader are
                    // disposed; read runs later on the UI thread with the state and the parsed
                    // root.
                    using (WebResponse response = state.WebRequestObject.EndGetResponse(result))
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        XElement root = XElement.Parse(reader.ReadToEnd());
                        Deployment.Current.Dispatcher.BeginInvoke(() => callback(read(state, root)));
                    }
                }
                catch (WebException e)
                {
                    HttpWebResponse response = e.Response as HttpWebResponse;
                    // Without an HTTP response, as on a connection failure, status is 0 and the
                    // unknown message is used.
                    HttpStatusCode status = response == null ? 0 : response.StatusCode;
                    // The error response is read for its status alone.
                    if (response != null)
                    {
                        response.Close();
                    }
                    string message = status == HttpStatusCode.NotFound ? notFoundMessage : unknownMessage;
                    // 401 or 403 replaces the message with the permission warning and clears
                    // HasPermissionToOperate on the UI thread, which raises
                    // PermissionToOperateChanged.
                    if (status == HttpStatusCode.Unauthorized || status == HttpStatusCode.Forbidden)
                    {
                        message = StringLibrary.InstalledSoftwarePage_SIWSPermissionWarningText;
                        Deployment.Current.Dispatcher.BeginInvoke(() => HasPermissionToOperate = false);
                    }
                    answer(new QueryCompletedArgs(state, QueryErrorCode.GeneralError, message, e));
                }
                catch (XmlException e)
                {
                    // A reply that is not well-formed XML answers ParserGeneral.
                    answer(new QueryCompletedArgs(state, QueryErrorCode.ParserGeneral, unknownMessage, e));
                }
            };
            try
            {
                state.WebRequestObject = ExternalHostApp.Current.Authenticator.CreateWebRequest(new Uri(_targetUri, pathAndQuery));
                // With no body the request stays a GET and goes straight to the response.
                if (body == null)
                {
                    state.WebRequestObject.BeginGetResponse(responded, state);
                    return;
                }
                // A body means a text/xml POST; the body is written in the request-stream
                // callback, and only then is the response requested.
                SetupHTTPRequestAsPost(state.WebRequestObject, "text/xml");
                state.WebRequestObject.BeginGetRequestStream(result =>
                {
                    try
                    {
                        using (Stream stream = state.WebRequestObject.EndGetRequestStream(result))
                        {
                            body.Save(stream);
                        }
                        state.WebRequestObject.BeginGetResponse(responded, state);
                    }
                    catch (WebException e)
                    {
                        // Failures while opening or writing the request stream answer WebError,
                        // while failures on the response answer GeneralError.
                        answer(new QueryCompletedArgs(state, QueryErrorCode.WebError, unknownMessage, e));
                    }
                }, state);
            }
            catch (WebException e)
            {
                // Catches a WebException thrown synchronously while creating the request or
                // starting it.
                answer(new QueryCompletedArgs(state, QueryErrorCode.WebError, unknownMessage, e));
            }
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
