using System.Xml.Linq;

namespace NationalInstruments.Config.Software.Models
{

    /// <summary>
    /// Represents an installation/Uninstallation dependency
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class Dependency<T> where T : UpdateOperation
    {
        private string _dependencyStatement;

        /// <summary>
        /// Initializes Dependency with the output of CalculateRequiredSoftwareSet
        /// </summary>
        /// <param name="dependency">
        /// dependency xml as returned by the CalculateRequiredSoftwareSet RTImages response
        /// </param>
        public Dependency(XElement dependency)
        {
            // Find both the depender and dependee
            var depender = dependency.Element("DEPENDER");
            // Both DEPENDER and DEPENDEE must exist, or the attribute reads below throw.
            var dependee = dependency.Element("DEPENDEE");

            // Use the GUID attribute string value if the title is null
            var dependerTitle = (string)depender.Attribute("TITLE") ?? (string)depender.Attribute("NAME");
            var dependeeTitle = (string)dependee.Attribute("TITLE") ?? (string)dependee.Attribute("NAME");
            // Versions are passed as raw attribute strings; a missing one becomes null and just
            // leaves the text after the title empty.
            Construct(dependerTitle, (string)depender.Attribute("VERSION"), dependeeTitle, (string)dependee.Attribute("VERSION"), NodeType.Standard);
        }
        /// <summary>
        /// Initializes dependency with SoftwareSet UpdateOperations
        /// </summary>
        /// <param name="dependerOperation"></param>
        /// <param name="dependeeOperation"></param>
        public Dependency(T dependerOperation, T dependeeOperation)
        {
            // A null operation is allowed and produces an empty title, which selects the
            // "requires" wording.
            var dependerVC = dependerOperation == null ? null : dependerOperation.RelativeVersionedComponent;
            var dependeeVC = dependeeOperation == null ? null : dependeeOperation.RelativeVersionedComponent;
            // Only the dependee operation is kept; the depender is used for the text only.
            Dependee = dependeeOperation;
            Construct(dependerVC, dependeeVC);
        }
        /// <summary>
        /// Initializes dependency with versioned components
        /// </summary>
        /// <param name="depender"></param>
        /// <param name="dependee"></param>
        public Dependency(VersionedComponent depender, VersionedComponent dependee)
        {
            Construct(depender, dependee);
        }

        private void Construct(VersionedComponent depender, VersionedComponent dependee)
        {
            var dependerEqNull = depender == null;
            var dependeeEqNull = dependee == null;
            // An empty title for a null component is what makes the later statement omit the
            // depender.
            var dependerTitle = dependerEqNull ? string.Empty : depender.Title ?? depender.GUID;
            var dependerVersion = dependerEqNull || depender.Version == null ? string.Empty : depender.Version.ToString();
            var dependeeTitle = dependeeEqNull ? string.Empty : dependee.Title ?? dependee.GUID;
            var dependeeVersion = dependeeEqNull || dependee.Version == null ? string.Empty : dependee.Version.ToString();

            // With no dependee, the type falls back to Standard so the statement is never the
            // group form.
            Construct(dependerTitle, dependerVersion, dependeeTitle, dependeeVersion, dependeeEqNull ? NodeType.Standard : dependee.NodeType);
        }

        private void Construct(string dependerTitle, string dependerVersion, string dependeeTitle, string dependeeVersion, NodeType dependeeType)
        {
            // Create a string that represents the dependee title/version.
            var dependee = dependeeTitle + " " + dependeeVersion;

            // Provide a short statement representing what this dependency represents
            if (dependeeType == NodeType.Group)
            {
                // A group dependee ignores the depender and version and states membership of the
                // group.
                _dependencyStatement = string.Format(StringLibrary.GeneralSinglePartOfStatement, dependeeTitle);
                SingleRequiresStatement = _dependencyStatement;
                return;
            }
            else
            {
                if (string.IsNullOrEmpty(dependerTitle))
                {
                    // With no depender, the full statement and the single statement are the same
                    // text.
                    _dependencyStatement = string.Format(StringLibrary.GeneralSingleRequiresStatement, dependee);
                    SingleRequiresStatement = _dependencyStatement;
                    return;
                }
            }
            var depender = dependerTitle + " " + dependerVersion;
            _dependencyStatement = string.Format(StringLibrary.GeneralBrokenDependencyStatement, depender, dependee);
            // The single statement always names only the dependee, even when the full statement
            // names both sides.
            SingleRequiresStatement = string.Format(StringLibrary.GeneralSingleRequiresStatement, dependee);
        }
        /// <summary>
        /// Gets the operation that is depended upon
        /// </summary>
        public T Dependee { get; private set; }

        /// <summary>
        /// The depender requires the dependee
        /// </summary>
        public string SingleRequiresStatement { get; private set; }

        /// <summary>
        /// Returns a statement describing a broken dependency
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return _dependencyStatement;
        }
    }
}
