/*
 * Implements a child window for building and sending one test HTTP request to a single web method
 * of a web service, then showing a readable summary of both the request and the reply. The window
 * exposes bindable properties for terminals, body or query text, an optional file, custom headers
 * and credentials, and commands that act on them. Submit follows a chain of asynchronous steps:
 * optional login, then request creation, optional body upload, then reading the response. Each
 * step either hands off to the next or stops by setting the shared AsyncResult and invoking the
 * callback. Results are pushed into Request and Response on the UI dispatcher, and a TaskCounter
 * drives IsBusy while a submission is running.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using NationalInstruments.Security.Authentication.Client;
using WebServicesManagement.Localization;
using WebServicesManagement.Resources;
using WebServicesManagement.ViewModels;

namespace WebServicesManagement.Views
{
    public partial class InvokeWindow : ChildWindow, INotifyPropertyChanged
    {
        #region Legacy User Defined Types: Header

        /// <summary>
        /// Holds one user-entered request header as a name/value pair for the headers grid. Bad
        /// input is rejected by throwing ValidationException from the setters, so the stored value
        /// keeps its last accepted content.
        /// </summary>
        public class Header
        {
            /// <summary>
            /// Starts out null, so a freshly added Header has no name until the grid's name cell is
            /// committed.
            /// </summary>
            private string _headerName;

            /// <summary>
            /// Trims the incoming name and then requires it to be non-blank and free of separators
            /// and control characters. For example, " X-Trace " is stored as "X-Trace", while
            /// "Content Type" fails on the space and "a:b" fails on the colon. The change check
            /// runs before trimming, so a value equal to the stored name is not validated again.
            /// </summary>
            [Display(ResourceType = typeof(StringLibrary), Name = "HeaderColumnHeader")]
            public string HeaderName
            {
                get { return _headerName; }
                set
                {
                    if (value != _headerName)
                    {
                        value = value.Trim();
                        if (string.IsNullOrWhiteSpace(value))
                        {
                            throw new ValidationException(StringLibrary.EmptyHeaderErrorMessage);
                        }
                        if (!IsValidHeader(value))
                        {
                            throw new ValidationException(StringLibrary.InvalidHeaderErrorMessage);
                        }
                        _headerName = value;
                    }
                }
            }

            /// <summary>
            /// Walks every character and rejects the name at the first separator or control
            /// character; an empty string passes here, so blank names are caught by the callers'
            /// whitespace checks.
            /// </summary>
            private bool IsValidHeader(string h)
            {
                var chars = h.ToCharArray();
                foreach (var c in chars)
                {
                    if (IsSeparator(c) || IsControlChar(c))
                    {
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Treats codes 0 to 31 and 127 (DEL) as control characters, so a tab or line break
            /// inside a name or value is rejected.
            /// </summary>
            private bool IsControlChar(char c)
            {
                return (c < 32 || c == 127);
            }

            /// <summary>
            /// Lists the characters that may not appear in an HTTP header name token. Tab is not
            /// listed because IsControlChar already catches it.
            /// </summary>
            private bool IsSeparator(char c)
            {
                switch (c)
                {
                    case ' ':
                    case '"':
                    case '(':
                    case ')':
                    case ',':
                    case '/':
                    case ':':
                    case ';':
                    case '<':
                    case '=':
                    case '>':
                    case '?':
                    case '@':
                    case '[':
                    case '\\':
                    case ']':
                    case '{':
                    case '}':
                        {
                            return true;
                        }
                }
                return false;
            }

            /// <summary>
            /// Re-checks the stored name with the same rules as the setter; a Header whose name was
            /// never set returns false.
            /// </summary>
            public bool IsValid()
            {
                return !string.IsNullOrWhiteSpace(_headerName) && IsValidHeader(_headerName);
            }

            private string _value;

            /// <summary>
            /// Applies the same trim and non-blank rule as the name, but only forbids control
            /// characters, so spaces, colons and other separators are allowed inside a value. For
            /// example, " text/html; q=0.9 " is stored as "text/html; q=0.9".
            /// </summary>
            [Display(ResourceType = typeof(StringLibrary), Name = "HeaderValueColumnHeader")]
            public string Value
            {
                get { return _value; }
                set
                {
                    if (_value != value)
                    {
                        value = value.Trim();
                        if (string.IsNullOrWhiteSpace(value))
                        {
                            throw new ValidationException(StringLibrary.EmptyHeaderErrorMessage);
                        }
                        if (!IsValidValue(value))
                        {
                            throw new ValidationException(StringLibrary.NoControlCharactersErrorMessage);
                        }
                        _value = value;
                    }
                }
            }

            /// <summary>
            /// Returns false at the first control character. Like IsValidHeader, it accepts an
            /// empty string, which the setter has already ruled out.
            /// </summary>
            private bool IsValidValue(string v)
            {
                var chars = v.ToCharArray();
                foreach (var c in chars)
                {
                    if (IsControlChar(c))
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        #endregion Legacy User Defined Types

        #region PropertyChanged Notification

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion PropertyChanged Notification

        #region TaskCounter
        
        /// <summary>
        /// Backs IsBusy. The constructor writes it directly so that no notification fires before
        /// the bindings exist.
        /// </summary>
        private bool _IsBusy;

        /// <summary>
        /// Mirrors the task counter's busy state for the UI. TcBusyStatusChanged is the only place
        /// in this window that sets it.
        /// </summary>
        public bool IsBusy
        {
            get { return _IsBusy; }
            set
            {
                if (value != _IsBusy)
                {
                    _IsBusy = value;
                    OnPropertyChanged("IsBusy");
                }
            }
        }

        /// <summary>
        /// Counts running submissions. SubmitCommand calls BeginTask before sending and EndTask on
        /// the dispatcher when the callback finishes, and its BusyStatusChanged event feeds IsBusy.
        /// </summary>
        private Models.TaskCounter _TaskCounter;
        
        #endregion TaskCounter

        #region Instance Data

        /// <summary>
        /// Holds the service and method chosen by the caller. Their Id, mapping, HTTP method and
        /// application server settings supply the URL, port, scheme and content mode for every
        /// request.
        /// </summary>
        private Models.WebService _webService;
        private Models.WebMethod _webMethod;

        #region Pivot: (Parameter, Request and Response)

        private int _selectedTabIndex;

        public int SelectedTabIndex
        {
            get { return _selectedTabIndex; }
            set
            {
                if (_selectedTabIndex != value)
                {
                    _selectedTabIndex = value;
                    OnPropertyChanged("SelectedTabIndex");
                }
            }
        }

        private bool _showTerminalsTab;

        /// <summary>
        /// Clearing the flag also moves the selection to tab index 1. The getter is read by
        /// GetRequestText to decide whether terminals are listed.
        /// </summary>
        public bool ShowTerminalsTab
        {
            get { return _showTerminalsTab; }
            set
            {
                if (!value)
                {
                    SelectedTabIndex = 1;
                }
                _showTerminalsTab = value;
            }
        }

        /// <summary>
        /// Holds the terminal entries the user fills in. GetURLFromTerminalValues turns them into
        /// the URL part of the request path, and GetRequestText echoes each name and value.
        /// </summary>
        public List<Models.UrlMapping.Terminal> Terminals { get; set; }

        #endregion Pivot: (Parameter, Request and Response)

        #region: Main Tab - Parameter: (Content and Content-Type)

        /// <summary>
        /// True for every HTTP method except an exact "GET" or "DELETE". When true, ContentText or
        /// the selected file is sent as the body; otherwise ContentText becomes the query string.
        /// The comparison is case-sensitive, so "get" would count as a method with a body.
        /// </summary>
        public bool EnableContent { get; set; }

        private string _contentType;

        public string ContentType
        {
            get { return _contentType; }
            set
            {
                if (_contentType != value)
                {
                    _contentType = value;
                    OnPropertyChanged("ContentType");
                }
            }
        }

        /// <summary>
        /// Holds the sorted, non-empty lines of the MIME type resource that the constructor builds
        /// for choosing the Content-Type.
        /// </summary>
        public List<string> ContentTypesList { get; set; }

        private string _contentText;

        /// <summary>
        /// Holds the body text, the query string, or a read-only preview of the selected file,
        /// depending on EnableContent and FileSelected.
        /// </summary>
        public string ContentText
        {
            get { return _contentText; }
            set
            {
                if (_contentText != value)
                {
                    _contentText = value;
                    OnPropertyChanged("ContentText");
                }
            }
        }

        private bool _fileSelected;

        /// <summary>
        /// When true, MakeRequest sends the file stream instead of ContentText. This takes priority
        /// even if ContentText holds a preview.
        /// </summary>
        public bool FileSelected
        {
            get { return _fileSelected; }
            set
            {
                if (_fileSelected != value)
                {
                    _fileSelected = value;
                    OnPropertyChanged("FileSelected");
                }
            }
        }

        /// <summary>
        /// Derived from _fileInfo, so it has no backing field. It returns an empty string when no
        /// file is chosen, and the FileInfo setter raises its change notification.
        /// </summary>
        public string FileName
        {
            get
            {
                if (_fileInfo != null)
                {
                    return _fileInfo.Name;
                }
                return string.Empty;
            }
        }

        private FileInfo _fileInfo;

        /// <summary>
        /// Raises notifications for both FileInfo and FileName because FileName is computed from
        /// this value.
        /// </summary>
        public FileInfo FileInfo
        {
            get
            {
                return _fileInfo;
            }
            set
            {
                if (value != _fileInfo)
                {
                    _fileInfo = value;
                    OnPropertyChanged("FileInfo");
                    OnPropertyChanged("FileName");
                }
            }
        }

        /// <summary>
        /// Stores the last key passed to ContentDescription ("QueryString", "PostContent" or
        /// "FilePreview"), while _contentDescriptionText stores the localized text that is bound to
        /// the UI.
        /// </summary>
        private string _contentDescription;

        private string _contentDescriptionText;

        /// <summary>
        /// Accepts only the three keys and exposes the matching localized description. Any other
        /// key throws before either field changes. The change check compares against the stored
        /// key, not against the text the getter returns.
        /// </summary>
        public string ContentDescription
        {
            get { return _contentDescriptionText; }
            set
            {
                if (_contentDescription != value)
                {
                    if (value.Equals("QueryString"))
                    {
                        _contentDescriptionText = StringLibrary.QueryStringDescription;
                    } 
                    else if (value.Equals("PostContent"))
                    {
                        _contentDescriptionText = StringLibrary.PostContentDescription;
                    }
                    else if (value.Equals("FilePreview"))
                    {
                        _contentDescriptionText = StringLibrary.FilePreviewDescription;
                    }
                    else
                    {
                        throw new Exception("Invalid content description.");
                    }

                    _contentDescription = value;
                    OnPropertyChanged("ContentDescription");
                }
            }
        } 

        #region: Event Handlers for Content UI State

        /// <summary>
        /// Selects tab index 3. Submit calls this before filling Request and Response.
        /// </summary>
        private void SelectRequestResponseTab()
        {
            SelectedTabIndex = 3;
        }

        #endregion Event Handlers for Content UI State

        #endregion: Main Tab - Parameter: (Content and Content-Type)


        #region: Headers Tab

        /// <summary>
        /// Headers listed here are written into the outgoing request in list order, and are also
        /// echoed by GetRequestText. Add and Remove commands are the only code here that changes
        /// the list.
        /// </summary>
        public BulkObservableCollection<Header> Headers { get; private set; }

        private bool _headersSelected;

        #endregion Headers Tab


        #region: Credentials Tab

        /// <summary>
        /// Passed to the authenticator only when UseCredentials is true. The request summary shows
        /// the username, and the password appears only as "*".
        /// </summary>
        public string Username { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// Set once in the constructor from whether the application server reports SSL as
        /// available.
        /// </summary>
        public bool EnableHttps { get; private set; }

        /// <summary>
        /// When true, MakeRequest switches the scheme to https and the port to the server's SSL
        /// port, and GetRequestText reports that same port.
        /// </summary>
        public bool UseHttps { get; set; }

        private bool _useCredentials;

        /// <summary>
        /// Decides whether MakeRequest logs in through MakeRequest_LogIn before creating the
        /// request, or creates it directly.
        /// </summary>
        public bool UseCredentials
        {
            get { return _useCredentials; }
            set
            {
                if (_useCredentials != value)
                {
                    _useCredentials = value;
                    OnPropertyChanged("UseCredentials");
                }
            }
        }

        #endregion Credentials Tab


        #region: Request and Response Pivots

        private bool _dataValid;

        /// <summary>
        /// Gates the Submit and Add Header commands. It is cleared when a header row is added and
        /// recomputed from _errorCount on validation events and when a name cell edit ends.
        /// </summary>
        public bool DataValid
        {
            get
            {
                return _dataValid;
            }
            set
            {
                if (_dataValid != value)
                {
                    _dataValid = value;
                    OnPropertyChanged("DataValid");
                }
            }
        }

        /// <summary>
        /// Reflects whether the headers grid has any selected row, and gates RemoveHeaderCommand.
        /// </summary>
        public bool HeadersSelected
        {
            get
            {
                return _headersSelected;
            }
            set
            {
                if (_headersSelected != value)
                {
                    _headersSelected = value;
                    OnPropertyChanged("HeadersSelected");
                }
            }
        }

        private string _request;

        /// <summary>
        /// Filled by Submit with the GetRequestText summary before the request is sent, so it shows
        /// what was attempted even if sending fails.
        /// </summary>
        public string Request
        {
            get { return _request; }
            set
            {
                if (_request != value)
                {
                    _request = value;
                    OnPropertyChanged("Request");
                }
            }
        }

        private string _response;

        /// <summary>
        /// Cleared at submit time and later set on the dispatcher to either the formatted reply or
        /// the login-failed text.
        /// </summary>
        public string Response
        {
            get { return _response; }
            set
            {
                if (_response != value)
                {
                    _response = value;
                    OnPropertyChanged("Response");
                }
            }
        }

        #endregion: Pivots - (Parameter, Request and Response)

        #endregion Instance Data


        #region Constructor and Helper Methods/Event Handlers

        /// <summary>
        /// The fields that XAML bindings read are all set before InitializeComponent, and the grid
        /// events are wired only after it, because the grid named in the XAML exists only once
        /// InitializeComponent has run.
        /// </summary>
        public InvokeWindow(Models.WebService webService, Models.WebMethod webMethod)
        {
            Title = StringLibrary.InvokeMethodWindowTitle;
            _IsBusy = false;

            // Subscribes before any task can start, so that every change in busy status reaches
            // IsBusy.
            _TaskCounter = new Models.TaskCounter();
            _TaskCounter.BusyStatusChanged += new Models.TaskCounterStateChangedEventHandler(TcBusyStatusChanged);

            _webService = webService;
            _webMethod = webMethod;

            // Passes an empty string to build the terminal list from the method's mapping. An
            // empty list hides the terminals tab, which in turn selects tab index 1.
            Terminals = _webMethod.Mapping.CreateTerminalsList(string.Empty);
            ShowTerminalsTab = Terminals.Count > 0;

            // Uses the same GET/DELETE test as the ContentDescription choice below, so the
            // query-string mode and its description always agree.
            EnableContent = !_webMethod.HttpMethod.Equals("GET") && !_webMethod.HttpMethod.Equals("DELETE");
            // Splits on both '\n' and '\r' and drops empty entries, so CRLF line endings give no
            // blank items. For example, "a\r\nb\r\n" becomes ["a", "b"] before sorting.
            ContentTypesList = new List<string>(
                 MIMETypes.MIMETypesList.Split(new char[]{'\n','\r'}, StringSplitOptions.RemoveEmptyEntries));
            ContentTypesList.Sort();
            ContentDescription = 
                    _webMethod.HttpMethod.Equals("GET") || _webMethod.HttpMethod.Equals("DELETE") ?
                        "QueryString" : "PostContent";
            _fileSelected = false;

            ContentType = "text/plain";

            Headers = new BulkObservableCollection<Header>();

            // Starts valid because there are no headers yet. It writes the field directly, so no
            // notification is raised before binding.
            _dataValid = true;

            EnableHttps = webService.ApplicationServer.IsSSLAvailable;

            InitializeComponent();

            // Name-cell commits, selection changes and binding validation errors drive
            // _errorCount, DataValid and HeadersSelected, which in turn enable or disable the
            // header and submit commands.
            _headersDataGrid.SelectionChanged += new SelectionChangedEventHandler(HeadersSelectionChanged);
            _headersDataGrid.CellEditEnded += new EventHandler<DataGridCellEditEndedEventArgs>(HeadersCellEditEnded);
            BindingValidationError += new EventHandler<ValidationErrorEventArgs>(BindingValidationErrorOccurred);
        }
        
        // Helper method for displaying network related errors
        private void DisplayError(Exception e)
        {
            ErrorDisplay errorDisplay = new ErrorDisplay(e);
            errorDisplay.Show();
        }

        /// <summary>
        /// Raises PropertyChanged only when there is a subscriber. Every notifying setter in this
        /// class passes its own property name as a string literal, so a rename must update the
        /// literal too.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// The task counter may raise this off the UI thread, so the IsBusy update is queued on the
        /// dispatcher rather than assigned directly.
        /// </summary>
        private void TcBusyStatusChanged(Models.IPublicTaskCounter sender, int diff, int total, bool isBusy)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() => IsBusy = isBusy);
        }

        private void HeadersCellEditEnded(object sender, DataGridCellEditEndedEventArgs e)
        {
            // Only a name cell left without a validation error re-enables Add and Submit. Focus
            // then moves to the value cell of the same row.
            if (_headersDataGrid.Columns[0].Equals(e.Column))
            {
                DataValid = _errorCount == 0;
                // The row being edited is the grid's selected item, so it is cast back to Header
                // to move editing to its value cell.
                Header lastEditedHeader = (Header)_headersDataGrid.SelectedItem;
                FocusOnCell(lastEditedHeader, 1);
            }
        }

        /// <summary>
        /// Running balance of binding validation errors: it goes up on Added events and down on
        /// Removed events. DataValid is true only while it is zero.
        /// </summary>
        private int _errorCount;

        /// <summary>
        /// Events with any other action leave the count unchanged but still recompute DataValid.
        /// </summary>
        private void BindingValidationErrorOccurred(object sender, ValidationErrorEventArgs e)
        {
            if (e.Action == ValidationErrorEventAction.Added)
            {
                _errorCount++;
            }
            else if (e.Action == ValidationErrorEventAction.Removed)
            {
                _errorCount--;
            }

            DataValid = _errorCount == 0;
        }

        /// <summary>
        /// Moves keyboard editing to one cell of the given row, with column 0 for the name and
        /// column 1 for the value. UpdateLayout runs first so that a row just added to Headers has
        /// been laid out before ScrollIntoView. BeginEdit then opens the cell given by the selected
        /// item and CurrentColumn set just before it.
        /// </summary>
        private void FocusOnCell(Header h, int columnNumber)
        {
            DataGridColumn column = _headersDataGrid.Columns[columnNumber];
            _headersDataGrid.UpdateLayout();
            _headersDataGrid.ScrollIntoView(h, column);
            _headersDataGrid.SelectedItem = h;
            _headersDataGrid.Focus();
            _headersDataGrid.CurrentColumn = column;
            _headersDataGrid.BeginEdit();
        }

        /// <summary>
        /// Tracks only whether this change added rows. A change that only removes rows sets the
        /// flag to false.
        /// </summary>
        private void HeadersSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            HeadersSelected = e.AddedItems.Count > 0;
        } 

        #endregion Constructor and Helper Methods/Event Handlers


        #region Submit Command Methods

        #region Helper methods to create the request and response texts

        /// <summary>
        /// Builds a readable summary of the request from the current window state, using the same
        /// branches MakeRequest uses: a file, then non-empty text, or, in query mode, the query
        /// string. Labels come from StringLibrary, each section ends with a blank line, and the
        /// text ends with an extra blank line.
        /// </summary>
        private string GetRequestText()
        {
            StringBuilder sb = new StringBuilder();
            
            sb.Append(StringLibrary.IWRR_Connection).AppendLine(": ");
            sb.Append(StringLibrary.IWRR_Host).Append(": ").AppendLine(_webService.ApplicationServer.BaseUri.Host);
            // Reports the SSL port when UseHttps is set and the base URI's port otherwise,
            // matching the port MakeRequest uses. For example, with BaseUri port 8080 and SSLPort
            // 443, the summary shows 8080 unless HTTPS is chosen.
            sb.Append(StringLibrary.IWRR_Port).Append(": ")
                    .AppendLine((UseHttps ? 
                        _webService.ApplicationServer.SSLPort : _webService.ApplicationServer.BaseUri.Port)
                            .ToString());
            sb.AppendLine();

            sb.Append(StringLibrary.IWRR_Method).Append(": ").AppendLine(_webMethod.HttpMethod);
            sb.AppendLine();

            sb.Append(StringLibrary.IWRR_Terminals).AppendLine(": ");
            // Terminal values are listed only while the terminals tab is shown; otherwise a fixed
            // "none" line is written.
            if (ShowTerminalsTab)
            {
                foreach (var t in Terminals)
                {
                    sb.Append(t.TerminalName).Append(": ").AppendLine(t.Value);
                }
            }
            else
            {
                sb.AppendLine(StringLibrary.IWRR_NoTerminalsForWebMethod);
            }
            sb.AppendLine();

            // When a file is selected, only its name and content type are listed, not its bytes.
            // Text content is wrapped between the begin and end block markers.
            if (EnableContent)
            {
                if (FileSelected)
                {
                    sb.Append(StringLibrary.IWRR_Content).AppendLine(": ");
                    sb.Append(StringLibrary.IWRR_ContentType).Append(": ").AppendLine(ContentType);
                    sb.Append(StringLibrary.IWRR_Filename).Append(": ").AppendLine(FileName);
                }
                else if(!string.IsNullOrEmpty(ContentText))
                {
                    sb.Append(StringLibrary.IWRR_Content).AppendLine(": ");
                    sb.Append(StringLibrary.IWRR_ContentType).Append(": ").AppendLine(ContentType);
                    sb.Append(StringLibrary.IWRR_Text).AppendLine(": ");
                    sb.AppendLine(StringLibrary.IWRR_BlockBegin);
                    sb.AppendLine(ContentText);
                    sb.AppendLine(StringLibrary.IWRR_BlockEnd);
                }
                else
                {
                    sb.AppendLine(StringLibrary.IWRR_NoContentSpecified);
                }
                sb.AppendLine();
            }
            else
            {
                if (!string.IsNullOrEmpty(ContentText))
                {
                    sb.Append(StringLibrary.IWRR_QueryString).AppendLine(": ");
                    sb.AppendLine(ContentText);
                }
                else
                {
                    sb.AppendLine(StringLibrary.IWRR_NoQueryStringSpecified);
                }
                sb.AppendLine();
            }

            if (Headers.Count > 0)
            {
                sb.Append(StringLibrary.IWRR_Headers).AppendLine(": ");
                foreach (var h in Headers)
                {
                    sb.Append(h.HeaderName).Append(": ").AppendLine(h.Value);
                }
            }
            else
            {
                sb.AppendLine(StringLibrary.IWRR_NoHeadersSpecified);
            }
            sb.AppendLine();

            if (UseCredentials)
            {
                sb.Append(StringLibrary.IWRR_Credentials).AppendLine(": ");
                sb.Append(StringLibrary.IWRR_Username).Append(": ").AppendLine(Username);
                // The password is never written into the summary; a single "*" stands in place of
                // it.
                sb.Append(StringLibrary.IWRR_Password).AppendLine(": *");
            }
            else
            {
                sb.AppendLine(StringLibrary.IWRR_NotUsingCredentials);
            }
            sb.AppendLine();

            sb.AppendLine();

            return sb.ToString();
        }

        /// <summary>
        /// Formats a received response as a status line, its headers, its cookies and its body text
        /// between block markers. It reads only the response object's properties and the body
        /// already read by the caller. An empty or null body leaves just the two markers.
        /// </summary>
        private string GetResponseText(HttpWebResponse resp, string respText)
        {
            StringBuilder sb = new StringBuilder();

            // Writes the numeric code followed by the enum name, for example 404 and NotFound give
            // "404 NotFound".
            sb.Append(StringLibrary.IWRR_StatusCode).Append(": ").Append(((int)resp.StatusCode).ToString("D"))
                    .Append(' ').AppendLine(resp.StatusCode.ToString("G"));
            sb.AppendLine();

            // Uses AllKeys with the indexer, so a header that appears more than once shows its
            // combined value on one line.
            if (resp.Headers.Count > 0)
            {
                sb.Append(StringLibrary.IWRR_Headers).AppendLine(": ");
                foreach (var h in resp.Headers.AllKeys)
                {
                    sb.Append(h).Append(": ").AppendLine(resp.Headers[h]);
                }
            }
            else
            {
                sb.AppendLine(StringLibrary.IWRR_NoHeadersSet);
            }
            sb.AppendLine();

            if (resp.Cookies.Count > 0)
            {
                sb.Append(StringLibrary.IWRR_Cookies).AppendLine(": ");
                foreach (Cookie c in resp.Cookies)
                {
                    sb.Append(c.Name).Append(": ").AppendLine(c.Value);
                }
            }
            else
            {
                sb.AppendLine(StringLibrary.IWRR_NoCookiesSet);
            }
            sb.AppendLine();

            sb.Append(StringLibrary.IWRR_Text).AppendLine(": ");
            sb.AppendLine(StringLibrary.IWRR_BlockBegin);
            if (!string.IsNullOrEmpty(respText))
            {
                sb.AppendLine(respText);
            }
            sb.AppendLine(StringLibrary.IWRR_BlockEnd);
            sb.AppendLine();

            return sb.ToString();
        }

        #endregion Helper methods to create the request and response texts

        /// <summary>
        /// Starts one submission. It builds the URI and the body stream from the window state, then
        /// hands them to the login step or straight to request creation. Everything after this runs
        /// asynchronously, and each stage ends by setting the AsyncResult and invoking the callback
        /// or by passing it on to the next stage. A failure here closes any stream already opened.
        /// </summary>
        private void MakeRequest(Models.AsyncResultCallback callback, object state)
        {
            Models.AsyncResult ar = new Models.AsyncResult(state);
                
            Stream content = null;

            try
            {
                // Builds the path from the service Id and the mapped terminal values; for example,
                // Id "calc" and mapped URL "add/1/2" give "/calc/add/1/2".
                string path = string.Format("/{0}/{1}",
                                _webService.Id, _webMethod.Mapping.GetURLFromTerminalValues(Terminals));

                string queryString = "";
                string cType = "";
                
                // Picks the file first, then non-empty text. If neither is present, a method with
                // a body is sent with no body and no Content-Type. In query mode, non-empty text
                // becomes the query string.
                if (EnableContent)
                {
                    if (FileSelected)
                    {
                        cType = ContentType;
                        content = FileInfo.OpenRead();
                    }
                    else if (!string.IsNullOrEmpty(ContentText))
                    {
                        cType = ContentType;
                        content = new MemoryStream(Encoding.UTF8.GetBytes(ContentText));
                    }
                }
                else if (!string.IsNullOrEmpty(ContentText))
                {
                    queryString = ContentText;
                }

                // UriBuilder doesn't resolve relative URI's so we must use the base URI
                UriBuilder baseUriBuilder = new UriBuilder(_webService.ApplicationServer.BaseUri);
                if (UseHttps)
                {
                    baseUriBuilder.Scheme = "https";
                    baseUriBuilder.Port = _webService.ApplicationServer.SSLPort;
                }
                // Captured after the scheme and port switch but before Path and Query are set, so
                // the authenticator gets the same scheme, host and port as the request without the
                // method path.
                Uri baseUri = baseUriBuilder.Uri;

                // Set the path for this request
                baseUriBuilder.Path = path;
                // UriBuilder adds the leading '?' itself, so plain text such as "a=1&b=2" becomes
                // "?a=1&b=2" on the request URI.
                if (!string.IsNullOrEmpty(queryString))
                {
                    baseUriBuilder.Query = queryString;
                }
                Uri requestUri = baseUriBuilder.Uri;

                // One authenticator per submission. It logs in if credentials are used, creates
                // the request, and is logged out by the later stages when LoggedIn is true.
                NIAuthenticator niAuth = new NIAuthenticator(baseUri);
                if (UseCredentials)
                {
                    MakeRequest_LogIn(ar, callback, _webMethod.HttpMethod, cType, 
                        content, niAuth, requestUri, Headers);
                }
                else
                {
                    MakeRequest_CreateRequest(ar, callback, _webMethod.HttpMethod, cType, 
                        content, niAuth, requestUri, Headers);
                }
            }
            catch (Exception e)
            {
                // Only a stream opened before the failure needs closing. content stays null in
                // query mode or when no body is given.
                if (content != null)
                {
                    content.Close();
                }

                ar.SetError(e);
                callback.Invoke(ar);
            }
        }

        /// <summary>
        /// Logs in asynchronously with the current Username and Password, then continues to
        /// MakeRequest_CreateRequest only on an OK result. The completion handler is passed as the
        /// LoginAsync user state so it can unsubscribe itself through evtArgs.UserState, because an
        /// anonymous delegate cannot otherwise be named from inside its own body.
        /// </summary>
        private void MakeRequest_LogIn(Models.AsyncResult ar, Models.AsyncResultCallback callback,
            string httpMethod, string contentType, Stream content, NIAuthenticator niAuth,
            Uri requestUri, ICollection<Header> headers)
        {
            try
            {
                // Set loginAsync with the completed event handler copy for use on the next line
                NIAuthenticator.LoginCompletedEventHandler loginAsync =
                    delegate(object sender, LoginCompletedEventArgs evtArgs)
                {
                    // Runs on whatever thread the authenticator raises LoginCompleted on, so any
                    // UI update inside is queued on the dispatcher.
                    try
                    {
                        // Remove the event handler since it can't be referenced again
                        niAuth.LoginCompleted -=
                            (NIAuthenticator.LoginCompletedEventHandler)evtArgs.UserState;

                        // Login succeeded. Send the request.
                        if (evtArgs.Code == HttpStatusCode.OK)
                        {
                            MakeRequest_CreateRequest(ar, callback, httpMethod, contentType, content,
                                niAuth, requestUri, headers);
                        }
                        // Login failed
                        else if (evtArgs.Code == HttpStatusCode.BadRequest || evtArgs.Code == HttpStatusCode.Forbidden)
                        {
                            // Update the UI
                            Deployment.Current.Dispatcher.BeginInvoke(() =>
                                {
                                    try
                                    {
                                        // BadRequest or Forbidden is shown as a login-failed
                                        // message in Response and marked as success, so Submit
                                        // shows no error dialog for wrong credentials.
                                        Response = StringLibrary.IWRR_LogInFailed;
                                        ar.SetSuccess();
                                    }
                                    catch(Exception exceptionEncountered)
                                    {
                                        ar.SetError(exceptionEncountered);
                                    }
                                    finally
                                    {
                                        callback.Invoke(ar);
                                    }
                                });
                        }
                        else
                        {
                            // Any status code other than OK, BadRequest or Forbidden is turned
                            // into an error. The catch below closes the body stream and reports it
                            // through the callback.
                            throw new Exception("NI Auth Log-in Error");
                        }
                    }
                    catch (Exception e)
                    {
                        if (content != null)
                        {
                            content.Close();
                        }

                        ar.SetError(e);
                        callback.Invoke(ar);
                    }
                };

                // Set the username/password
                niAuth.Username = Username;
                niAuth.Password = Password;

                // Authenticate the credentials            
                niAuth.LoginCompleted += loginAsync;
                // The handler is subscribed before LoginAsync starts, so a completion that arrives
                // quickly still reaches it.
                niAuth.LoginAsync(loginAsync);
            }
            catch (Exception e)
            {
                if (content != null)
                {
                    content.Close();
                }

                ar.SetError(e);
                callback.Invoke(ar);
            }
        }

        /// <summary>
        /// Creates the request through the authenticator so that it carries the login state, and
        /// sets the method, the Content-Type and the user headers. It then goes on to upload the
        /// body or straight to the response. On failure it closes the body stream and starts a
        /// logout if a login happened.
        /// </summary>
        private void MakeRequest_CreateRequest(Models.AsyncResult ar, Models.AsyncResultCallback callback,
            string httpMethod, string contentType, Stream content, NIAuthenticator niAuth,
            Uri requestUri, ICollection<Header> headers)
        {
            try
            {
                // Create and set method for the request
                NIAuthHttpWebRequest  req =
                    (NIAuthHttpWebRequest)niAuth.CreateWebRequest(requestUri);
                req.Method = httpMethod;

                // Set content type if specified
                if (!string.IsNullOrEmpty(contentType))
                {
                    req.ContentType = contentType;
                }

                // Attach headers to request
                foreach (var h in headers)
                {
                    // Uses indexer assignment, so two headers with the same name leave only the
                    // later value on the request.
                    req.Headers[h.HeaderName] = h.Value;
                }

                // Only a non-null stream goes through the upload step. Methods without a body, and
                // body methods with no content, go straight to the response step.
                if (content != null)
                {
                    MakeRequest_WriteContent(ar, callback, req, content, niAuth);
                }
                else
                {
                    MakeRequest_GetResp(ar, callback, req, niAuth);
                }
            }
            catch (Exception e)
            {
                if (content != null)
                {
                    content.Close();
                }
                // Logout is started only after a successful login, so requests without credentials
                // never call it.
                if (niAuth.LoggedIn)
                {
                    niAuth.LogoutAsync();
                }

                ar.SetError(e);
                callback.Invoke(ar);
            }
        }

        /// <summary>
        /// Opens the request stream asynchronously, copies the whole body into it, and closes both
        /// streams before asking for the response. The content stream is closed on both the success
        /// and the failure paths.
        /// </summary>
        private void MakeRequest_WriteContent(Models.AsyncResult ar, Models.AsyncResultCallback callback,
            NIAuthHttpWebRequest req, Stream content, NIAuthenticator niAuth)
        {
            try
            {
                // Start GetRequestStream asynchronously.
                req.BeginGetRequestStream((IAsyncResult reqStreamAr) =>
                {
                    try
                    {
                        using (Stream reqStream = req.EndGetRequestStream(reqStreamAr))
                        {
                            // Copies from the stream's current position to its end. Both the file
                            // stream and the UTF-8 MemoryStream start at position zero here.
                            content.CopyTo(reqStream);
                            content.Close();
                            reqStream.Flush();
                            reqStream.Close();
                        }

                        MakeRequest_GetResp(ar, callback, req, niAuth);
                    }
                    catch (Exception e)
                    {
                        content.Close();
                        if (niAuth.LoggedIn)
                        {
                            niAuth.LogoutAsync();
                        }

                        ar.SetError(e);
                        callback.Invoke(ar);
                    }
                }, null);
            }
            catch (Exception e)
            {
                content.Close();
                if (niAuth.LoggedIn)
                {
                    niAuth.LogoutAsync();
                }

                ar.SetError(e);
                callback.Invoke(ar);
            }
        }

        /// <summary>
        /// Waits for the response asynchronously, reads the whole body as text, and formats it into
        /// Response on the dispatcher, logging out before the final callback. HTTP error statuses
        /// raised as WebException are still shown as a response and counted as success. Only
        /// failures with no HTTP response reach the callback as errors.
        /// </summary>
        private void MakeRequest_GetResp(Models.AsyncResult ar, Models.AsyncResultCallback callback,
            NIAuthHttpWebRequest req, NIAuthenticator niAuth)
        {
            try
            {
                req.BeginGetResponse((IAsyncResult respAr) =>
                {
                    try
                    {
                        // EndGetResponse throws WebException for error statuses such as 404 or
                        // 500, which moves control to the catch block below.
                        HttpWebResponse resp = (HttpWebResponse)req.EndGetResponse(respAr);

                        using (Stream respStream = resp.GetResponseStream())
                        using (StreamReader reader = new StreamReader(respStream))
                        {
                            // The body is read on the callback thread. Only the property
                            // assignment and the formatting are queued on the dispatcher.
                            string respText = reader.ReadToEnd();

                            Deployment.Current.Dispatcher.BeginInvoke(() =>
                            {
                                try
                                {
                                    Response = GetResponseText(resp, respText);
                                    ar.SetSuccess();
                                }
                                catch(Exception exceptionEncountered)
                                {
                                    ar.SetError(exceptionEncountered);
                                }
                                finally
                                {
                                    // Logout runs in the finally block, so it happens whether or
                                    // not formatting succeeded, and always before the callback is
                                    // invoked.
                                    if (niAuth.LoggedIn)
                                    {
                                        niAuth.LogoutAsync();
                                    }

                                    callback.Invoke(ar);
                                }
                            });
                        }
                    }
                    catch (Exception e)
                    {
                        // Logout in this path happens before the error response is formatted and
                        // shown.
                        if (niAuth.LoggedIn)
                        {
                            niAuth.LogoutAsync();
                        }

                        if (e is WebException)
                        {
                            WebException webEx = (WebException)e;

                            // A WebException that carries an HTTP response, such as one from a 500
                            // reply, is treated as a received answer. A connection or
                            // name-resolution failure has no such response and is reported as an
                            // error.
                            if (webEx.Response is HttpWebResponse)
                            {
                                HttpWebResponse httpWebResp = (HttpWebResponse)webEx.Response;

                                string exceptionRespText = "";

                                // A body that cannot be read is ignored, which leaves the text
                                // empty while the status, headers and cookies are still shown.
                                try
                                {
                                    using (Stream respStream = httpWebResp.GetResponseStream())
                                    using (StreamReader reader = new StreamReader(respStream))
                                    {
                                        exceptionRespText = reader.ReadToEnd();
                                    }
                                }
                                catch (Exception) { }

                                Deployment.Current.Dispatcher.BeginInvoke(
                                    () =>
                                    {
                                        try
                                        {
                                            Response = GetResponseText(httpWebResp, exceptionRespText);
                                            ar.SetSuccess();
                                        }
                                        catch(Exception exceptionEncountered)
                                        {
                                            ar.SetError(exceptionEncountered);
                                        }
                                        finally
                                        {
                                            callback.Invoke(ar);
                                        }
                                    });
                            }
                            else
                            {
                                ar.SetError(e);
                                callback.Invoke(ar);
                            }
                        }
                        else
                        {
                            ar.SetError(e);
                            callback.Invoke(ar);
                        }
                    }
                }, null);
            }
            catch (Exception e)
            {
                if (niAuth.LoggedIn)
                {
                    niAuth.LogoutAsync();
                }
                
                ar.SetError(e);
                callback.Invoke(ar);
            }
        }
        #endregion Submit Command Methods
        
        #region Commands

        /// <summary>
        /// Created on first access and cached. It can run only while DataValid is true.
        /// </summary>
        public System.Windows.Input.ICommand SubmitCommand
        {
            get
            {
                if (_submitCommand == null)
                {
                    _submitCommand = new NotificationCommand(
                        this,
                        delegate
                        {
                            // BeginTask here is matched by EndTask on the dispatcher in both
                            // branches of the callback, which keeps IsBusy balanced for each
                            // submission.
                            _TaskCounter.BeginTask();

                            SelectRequestResponseTab();
                            // The request summary is built from the state at click time, before
                            // any asynchronous work, and the old response is cleared.
                            Request = GetRequestText();
                            Response = string.Empty;

                            MakeRequest(delegate(Models.AsyncResult reqAr)
                            {
                                try
                                {
                                    // The outcome is checked through GetResult. If it throws, the
                                    // catch block shows the error window on the UI thread after
                                    // ending the task.
                                    reqAr.GetResult();
                                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                                    {
                                        _TaskCounter.EndTask();
                                    });
                                }
                                catch (Exception e)
                                {
                                    Deployment.Current.Dispatcher.BeginInvoke(
                                        () =>
                                        {
                                            _TaskCounter.EndTask();
                                            DisplayError(e);
                                        });
                                }
                            }, null);
                        },
                        delegate
                        {
                            return DataValid;
                        });
                }
                return _submitCommand;
            }
        }

        /// <summary>
        /// Created on first use, and closes this child window when run.
        /// </summary>
        public System.Windows.Input.ICommand CloseCommand
        {
            get
            {
                if (_closeCommand == null)
                {
                    _closeCommand = new ActionCommand(
                        delegate
                        {
                            Close();
                        });
                }
                return _closeCommand;
            }
        }

        public System.Windows.Input.ICommand HelpCommand
        {
            get
            {
                if (_helpCommand == null)
                {
                    _helpCommand = new ActionCommand(
                        delegate
                        {
                        });
                }
                return _helpCommand;
            }
        }

        /// <summary>
        /// Backing fields for the lazily created commands. Each getter creates its command only
        /// while the field is null.
        /// </summary>
        private System.Windows.Input.ICommand _submitCommand;
        private System.Windows.Input.ICommand _closeCommand;
        private System.Windows.Input.ICommand _helpCommand;

        #endregion Commands

        #region Headers Commands

        /// <summary>
        /// Appends an empty Header, opens its name cell for editing, and clears DataValid, which
        /// disables Add and Submit. They become enabled again when the name cell edit ends with no
        /// validation errors, as handled in HeadersCellEditEnded.
        /// </summary>
        public System.Windows.Input.ICommand AddHeaderCommand
        {
            get
            {
                if (_addHeaderCommand == null)
                {
                    _addHeaderCommand = new NotificationCommand(
                        this,
                        delegate
                        {
                            Header newHeader = new Header();
                            Headers.Add(newHeader);
                            FocusOnCell(newHeader, 0);
                            DataValid = false;
                        },
                        delegate
                        {
                            // Blocks adding a second row while the current one is unfinished or
                            // invalid.
                            return DataValid;
                        });
                }
                return _addHeaderCommand;
            }
        }

        /// <summary>
        /// Deletes every selected header row. It is enabled only while HeadersSelected is true.
        /// </summary>
        public System.Windows.Input.ICommand RemoveHeaderCommand
        {
            get
            {
                if (_removeHeaderCommand == null)
                {
                    _removeHeaderCommand = new NotificationCommand(
                        this,
                        delegate
                        {
                            // Copies the selection first, so the loop does not enumerate a
                            // selection that changes as rows are removed from Headers.
                            Collection<Header> toBeDeleted = new Collection<Header>();
                            foreach (Header h in _headersDataGrid.SelectedItems)
                            {
                                toBeDeleted.Add(h);
                            }

                            Headers.RemoveAll(toBeDeleted);
                            // Removing rows also discards any pending cell errors, so the error
                            // balance and DataValid are reset together, starting the count again
                            // from zero.
                            DataValid = true;
                            _errorCount = 0;
                        },
                        delegate
                        {
                            return HeadersSelected;
                        });
                }
                return _removeHeaderCommand;
            }
        }
        
        private System.Windows.Input.ICommand _addHeaderCommand;
        private System.Windows.Input.ICommand _removeHeaderCommand;

        #endregion Headers Commands

        #region Content Commands

        /// <summary>
        /// Lets the user pick one file to send as the body. Picking a file switches to file mode
        /// with an octet-stream Content-Type and fills ContentText with a preview. The preview is
        /// only for display, since MakeRequest sends the file stream whenever FileSelected is true.
        /// </summary>
        public System.Windows.Input.ICommand OpenFileChooserCommand
        {
            get
            {
                if (_openFileChooserCommand == null)
                {
                    _openFileChooserCommand = new ActionCommand(
                        delegate
                        {
                            OpenFileDialog ofd = new OpenFileDialog();
                            ofd.Multiselect = false;
                            // ShowDialog returns a nullable bool, and a null result is treated the
                            // same as Cancel.
                            if (ofd.ShowDialog() ?? false)
                            {
                                FileInfo = ofd.File;
                                FileSelected = true;
                                ContentType = "application/octet-stream";
                                ContentDescription = "FilePreview";
                                
                                using (Stream fs = ofd.File.OpenRead())
                                {
                                    StringBuilder prev = new StringBuilder();
                                    // The preview uses at most the first 1024 bytes decoded as
                                    // UTF-8. For example, a 300-byte file shows all 300 bytes and
                                    // a 5000-byte file shows the first 1024. A multi-byte
                                    // character cut at the boundary decodes as a replacement
                                    // character.
                                    byte[] b = new byte[1024];
                                    int bytesRead = fs.Read(b, 0, b.Length);
                                    if (bytesRead > 0)
                                    {
                                        prev.Append(Encoding.UTF8.GetString(b, 0, bytesRead));
                                    }
                                    // The trailing "\n\n..." is always added, even for a file that
                                    // fits entirely in the preview.
                                    prev.Append("\n\n...");

                                    ContentText = prev.ToString();
                                }
                            }
                        }
                    );
                }
                return _openFileChooserCommand;
            }
        }

        /// <summary>
        /// Leaves file mode and returns to plain post content, clearing the preview text.
        /// </summary>
        public System.Windows.Input.ICommand CancelFileSelection
        {
            get
            {
                if (_cancelFileSelection == null)
                {
                    _cancelFileSelection = new ActionCommand(
                        delegate
                        {
                            FileInfo = null;
                            FileSelected = false;
                            // An empty Content-Type makes MakeRequest pass an empty cType, so
                            // MakeRequest_CreateRequest leaves the request's ContentType unset for
                            // any text typed afterward until a type is chosen again.
                            ContentType = "";
                            ContentDescription = "PostContent";
                            ContentText = "";
                        }
                    );
                }
                return _cancelFileSelection;
            }
        }


        private System.Windows.Input.ICommand _openFileChooserCommand;
        private System.Windows.Input.ICommand _cancelFileSelection;

        #endregion Content Commands
    }
}
