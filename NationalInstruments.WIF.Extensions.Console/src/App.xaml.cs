using System;
using System.Diagnostics;
using System.Windows;

namespace NationalInstruments.WIF.Extensions.Console
{
    /// <CodeGenSummary Revision="0">
    /// Provides application level control.
    /// </CodeSummary>
    public partial class App : Application
    {
        public static string ServerIP;
        public static string HttpScheme;

        /// <CodeGenSummary Revision="1">
        /// Initializes a new instance of the Application class.
        /// </CodeSummary>
        public App()
        {
            // Global startup, exit, and exception handling
            // Nothing set here for this sample application
            this.Startup += Application_Startup;
            this.Exit += Application_Exit;
            this.UnhandledException += Application_UnhandledException;

            InitializeComponent();
        }

        /// <CodeGenSummary Revision="1">
        /// Handles the Startup event.
        /// </CodeSummary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
        }

        /// <CodeGenSummary Revision="1">
        /// Handles the Exit event.
        /// </CodeSummary>
        private void Application_Exit(object sender, EventArgs e)
        {
        }

        /// <CodeGenSummary Revision="1">
        /// Handles the UnhandledException event.
        /// </CodeSummary>
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            // With a debugger attached, the exception stays unhandled so the debugger can break on
            // it. Otherwise the app keeps running.
            if (!Debugger.IsAttached)
            {
                // If the app is not running under the debugger, report the exception
                // and continue running - do not terminate the application.

                // Note: An unhandled exception usually signals a bug that requires a code fix.
                // Therefore, it should be reported back to the user ASAP (in order to fix).

                // Mark as handled so the app will not terminate
                e.Handled = true;

                // Report the exception back to the DOM (not shown to user)
                Deployment.Current.Dispatcher.BeginInvoke(() => ReportErrorToDOM(e));
            }
        }

        /// <CodeGenSummary Revision="1">
        /// Report unhandled exceptions back to the DOM.
        /// </CodeSummary>
        private void ReportErrorToDOM(ApplicationUnhandledExceptionEventArgs e)
        {
            // The text is placed inside a double-quoted JavaScript string passed to Eval.
            // Backslashes are doubled first so the later \n escapes are not doubled again, and
            // double quotes become single quotes. CRLF is replaced before LF so each line break
            // yields one \n. Any failure here is swallowed so reporting cannot raise a further
            // error.
            try
            {
                // Exception message and call stack
                string errorMsg = e.ExceptionObject.Message + e.ExceptionObject.StackTrace;

                // Escape backslashes, replace all " with ' and add \\n for new line
                errorMsg = errorMsg.Replace("\\", "\\\\").Replace('\"', '\'').Replace("\r\n", "\\n").Replace("\n", "\\n");
                
                // Hookup to browser error event for debugging in browser
                // Requires the <enableHtmlAccess> setting in the page hosting Silverlight
                System.Windows.Browser.HtmlPage.Window.Eval("throw new Error(\"Unhandled Error in Silverlight Application " + errorMsg + "\");");
            }
            catch (Exception)
            {
            }
        }
    }
}
