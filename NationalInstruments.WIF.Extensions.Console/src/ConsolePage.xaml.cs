using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using NationalInstruments.DynamicNavigation;
using NationalInstruments.Security.Authentication.Client;
using NationalInstruments.WIF.Extensions.Console.Constants;
using NationalInstruments.WIF.Extensions.Console.Models;

namespace NationalInstruments.WIF.Extensions.Console
{
    /// <CodeGenSummary Revision="0">
    /// The ConsolePage control
    /// </CodeSummary>

    public partial class ConsolePage : DynamicPage
    {
        private const int TimerRate = 1;

        private History _history = new History(NationalInstruments.WIF.Extensions.Console.Constants.Values.DefaultHistoryLength);
        private System.Windows.Threading.DispatcherTimer _timer = new System.Windows.Threading.DispatcherTimer();
        private NIAuthenticator _authClient = NIAuthenticator.Instance;
        private uint _pos = 0;
        // True from the start of a console request until its answer is read, so that a tick
        // in between does not ask again from the same position.
        private bool _requestPending;
        private Cookie _shellCookie;

        /// <CodeGenSummary Revision="1">
        /// Initializes a new instance of the ConsolePage class.
        /// </CodeSummary>
        public ConsolePage()
        {

            InitializeComponent();
            
            // Host and port of the address that served the plug-in, so console requests go back to
            // the same device.
            App.ServerIP = new Uri(Application.Current.Host.Source.AbsoluteUri).GetComponents(UriComponents.Host | UriComponents.Port, UriFormat.UriEscaped);
            // The scheme has "://" appended so the request address is a plain concatenation of
            // scheme, host and path.
            App.HttpScheme = new Uri(Application.Current.Host.Source.AbsoluteUri).GetComponents(UriComponents.Scheme, UriFormat.UriEscaped) + "://";

            _authClient.PermissionsChanged += AuthPermissionsChanged;
            
            _timer.Interval = new TimeSpan(0, 0, TimerRate);
            _timer.Tick += TimerTick;

            this.Title = StringLibrary.PageTitleText;

            _historySizeTextBox.DataContext = _history;

            // The first fetch starts at position 0, before any automatic refresh is chosen.
            GetMoreConsoleOutput();
        }

        /// <CodeGenSummary Revision="1">
        /// Handles the permission changed event on the permission class.
        /// </CodeSummary>
        private void AuthPermissionsChanged(object sender, PermissionsChangedEventArgs args)
        {
            // Automatic refresh is turned off when the user
            // no longer has the View Console Output permission.
            if (args.Permissions.Where(permission => permission.Name.Equals("ViewConsoleOutput", StringComparison.OrdinalIgnoreCase)).Select(permission => permission.Name).Count() == 0)
            {
                // Posted to the UI thread because it changes the checkbox.
                Dispatcher.BeginInvoke(() => { DisableAutoRefresh(); });
            }
        }

        /// <CodeGenSummary Revision="2">
        /// This method is called to disable the automatic
        /// refresh of the console output.
        /// </CodeSummary>
        private void DisableAutoRefresh()
        {
            // Clearing the checkbox raises the Unchecked handler, which also stops the timer and
            // re-enables Refresh. The check below covers a checkbox that was already cleared.
            _autoRefreshCheckbox.IsChecked = false;
            if (_timer.IsEnabled)
            {
                _timer.Stop();
            }
        }

        /// <CodeGenSummary Revision="1">
        /// Handles an automatic refresh.
        /// </CodeSummary>
        private void TimerTick(object sender, EventArgs e)
        {
            if (!_requestPending)
            {
                GetMoreConsoleOutput();
            }
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
        }

        /// <CodeGenSummary Revision="1">
        /// Handles the click of the refresh button to refresh the console output.
        /// </CodeSummary>
        private void RefreshButtonClick(object sender, RoutedEventArgs e)
        {
            GetMoreConsoleOutput();
        }

        /// <CodeGenSummary Revision="1">
        /// Handles the automatic refresh checkbox checked
        /// to set up automatic refreshes of the console.
        /// </CodeSummary>
        private void AutomaticRefreshCheckboxChecked(object sender, RoutedEventArgs e)
        {
            _timer.Start();
            // Manual refresh is unavailable while the timer drives polling.
            _refreshButton.IsEnabled = false;
        }

        /// <CodeGenSummary Revision="1">
        /// Handles the automatic refresh checkbox unchecked
        /// to disable automatic refreshes.
        /// </CodeSummary>
        private void AutomaticRefreshCheckboxUnchecked(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
            _refreshButton.IsEnabled = true;
        }

        /// <CodeGenSummary Revision="1">
        /// This method is called to get more console output.
        /// It will start an asynchronous GET console request and 
        /// then return.
        /// </CodeSummary>
        private void GetMoreConsoleOutput()
        {
            try
            {
                // pos asks the server for output after the last returned position. Invariant
                // culture keeps the number as plain digits.
                WebRequest request = _authClient.CreateWebRequest(new Uri(App.HttpScheme + App.ServerIP + "/" + Services.ServiceName + "/" + Services.ConsoleMethodName + "?pos=" + _pos.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                // The request is passed as the async state so the callback can end it.
                _requestPending = true;
                request.BeginGetResponse(new AsyncCallback(GetMoreConsoleOutputComplete), request);
            }
            catch (Exception)
            {
                // A request that cannot be made ends read polling
                _requestPending = false;
                DisableAutoRefresh();
            }
        }


        /// <CodeGenSummary Revision="1">
        /// This method is called when the console request is finished
        /// and we need to read back more console output.
        /// </CodeSummary>
        private void GetMoreConsoleOutputComplete(IAsyncResult asyncResult)
        {
            HttpWebResponse response = null;
            Stream responseStream = null;

            try
            {
                WebRequest request = asyncResult.AsyncState as WebRequest;
                response = request.EndGetResponse(asyncResult) as HttpWebResponse;
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    responseStream = response.GetResponseStream();

                    // Format is:
                    //   %u\n<CONSOLE OUTPUT>
                    //
                    StreamReader responseReader = new StreamReader(responseStream);
                    string posString = responseReader.ReadLine();
                    // The first line is the next position to request. A missing or non-numeric
                    // line throws, which stops auto refresh.
                    _pos = UInt32.Parse(posString, System.Globalization.CultureInfo.InvariantCulture);

                    string consoleOutputString = responseReader.ReadToEnd();

                    // Write the new chars to the console text box on the UI thread
                    Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // This runs on the UI thread, where the text box may be read. For
                            // example, with a 1024 history, 300 old plus 1500 new characters gives
                            // 1800, so the excess is 776.
                            uint currLength = (uint)(_consoleOutput.Text.Length + consoleOutputString.Length);
                            
                            // If the length is greater than the history length, we have to trim the text box
                            if (currLength > _history.HistoryLength)
                            {
                                // Calculate the delta between the desired history length and what's currently there.
                                // We want to truncate that number from the amount of chars sent back from the server.
                                int excess = (int)(currLength - _history.HistoryLength);
                                // When the excess covers all the old text, drop it and the first
                                // 476 new characters. That keeps the last 1024 characters of the
                                // new output.
                                if (excess >= _consoleOutput.Text.Length)
                                {
                                    consoleOutputString = consoleOutputString.Substring(excess - _consoleOutput.Text.Length);
                                    _consoleOutput.Text = string.Empty;
                                }
                                else
                                {
                                    // For example, 900 old plus 400 new gives an excess of 276.
                                    // Dropping that many old characters leaves 624 + 400 = 1024.
                                    _consoleOutput.Text = _consoleOutput.Text.Substring(excess);
                                }
                            }

                            // The text now holds at most HistoryLength characters.
                            _consoleOutput.Text += consoleOutputString;

                            // If the _consoleOutput.Text length is 0, the calculation returns -1 which throws an unhandled exception
                            _consoleOutput.SelectionStart = (_consoleOutput.Text.Length > 0) ? _consoleOutput.Text.Length - 1 : 0;
                        }
                        ));
                }
                else
                {
                    // A non-OK status ends automatic polling.
                    Dispatcher.BeginInvoke(() => { DisableAutoRefresh(); });
                }
            }
            catch (Exception)
            {
                // Any error terminates the read request loop
                Dispatcher.BeginInvoke(() => { DisableAutoRefresh(); });
            }
            finally
            {
                // Closed on every path, including after a parse failure.
                if (response != null)
                {
                    response.Close();
                }
                
                if (responseStream != null)
                {
                    responseStream.Close();
                }

                _requestPending = false;
            }
        }
    }
}
