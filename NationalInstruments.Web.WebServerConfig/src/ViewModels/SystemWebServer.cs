/*
 * Holds the system web server's SSL virtual-host settings and moves them between the configuration
 * model and bound UI properties. InitializeWithOS reads the model and selects a host, then fills
 * the properties while Initializing is true, so a bad port is flagged as invalid instead of
 * thrown. Later edits that fail validation throw ArgumentException. Each setter raises
 * notifications for the derived flags ConfigChangesCanBeApplied, CanToggleHTTPEnabled and
 * CanToggleSSLEnabled, and marks the settings dirty. PushChangesIntoModel writes back one "SSL"
 * host, and a handler on the certificate list resolves a stored certificate path once a matching
 * certificate is added.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Xml.Serialization;
using NationalInstruments.Web.WebServerConfig.Models;
using NationalInstruments.Web;

namespace NationalInstruments.Web.WebServerConfig.ViewModels
{
    public class SystemWebServerSettingsViewModel : SharedWebServerSettings
    {
        bool _sslEnabled = false;
        bool _isLinuxRT = false;
        CertificateViewModel _certificate = null;
        string _certificateFilePath;
        string _certificateKeyFilePath;
        /// <summary>
        /// Starting value only; InitializeWithOS always assigns a port, either from the selected
        /// host or an OS-dependent default.
        /// </summary>
        int _defaultSslPort = 3581;
        bool _defaultSslPortValid = true;

        /// <summary>
        /// Subscribing to CertificateList lets a certificate that arrives after initialization be
        /// matched to the path read from the model.
        /// </summary>
        public SystemWebServerSettingsViewModel(DependencyObject dispatcherObj, ObservableCollection<CertificateViewModel> certificateList, IPortInputValidator portValidator)
        : base(dispatcherObj, certificateList, "System", portValidator)
        {
            CertificateList.CollectionChanged 
                += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(CertificateListCollectionChanged);
        }

        public override bool ConfigValuesAreValid()
        {
            // Example: with SSL on, valid ports and no certificate chosen, this returns false.
            // With SSL off, a missing certificate does not matter.
            return (PortValid && DefaultSslPortValid && ((Certificate != null || !SSLEnabled)));
        }
        
        public bool CanToggleHTTPEnabled
        {
            get
            {
                // Turning HTTP on is always allowed. Turning it off needs SSL enabled with a
                // certificate, so the server is never left without a usable protocol.
                return (!IsHTTPEnabled || (SSLEnabled && Certificate != null));
            }
        }

        public bool SSLEnabled
        {
            get
            {
                return _sslEnabled;
            }
            set
            {
                if (value != _sslEnabled)
                {
                    _sslEnabled = value;
                    
                    // Enabling SSL changes both toggle rules and whether the configuration can be
                    // applied, so each dependent flag is re-announced.
                    OnPropertyChanged("SSLEnabled");
                    SetDirtyDot();
                    OnPropertyChanged("ConfigChangesCanBeApplied");
                    OnPropertyChanged("CanToggleHTTPEnabled");
                    OnPropertyChanged("CanToggleSSLEnabled");
                }
            }
        }

        public int DefaultSslPort
        {
            get
            {
                return _defaultSslPort;
            }
            set
            {
                // Assigning the stored value again skips the checks and still falls through to
                // mark the port valid. This clears an invalid flag left by an earlier rejected
                // value.
                if (value != _defaultSslPort)
                {
                    // A rejected value is never stored, so the previous port remains. During
                    // initialization the flag simply stays false and ConfigValuesAreValid reports
                    // it. After initialization the exception reaches the binding as an input
                    // error.
                    if (!_PortValidator.IsPortValid(value))
                    {
                        DefaultSslPortValid = false;
                        if(!Initializing)
                        {
                            throw new ArgumentException(StringLibrary.VirtualHostPortOutOfRangeErrorMessage);
                        }
                        return;
                    }
                    if (_PortValidator.DoesPortConflict(value, this))
                    {
                        DefaultSslPortValid = false;
                        if (!Initializing)
                        {
                            throw new ArgumentException(StringLibrary.VirtualHostPortAlreadyInUseErrorMessage);
                        }
                        return;
                    }

                    _defaultSslPort = value;
                    OnPropertyChanged("DefaultSslPort");
                    SetDirtyDot();
                }
                // Reached after a successful change or an unchanged value. Both cases count as a
                // valid port.
                DefaultSslPortValid = true;
            }
        }

        public bool DefaultSslPortValid
        {
            get
            {
                return _defaultSslPortValid;
            }
            set
            {
                // Assigned without a change check and without a notification of its own. Only
                // ConfigChangesCanBeApplied is re-announced, because ConfigValuesAreValid reads
                // this flag.
                _defaultSslPortValid = value;
                OnPropertyChanged("ConfigChangesCanBeApplied");
            }
        }

        public bool IsLinuxRT
        {
            get
            {
                return _isLinuxRT;
            }
            set
            {
                // No change notification is raised, so it has to be set before CanToggleSSLEnabled
                // is read; InitializeWithOS sets it early.
                _isLinuxRT = value;
            }
        }

        public bool CanToggleSSLEnabled
        {
            get
            {
                // SSL can be switched on only when it is installed and the target is not Linux RT.
                // Switching it off also needs HTTP enabled, which mirrors CanToggleHTTPEnabled.
                return (SSLInstalled && ((!SSLEnabled || IsHTTPEnabled) && !IsLinuxRT));
            }
        }
        
        private void CertificateListCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Reacts only to added items, and only while a path read from the model has no
            // resolved certificate yet.
            if ((!string.IsNullOrEmpty(CertificateFilePath)) && (Certificate == null) && (e.Action==System.Collections.Specialized.NotifyCollectionChangedAction.Add))
            {
                CertificateViewModel cert = CertificateViewModel.FindCertificate(CertificateList, CertificateFilePath);
                if (cert != null)
                {
                    // Mirrors the Initializing state that InitializeWithOS holds, so the
                    // assignment is made in the same loading state as one made there.
                    Initializing = true;
                    Certificate = cert;
                    Initializing = false;
                }
            }
        }

        public void InitializeWithOS(WebServerConfigModel model, string targetOS)
        {
            // Base initialization runs first. Initializing is raised afterwards and stays up until
            // the end of the method.
            Initialize(model);
            Initializing = true;
            IsEnabled = true;            
            // The match is case-sensitive on the OS string. Only a name containing "Linux" locks
            // the SSL toggle.
            if (targetOS.Contains("Linux"))
            {
                IsLinuxRT = true;
            }            
            
            WebServerConfigVirtualHost hostModel = null;
            if (model.VirtualHost != null && model.VirtualHost.Length > 0)
            {
                // A host named "SSL" wins; otherwise the first host with SSL enabled is used. A
                // host without an SSL element is passed over in the second loop.
                foreach (WebServerConfigVirtualHost host in model.VirtualHost)
                {
                    if (host.HostName == "SSL")
                    {
                        hostModel = host;
                        break;
                    }
                }
                if (hostModel == null)
                {
                    foreach (WebServerConfigVirtualHost host in model.VirtualHost)
                    {
                        if (host.SSL != null && host.SSL.Enabled)
                        {
                            hostModel = host;
                            break;
                        }
                    }
                }
            }

            // With no host found, SSL is off and the port defaults to 443 on Linux, VxWorks or
            // PharLap targets, and to 3581 on any other target.
            if (null == hostModel)
            {
                /* System web server settings not found, use defaults */
                SSLEnabled = false;
                if (targetOS.Contains("Linux") || targetOS.Contains("VxWorks") || targetOS.Contains("PharLap"))
                {
                    DefaultSslPort = 443;
                }
                else
                {
                    DefaultSslPort = 3581;
                }
            }
            else
            {
                SSLEnabled = hostModel.SSL.Enabled;
                // The port goes through the validating setter. A bad port in the model leaves
                // DefaultSslPortValid false instead of throwing.
                DefaultSslPort = hostModel.HostPort;
                if (hostModel.SSL.Certificate != null)
                {
                    // The path is kept even when no matching certificate is loaded yet, so
                    // CertificateListCollectionChanged can resolve it later.
                    CertificateFilePath = hostModel.SSL.Certificate.Path;
                    CertificateViewModel cert = CertificateViewModel.FindCertificate(CertificateList, hostModel.SSL.Certificate.Path);
                    if (cert != null)
                    {
                        Certificate = cert;
                    }
                }
            }

            Initializing = false;
        }

        public CertificateViewModel Certificate
        {
            get
            {
                return _certificate;
            }
            set
            {
                // Clearing the certificate while SSL is on still clears the field and updates the
                // dependent flags before throwing. The view then reflects an invalid configuration
                // and also shows the error.
                if ((SSLEnabled) && (value == null))
                {
                    _certificate = value;
                    OnPropertyChanged("ConfigChangesCanBeApplied");
                    OnPropertyChanged("CanToggleHTTPEnabled");
                    throw new ArgumentException(StringLibrary.CertificateRequiredErrorMessage);
                }
                if (value != _certificate)
                {
                    _certificate = value;
                    OnPropertyChanged("Certificate");
                    if (_certificate != null)
                    {
                        // The paths are copied into the fields, bypassing their setters, so no
                        // separate path notifications or dirty marks are raised here.
                        _certificateFilePath = _certificate.CertificatePath;
                        _certificateKeyFilePath = _certificate.KeyPath;
                    }
                    SetDirtyDot();
                    OnPropertyChanged("CanToggleHTTPEnabled");
                    OnPropertyChanged("CanToggleSSLEnabled");

                }
                // Raised even when the value is unchanged.
                OnPropertyChanged("ConfigChangesCanBeApplied");
            }
        }
        
        public string CertificateFilePath
        {
            get
            {
                return _certificateFilePath;
            }
            set
            {
                // The dirty mark and the apply flag are updated only on a real change.
                if (value != _certificateFilePath)
                {
                    _certificateFilePath = value;
                    OnPropertyChanged("CertificateFilePath");
                    SetDirtyDot();
                    OnPropertyChanged("ConfigChangesCanBeApplied");
                }
            }
        }
        
        public string CertificateKeyFilePath
        {
            get
            {
                return _certificateKeyFilePath;
            }
            set
            {
                if (value != _certificateKeyFilePath)
                {
                    _certificateKeyFilePath = value;
                    OnPropertyChanged("CertificateKeyFilePath");
                    SetDirtyDot();
                    OnPropertyChanged("ConfigChangesCanBeApplied");
                }
            }
        }
        
        public override void PushChangesIntoModel(WebServerConfigModel model)
        {
            base.PushChangesIntoModel(model);
            
            // Any hosts read from the model are replaced by this single-element array, so only the
            // "SSL" host is written back.
            model.VirtualHost = new WebServerConfigVirtualHost[1];
            
            if (SSLEnabled)
            {
                // With SSL on, the full host is written on all addresses, including both
                // certificate paths.
                model.VirtualHost[0] = new WebServerConfigVirtualHost
                {
                    HostPort = DefaultSslPort,
                    HostIP = "*",
                    HostName = "SSL",
                    SSL = new WebServerConfigVirtualHostSSL
                    {
                        Enabled = SSLEnabled,
                        Certificate = new WebServerConfigVirtualHostSSLCertificate
                        {
                            Path = CertificateFilePath
                        },
                        CertificateKey = new WebServerConfigVirtualHostSSLCertificateKey
                        {
                            Path = CertificateKeyFilePath
                        }
                    }
                };
            }
            else
            {
                // With SSL off, the same host name is written with Remove set. RemoveSpecified
                // follows the XmlSerializer "Specified" pattern, so that the Remove value is
                // actually emitted.
                model.VirtualHost[0] = new WebServerConfigVirtualHost
                {
                    HostPort = DefaultSslPort,
                    HostIP = "*",
                    HostName = "SSL",
                    RemoveSpecified = true,
                    Remove = true
                };
            }
        }
                
    }

    /// <summary>
    /// Plain data holder that groups a posted request, the view model it came from and a wait
    /// dialog, to be passed along together.
    /// </summary>
    public class PostConfigCompleteArgs
    {
        public WebRequest PostRequest;
        public SharedWebServerSettings ViewModel;
        public NationalInstruments.WIF.Utils.WaitDialog WaitDlg;
    }

}
