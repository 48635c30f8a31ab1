/*
 * Represents one web service on an application server, holding its run status and its list of web
 * methods, and drives that service through admin HTTP endpoints via WSHTTP whose XML replies are
 * read with XPath. Connect, ChangeStatus and Undeploy are asynchronous: each builds an AsyncResult
 * around the caller's state object, records success or an error in it, and passes it to the
 * caller's AsyncResultCallback. Connect runs the status and method fetches side by side and joins
 * them with a TaskCounter. ChangeStatus sends a command and then polls the status until it matches
 * or a deadline passes. Changes to the bindable Status and WebMethods are made through the UI
 * dispatcher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Threading;
using System.Windows;
using System.Windows.Browser;
using System.Xml.Linq;
using WebServicesManagement.Localization;
using WebServicesManagement.ViewModels;
using System.Xml.XPath;
using System.IO;
using System.Text;

namespace WebServicesManagement.Models
{
    public class WebService : INotifyPropertyChanged
    {
        /// <summary>
        /// Upper limit on how long ChangeStatus keeps polling for the expected status after the
        /// server accepts a command.
        /// </summary>
        private static readonly TimeSpan STATUSCHANGE_DEFAULTMAXSTATUSCHANGEWAITTIME = new TimeSpan(0, 0, 10);
        /// <summary>
        /// Pause between status polls; with the 10-second limit this allows roughly ten checks,
        /// plus request time, before a timeout.
        /// </summary>
        private const int STATUSCHANGE_DEAFULTSLEEPTIMEMS = 1000;

        /// <summary>
        /// Stays RUNNING until Connect or ChangeStatus stores a value fetched from or confirmed by
        /// the server.
        /// </summary>
        private WebServiceStatus _Status = WebServiceStatus.RUNNING;

        public string Id { get; private set; }
        [Display(ResourceType = typeof(StringLibrary), Name = "WebServicesDataGridNameColumnHeader")]
        public string Name { get; private set; }
        public ApplicationServer ApplicationServer { get; private set; }
        public WebServiceStatus Status
        {
            get { return _Status; }
            set
            {
                // Only a real change raises PropertyChanged, so assigning the same status again
                // notifies nobody.
                if (value != _Status)
                {
                    _Status = value;
                    OnPropertyChanged("Status");
                }
            }
        }

        /// <summary>
        /// Emptied and refilled as a whole by Connect; WebService itself never adds single items.
        /// </summary>
        public BulkObservableCollection<WebMethod> WebMethods { get; private set; }

        /// <summary>
        /// ChangeStatus maps each action to a server command number and to the status it then waits
        /// for.
        /// </summary>
        public enum StatusChangeAction
        {
            PAUSE,
            RESUME,
            RESTART
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Nothing is fetched here; Status and WebMethods stay at their defaults until Connect
        /// succeeds.
        /// </summary>
        public WebService(string id, string name, ApplicationServer applicationServer)
        {
            Id = id;
            Name = name;
            ApplicationServer = applicationServer;
            WebMethods = new BulkObservableCollection<WebMethod>();
        }

        /// <summary>
        /// Queries the server's status string and maps it to WebServiceStatus without touching the
        /// Status property. The callback runs in the finally block, so every outcome, including a
        /// failed request or malformed XML, reaches the caller.
        /// </summary>
        private void GetStatus(AsyncResultCallback<WebServiceStatus> callback, Object state)
        {
            AsyncResult<WebServiceStatus> ar = new AsyncResult<WebServiceStatus>(WebServiceStatus.RUNNING, state);
            WSHTTP.GETRequest(ApplicationServer,
                new Uri(@"/LVWSSysAdmin/GetServiceStatus/13/" + Id, UriKind.Relative),
                new AsyncResultCallback<String>(reponseAr =>
                    {
                        try
                        {
                            String responseContent = reponseAr.GetResult();
                            XDocument responseXDoc = XDocument.Parse(responseContent);
                            // Selects the Value of the Terminal whose Name child is 'Status'; if
                            // no such element exists, reading Value throws and the catch below
                            // records it as an error.
                            String serviceStatus = responseXDoc.XPathSelectElement(@"/Response/Terminal[Name='Status']/Value").Value;
                            switch (serviceStatus)
                            {
                                case "STARTING":
                                case "STARTED":
                                case "INSTALLED":
                                    ar.SetSuccess(WebServiceStatus.RUNNING);
                                    break;
                                // Both the transitional and final stop states count as PAUSED,
                                // e.g. a reply of "STOPPING" yields PAUSED.
                                case "STOPPING":
                                case "STOPPED":
                                    ar.SetSuccess(WebServiceStatus.PAUSED);
                                    break;
                                case "CRASHED":
                                    ar.SetSuccess(WebServiceStatus.CRASHED);
                                    break;
                                default:
                                    ar.SetError(new Exception("Invalid web service status returned from server: " + serviceStatus));
                                    break;
                            }
                        }
                        catch (Exception e)
                        {
                            ar.SetError(e);
                        }
                        finally
                        {
                            callback(ar);
                        }
                    }), null);
        }

        /// <summary>
        /// Polls by recursion: each level fetches the status once. A match sets success, and an
        /// elapsed time at or past the limit sets a TimeoutException. Otherwise the method sleeps
        /// and calls itself with the same beginTime, so the deadline is fixed. Example: beginTime
        /// t=0, limit 10 s, sleep 1 s; a mismatch read at t=10.3 s times out, one at t=9.8 s
        /// schedules another poll.
        /// </summary>
        private void CallbackOnStatus(WebServiceStatus desiredStatus, DateTime beginTime, TimeSpan maxStatusChangeWaitTime, int sleepTimeMs, AsyncResultCallback callback, Object state)
        {
            AsyncResult ar = new AsyncResult(state);
            GetStatus(new AsyncResultCallback<WebServiceStatus>(statusAr =>
                {
                    bool callCallback = true;
                    // Initial value only satisfies definite assignment; it is overwritten before
                    // any comparison.
                    WebServiceStatus status = WebServiceStatus.RUNNING;
                    try
                    {
                        status = statusAr.GetResult();
                        if (status == desiredStatus)
                            ar.SetSuccess();
                        else if (DateTime.Now - beginTime >= maxStatusChangeWaitTime)
                            ar.SetError(new TimeoutException());
                        else
                        {
                            // Suppresses this level's callback so that only the level that
                            // finishes, by match, timeout or error, reports to the caller.
                            callCallback = false;
                            // Thread.Sleep blocks whichever thread delivered the status response
                            // for the whole interval.
                            Thread.Sleep(sleepTimeMs);
                            CallbackOnStatus(desiredStatus, beginTime, maxStatusChangeWaitTime, sleepTimeMs, callback, state);
                        }
                    }
                    catch (Exception e) { ar.SetError(e); }
                    finally { if (callCallback) callback(ar); }
                }), null);
        }
        /// <summary>
        /// Sends a SetServiceStatus command and requires the reply's Result to be 0. Once the
        /// command is accepted, it hands the caller's callback directly to CallbackOnStatus, so the
        /// polling outcome becomes the final result; the local ar is used only for request or parse
        /// failures.
        /// </summary>
        private void ChangeStatusActionRequest(int commandNumber, WebServiceStatus expectedStatus, TimeSpan maxStatusChangeWaitTime, int sleepTimeMs, AsyncResultCallback callback, Object state)
        {
            AsyncResult ar = new AsyncResult(state);
            WSHTTP.GETRequest(ApplicationServer,
                new Uri(@"/LVWSSysAdmin/SetServiceStatus/" + commandNumber + "/" + Id, UriKind.Relative),
                new AsyncResultCallback<String>(commandResultAr =>
                    {
                        try
                        {
                            String responseContent = commandResultAr.GetResult();
                            XDocument responseXDoc = XDocument.Parse(responseContent);
                            int result = Int32.Parse(responseXDoc.XPathSelectElement(@"/Response/Terminal[Name='Result']/Value").Value);
                            if (result != 0)
                                throw new Exception(string.Format("Invalid response from server for command number {0} with expected status {1}.",
                                    commandNumber.ToString(), expectedStatus));
                            // The wait limit is measured from the moment the command is accepted,
                            // not from when it was sent.
                            CallbackOnStatus(expectedStatus, DateTime.Now, maxStatusChangeWaitTime, sleepTimeMs, callback, state);
                        }
                        catch (Exception e)
                        {
                            ar.SetError(e);
                            callback(ar);
                        }
                    }), null);
        }

        /// <summary>
        /// Fetches the routing templates and turns each RoutingTemplate element into a WebMethod
        /// built from its HTTP method, template string and permission names. A missing child
        /// element throws, so the whole fetch fails rather than returning a partial list.
        /// </summary>
        private void GetWebMethods(AsyncResultCallback<IEnumerable<WebMethod>> callback, Object state)
        {
            AsyncResult<IEnumerable<WebMethod>> ar = new AsyncResult<IEnumerable<WebMethod>>(null, state);
            WSHTTP.GETRequest(ApplicationServer,
                new Uri(@"/LVWSSysAdmin/GetServiceRoutingTemplateInfo/11/" + Id, UriKind.Relative),
                new AsyncResultCallback<String>(respAr =>
                    {
                        try
                        {
                            String responseContent = respAr.GetResult();
                            XDocument responseXDoc = XDocument.Parse(responseContent);
                            // This Value holds an XML document as text, which is parsed a second
                            // time below.
                            String routingTemplateInfoRoot = responseXDoc.XPathSelectElement(@"/Response/Terminal[Name='RoutingTemplateInfo']/Value").Value;
                            XDocument routingTemplateInfoXDoc = XDocument.Parse(routingTemplateInfoRoot);
                            List<WebMethod> wms = new List<WebMethod>();
                            foreach (XElement routingTemplate in routingTemplateInfoXDoc.Descendants("RoutingTemplate"))
                            {
                                string httpMethod = routingTemplate.Element("HTTPMethod").Value;
                                string templateString = routingTemplate.Element("TemplateString").Value;
                                // Duplicate Permission names collapse into one entry in the set.
                                HashSet<string> permissions = new HashSet<string>();
                                foreach (XElement permNameXElem in routingTemplate.Element("Permissions").Elements("Permission"))
                                    permissions.Add(permNameXElem.Value);
                                wms.Add(new WebMethod(httpMethod, templateString, permissions));
                            }
                            ar.SetSuccess(wms);
                        }
                        catch (Exception e)
                        {
                            ar.SetError(e);
                        }
                        finally
                        {
                            callback(ar);
                        }
                    }), null);
        }

        /// <summary>
        /// Refreshes Status and WebMethods from the server. The counter starts at 3: one count for
        /// each fetch callback and one released at the end of this method, after the
        /// BusyStatusChanged handler is attached. All three must finish before the count is used
        /// up.
        /// </summary>
        public void Connect(AsyncResultCallback callback, Object state)
        {
            AsyncResult ar = new AsyncResult(state);
            TaskCounter statusMethodsTc = new TaskCounter(3);
            WebServiceStatus nStatus = WebServiceStatus.RUNNING;
            IEnumerable<WebMethod> nWebMethods = null;

            GetStatus(new AsyncResultCallback<WebServiceStatus>(statusAr =>
            {
                try
                {
                    nStatus = statusAr.GetResult();
                    // The task is ended on both success and failure so that the counter always
                    // drains; the failure itself is recorded in ar.
                    statusMethodsTc.EndTask();
                }
                catch (Exception e)
                {
                    ar.SetError(e);
                    statusMethodsTc.EndTask();
                }
            }), null);

            GetWebMethods(new AsyncResultCallback<IEnumerable<WebMethod>>(wmAr =>
            {
                try
                {
                    nWebMethods = wmAr.GetResult();
                    statusMethodsTc.EndTask();
                }
                catch (Exception e)
                {
                    ar.SetError(e);
                    statusMethodsTc.EndTask();
                }
            }), null);

            statusMethodsTc.BusyStatusChanged += new TaskCounterStateChangedEventHandler(delegate(IPublicTaskCounter sender, int diff, int total, bool isBusy)
            {
                // If either fetch recorded an error, the caller is told straight away and neither
                // property is changed.
                if (ar.State != AsyncResultState.UNSET)
                {
                    callback(ar);
                    return;
                }

                // The properties are assigned on the dispatcher thread so that their
                // PropertyChanged and collection notifications are raised on the UI thread.
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        try
                        {
                            Status = nStatus;
                            // Clear followed by AddAll replaces the previous list with the fresh
                            // one instead of merging them.
                            WebMethods.Clear();
                            WebMethods.AddAll(nWebMethods);

                            ar.SetSuccess();
                        }
                        catch (Exception e)
                        {
                            ar.SetError(e);
                        }
                        finally
                        {
                            callback(ar);
                        }
                    }
                );
            });

            statusMethodsTc.EndTask();
        }

        /// <summary>
        /// PAUSE sends command 3 and waits for PAUSED; RESUME sends 5 and RESTART sends 7, both
        /// waiting for RUNNING. For RESTART, polling succeeds on the first status read that maps to
        /// RUNNING.
        /// </summary>
        public void ChangeStatus(StatusChangeAction action, AsyncResultCallback callback, Object state)
        {
            AsyncResult ar = new AsyncResult(state);
            WebServiceStatus nStatus = WebServiceStatus.RUNNING;
            int processCommandNumber = -1;

            switch (action)
            {
                case StatusChangeAction.PAUSE:
                    nStatus = WebServiceStatus.PAUSED;
                    processCommandNumber = 3;
                    break;
                case StatusChangeAction.RESUME:
                    nStatus = WebServiceStatus.RUNNING;
                    processCommandNumber = 5;
                    break;
                case StatusChangeAction.RESTART:
                    nStatus = WebServiceStatus.RUNNING;
                    processCommandNumber = 7;
                    break;
                default:
                    // An unknown action throws synchronously to the caller instead of being
                    // reported through the callback.
                    throw new Exception("Invalid action.");
            }

            ChangeStatusActionRequest(
                processCommandNumber,
                nStatus,
                STATUSCHANGE_DEFAULTMAXSTATUSCHANGEWAITTIME,
                STATUSCHANGE_DEAFULTSLEEPTIMEMS,
                new AsyncResultCallback(delegate(AsyncResult actionAr)
                    {
                        try
                        {
                            // Status is updated only if reading the polling result does not throw.
                            actionAr.GetResult();
                            Deployment.Current.Dispatcher.BeginInvoke(() =>
                                {
                                    try
                                    {
                                        // Stores the expected status rather than re-reading it,
                                        // because polling has already confirmed it matches.
                                        Status = nStatus;
                                        ar.SetSuccess();
                                    }
                                    catch (Exception e) { ar.SetError(e); }
                                    finally { callback(ar); }
                                }
                            );
                        }
                        catch (Exception e)
                        {
                            // Reached when the command or the polling failed; Status keeps its
                            // previous value.
                            ar.SetError(e);
                            callback(ar);
                        }
                    }), null);
        }

        /// <summary>
        /// Undeploys in two requests: it first reads the service's process id, then posts that id
        /// and the service Id to UnregisterWS. Status and WebMethods are left unchanged.
        /// </summary>
        public void Undeploy(AsyncResultCallback callback, Object state)
        {
            AsyncResult ar = new AsyncResult(state);
            WSHTTP.GETRequest(ApplicationServer,
                new Uri(@"/LVWSSysAdmin/GetServicePID/14/" + Id, UriKind.Relative),
                new AsyncResultCallback<String>(delegate(AsyncResult<String> parPidAr)
                    {
                        try
                        {
                            string pidResContent = parPidAr.GetResult();
                            XDocument pidResXDoc = XDocument.Parse(pidResContent);
                            string pid = pidResXDoc.XPathSelectElement(@"/Response/Terminal[Name='PID']/Value").Value;

                            // The form body is URL-encoded field by field; for example, pid "1234"
                            // and Id "svc" give "exeID=1234&wsName=svc".
                            WSHTTP.POSTRequest(ApplicationServer,
                                new Uri(@"/LVWSDeploySvc/UnregisterWS", UriKind.Relative),
                                "application/x-www-form-urlencoded",
                                new MemoryStream(Encoding.UTF8.GetBytes(string.Format(@"exeID={0}&wsName={1}",
                                    HttpUtility.UrlEncode(pid),
                                    HttpUtility.UrlEncode(Id)))),
                                new AsyncResultCallback<String>(unregAr =>
                                    {
                                        try
                                        {
                                            // The unregister reply body is not inspected; only a
                                            // failed request counts as an error.
                                            unregAr.GetResult();
                                            ar.SetSuccess();
                                        }
                                        catch (Exception e)
                                        {
                                            ar.SetError(e);
                                        }
                                        finally
                                        {
                                            callback(ar);
                                        }
                                    }), null);
                        }
                        catch (Exception e)
                        {
                            // Covers errors in the PID request, its parsing, or in starting the
                            // POST; errors from the POST response are handled in the inner
                            // callback.
                            ar.SetError(e);
                            callback(ar);
                        }
                    }), null);
        }
    }
}
