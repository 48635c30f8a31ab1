using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace NationalInstruments.Config.Software.Models
{
    /// <summary>
    /// Used to represent a Software Set to be installed or uninstalled.
    /// </summary>
    public class SoftwareSetUpdateOperation : GroupUpdateOperation, IComparable<SoftwareSetUpdateOperation>
    {
        private bool _hasAvailableAddons;
        private XElement _emptyStackElement;

        /// <summary>
        /// Initializes the Software set update operation.
        /// </summary>
        /// <param name="version"></param>
        public SoftwareSetUpdateOperation(VersionedComponent version)
            : base(version)
        {
        }

        /// <summary>
        /// Gets a title to use when displaying the Available Addons group title
        /// </summary>
        public string AddonsGroupTitle
        {
            get
            {
                return String.Format(StringLibrary.RSSAddonsPage_AddonsTitleStatement, RelativeVersionedComponent.Title);
            }
        }
        /// <summary>
        /// Gets the tag of the software set element 
        /// </summary>
        public override string InstallUninstallTag
        {
            get
            {
                return "CANINSTALLSOFTWARESET";
            }
        }
        /// <summary>
        /// Determines if this software set has available addons
        /// </summary>
        public bool HasAvailableAddons
        {
            get
            {
                return _hasAvailableAddons;
            }
            private set
            {
                _hasAvailableAddons = value;
                // Raised on every set, even when the value is unchanged, so bindings refresh after
                // each addon calculation.
                OnPropertyChanged("HasAvailableAddons");
            }
        }
        /// <summary>
        /// For Software Sets that do not contain available addons,
        /// dependency errors are calculated here.
        /// </summary>
        /// <param name="availableComponents">Already installed software and local repo</param>
        public void UpdateInstallability(IEnumerable<XElement> availableComponents)
        {
            // Determine the missing items.
            BrokenDependencies = RelativeVersionedComponent.OriginalElement.Elements("STACKITEM").Where(
                                                                stackItem => (string)stackItem.Attribute("TYPE") == "REQUIRED" &&
                                                                !availableComponents.Any(
                                                                    element =>
                                                                    (string)stackItem.Attribute("NAME") ==
                                                                    (string)element.Attribute("NAME")))
                                                            .Select(stackItem => new Dependency<UpdateOperation>(
                                                                 RelativeVersionedComponent, new VersionedComponent(stackItem, NodeType.Standard))).ToList();

            // If there are any dependency errors in the required children, the software set cannot be installed
            if (BrokenDependencies.Count > 0)
            {
                // Only a failure is recorded here; when nothing is missing the existing
                // installability and error code are left untouched.
                CanInstallUninstall = false;
                ErrorCode = InstallUninstallErrorCode.SoftwareSetItemMissing;
            }
        }
        /// <summary>
        /// Sets the available addons information from the calculate required software set response
        /// </summary>
        /// <param name="errorCode"></param>
        /// <param name="rtImagesResponse"></param>
        /// <returns></returns>
        public bool SetAvailableAddons(InstallUninstallErrorCode errorCode, XElement rtImagesResponse)
        {
            // The error code is stored even on failure, so callers can show why the set was
            // rejected.
            ErrorCode = errorCode;
            // If the software set passed installability, process the result
            if (errorCode == InstallUninstallErrorCode.Success)
            {
                // Addons are organised only after a successful calculation; a failed response is
                // never parsed.
                CheckandSetAddons(rtImagesResponse);
                return true;
            }
            return false; 
        }
        /// <summary>
        /// Takes the response returned from CNI software set calculation, and 
        /// organizes it into objects that can be displayed on the addon panel
        /// </summary>
        /// <param name="rtImagesResponse"></param>
        private void CheckandSetAddons(XElement rtImagesResponse)
        {
            // The software set's own XML is the source of which addons exist, their group, and
            // their SELECT and HIDE flags.
            var originalSet = RelativeVersionedComponent.OriginalElement;
            // Collects dependers from broken dependencies that were not already found; they are
            // added to the addon list and can still be matched by GUID later.
            var invisibleGroups = new List<AddonUpdateOperation>();
            // Each ADDONGROUP element becomes a group operation so that grouped addons can be
            // looked up by the group's name.
            var groupLookup = originalSet.Elements("ADDONGROUP")
                                    .Select(stackItem => (AddonUpdateOperation)new GroupUpdateOperation(new VersionedComponent(stackItem, NodeType.Group)))
                                    .ToList();

            // These are the add-ons processed by CNI
            var allAddons = ((XElement)rtImagesResponse.Element("ADDONSAVAILABLE")).Elements("SOFTPKG")
                        .Select(addonPkg => new AddonUpdateOperation(new VersionedComponent(addonPkg, NodeType.Addon))).ToList();

            // These are the add-ons that are corrupt or missing.
            var missingAddons = ((XElement)rtImagesResponse.Element("ADDONSMISSING")).Elements("STACKITEM")
                                                    .Select(featureElement =>
                                                        new AddonUpdateOperation(new VersionedComponent(featureElement, NodeType.Addon),
                                                            InstallUninstallErrorCode.SoftwareSetItemMissing, false)
                                                            );

            // Organize the addons into dependencies
            foreach (XElement dependency in ((XElement)rtImagesResponse.Element("ADDONDEPENDENCIES")).Elements("DEPENDENCY"))
            {
                // Reset for every DEPENDENCY element so a match from a previous element never
                // leaks into this one.
                AddonUpdateOperation depender = null;
                AddonUpdateOperation dependee = null;

                #region Take the addons returned by CNI software set calculation and organize them into dependencies
                var dependerGuid = (string)dependency.Element("DEPENDER").Attribute("NAME");
                var dependeeGuid = (string)dependency.Element("DEPENDEE").Attribute("NAME");
                foreach (var availableAddon in allAddons)
                {
                    if (dependerGuid == availableAddon.RelativeVersionedComponent.GUID)
                    {
                        depender = availableAddon;
                    }
                    if (dependeeGuid == availableAddon.RelativeVersionedComponent.GUID)
                    {
                        dependee = availableAddon;
                    }
                    
                    // The link is made only when both ends are among the available addons; a pair
                    // with either side missing is skipped without error.
                    if (depender != null && dependee != null)
                    {
                        // The null depender means the dependency text takes the "requires" form
                        // naming only the dependee.
                        depender.Dependencies.Add(new Dependency<AddonUpdateOperation>(null, dependee));
                        dependee.Dependents.Add(depender);
                        // Stops at the first complete match, so a duplicate GUID later in the list
                        // is never linked.
                        break;
                    }
                }
                #endregion Take the addons returned by CNI software set calculation and organize them into dependencies
            }
            #region Missing or corrupt dependees or dependers

            // Missing or corrupt dependees or dependers
            foreach (XElement dependency in ((XElement)rtImagesResponse.Element("BROKENDEPENDENCIES")).Elements("DEPENDENCY"))
            {
                string dependerGuid = (string)dependency.Element("DEPENDER").Attribute("NAME");

                // Get the addon with the matching guid
                AddonUpdateOperation addon = FindOperation(dependerGuid, invisibleGroups);
                // Lookup is only in invisibleGroups, so several broken dependencies of the same
                // depender are collected on one operation.
                if (addon != null)
                {
                    addon.BrokenDependencies.Add(new Dependency<UpdateOperation>(dependency));

                }
                else
                {
                    // The first broken dependency for a depender creates a non-installable addon
                    // carrying that dependency.
                    invisibleGroups.Add(new AddonUpdateOperation(new VersionedComponent(dependency.Element("DEPENDER"), NodeType.Addon),
                            InstallUninstallErrorCode.NotInstallable, false, new List<Dependency<UpdateOperation>>() { new Dependency<UpdateOperation>(dependency) }));
                }
                #endregion Missing or corrupt dependees or dependers

            }

            // Add missing addons to the general addon list
            allAddons.AddRange(missingAddons);

            // Add corrupt and dependency addons to the general addon list
            allAddons.AddRange(invisibleGroups);


            // Put the available addons into installation order
            allAddons.Sort();

            // Create the list of addons displayed in the available addons panel
            AvailableAddons = new List<AddonUpdateOperation>();
            // There are no dependents that want to show on the dependents panel at this point
            this.Dependents.Clear();
            // Addons are walked in the order the software set XML declares them, not the order of
            // the response.
            foreach (var addon in originalSet.Elements("STACKITEM"))
            {
                // Find the defined addons in the software set
                if ((string)addon.Attribute("TYPE") == "ADDON")
                {
                    var guid = (string)addon.Attribute("NAME");
                    // Missing and broken addons were added above, so they are found here too and
                    // can appear in the panel.
                    var availableOperation = FindOperation(guid, allAddons);

                    // if the CNI echoed back one of the add-ons that was defined in the xml, we work with it.
                    // If CNI chose not to recommend a specific add-on, we forget about it
                    if (availableOperation != null)
                    {
                        // A null group means the addon is listed directly under the software set.
                        var group = (string)addon.Attribute("GROUP");
                        var hidden = (string)addon.Attribute("HIDE") == "YES";

                        // Set the relative component in the addon (which we just found in the previous step)  to the original xml of the add-on
                        availableOperation.RelativeVersionedComponent.OriginalElement = addon;

                        // If the addon is was marked as setlected in the XML
                        if ((string)addon.Attribute("SELECT") == "YES")
                        {
                            // A hidden selected addon is requested indirectly rather than
                            // user-selected, so it does not mark the set as selected.
                            if (hidden)
                            {
                                // Set as requested indirectly so that no one tries to unselect it
                                availableOperation.RequestSelectIndirectly(true, false);
                            }
                            else
                            {
                                availableOperation.SelectedForUpdate = true;
                                // Mark that the software set has something that was selected for update
                                SelectedForUpdate = true;
                            }
                        }
                        // Hidden takes precedence over GROUP; a hidden addon is never added to
                        // AvailableAddons.
                        if (hidden)
                        {
                            availableOperation.SetAsHidden();
                        }
                        else if (group != null)
                        {
                            // Find the group and ask it to check on the addon
                            var groupOperation = FindOperation(group, groupLookup) as GroupUpdateOperation;
                            // The group is added only when it accepts the addon, and again for
                            // each addon it accepts.
                            if (groupOperation != null && groupOperation.CheckAndUpdateAvailableAddons(availableOperation, this))
                            {
                                AvailableAddons.Add(groupOperation);
                            }
                        }
                        else
                        {
                            // Available addons without a group have dependency on the parent software set
                            availableOperation.Dependencies.Add(new Dependency<AddonUpdateOperation>(null, this));
                            // An ungrouped addon depends on this set, so selecting it can pull the
                            // set in.
                            AvailableAddons.Add(availableOperation);
                        }
                    }
                }
            }

            // With no visible addons, Dependents stays empty and HasAvailableAddons turns false.
            if (AvailableAddons.Count > 0)
            {
                AvailableAddons.Sort();
                this.Dependents.AddRange(AvailableAddons);
                HasAvailableAddons = true;
            }
            else
            {
                HasAvailableAddons = false;
            }
        }

        /// <summary>
        /// Linear search by GUID that returns the first match, or null when nothing matches,
        /// including for a null GUID.
        /// </summary>
        private AddonUpdateOperation FindOperation(string guid, IEnumerable<AddonUpdateOperation> availableOperations)
        {
            foreach (var operation in availableOperations)
            {
                if (operation.RelativeVersionedComponent.GUID == guid)
                {
                    return operation;
                }
            }
            return null;

        }
        /// <summary>
        /// Returns information about the software to be installed.
        /// </summary>
        /// <returns></returns>
        public override XElement GetInstallUninstallElement()
        {
            // The emptied copy of the set element is built once and reused, so each call starts
            // from the attributes without children.
            if (_emptyStackElement == null)
            {
                _emptyStackElement = new XElement(RelativeVersionedComponent.OriginalElement);
                _emptyStackElement.RemoveNodes();
            }

            // A new copy is made each time so added children never accumulate in the cached
            // element.
            var stackElement = new XElement(_emptyStackElement);
            foreach (AddonUpdateOperation dependent in this.Dependents)
            {
                if (dependent.SelectedForUpdate)
                {
                    // Only the children of each selected dependent are merged into the set
                    // element, not its wrapper element.
                    stackElement.Add(dependent.GetInstallUninstallElement().Elements());
                }
            }

            return new XElement(InstallUninstallTag, stackElement);
        }

        /// <summary>
        /// Returns information about the software to be installed.
        /// </summary>
        /// <returns></returns>
        public override XElement GetSoftwareUpdateElement(string guid)
        {
            // The whole original set XML is embedded, followed by the elements of WsInstall.
            var wsSoftwareSetElement = new XElement("WSSOFTWARESET", RelativeVersionedComponent.OriginalElement, this.WsInstall.Elements());
            var result = new XElement(SoftwareUpdateTag, wsSoftwareSetElement);
            // The target GUID is set on the outer element, not on the set.
            result.SetAttributeValue("NAME", guid);
            return result;
        }
        #region IComparable<SoftwareSetUpdateOperation> Members

        /// <summary>
        /// Used to Sort Software Sets by install/uninstall target platform
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public int CompareTo(SoftwareSetUpdateOperation other)
        {
            // Ordering is the base class ordering; no set-specific rule is added.
            return base.CompareTo(other);
        }

        #endregion
    }
}
