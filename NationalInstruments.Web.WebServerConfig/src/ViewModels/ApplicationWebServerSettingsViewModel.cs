/*
 * Keeps the editable list of virtual hosts for an application web server on top of the shared port
 * and HTTP settings. Initialize loads the hosts from a WebServerConfigModel, and
 * PushChangesIntoModel writes them back. A removed host that was already applied is not simply
 * dropped: it moves to a removal list, so the pushed model carries an entry for it with Remove
 * set. The CanToggle properties stop the user from switching off the last way of serving, which is
 * either plain HTTP or an SSL host with a certificate. ConfigChangePosted marks every current host
 * as applied.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using NationalInstruments.Web.WebServerConfig.Models;
using System.Windows;

namespace NationalInstruments.Web.WebServerConfig.ViewModels
{
    public class ApplicationWebServerSettingsViewModel : SharedWebServerSettings
    {
        /// <summary>
        /// Written only by SelectedVirtualHost and read by CanToggleSSLEnabled; null means no
        /// selection, which allows SSL to be toggled.
        /// </summary>
        private VirtualHostViewModel _selectedVirtualHost;

        public ApplicationWebServerSettingsViewModel(DependencyObject dispatcherObj, ObservableCollection<CertificateViewModel> certificateList, string serverId, IPortInputValidator portValidator)
            : base(dispatcherObj, certificateList, serverId, portValidator)
        {
        }

        public override void Initialize(NationalInstruments.Web.WebServerConfig.Models.WebServerConfigModel model)
        {
            base.Initialize(model);
            // base.Initialize clears Initializing when it finishes, so it is raised again to cover
            // the loading of the hosts as well.
            Initializing = true;
            if (model.VirtualHost != null)
            {
                foreach (WebServerConfigVirtualHost vh in model.VirtualHost)
                {
                    VirtualHosts.Add(new VirtualHostViewModel(vh, this, _PortValidator));
                }
            }
            Initializing = false;
        }


        private ObservableCollection<VirtualHostViewModel> _virtualHosts = new ObservableCollection<VirtualHostViewModel>();
        public ObservableCollection<VirtualHostViewModel> VirtualHosts
        {
            get { return _virtualHosts; }
            set
            {
                if (value != _virtualHosts)
                {
                    _virtualHosts = value;
                    OnPropertyChanged("VirtualHosts");
                }
            }
        }

        /// <summary>
        /// Write-only property; a new selection re-raises both CanToggle properties because
        /// CanToggleSSLEnabled judges the selected host and excludes it from the certificate check.
        /// </summary>
        public VirtualHostViewModel SelectedVirtualHost
        {
            set
            {
                if (value != _selectedVirtualHost)
                {
                    _selectedVirtualHost = value;
                    OnPropertyChanged("CanToggleHTTPEnabled");
                    OnPropertyChanged("CanToggleSSLEnabled");
                }
            }
        }

        public VirtualHostViewModel AddVirtualHost()
        {
            VirtualHostViewModel newHost = new VirtualHostViewModel(this, _PortValidator);
            VirtualHosts.Add(newHost);
            SetDirtyDot();
            return newHost;
        }

        /// <summary>
        /// Holds only hosts that were applied before being removed, so PushChangesIntoModel can
        /// send them with Remove set.
        /// </summary>
        private Collection<VirtualHostViewModel> _removedVirtualHosts = new Collection<VirtualHostViewModel>();
        
        /// <summary>
        /// A host that was never applied just leaves VirtualHosts, without marking the settings
        /// dirty; an applied one is flagged, queued for removal and marks them dirty.
        /// </summary>
        public void RemoveVirtualHost(VirtualHostViewModel vhvm)
        {
            if (vhvm.Applied)
            {
                vhvm.MarkedForRemoval = true;
                _removedVirtualHosts.Add(vhvm);
                SetDirtyDot();
            }
            VirtualHosts.Remove(vhvm);
            OnPropertyChanged("CanToggleHTTPEnabled");
            OnPropertyChanged("ConfigChangesCanBeApplied");
        }

        /// <summary>
        /// Rename is done as remove plus add of a copy; if "alpha" was applied and is renamed
        /// "beta", the pushed model gets a Remove entry for alpha and a new entry for beta.
        /// </summary>
        public void RenameVirtualHost(VirtualHostViewModel host, string newName)
        {
            VirtualHostViewModel renamed = new VirtualHostViewModel(host);
            renamed.Name = newName;
            RemoveVirtualHost(host);

            VirtualHosts.Add(renamed);
        }

        /// <summary>
        /// Linear scan of the current hosts; removed hosts are found only through
        /// IsVirtualHostRemoved.
        /// </summary>
        public bool DoesVirtualHostExist(string name)
        {
            foreach (VirtualHostViewModel vhvm in VirtualHosts)
            {
                if (vhvm.Name == name)
                {
                    return true;
                }
            }
            return false;
        }

        public bool IsVirtualHostRemoved(string name)
        {
            foreach (VirtualHostViewModel vhvm in _removedVirtualHosts)
            {
                if (vhvm.Name == name)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same lookup as the name overload, matching on port instead.
        /// </summary>
        public bool DoesVirtualHostExist(int port)
        {
            foreach (VirtualHostViewModel vhvm in VirtualHosts)
            {
                if (vhvm.Port == port)
                {
                    return true;
                }
            }
            return false;
        }

        public bool IsVirtualHostRemoved(int port)
        {
            foreach (VirtualHostViewModel vhvm in _removedVirtualHosts)
            {
                if (vhvm.Port == port)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Starts true.
        /// </summary>
        private bool _isDisabled = true;
        public bool IsDisabled
        {
            get { return _isDisabled; }
            set
            {
                if (value != _isDisabled)
                {
                    _isDisabled = value;
                    OnPropertyChanged("IsDisabled");
                }
            }
        }

        /// <summary>
        /// HTTP can always be turned on; turning it off needs some host with SSL on and a
        /// certificate, e.g. with no such host and HTTP on, this is false.
        /// </summary>
        public bool CanToggleHTTPEnabled
        {
            get
            {
                return !IsHTTPEnabled || ExistsVirtualHostSSLEnabledWithCertificate();
            }
        }

        public bool CanToggleSSLEnabled
        {
            get
            {
                // True with no selection; otherwise SSL must be installed, and turning SSL off the
                // selected host needs HTTP on or another SSL host with a certificate.
                return _selectedVirtualHost == null || (SSLInstalled &&
                    (!_selectedVirtualHost.SSLEnabled ||
                        IsHTTPEnabled ||
                        ExistsVirtualHostSSLEnabledWithCertificate(_selectedVirtualHost)));
            }
        }

        /// <summary>
        /// excludeVH leaves one host out, answering whether SSL would still be served without it;
        /// the default null checks every host.
        /// </summary>
        private bool ExistsVirtualHostSSLEnabledWithCertificate(VirtualHostViewModel excludeVH = null)
        {
            foreach (VirtualHostViewModel vh in VirtualHosts)
            {
                if (vh != excludeVH && vh.SSLEnabled && vh.Certificate != null)
                {
                    return true;
                }
            }
            return false;
        }

        public override bool ConfigValuesAreValid()
        {
            return PortValid && VirtualHostsConfigValid();
        }

        /// <summary>
        /// An empty host list counts as valid; a host fails on a bad port or name, a bad IP when
        /// not on all interfaces, or SSL on without a certificate.
        /// </summary>
        private bool VirtualHostsConfigValid()
        {
            foreach (VirtualHostViewModel vh in VirtualHosts)
            {
                if (!vh.PortValid
                    || !vh.NameValid
                    || (!vh.ListenOnAllInterfaces && !vh.IPValid)
                    || (vh.Certificate == null && vh.SSLEnabled))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Removed hosts go first, then current ones, with j running through one array sized for
        /// both lists; "*" stands for listening on all interfaces.
        /// </summary>
        public override void PushChangesIntoModel(NationalInstruments.Web.WebServerConfig.Models.WebServerConfigModel model)
        {
            base.PushChangesIntoModel(model);
            model.VirtualHost = new WebServerConfigVirtualHost[VirtualHosts.Count + _removedVirtualHosts.Count];
            int j = 0;
            foreach (VirtualHostViewModel vh in _removedVirtualHosts)
            {
                model.VirtualHost[j] = new WebServerConfigVirtualHost()
                {
                    HostIP = vh.ListenOnAllInterfaces ? "*" : vh.Ip,
                    HostPort = vh.Port,
                    HostName = vh.Name,

                    RemoveSpecified = true,
                    Remove = true
                };
                j++;
            }
            foreach (VirtualHostViewModel vh in VirtualHosts)
            {
                model.VirtualHost[j] = new WebServerConfigVirtualHost()
                {
                    HostIP = vh.ListenOnAllInterfaces ? "*" : vh.Ip,
                    HostPort = vh.Port,
                    HostName = vh.Name,

                    RemoveSpecified = false,
                    SSL = new WebServerConfigVirtualHostSSL()
                    {
                        Enabled = vh.SSLEnabled,
                        Certificate = new WebServerConfigVirtualHostSSLCertificate()
                        {
                            Path = vh.CertificateFilePath
                        },
                        CertificateKey = new WebServerConfigVirtualHostSSLCertificateKey()
                        {
                            Path = vh.CertificateKeyFilePath
                        }
                    }
                };
                j++;
            }
        }

        public override void ClearChanges()
        {
            base.ClearChanges();
            _removedVirtualHosts.Clear();
        }

        /// <summary>
        /// Afterwards every current host counts as applied, so a later removal queues it for a
        /// Remove entry.
        /// </summary>
        public override void ConfigChangePosted()
        {
            base.ConfigChangePosted();
            foreach (VirtualHostViewModel vh in VirtualHosts)
            {
                vh.Applied = true;
            }
        }
    }
}
