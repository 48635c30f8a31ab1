namespace NationalInstruments.Web.WebServerConfig.ViewModels
{
    using System;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Net;
    using System.Text.RegularExpressions;
    using NationalInstruments.Web.WebServerConfig.Models;

    /// <summary>
    /// View model for a Virtual Host.
    /// </summary>
    public class VirtualHostViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Generated names start from this base, and collisions add "_1", "_2" and so on.
        /// </summary>
        private const string newVirtualHostNameBase = "NewVirtualHost";

        /// <summary>
        /// Used for tracking as a special case whether this virtual host has been applied yet on the server.
        /// Previous attempts to use Model == null were not sufficient.
        /// </summary>
        public bool Applied;

        /// <summary>
        /// Parent component of this VM (that contains me)
        /// </summary>
        public ApplicationWebServerSettingsViewModel Parent { get; set; }

        /// <summary>
        /// The copy constructor shares this validator with the copy.
        /// </summary>
        private readonly IPortInputValidator _portValidator;
        /// <summary>
        /// This matches the address used when the server's HostIP is "*".
        /// </summary>
        private string _ip = "0.0.0.0";
        private bool _ipValid = true;
        private bool _listenOnAllInterfaces;
        private int _port;
        private bool _portValid = true;
        private string _name;
        /// <summary>
        /// This starts false and becomes true only after Name passes through its setter.
        /// </summary>
        private bool _nameValid;
        private bool _sslEnabled;
        private CertificateViewModel _certificate;
        private string _certificateFilePath;
        private string _certificateKeyFilePath;

        /// <summary>
        /// Constructs a new VirtualHostViewModel with default values.
        /// </summary>
        /// <param name="parent">the WebServerConfigViewModel that is this object's parent</param>
        /// <param name="portValidator">An interface for a port input validator.</param>
        public VirtualHostViewModel(ApplicationWebServerSettingsViewModel parent, IPortInputValidator portValidator)
        {
            // While Parent.Initializing is true, the Port setter records an invalid value as
            // PortValid false instead of throwing, and the Name setter writes _name directly
            // instead of calling RenameVirtualHost.
            Parent = parent;
            _portValidator = portValidator;

            // to avoid getting wired up to these events before this VM is fully initialized:
            Parent.Initializing = true;

            // hook up to various events
            parent.CertificateList.CollectionChanged += CertificateListCollectionChanged;

            // initialize the data
            ListenOnAllInterfaces = true;
            Ip = "0.0.0.0";
            // The scan moves up from 8081 to the first port the validator reports free for this
            // parent. If 8081 and 8082 conflict, 8083 is used, and the Port setter checks it
            // again.
            int newPortCandidate = 8081;
            while (_portValidator.DoesPortConflict(newPortCandidate, Parent))
            {
                newPortCandidate++;
            }

            Port = newPortCandidate;
            Applied = false;
            SSLEnabled = false;
            CertificateFilePath = CertificateKeyFilePath = string.Empty;
            string newVHName = newVirtualHostNameBase;
            int counter = 0;
            // Names pending removal are skipped too, so the sequence runs NewVirtualHost,
            // NewVirtualHost_1, NewVirtualHost_2 until one is neither present nor removed.
            while (Parent.DoesVirtualHostExist(newVHName) || Parent.IsVirtualHostRemoved(newVHName))
            {
                newVHName = "NewVirtualHost_" + (++counter).ToString();
            }

            Name = newVHName;

            // finished with the constructor, start issuing UI notifications
            Parent.Initializing = false;
        }

        /// <summary>
        /// Constructs a new VirtualHostViewModel, starting with an existing
        /// virtual host model from the server/subsystem's configuration file.
        /// </summary>
        /// <param name="model">a virtual host model from the server/subsystem's configuration</param>
        /// <param name="parent">the WebServerConfigViewModel that is this object's parent</param>
        /// <param name="portValidator">An interface for a port input validator.</param>
        public VirtualHostViewModel(WebServerConfigVirtualHost model, ApplicationWebServerSettingsViewModel parent, IPortInputValidator portValidator)
        {
            Parent = parent;
            _portValidator = portValidator;

            // to avoid getting wired up to these events before this VM is fully initialized:
            Parent.Initializing = true;

            // hook up to various events
            parent.CertificateList.CollectionChanged += CertificateListCollectionChanged;

            // initialize the data
            Ip = (model.HostIP == "*") ? "0.0.0.0" : model.HostIP;
            ListenOnAllInterfaces = model.HostIP == "*";
            // An out-of-range or conflicting saved port leaves Port at 0 and PortValid false
            // rather than throwing.
            Port = model.HostPort;
            // Applied is already true when Name is set, but Initializing keeps the loaded name
            // from going through RenameVirtualHost.
            Applied = true;
            SSLEnabled = model.SSL.Enabled;
            Name = model.HostName;

            // Paths load only when SSL is on. Certificate is assigned only if the list already
            // holds a match; otherwise CertificateListCollectionChanged assigns it when one
            // appears.
            if (SSLEnabled && model.SSL.Certificate != null)
            {
                CertificateFilePath = model.SSL.Certificate.Path;
                CertificateViewModel match = CertificateViewModel.FindCertificate(parent.CertificateList, this.CertificateFilePath);
                if (match != null)
                {
                    Certificate = match;
                }
            }

            if (SSLEnabled && model.SSL.CertificateKey != null)
            {
                CertificateKeyFilePath = model.SSL.CertificateKey.Path;
            }

            // Only the constructors assign Model, and a new host keeps it null.
            Model = model;

            // finished with the constructor, start issuing UI notifications
            Parent.Initializing = false;
        }

        /// <summary>
        /// Constructs a new VirtualHostViewModel by copying the values from an existing one.
        /// </summary>
        /// <param name="other">the model to copy from</param>
        public VirtualHostViewModel(VirtualHostViewModel other)
        {
            Parent = other.Parent;
            _portValidator = other._portValidator;

            // to avoid getting wired up to these events before this VM is fully initialized:
            Parent.Initializing = true;

            // hook up to various events
            Parent.CertificateList.CollectionChanged += CertificateListCollectionChanged;

            // initialize the data
            _ip = other.Ip;
            // Fields are assigned directly, so nothing is validated, notified or marked dirty.
            // Name is not copied, which leaves _name null and NameValid false, and Applied is
            // false even though Model is copied.
            _listenOnAllInterfaces = other.ListenOnAllInterfaces;
            _port = other.Port;
            Applied = false;
            _sslEnabled = other.SSLEnabled;
            _certificateFilePath = other.CertificateFilePath;
            _certificate = other.Certificate;
            _certificateKeyFilePath = other.CertificateKeyFilePath;
            Model = other.Model;

            // finished with the constructor, start issuing UI notifications
            Parent.Initializing = false;
        }

        /// <summary>
        /// Handles the CollectionChanged event of the Certificates list control.
        /// Refreshes Certificate property.
        /// </summary>
        private void CertificateListCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // This runs on every change to the shared certificate list and matches by
            // CertificateFilePath. With no match, Certificate keeps its value even if that
            // certificate left the list.
            CertificateViewModel match = CertificateViewModel.FindCertificate(Parent.CertificateList, this.CertificateFilePath);
            if (match != null)
            {
                Parent.Initializing = true;
                Certificate = match;
                Parent.Initializing = false;
            }
        }

        /// <summary>
        /// A value indicating whether this Virtual Host IP is globally enabled.
        /// </summary>
        public bool ListenOnAllInterfaces
        {
            get
            {
                return _listenOnAllInterfaces;
            }

            set
            {
                // A real change marks the parent dirty and makes it re-evaluate whether changes
                // can be applied.
                if (value != _listenOnAllInterfaces)
                {
                    _listenOnAllInterfaces = value;
                    OnPropertyChanged("ListenOnAllInterfaces");
                    Parent.SetDirtyDot();
                    Parent.OnPropertyChanged("ConfigChangesCanBeApplied");
                }
            }
        }

        private bool IsIPAddressValid(string ipAddressStr)
        {
            IPAddress ipAddress;
            // Only IPv4 text is accepted, and null or empty text is rejected before parsing.
            return !string.IsNullOrEmpty(ipAddressStr)
                && IPAddress.TryParse(ipAddressStr, out ipAddress)
                && ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork; // also check that it's not IPv6
        }
        
        /// <summary>
        /// The IP address associated with this Virtual Host.
        /// If this virtual host is global, then this data should be "0.0.0.0".
        /// Values that are not valid IPv4 addresses are rejected and mark the IP as invalid.
        /// </summary>
        public string Ip
        {
            get
            {
                return _ip;
            }

            set
            {
                if (value != _ip)
                {
                    // An invalid value is not stored: Ip keeps its previous value and only IPValid
                    // drops.
                    if (!IsIPAddressValid(value))
                    {
                        IPValid = false; // Must be marked as invalid whether initializing or not
                        return;
                    }

                    _ip = value;
                    OnPropertyChanged("Ip");
                    Parent.SetDirtyDot();
                }

                // This is reached both for a new valid value and for an unchanged one.
                IPValid = true;
            }
        }

        /// <summary>
        /// A boolean specifying whether the IP address is of a valid format.
        /// </summary>
        public bool IPValid
        {
            get
            {
                return _ipValid;
            }

            set
            {
                // There is no equality check, so every assignment makes the parent re-evaluate
                // ConfigChangesCanBeApplied.
                _ipValid = value;
                Parent.OnPropertyChanged("ConfigChangesCanBeApplied");
            }
        }

        /// <summary>
        /// The port associated with this Virtual Host.
        /// </summary>
        public int Port
        {
            get
            {
                return _port;
            }

            set
            {
                if (value != _port)
                {
                    // The range is checked before conflicts, so an out-of-range port reports the
                    // range message. Either failure leaves _port unchanged.
                    if (!_portValidator.IsPortValid(value))
                    {
                        PortValid = false;
                        if (!Parent.Initializing)
                        {
                            throw new ArgumentException(StringLibrary.VirtualHostPortOutOfRangeErrorMessage);
                        }

                        return;
                    }

                    if (_portValidator.DoesPortConflict(value, Parent))
                    {
                        PortValid = false;
                        if (!Parent.Initializing)
                        {
                            throw new ArgumentException(StringLibrary.VirtualHostPortAlreadyInUseErrorMessage);
                        }

                        return;
                    }

                    _port = value;
                    OnPropertyChanged("Port");
                    Parent.SetDirtyDot();
                }

                // This is reached both for a stored value and for an unchanged one.
                PortValid = true;
            }
        }

        /// <summary>
        /// A boolean which represents if the Port property is valid.
        /// </summary>
        public bool PortValid
        {
            get
            {
                return _portValid;
            }

            set
            {
                _portValid = value;
                Parent.OnPropertyChanged("ConfigChangesCanBeApplied");
            }
        }

        /// <summary>
        /// The Name of the Virtual Host. Required to be unique if set.
        /// </summary>
        public string Name
        {
            get
            {
                return _name;
            }

            set
            {
                if (value != _name)
                {
                    // The check runs only for a changed value, so setting the same name again
                    // never reports a duplicate of itself.
                    if (Parent.DoesVirtualHostExist(value))
                    {
                        NameValid = false;
                        throw new ArgumentException(StringLibrary.VirtualHostNameAlreadyExistsErrorMessage);
                    }

                    if (Regex.Match(value, @"[^\u0000-\u007F]").Success)
                    {
                        NameValid = false;
                        throw new ArgumentException(StringLibrary.InvalidCharactersInVirtualHostErrorMessage);
                    }

                    // Once the host is applied, an edit outside initialization goes through
                    // Parent.RenameVirtualHost instead of writing _name here. PropertyChanged for
                    // Name is raised either way.
                    if ((Applied) && (!Parent.Initializing))
                    {
                        Parent.RenameVirtualHost(this, value);
                    }
                    else
                    {
                        _name = value;
                    }

                    OnPropertyChanged("Name");
                    Parent.SetDirtyDot();
                }

                NameValid = true;
            }
        }

        /// <summary>
        /// A boolean which represents if the Name property is valid.
        /// </summary>
        public bool NameValid
        {
            get
            {
                return _nameValid;
            }

            set
            {
                _nameValid = value;
                Parent.OnPropertyChanged("ConfigChangesCanBeApplied");
            }
        }

        /// <summary>
        /// A boolean specifying whether to enable SSL support.
        /// </summary>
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
                    OnPropertyChanged("SSLEnabled");
                    Parent.SetDirtyDot();
                    Parent.OnPropertyChanged("SSLEnabled");
                    Parent.OnPropertyChanged("ConfigChangesCanBeApplied");
                    Parent.OnPropertyChanged("CanToggleHTTPEnabled");
                    Parent.OnPropertyChanged("CanToggleSSLEnabled");
                }
            }
        }

        /// <summary>
        /// A reference to the CertificateViewModel that is the certificate to use.
        /// Setting this property to null while SSL is enabled is rejected.
        /// When this property is set to anything other then null, it is our way of asserting
        /// that Certificate.Path and Certificate.KeyPath are known file paths.
        /// </summary>
        public CertificateViewModel Certificate
        {
            get
            {
                return _certificate;
            }

            set
            {
                // With SSL on, null is stored before the throw, so Certificate becomes null while
                // both path fields keep their old values.
                if (SSLEnabled && (value == null))
                {
                    _certificate = value;
                    Parent.OnPropertyChanged("ConfigChangesCanBeApplied");
                    Parent.OnPropertyChanged("CanToggleHTTPEnabled");
                    throw new ArgumentException(StringLibrary.CertificateRequiredErrorMessage);
                }

                if (value != _certificate)
                {
                    _certificate = value;
                    OnPropertyChanged("Certificate");

                    // Choosing a certificate overwrites both path fields directly, without their
                    // PropertyChanged events. Clearing it empties both, which can only happen
                    // while SSL is off.
                    if (_certificate != null)
                    {
                        _certificateFilePath = _certificate.CertificatePath;
                        _certificateKeyFilePath = _certificate.KeyPath;
                    }
                    else
                    {
                        _certificateFilePath = _certificateKeyFilePath = string.Empty;
                    }

                    Parent.SetDirtyDot();
                    Parent.OnPropertyChanged("CanToggleHTTPEnabled");
                    Parent.OnPropertyChanged("CanToggleSSLEnabled");
                }

                // This runs even when the value is unchanged.
                Parent.OnPropertyChanged("ConfigChangesCanBeApplied");
            }
        }

        /// <summary>
        /// I've added this in addition to Certificate so that I can assert the part of the object invariant
        /// that "Certificate == null implies either SSLEnabled == false, or CertificateFilePath and CertificateKeyFilePath
        /// are known to be valid paths", which really means do the same get/set behavior but deal in strings rather then CertificateVMs,
        /// even though from a user interface standpoint, strings are not what we want to limit ourselves to.
        /// </summary>
        public string CertificateFilePath
        {
            get
            {
                return _certificateFilePath;
            }

            set
            {
                // Changing a path here does not change Certificate.
                if (value != _certificateFilePath)
                {
                    _certificateFilePath = value;
                    OnPropertyChanged("CertificateFilePath");
                    Parent.SetDirtyDot();
                    Parent.OnPropertyChanged("ConfigChangesCanBeApplied");
                }
            }
        }

        /// <summary>
        /// See CertificateFilePath.
        /// </summary>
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
                    Parent.SetDirtyDot();
                    Parent.OnPropertyChanged("ConfigChangesCanBeApplied");
                }
            }
        }

        public bool MarkedForRemoval { get; set; }

        /// <summary>
        /// A reference to the model this VM is based on, or null for a new configuration.
        /// </summary>
        public WebServerConfigVirtualHost Model { get; private set; }

        /// <summary>
        /// Invokes (raises) the PropertyChanged event.
        /// </summary>
        /// <param name="prop">What was changed.</param>
        private void OnPropertyChanged(string prop)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
            }
        }

        /// <summary>
        /// This event is raised when some property value changes.
        /// This object is suitable for binding to in the application user interface.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
