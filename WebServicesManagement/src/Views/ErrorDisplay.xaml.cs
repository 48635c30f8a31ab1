/*
 * A child window that turns an exception into a title and a user-facing message, and exposes them
 * as change-notifying properties for binding. It also offers an OK command that closes the window.
 * The constructor first sets default texts. It then overwrites Message using the localized format
 * that matches the exception's type, and only after that builds the window's components.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WebServicesManagement.Localization;
using static WebServicesManagement.Models.WSAPIKey;
using static WebServicesManagement.Models.WSHTTP;
using WebServicesManagement.ViewModels;

namespace WebServicesManagement.Views
{
    public partial class ErrorDisplay : ChildWindow, INotifyPropertyChanged
    {
        private string _title;
        private string _message;
        private Exception _exception;

        public string TitleString
        {
            get { return _title;}
            set
            {
                // The setter raises PropertyChanged only when the text actually differs, which
                // avoids needless binding refreshes.
                if(_title != value)
                {
                    _title = value;
                    OnPropertyChanged("TitleString");
                }
            }
        }

        public string Message
        {
            get { return _message; }
            set
            {
                if (_message != value)
                {
                    _message = value;
                    OnPropertyChanged("Message");
                }
            }
        }

        public Exception Exception
        {
            get { return _exception; }
            set
            {
                // Exceptions are compared by reference here. Both names are raised so that
                // bindings to DebugExceptionString re-read their value too.
                if (_exception != value)
                {
                    _exception = value;
                    OnPropertyChanged("Exception");
                    OnPropertyChanged("DebugExceptionString");
                }
            }
        }

        public string DebugExceptionString
        {
            get
            {
                // This returns an empty string whatever Exception holds.
                return "";
            }
        }

        public ErrorDisplay(Exception e)
        {
            // These defaults stay in place when no branch below matches. That happens, for
            // example, with a plain InvalidOperationException, or with a WebException that carries
            // no HttpWebResponse.
            TitleString = StringLibrary.ErrorBoxTitle;
            Message = StringLibrary.ErrorMessage_Default;
            Exception = e;

            // The if/else chain takes only the first type that matches. A type must therefore be
            // tested before any type it derives from, or the earlier branch would handle it.
            if (e is HTTPWebServiceDigitalSignatureException)
            {
                HTTPWebServiceDigitalSignatureException wsEx = 
                    (HTTPWebServiceDigitalSignatureException)e;

                // The status code is shown in two forms. For NotFound, the "D" format gives "404"
                // and the "G" format gives "NotFound". These are followed by the response URI and
                // the reason phrase.
                Message = string.Format(StringLibrary.ErrorMessage_WsHTTPDigSigWebException,
                    ((int)wsEx.HTTPResponse.StatusCode).ToString("D"),   // %0
                    wsEx.HTTPResponse.StatusCode.ToString("G"),           // %1
                    wsEx.HTTPResponse.ResponseUri.ToString(),            // %2
                    wsEx.ReasonPhrase);                                  // %3
            }
            else if (e is HTTPWebServiceException)
            {
                HTTPWebServiceException wsEx =
                    (HTTPWebServiceException)e;

                // A null reason phrase selects the three-argument format, which has no slot for a
                // reason.
                if (wsEx.ReasonPhrase != null)
                {
                    Message = string.Format(StringLibrary.ErrorMessage_HTTPWebExceptionReasonPhrase,
                        ((int)wsEx.HTTPResponse.StatusCode).ToString("D"),   // %0
                        wsEx.HTTPResponse.StatusCode.ToString("G"),          // %1
                        wsEx.HTTPResponse.ResponseUri.ToString(),            // %2
                        wsEx.ReasonPhrase);                                  // %3
                }
                else
                {
                    Message = string.Format(StringLibrary.ErrorMessage_HTTPWebException,
                        ((int)wsEx.HTTPResponse.StatusCode).ToString("D"),   // %0
                        wsEx.HTTPResponse.StatusCode.ToString("G"),          // %1
                        wsEx.HTTPResponse.ResponseUri.ToString());           // %2
                }
            }
            else if(e is WebException)
            {
                WebException wE = (WebException) e;

                // When Response is null, as with a failure that produced no HTTP reply, this test
                // is false and the default message remains.
                if (wE.Response is HttpWebResponse)
                {
                    HttpWebResponse wHR = (HttpWebResponse) wE.Response;
                    Message = string.Format(StringLibrary.ErrorMessage_HTTPWebException,
                        ((int)wHR.StatusCode).ToString("D"),   // %0
                        wHR.StatusCode.ToString("G"),          // %1
                        wE.Response.ResponseUri.ToString());           // %2
                }
            }

            else if(e is GetKeyFailureException)
            {
                // No arguments are inserted, so the localized text is used as the whole message.
                Message = string.Format(StringLibrary.ErrorMessage_WSAPIKeyException);
            }

            // This runs after the message has been chosen, so the properties already hold their
            // final values when the components are created.
            InitializeComponent();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        private ICommand _okCommand = null;

        public ICommand OkCommand
        {
            get
            {
                // The command is created on first read and cached, so every read returns the same
                // instance. Its lambda ignores the parameter and closes the window.
                if (_okCommand == null)
                {
                    _okCommand = new ActionCommand(param => Close());
                }
                return _okCommand;
            }
        }
    }
}
