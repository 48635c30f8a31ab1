using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using WebServicesManagement.Views;

namespace WebServicesManagement
{
    public partial class App : Application
    {
        
        /// <summary>
        /// Handlers are attached before InitializeComponent so that startup, exit and unhandled
        /// exceptions raised during it are all routed to the methods below.
        /// </summary>
        public App()
        {
            this.Startup += this.Application_Startup;
            this.Exit += this.Application_Exit;
            this.UnhandledException += this.Application_UnhandledException;

            InitializeComponent();
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            this.RootVisual = new MainPage();
        }

        private void Application_Exit(object sender, EventArgs e)
        {

        }

        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            // With a debugger attached the exception is left unhandled so the debugger can break
            // on it; otherwise it is marked handled and reported to the page.
            if (!Debugger.IsAttached)
            {
                // Unhandled exception, do not let the Silverlight app crash without reporting the error.
                e.Handled = true;

                // Reporting the error to the DOM is the only way to handle any exceptions that occur after this first chance event
                Deployment.Current.Dispatcher.BeginInvoke(delegate { ReportErrorToDOM(e); });
            }
        }

        private void ReportErrorToDOM(ApplicationUnhandledExceptionEventArgs e)
        {
            // Any failure while reporting is swallowed so the error path cannot raise a second
            // unhandled exception.
            try
            {
                // Create a message to send to JavaScript, and then escape quotes and new lines
                // We continue to throw an exception 
                string errorMsg = e.ExceptionObject.Message + e.ExceptionObject.StackTrace;
                // Double quotes become single quotes and CRLF becomes a literal \n so the message
                // stays inside the JavaScript string literal passed to Eval.
                errorMsg = errorMsg.Replace('"', '\'').Replace("\r\n", "\\n");

                // Throw the exception to show the DOM that something has gone wrong
                // (the Web-Browser will handle it, though we can't handle it with C#
                // as the exception reporting is offloaded to JavaScript, which crashes the
                // page once it has done this)
                System.Windows.Browser.HtmlPage.Window.Eval("throw new Error(\"Unhandled Error in Silverlight Application " + errorMsg + "\");");
            }
            catch (Exception)
            {

            }
        }
    }
}
