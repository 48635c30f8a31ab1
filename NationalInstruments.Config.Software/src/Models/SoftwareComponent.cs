using System;
using System.Linq;
namespace NationalInstruments.Config.Software.Models {
    /// <summary>
    /// A software component backed by version and available operation data from the target.
    /// </summary>
    public class SoftwareComponent : OperationSelector<UpdateOperation>, IComparable<SoftwareComponent> {
        /// <summary>
        /// Constructs a software component.
        /// </summary>
        public SoftwareComponent(string guid) {
            GUID = guid;
        }

        /// <summary>
        /// The GUID of the component.
        /// </summary>
        public string GUID {
            get;
            internal set;
        }

        /// <summary>
        ///  Compares this object to <paramref name="other"/> by the selected operation; a component without a selection sorts last.
        /// </summary>
        public int CompareTo(SoftwareComponent other) {
            // Two components without a selection compare equal; one without sorts after one with.
            if (SelectedOperation == null) {
                if (other.SelectedOperation == null) {
                    return 0;
                } else {
                    return 1;
                }
            } else {
                // Delegates ordering to UpdateOperation; when other has no selection, the result
                // depends on how UpdateOperation handles a null argument. Other itself must not be
                // null.
                return SelectedOperation.CompareTo(other.SelectedOperation);
            }
        }
    }
}
