/*
 * Base view model for one web server's settings: server name, listen port, HTTP and SSL flags, and
 * the dirty tracking that decides whether changes can be applied. Initialize copies values from a
 * WebServerConfigModel while Initializing is set, so the Port setter does not throw on bad values
 * and SetDirtyDot does nothing. PushChangesIntoModel writes the values back. Edits call
 * SetDirtyDot, which sets ConfigChangesMade later through the dispatcher of the given
 * DependencyObject. ConfigChangePosted clears the flags in the same way. ConfigValuesAreValid
 * returns false here, so ConfigChangesCanBeApplied stays false unless a subclass overrides it.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;
using System;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows;
using NationalInstruments.Web.WebServerConfig.Models;

namespace NationalInstruments.Web.WebServerConfig.ViewModels
{
    public class SharedWebServerSettings : INotifyPropertyChanged
    {
        private DependencyObject _dispatcherObj;
        private readonly IPortInputValidator _portValidator;

        public SharedWebServerSettings(DependencyObject dispatcherObj, ObservableCollection<CertificateViewModel> certificateList, string serverId, IPortInputValidator portValidator)
        {
            _dispatcherObj = dispatcherObj;
            _portValidator = portValidator;
            Initializing = true;
            ServerId = serverId;
            CertificateList = certificateList;
            Initializing = false;
            IsEnabledChanged = false;
        }

        public virtual void Initialize(WebServerConfigModel model)
        {
            Initializing = true;
            ServerName = model.ServerName;
            Port = model.GlobalDirectives.Ports.Listen.Value;
            // A model without EnabledSpecified is read as HTTP enabled; only an explicit Enabled
            // false turns it off.
            IsHTTPEnabled = !model.GlobalDirectives.Ports.Listen.EnabledSpecified || model.GlobalDirectives.Ports.Listen.Enabled;
           
            Model = model;
            Initializing = false;
        }

        public ObservableCollection<CertificateViewModel> CertificateList { get; private set; }

        /// <summary>
        /// Exposes the injected validator to subclasses, which pass it on to the virtual host view
        /// models.
        /// </summary>
        protected IPortInputValidator _PortValidator
        {
            get
            {
                return _portValidator;
            }
        }

        public string ServerId { get; set; }
        /// <summary>
        /// Public guard that subclasses also raise while loading.
        /// </summary>
        public bool Initializing { get; set; }
        public WebServerConfigModel Model { get; private set; }

        public virtual bool ConfigValuesAreValid()
        {
            return false;
        }

        private bool _configChangesMade = false;
        public bool ConfigChangesMade
        {
            get { return _configChangesMade; }
            set
            {
                if (value != _configChangesMade)
                {
                    _configChangesMade = value;
                    OnPropertyChanged("ConfigChangesCanBeApplied");
                }
            }
        }

        public bool ConfigChangesCanBeApplied
        {
            get
            {
                // Read during Initialize, this is false whatever the other flags are.
                return !Initializing && _configChangesMade && ConfigValuesAreValid();
            }
        }

        private string _serverName;

        public string ServerName
        {
            get { return _serverName; }
            private set
            {
                if (value != _serverName)
                {
                    _serverName = value;
                    OnPropertyChanged("ServerName");
                }
            }
        }

        protected int _port;

        /// <summary>
        /// For a new value, a range failure or a conflict sets PortValid false and leaves _port
        /// unchanged; outside Initializing it then throws ArgumentException. During Initialize, a
        /// bad model port keeps the old port silently.
        /// </summary>
        public int Port
        {
            get { return _port; }
            set
            {
                if (value != _port)
                {
                    if (!_PortValidator.IsPortValid(value))
                    {
                        PortValid = false;
                        if (!Initializing)
                        {
                            throw new ArgumentException(StringLibrary.VirtualHostPortOutOfRangeErrorMessage);
                        }
                        return;
                    }
                    else if (_PortValidator.DoesPortConflict(value, this))
                    {
                        PortValid = false;
                        if (!Initializing)
                        {
                            throw new ArgumentException(StringLibrary.VirtualHostPortAlreadyInUseErrorMessage);
                        }
                        return;
                    }
                    else
                    {
                        _port = value;
                        OnPropertyChanged("Port");
                        SetDirtyDot();
                    }
                }
                // Also reached when the value equals the current port, which restores PortValid
                // after an earlier rejected entry.
                PortValid = true;
            }
        }

        private bool _portValid = true;
        /// <summary>
        /// The setter notifies on every assignment, even with an unchanged value, and raises only
        /// ConfigChangesCanBeApplied.
        /// </summary>
        public bool PortValid
        {
            get { return _portValid; }
            set
            {
                _portValid = value;
                OnPropertyChanged("ConfigChangesCanBeApplied");
            }
        }

        /// <summary>
        /// Becomes true only for an IsEnabled change made outside Initializing; ConfigChangePosted
        /// resets it.
        /// </summary>
        public bool IsEnabledChanged { get; private set; }

        private bool _isEnabled;
        public bool IsEnabled
        {
            get { return _isEnabled; }
            set
            {
                if (value != _isEnabled)
                {
                    _isEnabled = value;
                    OnPropertyChanged("IsEnabled");
                    if (!Initializing)
                    {
                        IsEnabledChanged = true;
                    } 
                    SetDirtyDot();
                }
            }
        }

        private bool _isHTTPEnabled;
        /// <summary>
        /// Raises the CanToggle names too, since subclasses compute them from this flag.
        /// </summary>
        public bool IsHTTPEnabled
        {
            get { return _isHTTPEnabled; }
            set
            {
                if (value != _isHTTPEnabled)
                {
                    _isHTTPEnabled = value;
                    OnPropertyChanged("IsHTTPEnabled");
                    SetDirtyDot();
                    OnPropertyChanged("ConfigChangesCanBeApplied");
                    OnPropertyChanged("CanToggleHTTPEnabled");
                    OnPropertyChanged("CanToggleSSLEnabled");
                }
            }
        }

        private bool _sslInstalled;
        /// <summary>
        /// Only CanToggleSSLEnabled is notified, not SSLInstalled itself.
        /// </summary>
        public bool SSLInstalled
        {
            get
            {
                return _sslInstalled;
            }
            set
            {
                if (value != _sslInstalled)
                {
                    _sslInstalled = value;
                    OnPropertyChanged("CanToggleSSLEnabled");
                }
            }
        }

        private bool _sslServiceEnabled;
        public bool SSLServiceEnabled
        {
            get
            {
                return _sslServiceEnabled;
            }
            set
            {
                if (value != _sslServiceEnabled)
                {
                    _sslServiceEnabled = value;
                    OnPropertyChanged("SSLServiceEnabled");
                }
            }
        }

        public virtual void PushChangesIntoModel(WebServerConfigModel model)
        {
            // GlobalDirectives is replaced with a new object, so it holds only the port and HTTP
            // flag set here.
            model.GlobalDirectives = new WebServerConfigGlobalDirectives()
            {
                Ports = new WebServerConfigGlobalDirectivesPorts()
                {
                    Listen = new WebServerConfigGlobalDirectivesPortsListen()
                    {
                        Value = Port
                    }
                }
            };

            model.ServerName = ServerName;

            model.GlobalDirectives.Ports.Listen.Enabled = IsHTTPEnabled;
            // Set so that Enabled is written explicitly, even when it is false.
            model.GlobalDirectives.Ports.Listen.EnabledSpecified = true;
        }

        public virtual void ClearChanges()
        {

        }

        /// <summary>
        /// BeginInvoke queues the update, so ConfigChangesMade turns true after the current
        /// dispatcher work. Initializing is checked when this is called, not when the queued update
        /// runs.
        /// </summary>
        public void SetDirtyDot()
        {
            if (!Initializing)
            {
                _dispatcherObj.Dispatcher.BeginInvoke((Action)delegate
                {
                    ConfigChangesMade = true;
                });
            }
        }

        public virtual void ConfigChangePosted()
        {
            // Not guarded by Initializing; both flags are cleared asynchronously on the
            // dispatcher.
            _dispatcherObj.Dispatcher.BeginInvoke((Action)delegate
            {
                ConfigChangesMade = false;
                IsEnabledChanged = false;
            });
        }

        public virtual void OnPropertyChanged(string prop)
        {
            // The null check skips raising the event when there are no subscribers.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
