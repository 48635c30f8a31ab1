/*
 * Gathers add-ons under one group so they are selected together and installed as one request.
 * CheckAndUpdateAvailableAddons links each add-on into the group and makes the group one of that
 * add-on's dependencies. Only updateable add-ons become Dependents, and only Dependents follow the
 * group's selection or show up in its install element. A direct change to the group's
 * SelectedForUpdate is pushed to every updateable dependent and requested on the group's own
 * dependencies. An indirect request is refused while any dependent is still selected, unless it is
 * demanded.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Linq;

namespace NationalInstruments.Config.Software.Models
{
    public class GroupUpdateOperation : AddonUpdateOperation, IComparable<GroupUpdateOperation>
    {
        public GroupUpdateOperation(VersionedComponent version)
            : base(version)
        {
            this.AvailableAddons = new List<AddonUpdateOperation>();
        }

        private List<AddonUpdateOperation> _availableAddons;

        /// <summary>
        /// Available addons that this group can bring.
        /// </summary>
        public List<AddonUpdateOperation> AvailableAddons
        {
            get
            {
                return this._availableAddons;
            }

            protected set
            {
                if (this._availableAddons != value)
                {
                    _availableAddons = value;
                    this.OnPropertyChanged("AvailableAddons");
                }
            }
        }

        /// <summary>
        /// Returns true only when the list was empty, that is on the first add-on. That call also
        /// marks the group non-updateable and replaces its Dependencies with one entry built from
        /// rootDependee. Example: a first add-on that is not updateable returns true and leaves the
        /// group non-updateable. A second, updateable add-on returns false and makes the group
        /// updateable.
        /// </summary>
        public bool CheckAndUpdateAvailableAddons(AddonUpdateOperation addon, SoftwareSetUpdateOperation rootDependee)
        {
            bool rootNotFound = false;
            if (this.AvailableAddons.Count == 0)
            {
                rootNotFound = true;
                this.IsUpdateable = false;
                this.Dependencies = new List<Dependency<AddonUpdateOperation>>(1);
                this.Dependencies.Add(new Dependency<AddonUpdateOperation>(null, rootDependee));
            }

            if (addon.IsUpdateable)  // If addon could be installed or uninstalled, mark this as true
            {
                this.IsUpdateable = true;
                this.Dependents.Add(addon);
                // Going through the setter selects every updateable dependent, so one add-on
                // already picked selects its siblings as well.
                if (addon.SelectedForUpdate) // If addon has already been chosen to be installed/uninstalled
                {
                    this.SelectedForUpdate = true;
                }
            }
            // Every add-on, updateable or not, gets the group as a dependency and is listed in
            // AvailableAddons.
            addon.Dependencies.Add(new Dependency<AddonUpdateOperation>(null, this));
            this.AvailableAddons.Add(addon);

            return rootNotFound;
        }

        /// <summary>
        /// Unlike the base class, no hidden dependencies are touched, and dependents follow both
        /// selecting and deselecting.
        /// </summary>
        protected override void SetDepsSelect(bool select)
        {
            SetSelectOnDependents(select);
            RequestSelectOnDependencies(select, false);
        }

        public void SetSelectOnDependents(bool select)
        {
            // select or unselect Dependents according to Dependency Rule
            foreach (AddonUpdateOperation dependent in this.Dependents)
            {
                if (dependent.IsUpdateable)
                {
                    // The setter marks each dependent as directly selected. When the dependent
                    // then requests the group, that request is a no-op, because the group's field
                    // already holds this value.
                    dependent.SelectedForUpdate = select;
                }
            }
        }

        /// <summary>
        /// With demand, the change goes down to the dependents with demand kept. Without it, the
        /// change goes only up to the dependencies.
        /// </summary>
        public override void RequestSelectIndirectly(bool select, bool demand)
        {
            // update only if this is updateable and might update selection
            if (IsUpdateable && this._selectedForUpdate != select)
            {
                // allow this group to be deselected only if 
                // none of its dependents are selected or a dependee has indirectly
                // demanded that this group be installed
                if (select || demand || !Dependents.Any(dependent => dependent.SelectedForUpdate))
                {
                    this._selectedForUpdate = select;
                    _isSelectionDirect = false;
                    if (demand)
                    {
                        RequestSelectOnDependents(select, true);
                    }
                    else
                    {
                        RequestSelectOnDependencies(select, false);
                    }
                    this.OnPropertyChanged("SelectedForUpdate");
                }
            }
        }

        /// <summary>
        /// Collects the children of each selected dependent's own element into one flat WSINSTALL,
        /// so no WSINSTALL element ends up nested inside another.
        /// </summary>
        public override XElement GetInstallUninstallElement()
        {
            XElement wsInstall = new XElement("WSINSTALL");
            IEnumerable<XElement> selectedAddonsElements =
                from addon in Dependents where addon.SelectedForUpdate select addon.GetInstallUninstallElement();
            foreach (XElement selectedAddon in selectedAddonsElements)
            {
                wsInstall.Add(selectedAddon.Elements());
            }
            return wsInstall;
        }

        public int CompareTo(GroupUpdateOperation other)
        {
            return base.CompareTo(other);
        }
    }
}
