/*
 * Polls a target's update progress endpoint and turns the XML it returns into bindable properties
 * for showing a software update or a format action. StartUpdateProgressQuery builds a
 * PollingQueryState whose timer and completion flag let the next request go out only after the
 * interval has passed and the previous response was handled. Each response goes through
 * UpdateProgressInformation, which fills the properties from the CurrentUpdate and LastUpdate
 * elements. Polling continues while an update runs or one is expected. It ends with a call to the
 * caller's callback: after the followed update ends, on a query failure, or through a cancel
 * action query when the last update failed with SIWS_E_INVALIDOPERATION. Property and event
 * notifications go to the UI dispatcher because responses arrive on web request threads.
 */
using NationalInstruments.Config.MAX;
using NationalInstruments.SystemApi;
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Linq;

namespace NationalInstruments.Config.Software.Models
{
    /// <summary>
    /// Object used to maintain all information needed to query the progress of a System Image or software update firmware action.
    /// </summary>
    public class UpdateProgressManager : INotifyPropertyChanged
    {
        /// <summary>
        /// Values of the ActionType attribute that the parse methods compare against;
        /// ParseLastUpdate treats every action type other than software update as a format.
        /// </summary>
        private const string ActionTypeSoftwareUpdate = "softwareupdate";
        private const string ActionTypeFormat = "format";

        /// <summary>
        /// Backing fields for the notifying properties below; each private setter writes only on a
        /// change and then raises PropertyChanged, so bindings see no events for repeated equal
        /// values.
        /// </summary>
        private bool _progressIndeterminate = false;
        private bool _expectingUpdate = false;
        private bool _updateInProgress = false;
        private bool _updateCompleted = false;
        private bool _hasLastUpdateInformation = false;
        private bool _lastUpdateFailed = false;

        /// <summary>
        /// The target's time offset in seconds, taken from the progress document; it is null until
        /// a response carries a parsable TimeOffset, and while it is null ParseTimeStamp returns
        /// stamps unchanged.
        /// </summary>
        private int? _currentTimeOffset = null;

        private SoftwareManagementModel _softwareModel;
        
        /// <summary>
        /// Raw StopTime attribute of the last update, kept unformatted so SetCurrentTimeOffset can
        /// format it again once the offset is known.
        /// </summary>
        private string _lastUpdateStopTime;
        private string _lastUpdateStopTimeStatement;
        /// <summary>
        /// Action type seen on the previous poll of a current update; ParseCurrentUpdate compares
        /// against it so it acts only when the action switches.
        /// </summary>
        private string _currentActionType;
        /// <summary>
        /// Start or stop stamp after it has already gone through ParseTimeStamp.
        /// </summary>
        private string _currentUpdateTimeStamp;
        private string _currentUpdateTimeStatement;
        private string _currentComponent;
        private string _statusId;
        private string _statusArgOne;
        private string _statusArgTwo;

        /// <summary>
        /// Backs ProgressMaximum, so it holds the component count plus one during a software
        /// update, or 1 while waiting, not the count itself.
        /// </summary>
        private uint _totalComponents;
        private uint _componentOrder;

        /// <summary>
        /// Base address of the target; the progress and cancel paths are resolved against it.
        /// </summary>
        private Uri _targetBaseUri;

        public UpdateProgressManager(Uri targetBaseUri, SoftwareManagementModel softwareModel)
        {
            _targetBaseUri = targetBaseUri;
            _softwareModel = softwareModel;
        }

        /// <summary>
        /// Raises no notification. Holds the braced GUID made by SetExpectedUpdate until
        /// ParseCurrentUpdate replaces it with the target's Id for the running update; a LastUpdate
        /// with this Id ends an expected update, and the cancel request sends it as Param1.
        /// </summary>
        public string ExpectedUpdateId { get; set; }

        /// <summary>
        /// True from SetExpectedUpdate until the followed update ends or a reset; while it is true,
        /// a lost connection counts as a reboot and polling continues.
        /// </summary>
        public bool ExpectingUpdate 
        {
            get
            {
                return _expectingUpdate;
            }

            private set
            {
                if (_expectingUpdate != value)
                {
                    _expectingUpdate = value;
                    OnPropertyChanged("ExpectingUpdate");
                }
            }
        }

        /// <summary>
        /// True for the fast indeterminate display: set from SetExpectedUpdate's argument or when a
        /// format action starts, and cleared when a software update takes over or an update ends.
        /// </summary>
        public bool ProgressIndeterminate
        {
            get
            {
                return _progressIndeterminate;
            }

            private set
            {
                if (_progressIndeterminate != value)
                {
                    _progressIndeterminate = value;
                    OnPropertyChanged("ProgressIndeterminate");
                }
            }
        }

        /// <summary>
        /// Set whenever a response has a CurrentUpdate element; cleared at the start of each query
        /// and when the followed update ends.
        /// </summary>
        public bool UpdateInProgress 
        { 
            get
            {
                return _updateInProgress;
            }

            private set
            {
                if (_updateInProgress != value)
                {
                    _updateInProgress = value;
                    OnPropertyChanged("UpdateInProgress");
                }
            }
        }

        /// <summary>
        /// Set when the followed update ends, or when a query fails while an update was followed;
        /// cleared when a new query starts.
        /// </summary>
        public bool UpdateCompleted
        {
            get
            {
                return _updateCompleted;
            }

            private set
            {
                if (_updateCompleted != value)
                {
                    _updateCompleted = value;
                    OnPropertyChanged("UpdateCompleted");
                }
            }
        }

        public bool HasLastUpdateInformation
        {
            get
            {
                return _hasLastUpdateInformation;
            }

            private set
            {
                if (_hasLastUpdateInformation != value)
                {
                    _hasLastUpdateInformation = value;
                    OnPropertyChanged("HasLastUpdateInformation");
                }
            }
        }

        /// <summary>
        /// True when the last update's Result is missing, is not an integer, or is not zero.
        /// </summary>
        public bool LastUpdateFailed
        {
            get
            {
                return _lastUpdateFailed;
            }

            private set
            {
                if (_lastUpdateFailed != value)
                {
                    _lastUpdateFailed = value;
                    OnPropertyChanged("LastUpdateFailed");
                }
            }
        }

        public string LastUpdateStopTimeStatement 
        {
            get
            {
                return _lastUpdateStopTimeStatement;
            }

            private set
            {
                if (_lastUpdateStopTimeStatement != value)
                {
                    _lastUpdateStopTimeStatement = value;
                    OnPropertyChanged("LastUpdateStopTimeStatement");
                }
            }
        }

        public string CurrentUpdateTimeStatement 
        { 
            get
            {
                return _currentUpdateTimeStatement;
            }

            private set
            {
                if (_currentUpdateTimeStatement != value)
                {
                    _currentUpdateTimeStatement = value;
                    OnPropertyChanged("CurrentUpdateTimeStatement");
                }
            }
        }

        /// <summary>
        /// During a software update this is TotalComponents plus one; ParseLastUpdate copies it
        /// into ComponentOrder to fill the bar.
        /// </summary>
        public uint ProgressMaximum 
        { 
            get
            {
                return _totalComponents;
            }

            private set
            {
                if (_totalComponents != value)
                {
                    _totalComponents = value;
                    OnPropertyChanged("ProgressMaximum");
                }
            }
        }

        public string CurrentComponentStatement 
        { 
            get
            {
                return _currentComponent;
            }

            private set
            {
                if (_currentComponent != value)
                {
                    _currentComponent = value;
                    OnPropertyChanged("CurrentComponentStatement");
                }
            }
        }

        public uint ComponentOrder 
        {
            get
            {
                return _componentOrder;
            }

            private set
            {
                if (_componentOrder != value)
                {
                    _componentOrder = value;
                    OnPropertyChanged("ComponentOrder");
                }
            }
        }

        /// <summary>
        /// Holds display text rather than an identifier: a mapped step message, the waiting
        /// placeholder, or a completed or failed statement.
        /// </summary>
        public string StatusId 
        { 
            get
            {
                return _statusId;
            }

            private set
            {
                if (_statusId != value)
                {
                    _statusId = value;
                    OnPropertyChanged("StatusId");
                }
            }
        }

        /// <summary>
        /// StatusArgOne and StatusArgTwo hold the first two Arg values of the component status;
        /// they are empty strings when absent during a software update and null after waiting,
        /// format or end.
        /// </summary>
        public string StatusArgOne 
        {
            get
            {
                return _statusArgOne;
            }

            private set
            {
                if (_statusArgOne != value)
                {
                    _statusArgOne = value;
                    OnPropertyChanged("StatusArgOne");
                }
            }
        }
        public string StatusArgTwo 
        {
            get
            {
                return _statusArgTwo;
            }

            private set
            {
                if (_statusArgTwo != value)
                {
                    _statusArgTwo = value;
                    OnPropertyChanged("StatusArgTwo");
                }
            }
        }

        /// <summary>
        /// Stores the target's offset and, only when no offset was set before, rebuilds both time
        /// statements, because stamps parsed earlier were left unconverted. Example: with no offset
        /// yet, a call with 3600 stores one hour and reformats; a later call with 7200 only stores
        /// the new value.
        /// </summary>
        public void SetCurrentTimeOffset(int offset)
        {
            if (_currentTimeOffset != offset)
            {
                bool initialized = !_currentTimeOffset.HasValue;

                _currentTimeOffset = offset;

                if (initialized)
                {
                    // Update the time statements
                    CurrentUpdateTimeStatement = string.Format(StringLibrary.CurrentUpdateStartTimeStatement, ParseTimeStamp(_currentUpdateTimeStamp));
                    LastUpdateStopTimeStatement = string.Format(LastUpdateFailed ? StringLibrary.LastUpdateFailedTimeStatement : StringLibrary.LastUpdateTimeStatement, ParseTimeStamp(_lastUpdateStopTime));
                }
            }
        }

        /// <summary>
        /// Marks that an update is expected, so polling keeps going and a lost connection reads as
        /// a reboot. This lasts until a LastUpdate whose Id matches ExpectedUpdateId ends it, or
        /// until any LastUpdate arrives after a CurrentUpdate was seen. The id is a fresh GUID in
        /// braced form.
        /// </summary>
        public void SetExpectedUpdate(bool progressIndeterminate)
        {
            ExpectingUpdate = true;
            ExpectedUpdateId = System.Guid.NewGuid().ToString("B");
            ProgressIndeterminate = progressIndeterminate;
        }

        /// <summary>
        /// Clears the expectation and the id, so a following query no longer treats a lost
        /// connection as a reboot.
        /// </summary>
        public void ResetExpectedUpdate()
        {
            ExpectingUpdate = false;
            ProgressIndeterminate = false;
            ExpectedUpdateId = null;
        }

        /// <summary>
        /// Begins a polling cycle that reports through callBack when it ends. UpdateInProgress and
        /// UpdateCompleted are cleared first so the first response decides them; the 500 ms
        /// interval is the minimum gap between requests, not a timeout.
        /// </summary>
        public void StartUpdateProgressQuery(QueryCompletedCallback callBack, object userData)
        {
            PollingQueryState remoteState = new PollingQueryState(callBack, _targetBaseUri, new TimeSpan(0, 0, 0, 0, 500), StartUpdateProgressRequest, userData);

            UpdateInProgress = false;
            UpdateCompleted = false;

            remoteState.Start();
        }

        // Builds the request - Note that this method will be called on the thread.
        private void StartUpdateProgressRequest(PollingQueryState state)
        {
            // Send the request and return to async code
            try
            {
                // Runs once per pass from PollingQueryState.Start; a WebException thrown here ends
                // polling through the failure path instead of waiting for a response.
                state.WebRequestObject.BeginGetResponse(StartUpdateProgressQuery_ResponseCallback, state);
            }
            catch (WebException wex)
            {
                HandleUpdateProgressQueryFailure(state, QueryErrorCode.WebError, wex);
            }
        }

        // Handles the response for the submit updates query
        private void StartUpdateProgressQuery_ResponseCallback(IAsyncResult asyncResult)
        {
            // The state handed to BeginGetResponse comes back as AsyncState, carrying the request
            // object and the polling flags.
            PollingQueryState state = (PollingQueryState)asyncResult.AsyncState;

            try
            {
                WebResponse response = state.WebRequestObject.EndGetResponse(asyncResult);

                // A null response stream makes the StreamReader constructor throw
                // ArgumentNullException, which the handler below treats like no answer.
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    UpdateProgressInformation(state, reader.ReadToEnd());
                }
            }
            catch (WebException webEx)
            {
                // 502 and 404 here, or no answer at all, mean the device went offline. During an
                // update that means a reboot, so polling continues.
                HttpWebResponse errorResponse = webEx.Response as HttpWebResponse;
                // Without an HttpWebResponse there was no answer at all, so statusCode stays null.
                HttpStatusCode? statusCode = errorResponse == null ? (HttpStatusCode?)null : errorResponse.StatusCode;

                // The existence of these values indicates that the device has lost its connection
                if (statusCode == null || statusCode == HttpStatusCode.BadGateway || statusCode == HttpStatusCode.NotFound)
                {
                    if (UpdateInProgress || ExpectingUpdate)
                    {
                        // Reboot
                        HandleReboot(state);
                    }
                    else
                    {
                        HandleUpdateProgressQueryFailure(state, QueryErrorCode.WebError, webEx);
                    }
                }
                else
                {
                    // Any other status code, or an offline target while nothing is followed, ends
                    // polling with a web error.
                    HandleUpdateProgressQueryFailure(state, QueryErrorCode.WebError, webEx);
                }
            }
            catch (ArgumentNullException)
            {
                // Treated like no answer: a reboot while an update is followed, otherwise a
                // failure with WebRequestNoResponse.
                if (UpdateInProgress || ExpectingUpdate)
                {
                    HandleReboot(state);
                }
                else
                {
                    HandleUpdateProgressQueryFailure(state, QueryErrorCode.WebRequestNoResponse, null);
                }
            }
        }

        /// <summary>
        /// Treats a lost connection during a followed update as a reboot. On the first pass it
        /// shows the waiting state unless progress was already seen, and raises
        /// UpdateProgressChecked as a successful first response does.
        /// </summary>
        private void HandleReboot(PollingQueryState state)
        {
            if (state.IsFirstPollingPass)
            {
                // Handle this for the first pass - in which case 
                // if we haven't already fast-poll detected that the update process
                // is being run, setting this option here will mean that we handle
                // the update progress label being updated before that is detected
                if (!UpdateInProgress)
                {
                    SetUpAsWaiting();
                }

                OnUpdateProgressChecked();
            }

            // Always marks the pass done, so polling continues until the target answers again.
            state.SetQueryCompleted();
        }

        // Can be called from the polling thread or async code
        private void SetUpAsWaiting()
        {
            // Empties the bar (maximum 1, order 0) and clears the component and time texts, so
            // nothing from an earlier update remains beside the waiting placeholder.
            CurrentUpdateTimeStatement = null;
            CurrentComponentStatement = null;
            ProgressMaximum = 1;
            ComponentOrder = 0;

            StatusId = StringLibrary.WaitingForTargetPlaceholderText;
            StatusArgOne = null;
            StatusArgTwo = null;
        }

        // Can be called from the polling thread or async code
        private void UpdateProgressInformation(PollingQueryState state, string response)
        {
            try
            {
                // Stays null unless a LastUpdate element with an integer Result is present; the
                // cancel decision below depends on it.
                int? lastUpdateErrorCode = null;

                // The progress document holds the update under way, if any, and the last one that
                // ended, with the target's time offset.
                XElement progressElement = XDocument.Parse(response).Root;
                XElement currentElement = progressElement.Element("CurrentUpdate");
                XElement lastElement = progressElement.Element("LastUpdate");
                int timeOffset;
                // Applied before the update elements are parsed so their stamps are converted; a
                // missing or non-integer TimeOffset leaves the stored offset as it is.
                if (int.TryParse((string)progressElement.Attribute("TimeOffset"), out timeOffset))
                {
                    SetCurrentTimeOffset(timeOffset);
                }

                if (lastElement != null)
                {
                    // Parsed on every response that has a LastUpdate, even one that ended before
                    // this query began, so HasLastUpdateInformation can show it.
                    LastUpdateFailed = CheckLastUpdateForFailure(lastElement, out lastUpdateErrorCode);
                    _lastUpdateStopTime = (string)lastElement.Attribute("StopTime");
                    LastUpdateStopTimeStatement = string.Format(LastUpdateFailed ? StringLibrary.LastUpdateFailedTimeStatement : StringLibrary.LastUpdateTimeStatement, ParseTimeStamp(_lastUpdateStopTime));
                    HasLastUpdateInformation = true;
                }

                if (currentElement != null)
                {
                    // Set before ParseCurrentUpdate because that method reads it.
                    UpdateInProgress = true;
                    ParseCurrentUpdate(currentElement);
                }
                else if (lastElement != null && (UpdateInProgress || (ExpectingUpdate && (string)lastElement.Attribute("Id") == ExpectedUpdateId)))
                {
                    // The update that was followed has ended.
                    UpdateInProgress = false;
                    // Example: SetExpectedUpdate made id G, and a response with only a LastUpdate
                    // whose Id is G ends the update here; a LastUpdate with another Id leaves
                    // ExpectingUpdate true, and polling goes on.
                    ExpectingUpdate = false;
                    UpdateCompleted = true;
                    ParseLastUpdate(lastElement, lastUpdateErrorCode);
                }

                // First pass only: the service is reported reachable and UpdateProgressChecked is
                // raised; SetQueryCompleted clears IsFirstPollingPass afterwards.
                if (state.IsFirstPollingPass)
                {
                    // We have communication
                    _softwareModel.SetIsSiwsAvailable(QueryErrorCode.None, null);

                    OnUpdateProgressChecked();
                }

                // Only SetQueryCompleted schedules another request; the other branch lets polling
                // stop.
                if (UpdateInProgress || ExpectingUpdate)
                {
                    // Repoll
                    state.SetQueryCompleted();
                }
                else
                {
                    // This is necessary in the case cancelling a failed update
                    if (UpdateCompleted && LastUpdateFailed && lastUpdateErrorCode == (int)HRESULT.SIWS_E_INVALIDOPERATION)
                    {
                        // Start the cancel action query
                        // This query will start a new update in the client, so the current query needs not to care
                        StartCancelActionQuery(state.QueryCallback, state.UserData);
                    }
                    else
                    {
                        // Normal end: the expectation is cleared before the callback, so the
                        // caller sees a settled state.
                        ResetExpectedUpdate();
                        // The callback will handle whether or not to show the (update in progress) message
                        state.QueryCallback(new QueryCompletedArgs(state, QueryErrorCode.None));
                    }
                }
            }
            catch (XmlException ex)
            {
                // Malformed XML ends polling with a parser error.
                HandleUpdateProgressQueryFailure(state, QueryErrorCode.ParserGeneral, ex);
            }
        }

        /// <summary>
        /// Fills the progress fields from a CurrentUpdate element. Its Id replaces
        /// ExpectedUpdateId, so a later LastUpdate and the cancel request use the target's own id.
        /// A software update sets the bar and texts from its Component element; a format shows an
        /// indeterminate bar with a fixed status. _currentActionType remembers the action for the
        /// next poll.
        /// </summary>
        private void ParseCurrentUpdate(XElement currentElement)
        {
            string actionType = (string)currentElement.Attribute("ActionType");

            ExpectedUpdateId = (string)currentElement.Attribute("Id");

            // Stored already formatted, and then used in the start-time statement.
            _currentUpdateTimeStamp = ParseTimeStamp((string)currentElement.Attribute("StartTime"));
            CurrentUpdateTimeStatement = string.Format(StringLibrary.CurrentUpdateStartTimeStatement, _currentUpdateTimeStamp);

            if (actionType == ActionTypeSoftwareUpdate)
            {
                // The caller sets UpdateInProgress to true first, so this fires whenever the
                // action has just switched to software update, including the first poll this
                // manager sees.
                if (UpdateInProgress && actionType != _currentActionType)
                {
                    // Turn off fast indeterminate display
                    ProgressIndeterminate = false;
                }

                uint totalComponentsInt;

                XElement softwareUpdateElement = currentElement.Element("SoftwareUpdate");

                // A missing or unparsable count leaves 0, which gives a maximum of 1.
                uint.TryParse((string)softwareUpdateElement.Attribute("TotalComponents"), out totalComponentsInt);

                // Add 1 to the maximum to signify that there is firmware action after the last component - deployment
                ProgressMaximum = totalComponentsInt + 1;

                XElement componentElement = softwareUpdateElement.Element("Component");

                uint componentOrderInt;
                // The same holds for Order: with no Component element or no Order, the order is 0.
                uint.TryParse(componentElement == null ? null : (string)componentElement.Attribute("Order"), out componentOrderInt);

                ComponentOrder = componentOrderInt;

                // TotalComponents 3 gives ProgressMaximum 4, and the text shows the order out of
                // 3, not 4. Without a Component element there is no component to name.
                CurrentComponentStatement = componentElement == null ? null : string.Format(StringLibrary.CurrentComponentWithOrderStatement,
                    (string)componentElement.Attribute("Title"), ComponentOrder, ProgressMaximum - 1);

                XElement statusElement = componentElement ==  null ? null : componentElement.Element("Status");

                // An unknown or missing status id maps to an empty string.
                StatusId = MapStatusIdToMessage(statusElement == null ? null : (string)statusElement.Attribute("Id"));

                // Get the args
                var args = statusElement == null ? new string[0] : (from argElement in statusElement.Elements("Arg") select argElement.Value).ToArray();

                StatusArgOne = args.Length > 0 ? args[0] : string.Empty;
                StatusArgTwo = args.Length > 1 ? args[1] : string.Empty;
            }
            else if (actionType == ActionTypeFormat)
            {
                // Fields are cleared only on the switch into format; later format polls set only
                // StatusId again.
                if (actionType != _currentActionType)
                {
                    ProgressIndeterminate = true;

                    // Set this to empty, to make sure there are no remnants from a firmware action
                    CurrentComponentStatement = null;
                    StatusArgOne = null;
                    StatusArgTwo = null;
                }

                StatusId = StringLibrary.FormatInProgressStatement;
            }

            _currentActionType = actionType;
        }

        // Returns the default error message if it cannot map the status id
        private string MapStatusIdToMessage(string statusId)
        {
            // Maps the target's step ids to display messages; matching is exact and
            // case-sensitive, and any other value, null included, gives an empty string.
            switch (statusId)
            {
                case "SIWS_COPY_FILE":
                    return StringLibrary.SIWSCopyFile;

                case "SIWS_COPY_SCRIPTS":
                    return StringLibrary.SIWSCopyScripts;

                case "SIWS_CREATE_SYMLINK":
                    return StringLibrary.SIWSCreateSymLink;

                case "SIWS_DELETE_COMPONENT":
                    return StringLibrary.SIWSDeleteComponent;

                case "SIWS_DELETE_DIRECTORY":
                    return StringLibrary.SIWSDeleteDirectory;

                case "SIWS_DELETE_FILE":
                    return StringLibrary.SIWSDeleteFile;

                case "SIWS_DELETE_SCRIPTS":
                    return StringLibrary.SIWSDeleteScripts;

                case "SIWS_DELETE_SYMLINK":
                    return StringLibrary.SIWSDeleteSymlink;

                case "SIWS_DOWNLOAD":
                    return StringLibrary.SIWSDownload;

                case "SIWS_DOWNLOAD_RETRY":
                    return StringLibrary.SIWSDownloadRetry;

                case "SIWS_INITIALIZE":
                    return StringLibrary.SIWSInitialize;

                case "SIWS_INST_PROCESS_COMPONENT":
                    return StringLibrary.SIWSInstallComponent;

                case "SIWS_RUN_SCRIPT":
                    return StringLibrary.SIWSRunScript;

                case "SIWS_UINST_PROCESS_COMPONENT":
                    return StringLibrary.SIWSUninstallComponent;

                case "SIWS_UNPACK":
                    return StringLibrary.SIWSUnpack;

                case "SIWS_UPDATE_INI":
                    return StringLibrary.SIWSUpdateINI;

                default:
                    return string.Empty;        
             }
        }

        /// <summary>
        /// Fills the fields for an update that has ended. For a failed software update: no code
        /// gives the plain failure text, and a code with an mxSysErrorCode and a message shows that
        /// message. A mapped code without a message shows the mapped number, and an unmapped code
        /// shows the raw number.
        /// </summary>
        private void ParseLastUpdate(XElement lastElement, int? lastUpdateErrorCode)
        {
            string actionType = (string)lastElement.Attribute("ActionType");

            // Reuses _currentUpdateTimeStamp and the current time statement for the stop time, so
            // the display shows when the update ended.
            _currentUpdateTimeStamp = ParseTimeStamp((string)lastElement.Attribute("StopTime"));
            CurrentUpdateTimeStatement = string.Format(StringLibrary.CurrentUpdateEndTimeStatement, _currentUpdateTimeStamp);

            if (actionType == ActionTypeSoftwareUpdate)
            {
                XElement componentElement = lastElement.Element("Component");
                CurrentComponentStatement = componentElement == null ? 
                    null : string.Format(StringLibrary.CurrentComponentStatement, (string)componentElement.Attribute("Title"));

                if (!LastUpdateFailed)
                {
                    StatusId = StringLibrary.UpdateCompletedStatement;
                }
                else
                {
                    if (!lastUpdateErrorCode.HasValue)
                    {
                        StatusId = StringLibrary.UpdateFailedStatement;
                    }
                    else
                    {
                        mxSysErrorCode sysError;

                        // Map the error code into the mxSysErrorCode
                        if (_softwareModel.TryMapResultToMxSysErrorCode(lastUpdateErrorCode.Value, out sysError))
                        {
                            // Map the mxSysErrorCode to a message
                            string sysErrorMessage;

                            if (_softwareModel.TryMapMxSysErrorCodeToMessage(sysError, out sysErrorMessage))
                            {
                                StatusId = StringLibrary.UpdateFailedWithMsgStatement + " " + sysErrorMessage;
                            }
                            else
                            {
                                StatusId = string.Format(StringLibrary.UpdateFailedWithCodeStatement, (int)sysError);
                            }
                        }
                        else
                        {
                            StatusId = string.Format(StringLibrary.UpdateFailedWithCodeStatement, lastUpdateErrorCode);
                        }
                    }
                }
            }
            else
            {
                // Every action type other than software update is reported as a format.
                if (!LastUpdateFailed)
                {
                    StatusId = StringLibrary.FormatCompletedStatement;
                }
                else
                {
                    StatusId = StringLibrary.FormatFailedStatement;
                }

                CurrentComponentStatement = null;
            }

            ProgressIndeterminate = false;
            // Setting the order to the maximum fills the bar, for example 4 of 4 when there were
            // three components.
            ComponentOrder = ProgressMaximum;

            CurrentComponentStatement = null;
            StatusArgOne = null;
            StatusArgTwo = null;
        }

        /// <summary>
        /// Returns false only for Result 0. Examples: "0" gives false and code 0; "5" gives true
        /// and code 5; a missing or non-integer Result gives true and a null code, so
        /// ParseLastUpdate shows the plain failure text.
        /// </summary>
        private bool CheckLastUpdateForFailure(XElement lastElement, out int? lastUpdateErrorCode)
        {
            // Determine if the last update resulted in a failure
            string resultAttributeValue = (string)lastElement.Attribute("Result");
            int updateResult;

            if (int.TryParse(resultAttributeValue, out updateResult))
            {
                lastUpdateErrorCode = updateResult;

                if (updateResult == 0)
                {
                    return false;
                }
            }
            else
            {
                lastUpdateErrorCode = null;
            }

            return true;
        }

        /// <summary>
        /// Turns a target stamp into short local date and time text ("g" format). The last
        /// space-separated token is dropped, the rest is parsed, and the stored offset in seconds
        /// is attached before converting. Example: offset 3600 means UTC+1, so 10:00 becomes that
        /// moment in local time. Otherwise the text comes back as given.
        /// </summary>
        private string ParseTimeStamp(string timeStamp)
        {
            if (_currentTimeOffset.HasValue && timeStamp != null)
            {
                timeStamp = timeStamp.TrimEnd();
                int lastSpace = timeStamp.LastIndexOf(" ");
                DateTime timeStampWithoutOffset;

                if (DateTime.TryParse(timeStamp.Remove(lastSpace), out timeStampWithoutOffset))
                {
                    DateTimeOffset timeStampWithOffset = new DateTimeOffset(timeStampWithoutOffset, new TimeSpan(0, 0, _currentTimeOffset.Value));

                    // Update Time is in local time, thus we must convert it
                    return timeStampWithOffset.ToLocalTime().ToString("g");
                }
            }

            return timeStamp;
        }

        // Can be called from the polling thread or async code
        private void HandleUpdateProgressQueryFailure(PollingQueryState state, QueryErrorCode errorCode, Exception ex)
        {
            // Finish the update
            if (UpdateInProgress || ExpectingUpdate)
            {
                // A followed update is marked completed; because nothing here calls
                // SetQueryCompleted, polling ends with this failure.
                UpdateCompleted = true;
            }

            if (state.IsFirstPollingPass)
            {
                // Only on the first pass is the error passed to the software model as the
                // service's availability.
                _softwareModel.SetIsSiwsAvailable(errorCode, ex);

                OnUpdateProgressChecked();
            }
            
            // The callback handles showing an appropriate error message
            ResetExpectedUpdate();
            state.QueryCallback(new QueryCompletedArgs(state, errorCode, null, ex));
        }

        // Called in the async thread if an update with failure is detected and we need to cancel the failed update
        private void StartCancelActionQuery(QueryCompletedCallback callback, object userData)
        {
            // A plain QueryState: the cancel request is sent once, not polled, and it ends by
            // calling the original caller's callback.
            QueryState state = new QueryState(callback, userData);

            try
            {
                // Build the request
                string submitSimpleActionUriTail = "/siws/cancelaction?Param1=" + ExpectedUpdateId;
                // Param1 is the id of the failed update, as last set by ParseCurrentUpdate or
                // SetExpectedUpdate.
                state.WebRequestObject = ExternalHostApp.Current.Authenticator.CreateWebRequest(new Uri(_targetBaseUri, submitSimpleActionUriTail));
                // The software model makes this a form-encoded POST before it is sent.
                _softwareModel.SetupHTTPRequestAsPost(state.WebRequestObject, "application/x-www-form-urlencoded");

                state.WebRequestObject.BeginGetResponse(CancelActionQuery_ResponseCallback, state);
            }
            catch (WebException)
            {
                // Just fail silently - The cancel operation doesn't really matter!
                HandleCancelActionQueryFailure(state);
            }
        }

        // Handles the response for the cancel action query
        private void CancelActionQuery_ResponseCallback(IAsyncResult asyncResult)
        {
            QueryState state = (QueryState)asyncResult.AsyncState;

            try
            {
                WebResponse response = state.WebRequestObject.EndGetResponse(asyncResult);

                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    // The body is read fully and checked for a Result of 0.
                    CheckActionQueryResult(state, reader.ReadToEnd());
                }
            }
            catch (WebException)
            {
                // Any web failure ends with QueryResult, the same code as a non-zero result.
                HandleCancelActionQueryFailure(state);
            }
            catch (ArgumentNullException)
            {
                HandleCancelActionQueryFailure(state);
            }
        }

        /// <summary>
        /// The root element's Result attribute must be the integer 0 for success; anything else, or
        /// unparsable XML, reports QueryResult.
        /// </summary>
        private void CheckActionQueryResult(QueryState state, string response)
        {
            try
            {
                XDocument responseDoc = XDocument.Parse(response);
                XElement root = responseDoc.Root;

                string resultAttributeValue = (string)root.Attribute("Result");
                int resultValue;

                // The cancel action query must return a 0 result
                if (int.TryParse(resultAttributeValue, out resultValue) && resultValue == 0)
                {
                    state.QueryCallback(new QueryCompletedArgs(state, QueryErrorCode.None));
                }
                else
                {
                    // Pass in a different error code to signify in the dialog region a different problem from what is reported in the update progress
                    state.QueryCallback(new QueryCompletedArgs(state, QueryErrorCode.QueryResult));
                }
            }
            catch (XmlException)
            {
                // Pass in a different error code to signify in the dialog region a different problem from what is reported in the update progress
                state.QueryCallback(new QueryCompletedArgs(state, QueryErrorCode.QueryResult));
            }
        }

        /// <summary>
        /// Unlike CheckActionQueryResult, this path clears the expectation before it reports.
        /// </summary>
        private void HandleCancelActionQueryFailure(QueryState state)
        {
            ResetExpectedUpdate();
            
            // Don't display an error message if this fails, just display the last failed update
            state.QueryCallback(new QueryCompletedArgs(state, QueryErrorCode.QueryResult));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the event directly when already on the UI thread and posts it there otherwise,
        /// because setters run on web response threads; a posted handler reads the property when it
        /// runs, which may be a newer value.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                if (System.Windows.Deployment.Current.Dispatcher.CheckAccess())
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
                else
                {
                    System.Windows.Deployment.Current.Dispatcher.BeginInvoke(PropertyChanged, this, new PropertyChangedEventArgs(propertyName));
                }
            }
        }

        public delegate void UpdateProgressCheckedHandler(object sender, EventArgs args);

        /// <summary>
        /// Raised on the first polling pass of a query, once a response, a reboot or a failure has
        /// been seen; like PropertyChanged it is marshalled to the UI thread.
        /// </summary>
        public event UpdateProgressCheckedHandler UpdateProgressChecked;

        private void OnUpdateProgressChecked()
        {
            if (UpdateProgressChecked != null)
            {
                if (System.Windows.Deployment.Current.Dispatcher.CheckAccess())
                {
                    UpdateProgressChecked(this, new EventArgs());
                }
                else
                {
                    System.Windows.Deployment.Current.Dispatcher.BeginInvoke(UpdateProgressChecked, this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// One polling cycle. ResetAndRestart sends the next request only after the timer has
        /// stopped and the current response was handled. Example with 500 ms: a response at 200 ms
        /// posts ResetAndRestart, which does nothing while the timer runs, and the tick at 500 ms
        /// restarts; a response at 800 ms restarts through its own posted call.
        /// </summary>
        private class PollingQueryState : QueryState
        {
            private DispatcherTimer _timer;
            private Uri _targetProgressUri;

            public delegate void TimedQueryStartRequestCallback(PollingQueryState state);

            private TimedQueryStartRequestCallback _startRequestCallback;

            /// <summary>
            /// Guards QueryCompleted and IsFirstPollingPass, which the timer tick and the response
            /// thread can both change.
            /// </summary>
            private object _thisLock;

            public PollingQueryState(QueryCompletedCallback callBack, Uri targetBaseUri, TimeSpan maximumFrequency, TimedQueryStartRequestCallback startRequestCallback, object userData)
                : base(callBack, userData)
            {
                // Stays true until the first SetQueryCompleted, so the first-pass handling runs
                // once per cycle.
                this.IsFirstPollingPass = true;
                // The leading slash makes this path replace any path on the base address.
                _targetProgressUri = new Uri(targetBaseUri, "/siws/progress/");
                _startRequestCallback = startRequestCallback;
                _thisLock = new object();

                // A DispatcherTimer ticks on the UI dispatcher.
                _timer = new DispatcherTimer();
                _timer.Interval = maximumFrequency;
                _timer.Tick += Timer_Tick;
            }

            public bool QueryCompleted { get; private set; }

            /// <summary>
            /// The timer stops itself on each tick, so a stopped timer means the interval has
            /// passed.
            /// </summary>
            public bool TimeExpired
            {
                get
                {
                    return !_timer.IsEnabled;
                }
            }

            public bool IsFirstPollingPass { get; private set; }

            public void SetQueryCompleted()
            {
                lock (_thisLock)
                {
                    IsFirstPollingPass = false;
                    QueryCompleted = true;

                    // Posted to the UI dispatcher because ResetAndRestart reads and restarts the
                    // DispatcherTimer, which belongs to that thread.
                    Deployment.Current.Dispatcher.BeginInvoke(ResetAndRestart);
                }
            }

            public void Start()
            {
                // A new request object is built for every pass, since a web request can be sent
                // only once.
                WebRequestObject = ExternalHostApp.Current.Authenticator.CreateWebRequest(_targetProgressUri);
                // The timer starts before the request, so the gap is measured from the time of
                // sending.
                _timer.Start();
                _startRequestCallback(this);
            }

            private void Timer_Tick(object sender, EventArgs e)
            {
                lock (_thisLock)
                {
                    // Stopping the timer is what TimeExpired reports as the interval having
                    // passed.
                    _timer.Stop();
                    ResetAndRestart();
                }
            }

            private void ResetAndRestart()
            {
                // Both conditions are needed; each of the two callers supplies one of them.
                if (TimeExpired && QueryCompleted)
                {
                    QueryCompleted = false;
                    Start();
                }
            }
        }
    }
}
