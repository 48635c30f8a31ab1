using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace NationalInstruments.Config.Software.Models
{
    /// <summary>
    /// An add-on in a selection graph. Dependencies and HiddenDependencies point to packages this
    /// one needs, and Dependents point back to packages that need it. A change of selection is
    /// passed along these links.
    /// </summary>
    public class AddonUpdateOperation : UpdateOperation, IComparable<AddonUpdateOperation>
    {
        public AddonUpdateOperation(VersionedComponent version)
            : base(version)
        {
            this.IsUpdateable = true;
            this.BrokenDependencies = new List<Dependency<UpdateOperation>>();

            this.Dependencies = new List<Dependency<AddonUpdateOperation>>();
            this.HiddenDependencies = new List<AddonUpdateOperation>();
            this.Dependents = new List<AddonUpdateOperation>();
        }

        /// <summary>
        /// An add-on with an error code and no broken dependencies yet.
        /// </summary>
        public AddonUpdateOperation(VersionedComponent version, InstallUninstallErrorCode errorCode, bool isUpdateable)
            : this(version, errorCode, isUpdateable, new List<Dependency<UpdateOperation>>())
        {
        }

        public AddonUpdateOperation(VersionedComponent version, InstallUninstallErrorCode errorCode, bool isUpdateable,
            List<Dependency<UpdateOperation>> brokenDependencies)
            : base(version)
        {
            this.ErrorCode = errorCode;
            // Unlike the other constructor, the given list is kept as is and may be null.
            this.BrokenDependencies = brokenDependencies;
            this.IsUpdateable = isUpdateable;
            this.Dependencies = new List<Dependency<AddonUpdateOperation>>();
            this.HiddenDependencies = new List<AddonUpdateOperation>();
            this.Dependents = new List<AddonUpdateOperation>();
        }

        /// <summary>
        /// Addons that this addon depends on.
        /// </summary>
        public List<Dependency<AddonUpdateOperation>> Dependencies { get; protected set; }

        /// <summary>
        /// Hidden addons that this addon depends on.
        /// </summary>
        public List<AddonUpdateOperation> HiddenDependencies { get; protected set; }

        /// <summary>
        /// Addons that depend on this addon.
        /// </summary>
        public List<AddonUpdateOperation> Dependents { get; protected set; }

        /// <summary>
        /// Whether or not the selected addon could be installed.
        /// </summary>
        public bool IsUpdateable { get; protected set; }

        /// <summary>
        /// Whether or not the selected addon has been explicitly checked by a user.
        /// </summary>
        protected bool _selectedForUpdate;
        public bool SelectedForUpdate
        {
            get
            {
                return this._selectedForUpdate;
            }

            set
            {
                if (this._selectedForUpdate != value)
                {
                    this._selectedForUpdate = value;
                    // Any change through this setter counts as a user choice, including
                    // deselection. Indirect changes write the field directly, so this flag stays
                    // false for them.
                    this._isSelectionDirect = true;
                    SetDepsSelect(value);
                    this.OnPropertyChanged("SelectedForUpdate");
                }
            }
        }

        protected virtual void SetDepsSelect(bool select)
        {
            if (select)
            {
                RequestSelectOnDependencies(select, false);
                RequestSelectOnHiddenDependencies(select, false);
            }
            else
            {
                // Deselecting forces dependents off first, since they cannot stay without this
                // one. Dependees are then only asked to drop, and they keep a direct or
                // still-needed selection.
                RequestSelectOnDependents(select, true);
                RequestSelectOnDependencies(select, false);
                RequestSelectOnHiddenDependencies(select, false);
            }
        }

        protected bool _isSelectionDirect;

        /// <summary>
        /// Sets the SelectedForUpdate property based on a request by another addon.
        /// </summary>
        /// <param name="select">true or false to set to</param>
        /// <param name="demand">Whether or not to keep this addon selected because another indirect selection depends on it. Should only be passed a value of true if requested by a dependent.</param>
        public virtual void RequestSelectIndirectly(bool select, bool demand)
        {
            // update only if this is updateable and might update selection
            if (this.IsUpdateable && this._selectedForUpdate != select)
            {
                if (select)
                {
                    // The field is set before recursing, so a cycle in the graph stops at the
                    // equality check above instead of looping.
                    _selectedForUpdate = true;
                    _isSelectionDirect = false;
                    RequestSelectOnDependencies(select, demand);
                    RequestSelectOnHiddenDependencies(select, demand);
                    this.OnPropertyChanged("SelectedForUpdate");
                }
                else
                {
                    // only unselect if at least one of the following conditions is true:
                    // a dependee has indirectly demanded that this addon be installed despite
                    // intentions of other dependents
                    // this addon was not selected directly by the user
                    // none of its dependents are selected
                    if (demand || !_isSelectionDirect && !Dependents.Any(dependent => dependent.SelectedForUpdate))
                    {
                        _selectedForUpdate = false;
                        _isSelectionDirect = false;
                        if (demand)
                        {
                            // Demand travels up to dependents, which are then deselected
                            // regardless of how they were chosen.
                            RequestSelectOnDependents(select, true);
                        }
                        RequestSelectOnDependencies(select, false);
                        // Hidden dependencies, like visible ones, are only asked, so one that
                        // another selected add-on still needs stays.
                        RequestSelectOnHiddenDependencies(select, false);
                        this.OnPropertyChanged("SelectedForUpdate");
                    }
                }
            }
        }

        protected void RequestSelectOnDependencies(bool select, bool demand)
        {
            foreach (Dependency<AddonUpdateOperation> dependency in Dependencies)
            {
                dependency.Dependee.RequestSelectIndirectly(select, demand);
            }
        }

        protected void RequestSelectOnDependents(bool select, bool demand)
        {
            foreach (AddonUpdateOperation dependent in Dependents)
            {
                dependent.RequestSelectIndirectly(select, demand);
            }
        }

        /// <summary>
        /// Sets the selected state of the addon's hidden dependencies.
        /// </summary>
        protected void RequestSelectOnHiddenDependencies(bool select, bool demand)
        {
            foreach (AddonUpdateOperation hiddenDependency in HiddenDependencies)
            {
                hiddenDependency.RequestSelectIndirectly(select, demand);
            }
        }

        #region Indirect Dependency List Manipulation

        /// <summary>
        /// Sets this addon as a hidden dependency for all of its dependents.
        /// </summary>
        public void SetAsHidden()
        {
            // Each dependent must list this add-on in Dependencies, or SetDependencyAsHidden
            // throws.
            foreach (AddonUpdateOperation dependent in this.Dependents)
            {
                dependent.SetDependencyAsHidden(this);
            }
        }

        /// <summary>
        /// Removes a dependency from the dependency list of the current addon and adds it to the hidden dependency list.
        /// </summary>
        public void SetDependencyAsHidden(AddonUpdateOperation hiddenAddon)
        {
            // find dependency to hide and remove it; it should definitely be here!
            Dependency<AddonUpdateOperation> hiddenDep = Dependencies.First(dependency => dependency.Dependee == hiddenAddon);
            // First throws InvalidOperationException when hiddenAddon is absent. Only the first
            // matching entry moves.
            Dependencies.Remove(hiddenDep);
            
            // add it to the hidden dependencies list
            HiddenDependencies.Add(hiddenDep.Dependee);
        }

        #endregion

        /// <summary>
        /// Builds only a WSINSTALL element, whatever OperationType is: this component followed by
        /// every selected hidden dependency. Unselected hidden dependencies are omitted.
        /// </summary>
        public override XElement GetInstallUninstallElement()
        {
            // get package elements
            IEnumerable<XElement> availableHiddenAddonElements =
                from addon in HiddenDependencies where addon.SelectedForUpdate select addon.RelativeVersionedComponent.OriginalElement;

            return new XElement("WSINSTALL",
                    RelativeVersionedComponent.OriginalElement,
                    availableHiddenAddonElements
                );
        }

        public int CompareTo(AddonUpdateOperation other)
        {
            return base.CompareTo(other);
        }
    }
}
