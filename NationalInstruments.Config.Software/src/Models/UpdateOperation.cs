/*
 * Holds one install or uninstall operation on a VersionedComponent and exposes its state for data
 * binding. GetInstallUninstallElement builds the feasibility query. CheckCanInstallUninstall then
 * consumes the returned error code and response XML. It stores either the WSINSTALL and
 * WSUNINSTALL elements, with their title lists for confirmation, or the broken dependencies.
 * GetSoftwareUpdateElement wraps the stored elements into an action command, so it needs a
 * successful check first. ResetInstallUninstallState clears a check outcome, and error codes map
 * to display messages.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.ComponentModel;
using System.Linq;

namespace NationalInstruments.Config.Software.Models
{
    public class UpdateOperation : INotifyPropertyChanged, IComparable<UpdateOperation>
    {
        /// <summary>
        /// Root element name of the command built by GetSoftwareUpdateElement.
        /// </summary>
        protected const string SoftwareUpdateTag = "WSACTIONCOMMAND";

        /// <summary>
        /// This constructor leaves OperationType at its default value. GetInstallUninstallElement
        /// treats any value other than Operation.Install as an uninstall.
        /// </summary>
        public UpdateOperation(VersionedComponent version)
        {
            this.RelativeVersionedComponent = version;
        }

        public UpdateOperation(VersionedComponent version, Operation operation)
            : this(version)
        {
            this.OperationType = operation;
        }

        public UpdateOperation(VersionedComponent version, Operation operation, InstallUninstallErrorCode errorCode)
            : this(version, operation)
        {
            this.ErrorCode = errorCode;
        }

        public Operation OperationType { get; protected set; }

        /// <summary>
        /// Version object this operation corresponds to.
        /// </summary>
        public VersionedComponent RelativeVersionedComponent { get; protected set; }

        /// <summary>
        /// go into the wsinstall element from the rtimages
        /// </summary>
        public XElement WsInstall { get; protected set; }

        /// <summary>
        /// go into the wsUninstall element from the rtimages
        /// </summary>
        public XElement WsUninstall { get; protected set; }

        #region Properties for binding

        private InstallUninstallErrorCode? _errorCode;

        public InstallUninstallErrorCode? ErrorCode
        {
            get
            {
                return this._errorCode;
            }

            // Changing the code also recomputes ErrorMessage. This setter raises no notification
            // of its own; only ErrorMessage raises one, and only when the text actually changes.
            protected set
            {
                if (this._errorCode != value)
                {
                    this._errorCode = value;
                    this.ErrorMessage = MapErrorCodeToMessage(value);
                }
            }
        }

        private List<Dependency<UpdateOperation>> _brokenDependencies;

        /// <summary>
        /// Broken Dependencies reported by RTImages.exe
        /// </summary>
        public List<Dependency<UpdateOperation>> BrokenDependencies
        {
            get
            {
                return this._brokenDependencies;
            }

            protected set
            {
                if (this._brokenDependencies != value)
                {
                    this._brokenDependencies = value;
                    this.OnPropertyChanged("BrokenDependencies");
                }
            }
        }


        private List<string> _installingConfirmationList;

        /// <summary>
        /// Display titles of the packages to be installed, taken from the last successful check;
        /// the first entry is the startup package, if there is one.
        /// </summary>
        public List<string> InstallingConfirmationList
        {
            get
            {
                return this._installingConfirmationList;
            }

            protected set
            {
                if (this._installingConfirmationList != value)
                {
                    this._installingConfirmationList = value;
                    this.OnPropertyChanged("InstallingConfirmationList");
                }
            }
        }

        private List<string> _uninstallingConfirmationList;

        public List<string> UninstallingConfirmationList
        {
            get
            {
                return this._uninstallingConfirmationList;
            }

            protected set
            {
                if (this._uninstallingConfirmationList != value)
                {
                    this._uninstallingConfirmationList = value;
                    this.OnPropertyChanged("UninstallingConfirmationList");
                }
            }
        }
        
        private string _errorMessage;

        public string ErrorMessage
        {
            get
            {
                return this._errorMessage;
            }

            private set
            {
                if (this._errorMessage != value)
                {
                    this._errorMessage = value;
                    this.OnPropertyChanged("ErrorMessage");
                }
            }
        }

        private bool? _canInstallUninstall;

        /// <summary>
        /// Null means not checked yet or reset. True or false is the outcome of the last
        /// CheckCanInstallUninstall.
        /// </summary>
        public bool? CanInstallUninstall
        {
            get
            {
                return _canInstallUninstall;
            }

            protected set
            {
                if (this._canInstallUninstall != value)
                {
                    _canInstallUninstall = value;
                    this.OnPropertyChanged("CanInstallUninstall");
                }
            }
        }
        #endregion

        /// <summary>
        /// For the overridden group version
        /// </summary>
        public virtual string InstallUninstallTag
        {
            get
            {
                return "CANINSTALLUNINSTALL";
            }
        }

        /// <summary>
        /// Lets the operation be checked again from scratch. WsInstall, WsUninstall and the
        /// confirmation lists are kept.
        /// </summary>
        public void ResetInstallUninstallState()
        {
            this.CanInstallUninstall = null;
            this.BrokenDependencies = new List<Dependency<UpdateOperation>>();
        }

        /// <summary>
        /// Example: an Install operation gives CANINSTALLUNINSTALL holding a WSINSTALL that
        /// contains the component's original element, followed by an empty WSUNINSTALL. Any other
        /// operation puts the element under WSUNINSTALL instead, and with no component both are
        /// empty.
        /// </summary>
        public virtual XElement GetInstallUninstallElement()
        {
            XElement wsInstall, wsUninstall;
            if (this.RelativeVersionedComponent != null)
            {
                if (this.OperationType == Operation.Install)
                {
                    wsInstall = new XElement("WSINSTALL", RelativeVersionedComponent.OriginalElement);
                    wsUninstall = new XElement("WSUNINSTALL");
                }
                else
                {
                    wsInstall = new XElement("WSINSTALL");
                    wsUninstall = new XElement("WSUNINSTALL", RelativeVersionedComponent.OriginalElement);
                }
            }
            else
            {
                wsInstall = new XElement("WSINSTALL");
                wsUninstall = new XElement("WSUNINSTALL");
            }
            return new XElement(this.InstallUninstallTag,
                       wsInstall,
                       wsUninstall);
        }

        /// <summary>
        /// Before a successful check, WsInstall and WsUninstall are unset. LINQ to XML ignores null
        /// content, so the command then carries only the NAME attribute set from guid.
        /// </summary>
        public virtual XElement GetSoftwareUpdateElement(string guid)
        {
            XElement element = new XElement(UpdateOperation.SoftwareUpdateTag,
                                                WsInstall,
                                                WsUninstall);
            element.SetAttributeValue("NAME", guid);
            return element;
        }

        /// <summary>
        /// Check if can install or uninstall the components.
        /// </summary>
        /// <param name="errorCode">error code from RTimages module</param>
        /// <param name="rtImagesResponse">xml response from RTimages module</param>
        /// <returns>true if can install or uninstall, false if cannot</returns>
        public bool CheckCanInstallUninstall(InstallUninstallErrorCode errorCode, XElement rtImagesResponse)
        {
            // Set first, so the message reflects the code on both branches. rtImagesResponse must
            // not be null on either branch.
            this.ErrorCode = errorCode;
            if (errorCode == InstallUninstallErrorCode.Success)
            {
                // Either element may be absent; CheckandSetWsElements puts empty elements in their
                // place.
                XElement wsInstall = rtImagesResponse.Element("WSINSTALL");
                XElement wsUninstall = rtImagesResponse.Element("WSUNINSTALL");
                CheckandSetWsElements(wsInstall, wsUninstall);
                this.CanInstallUninstall = true;
                return true;
            }
            else
            {
                // This branch leaves WsInstall, WsUninstall and the confirmation lists as an
                // earlier check set them.
                ParseBrokenDependencies(rtImagesResponse.Element("BROKENDEPENDENCIES"));
                this.CanInstallUninstall = false;
                return false;
            }
        }

        public void CheckandSetWsElements(XElement wsInstall, XElement wsUninstall)
        {
            this.WsInstall = wsInstall ?? new XElement("WSINSTALL");
            this.InstallingConfirmationList = ParseComponentsToTitleList(this.WsInstall);
            this.WsUninstall = wsUninstall ?? new XElement("WSUNINSTALL");
            this.UninstallingConfirmationList = ParseComponentsToTitleList(this.WsUninstall);
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Handlers always run on the UI dispatcher. From another thread the call is queued with
        /// BeginInvoke, so handlers run later rather than before this method returns.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                if (System.Windows.Deployment.Current.Dispatcher.CheckAccess())
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
                else
                {
                    System.Windows.Deployment.Current.Dispatcher.BeginInvoke(this.PropertyChanged,
                        this, new PropertyChangedEventArgs(propertyName));
                }
            }
        }

        #endregion

        /// <summary>
        /// Example: SOFTPKG children VISIBLE "B" with VERSION 2.0, VISIBLE "A" with HIDEVERSION
        /// YES, and STARTUP "S" with VERSION 1.0 give "S 1.0", "A ", "B 2.0". A hidden version
        /// leaves a trailing space. Other TYPE values are skipped, and of several STARTUP packages
        /// only the last is kept.
        /// </summary>
        private List<string> ParseComponentsToTitleList(XElement wsElement)
        {
            List<string> titleList = new List<string>();

            // Only an empty or absent element yields the none text. Children that produce no
            // titles give an empty list.
            if (wsElement == null || !wsElement.HasElements)
            {
                titleList.Add(StringLibrary.GeneralNoneText);
                return titleList;
            }

            String startupTitle = String.Empty;

            foreach (XElement softPkg in wsElement.Elements("SOFTPKG"))
            {
                String visibility = (string)softPkg.Attribute("TYPE");
                // The comparison with YES is exact and case-sensitive.
                String versionString = String.Equals((string)softPkg.Attribute("HIDEVERSION"), "YES") ? String.Empty : (string)softPkg.Attribute("VERSION");
                String title = (string)softPkg.Element("TITLE") + " " + versionString;

                // Make sure the startup component is first in the list
                if (visibility == "VISIBLE")
                {
                    titleList.Add(title);
                }
                else if (visibility == "STARTUP")
                {
                    startupTitle = title;
                }
            }

            // Only visible titles are sorted, so the startup title inserted afterwards stays
            // first.
            titleList.Sort();

            // Stick the startup component on the head if we found one.
            if (!String.IsNullOrEmpty(startupTitle))
            {
                titleList.Insert(0, startupTitle);
            }

            return titleList;
        }

        /// <summary>
        /// Populate broken dependency list
        /// </summary>
        private void ParseBrokenDependencies(XElement brokenDependenciesElement)
        {
            if (brokenDependenciesElement != null)
            {
                // Each DEPENDENCY child is handed whole to the Dependency constructor for parsing.
                this.BrokenDependencies = (from dependency in brokenDependenciesElement.Elements("DEPENDENCY")
                                           select new Dependency<UpdateOperation>(dependency))
                                          .ToList();
            }
            else
            {
                this.BrokenDependencies = null;
            }
        }

        /// <summary>
        /// Accepts any Enum so both error code types share one lookup. Null, other enum types and
        /// unmapped values, including Success, return null.
        /// </summary>
        public static string MapErrorCodeToMessage(Enum errorCode)
        {
            // A null nullable code boxes to null, so neither type test matches and null is
            // returned.
            if (errorCode is InstallUninstallErrorCode)
            {
                switch ((InstallUninstallErrorCode)errorCode)
                {
                    case InstallUninstallErrorCode.InvalidArg:
                        return StringLibrary.InstallUninstall_k_invalid_arg_ErrorStatement;
                    case InstallUninstallErrorCode.NotRemovable:
                        return StringLibrary.InstallUninstall_k_notremovable_ErrorStatement;
                    case InstallUninstallErrorCode.Duplicates:
                        return StringLibrary.InstallUninstall_k_duplicates_ErrorStatement;
                    case InstallUninstallErrorCode.NotInstallable:
                        return StringLibrary.InstallUninstall_k_not_installable_ErrorStatement;
                    case InstallUninstallErrorCode.WrongDevice:
                        return StringLibrary.InstallUninstall_k_wrong_device_ErrorStatement;
                    case InstallUninstallErrorCode.WrongOS:
                        return StringLibrary.InstallUninstall_k_wrong_os_ErrorStatement;
                    case InstallUninstallErrorCode.OldOSVersion:
                        return StringLibrary.InstallUninstall_k_old_os_version_ErrorStatement;
                    case InstallUninstallErrorCode.CorruptConfig:
                        return StringLibrary.InstallUninstall_k_corrupt_config_ErrorStatement;
                    case InstallUninstallErrorCode.CDFUnsupported:
                        return StringLibrary.InstallUninstall_k_cdf_unsupported_ErrorStatement;
                    case InstallUninstallErrorCode.InvalidSoftwareSet:
                        return StringLibrary.InstallUninstall_k_invalid_softwareset_ErrorStatement;
                    case InstallUninstallErrorCode.IncompleteSoftwareSet:
                        return StringLibrary.InstallUninstall_k_incomplete_softwareset_ErrorStatement;
                    case InstallUninstallErrorCode.SoftwareSetItemMissing:
                        return StringLibrary.InstallUninstall_k_softwaresetitem_missing_ErrorStatement;
                    case InstallUninstallErrorCode.TopLevelHidden:
                        return StringLibrary.InstallUninstall_k_toplevel_hidden_ErrorStatement;
                    case InstallUninstallErrorCode.InvalidAddon:
                        return StringLibrary.InstallUninstall_k_invalid_addon_ErrorStatement;
                    case InstallUninstallErrorCode.UnsupportedOS:
                        return StringLibrary.InstallUninstall_k_unsupported_os_ErrorStatement;
                    case InstallUninstallErrorCode.InvalidStartup:
                        return StringLibrary.InstallUninstall_k_invalid_startup_ErrorStatement;
                    case InstallUninstallErrorCode.DuplicateStartup:
                        return StringLibrary.InstallUninstall_k_duplicate_startup_ErrorStatement;
                    case InstallUninstallErrorCode.NoData:
                        return StringLibrary.InstallUninstall_k_no_data_ErrorStatement;
                }
            }
            else if (errorCode is GeneralInstallUninstallErrorCode)
            {
                switch (((GeneralInstallUninstallErrorCode)errorCode))
                {
                    case GeneralInstallUninstallErrorCode.BuffOverflow:
                        return StringLibrary.InstallUninstall_k_buff_overflow_ErrorStatement;
                    case GeneralInstallUninstallErrorCode.IOError:
                        return StringLibrary.InstallUninstall_k_io_error_ErrorStatement;
                    case GeneralInstallUninstallErrorCode.NoRTImagesFolder:
                        return StringLibrary.InstallUninstall_k_no_rtimages_folder_ErrorStatement;
                    case GeneralInstallUninstallErrorCode.NoRTImagesRegistry:
                        return StringLibrary.InstallUninstall_k_no_rtimages_registry_ErrorStatement;
                }
            }
            return null;
        }

        /// <summary>
        /// Any instance sorts after null. Otherwise the order is that of the components, which must
        /// both be non-null.
        /// </summary>
        public int CompareTo(UpdateOperation other)
        {
            if (other != null)
            {
                return this.RelativeVersionedComponent.CompareTo(other.RelativeVersionedComponent);
            }
            else
            {
                return 1;
            }
        }
    }
}
