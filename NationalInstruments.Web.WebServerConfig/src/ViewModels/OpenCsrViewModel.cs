namespace NationalInstruments.Web.WebServerConfig.ViewModels
{
    using System;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Text.RegularExpressions;
    using System.Windows.Browser;
    using System.Windows.Threading;
    using NationalInstruments.Security.Authentication.Client;

    /// <summary>
    /// View Model for browser-generated CSR or Key files.
    /// </summary>
    public class OpenCsrViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Parameters to pass to the global 'AsyncCallback' function
        /// <seealso cref="OpenCsrViewModel.GetOpenCsrs(WebServers, Dispatcher)"/>
        /// </summary>
        public class CsrCompleteArgs
        {
            /// <summary>
            /// Gets or sets the dispatcher.
            /// </summary>
            /// <value>The dispatcher.</value>
            public Dispatcher Ticket { get; set; }

            /// <summary>
            /// Gets or sets the request.
            /// </summary>
            /// <value>The request.</value>
            public WebRequest Request { get; set; }

            /// <summary>
            /// Gets or sets the parent.
            /// </summary>
            /// <value>The parent.</value>
            public WebServers Parent { get; set; }
        }

        #region Private member variables

        private Dispatcher _dispatcher;
        private string _filename;
        private string _csrText;
        private int _handleNumber;
        private string _commonName;
        private string _countryName;
        private string _stateName;
        private string _localityName;
        private string _organizationName;
        private string _organizationalUnitName;
        private string _subjectAltName;

        #endregion

        #region Async global static 'callback' functions

        /// <summary>
        /// Gets the open CSR's from the server.
        /// </summary>
        /// <param name="parentVM">The parent view model.</param>
        /// <param name="dispatcher">The dispatcher.</param>
        public static void GetOpenCsrs(WebServers parentVM, Dispatcher dispatcher)
        {
            NIAuthenticator authenticator = NIAuthenticator.Instance;
            // The authenticator builds the request instead of WebRequest.Create. The dispatcher,
            // request and parent travel in the state object because the callback is static and
            // runs off the UI thread.
            WebRequest openCsrRequest = authenticator.CreateWebRequest(new Uri(App.HttpScheme + App.ServerIP + "/LVWSSslAdmin/open_csrs"));
            openCsrRequest.BeginGetResponse(new AsyncCallback(GetOpenCsrsCompleted), new CsrCompleteArgs { Ticket = dispatcher, Request = openCsrRequest, Parent = parentVM });
        }

        /// <summary>
        /// The get open CSR completed method.
        /// </summary>
        /// <param name="asyncResult">The async result.</param>
        private static void GetOpenCsrsCompleted(IAsyncResult asyncResult)
        {
            // The state is always the CsrCompleteArgs built in GetOpenCsrs. EndGetResponse must be
            // called on the same request that began the call.
            var parameters = asyncResult.AsyncState as CsrCompleteArgs;
            var request = parameters.Request;
            var dispatcher = parameters.Ticket;
            var parent = parameters.Parent;
            Stream responseStream = null;
            WebResponse response = null;
            try
            {
                response = request.EndGetResponse(asyncResult);
                responseStream = response.GetResponseStream();
                var sr = new StreamReader(responseStream);
                var result = sr.ReadToEnd();
                sr.Close();
                // Parsing is queued on the dispatcher because it adds to the parent's OpenCsrList
                // and creates view models whose notifications belong on the UI thread.
                dispatcher.BeginInvoke(new Action(() => InitializeOpenCsrs(result, parent, dispatcher)));
            }
            catch (WebException e)
            {
                // An HTTP error status arrives here as a WebException. It is not rethrown, so the
                // finally block still refreshes the parent.
                var errorResponse = e.Response as HttpWebResponse;
                if (errorResponse != null)
                {
                    var stream = errorResponse.GetResponseStream();
                    if (stream != null)
                    {
                        var sr = new StreamReader(stream);
                        var result = sr.ReadToEnd();
                    }

                    errorResponse.Close();
                }
            }
            finally
            {
                if (responseStream != null)
                {
                    responseStream.Close();
                }

                if (response != null)
                {
                    response.Close();
                }

                // This runs after success and after a WebException alike. On success it is queued
                // after InitializeOpenCsrs, so the refresh sees the filled list.
                dispatcher.BeginInvoke(() =>
                    {
                        parent.FireSystemPropertyChanged();
                        parent.FireApplicationPropertyChanged();
                    });
            }
        }

        /// <summary>
        /// Initializes the parent's open CSR collection on the UI thread
        /// after parsing the server's response.
        /// </summary>
        /// <param name="result">The result.</param>
        /// <param name="webServersVM">The web servers VM.</param>
        /// <param name="dispatcher">The dispatcher.</param>
        private static void InitializeOpenCsrs(string result, WebServers webServersVM, Dispatcher dispatcher)
        {
            // The reply is a header followed by one segment per CSR, each beginning with
            // "RequestInstance". For example, "Count=2 RequestInstance.. RequestInstance.." splits
            // into three pieces: piece 0 gives the count 2, and pieces 1 and 2 become view models.
            // Empty pieces are dropped, so a reply that starts with the separator has a CSR
            // already in element 0.
            int numberOfCsrs = 0;
            var splitStringArray = new string[] { "RequestInstance" };
            var openCsrInfos = result.Split(splitStringArray, StringSplitOptions.RemoveEmptyEntries);
            if (openCsrInfos.Length > 0)
            {
                // parseStrings[1] is the first non-empty token after an '='.
                var parseStrings = openCsrInfos[0].Trim().Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    // The loop trusts the header's count, not openCsrInfos.Length. A non-numeric
                    // count lands in the FormatException catch and leaves the list unchanged, and
                    // a count of zero adds nothing. CSRs added before a later FormatException stay
                    // in the list.
                    numberOfCsrs = int.Parse(parseStrings[1], CultureInfo.InvariantCulture);
                    for (var i = 1; i <= numberOfCsrs; i++)
                    {
                        // Each constructed CSR also starts its own request for full details.
                        var csr = new OpenCsrViewModel(openCsrInfos[i], dispatcher);
                        webServersVM.OpenCsrList.Add(csr);
                    }
                }
                catch (FormatException)
                {
                    // no valid open CSR's were returned by the server
                }
            }
        }
        #endregion
        #region Constructor Methods
    
        /// <summary>
        /// Initializes a new instance of the <see cref="OpenCsrViewModel"/> class.
        /// </summary>
        /// <param name="dispatcher">The dispatcher.</param>
        public OpenCsrViewModel(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
            // Values go through the setters, so each one raises PropertyChanged, and Filename,
            // CommonName and SubjectAltName still get their ASCII check.
            Filename = string.Empty;
            CsrIndex = 0;
            CsrText = string.Empty;
            HandleNumber = 0;
            CommonName = "NewSigningRequest";
            // Defaults to the current region's two-letter ISO code, for example "US".
            CountryName = RegionInfo.CurrentRegion.TwoLetterISORegionName;
            StateName = string.Empty;
            LocalityName = string.Empty;
            OrganizationName = string.Empty;
            OrganizationalUnitName = string.Empty;
            SubjectAltName = string.Empty;
        }
 
        /// <summary>
        /// Constructs from a handle number corresponding to a CSR or key already
        /// on the server.
        /// </summary>
        /// <param name="handleNumber">The handle number.</param>
        /// <param name="dispatcher">The dispatcher.</param>
        public OpenCsrViewModel(int handleNumber, Dispatcher dispatcher)
        {
            // Fields other than HandleNumber stay null until the server's reply is parsed on the
            // dispatcher.
            _dispatcher = dispatcher;
            HandleNumber = handleNumber;
            RetrieveFullCsrInfo();
        }

        /// <summary>
        /// Constructs from a CSR or key already on the server.
        /// </summary>
        /// <param name="certInfo">The cert info.</param>
        /// <param name="dispatcher">The dispatcher.</param>
        public OpenCsrViewModel(string certInfo, Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
            // Only CRLF and LFCR end a line; a lone LF does not split.
            var splitStringArray = new string[] { "\r\n", "\n\r" };
            var info = certInfo.Split(splitStringArray, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in info)
            {
                // The line splits at the first '=' only, so a value may itself contain '='.
                var split = line.IndexOf('=');
                if (split >= 0)
                {
                    var key = line.Substring(0, split).Trim();
                    var value = line.Substring(split + 1).Trim();

                    // A line with an empty key, such as "=3", holds a 1-based position that
                    // CsrIndex stores 0-based, so 3 becomes 2.
                    if (key.Length == 0)
                    {
                        CsrIndex = int.Parse(value, CultureInfo.InvariantCulture) - 1;
                    }
                    else if (key == "HandleString")
                    {
                        // The handle is the number after the last '-': "csr-17" gives 17. Without
                        // a '-', LastIndexOf returns -1 and the whole value is parsed. The current
                        // culture is used here, unlike for CsrIndex.
                        HandleNumber = int.Parse(value.Substring(value.LastIndexOf('-') + 1));
                    }
                    else if (key == "CommonName")
                    {
                        CommonName = value;
                    }
                    else if (key == "RequestPath")
                    {
                        Filename = value;
                    }
                }
            }

            // The detail request is addressed by HandleNumber, so HandleString must already be
            // parsed. Without that line the request uses handle 0.
            RetrieveFullCsrInfo();
        }
        #endregion

        #region Async 'get information' methods

        /// <summary>
        /// Retrieves the full CSR info from the server.
        /// </summary>
        private void RetrieveFullCsrInfo()
        {
            NIAuthenticator authenticator = NIAuthenticator.Instance;
            // The address ends in the handle, as in ".../open_csrs/17".
            WebRequest csrInfoRequest = authenticator.CreateWebRequest(new Uri(App.HttpScheme + App.ServerIP + "/LVWSSslAdmin/open_csrs/" + HandleNumber.ToString()));
            csrInfoRequest.BeginGetResponse(
                delegate(IAsyncResult asyncResult)
                {
                    WebResponse response = null;
                    Stream responseStream = null;
                    try
                    {
                        response = csrInfoRequest.EndGetResponse(asyncResult);
                        responseStream = response.GetResponseStream();
                        var sr = new StreamReader(responseStream);
                        var result = sr.ReadToEnd();
                        // Parsing sets bindable properties, so it is queued on the dispatcher. A
                        // WebException leaves the properties as the constructor set them.
                        _dispatcher.BeginInvoke(new Action(() => ParseFullInfo(result)));
                    }
                    catch (WebException)
                    {
                    }
                    finally
                    {
                        if (responseStream != null)
                        {
                            responseStream.Close();
                        }

                        if (response != null)
                        {
                            response.Close();
                        }
                    }
                }, csrInfoRequest);
        }
        #endregion

        /// <summary>
        /// Parses the full info into this instance's properties.
        /// </summary>
        /// <param name="result">The result.</param>
        private void ParseFullInfo(string result)
        {
            // The reply is expected to hold a key/value header followed by the CSR's PEM block.
            var startOfPEM = result.IndexOf("-----BEGIN CERTIFICATE REQUEST-----");
            if (startOfPEM >= 0)
            {
                var pemAndBeyond = result.Substring(startOfPEM);
                // CsrText keeps the text from the BEGIN marker up to, but not including, the last
                // "END" in the reply.
                var endOfPEM = pemAndBeyond.LastIndexOf("END");
                var pem = pemAndBeyond.Substring(0, endOfPEM);
                CsrText = pem.Trim();
            }
            else
            {
                // A reply without the marker, such as a key-only entry, is all header.
                startOfPEM = result.Length + 1;
            }

            // The header is everything before the marker, minus the single character just before
            // it.
            var info = result.Substring(0, startOfPEM - 1).Trim();
            var splitStringArray = new string[] { "\r\n", "\n\r" };
            var strings = info.Split(splitStringArray, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in strings)
            {
                var split = line.IndexOf('=');
                if (split >= 0)
                {
                    // Unlike in the constructor, keys and values are not trimmed here, so "
                    // CommonName" would not match.
                    var key = line.Substring(0, split);
                    var value = line.Substring(split + 1);

                    // This reply names the handle key HandleNumber, not HandleString, and the same
                    // after-last-dash rule applies.
                    if (key == "HandleNumber")
                    {
                        HandleNumber = int.Parse(value.Substring(value.LastIndexOf('-') + 1));
                    }
                    else if (key == "CommonName")
                    {
                        CommonName = value;
                    }
                    else if (key == "Filename")
                    {
                        Filename = value;
                    }
                    else if (key == "CountryName")
                    {
                        CountryName = value;
                    }
                    else if (key == "StateOrProvinceName")
                    {
                        StateName = value;
                    }
                    else if (key == "LocalityName")
                    {
                        LocalityName = value;
                    }
                    else if (key == "OrganizationName")
                    {
                        OrganizationName = value;
                    }
                    else if (key == "OrganizationalUnitName")
                    {
                        OrganizationalUnitName = value;
                    }
                    else if (key == "SubjectAltName")
                    {
                        SubjectAltName = value;
                    }
                }
            }
        }

        /// <summary>
        /// Serializes a CSR for POST.
        /// </summary>
        /// <returns>The serialized CSR.</returns>
        public string SerializeCsrForPOST()
        {
            // Fields appear in a fixed order joined by '&', with values URL encoded so that an
            // '&' or '=' in them stays in its field. A null field appears as an empty value.
            string result = "CommonName=" + HttpUtility.UrlEncode(CommonName) + "&";
            result += "CountryName=" + HttpUtility.UrlEncode(CountryName) + "&";
            result += "StateOrProvinceName=" + HttpUtility.UrlEncode(StateName) + "&";
            result += "LocalityName=" + HttpUtility.UrlEncode(LocalityName) + "&";
            result += "OrganizationName=" + HttpUtility.UrlEncode(OrganizationName) + "&";
            result += "OrganizationalUnitName=" + HttpUtility.UrlEncode(OrganizationalUnitName) + "&";
            result += "SubjectAltName=" + HttpUtility.UrlEncode(SubjectAltName);
            return result;
        }
        #region Properties

        /// <summary>
        /// This is the 0-based position in the server's list. Only the string constructor sets it,
        /// and it stays 0 otherwise.
        /// </summary>
        public int CsrIndex { get; set; }

        /// <summary>
        /// Gets or sets the filename.
        /// </summary>
        /// <value>The filename.</value>
        public string Filename
        {
            get
            {
                return _filename;
            }

            set
            {
                if (value == _filename)
                {
                    return; // no change
                }

                // Any character outside U+0000–U+007F throws, and the old value is kept. Only
                // Filename, CommonName and SubjectAltName carry this check.
                if (Regex.Match(value, @"[^\u0000-\u007F]").Success)
                {
                    throw new ArgumentException(StringLibrary.InvalidCharsMessageText);
                }

                _filename = value;
                OnPropertyChanged("Filename");
            }
        }

        /// <summary>
        /// Gets or sets the PEM text of the CSR.
        /// </summary>
        /// <value>The CSR text.</value>
        public string CsrText
        {
            get
            {
                return _csrText;
            }

            set
            {
                if (value == _csrText)
                {
                    return; // no change
                }

                _csrText = value;
                OnPropertyChanged("CsrText");
            }
        }

        /// <summary>
        /// Gets or sets the handle number.
        /// </summary>
        /// <value>The handle number.</value>
        public int HandleNumber
        {
            get
            {
                return _handleNumber;
            }

            set
            {
                if (value == _handleNumber)
                {
                    return; // no change
                }

                _handleNumber = value;
                OnPropertyChanged("HandleNumber");
            }
        }

        /// <summary>
        /// Gets or sets the name of the common.
        /// </summary>
        /// <value>The name of the common.</value>
        public string CommonName
        {
            get
            {
                return _commonName;
            }

            set
            {
                if (value == _commonName)
                {
                    return; // no change
                }

                if (Regex.Match(value, @"[^\u0000-\u007F]").Success)
                {
                    throw new ArgumentException(StringLibrary.InvalidCharsMessageText);
                }

                _commonName = value;
                OnPropertyChanged("CommonName");
            }
        }

        /// <summary>
        /// Gets or sets the name of the country.
        /// </summary>
        /// <value>The name of the country.</value>
        public string CountryName
        {
            get
            {
                return _countryName;
            }

            set
            {
                if (value == _countryName)
                {
                    return; // no change
                }

                _countryName = value;
                OnPropertyChanged("CountryName");
            }
        }

        /// <summary>
        /// Gets or sets the name of the state.
        /// </summary>
        /// <value>The name of the state.</value>
        public string StateName
        {
            get
            {
                return _stateName;
            }

            set
            {
                if (value == _stateName)
                {
                    return; // no change
                }

                _stateName = value;
                OnPropertyChanged("StateName");
            }
        }

        /// <summary>
        /// Gets or sets the name of the locality.
        /// </summary>
        /// <value>The name of the locality.</value>
        public string LocalityName
        {
            get
            {
                return _localityName;
            }

            set
            {
                if (value == _localityName)
                {
                    return; // no change
                }

                _localityName = value;
                OnPropertyChanged("LocalityName");
            }
        }

        /// <summary>
        /// Gets or sets the name of the organization.
        /// </summary>
        /// <value>The name of the organization.</value>
        public string OrganizationName
        {
            get
            {
                return _organizationName;
            }

            set
            {
                if (value == _organizationName)
                {
                    return; // no change
                }

                _organizationName = value;
                OnPropertyChanged("OrganizationName");
            }
        }

        /// <summary>
        /// Gets or sets the name of the organizational unit.
        /// </summary>
        /// <value>The name of the organizational unit.</value>
        public string OrganizationalUnitName
        {
            get
            {
                return _organizationalUnitName;
            }

            set
            {
                if (value == _organizationalUnitName)
                {
                    return; // no change
                }

                _organizationalUnitName = value;
                OnPropertyChanged("OrganizationalUnitName");
            }
        }

        /// <summary>
        /// Gets or sets the subject alt name.
        /// </summary>
        /// <value>The subject alt name.</value>
        public string SubjectAltName
        {
            get
            {
                return _subjectAltName;
            }

            set
            {
                if (value == _subjectAltName)
                {
                    return; // no change
                }

                if (Regex.Match(value, @"[^\u0000-\u007F]").Success)
                {
                    throw new ArgumentException(StringLibrary.InvalidCharsMessageText);
                }

                _subjectAltName = value;
                OnPropertyChanged("SubjectAltName");
            }
        }
        #endregion

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Called when [property changed].
        /// </summary>
        /// <param name="prop">The prop.</param>
        protected virtual void OnPropertyChanged(string prop)
        {
            // The handler is copied to a local so that one removed after the null check cannot be
            // invoked as null.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(prop));
            }
        }
        #endregion
    }
}
