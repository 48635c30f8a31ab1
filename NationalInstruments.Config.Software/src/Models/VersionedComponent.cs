/*
 * Parses one software package element into its name, version, title and abstract, and keeps the
 * element itself so it can be sent back unchanged. Components with the same GUID are ordered by
 * Version; components with different GUIDs are ordered by Title.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace NationalInstruments.Config.Software.Models
{
    public class VersionedComponent : IComparable<VersionedComponent>
    {
        public VersionedComponent()
        {
        }

        /// <summary>
        /// A component without features.
        /// </summary>
        public VersionedComponent(XElement softwareElement, NodeType nodeType)
            : this(softwareElement, nodeType, null)
        {
        }

        public VersionedComponent(XElement softwareElement, NodeType nodeType, List<VersionedComponent> features)
        {
            this.GUID = (string) softwareElement.Attribute(XName.Get("NAME"));
            // VERSION is required: a missing attribute makes the Version constructor throw
            // ArgumentNullException, and a malformed one also throws.
            this.Version = new Version((string) softwareElement.Attribute(XName.Get("VERSION")));
            this.HideVersion = (string) softwareElement.Attribute(XName.Get("HIDEVERSION")) == "YES";
            // A TITLE child element takes precedence over a TITLE attribute.
            this.Title = (string) softwareElement.Element(XName.Get("TITLE")) ?? (string) softwareElement.Attribute(XName.Get("TITLE"));
            this.NodeType = nodeType;
            this.Abstract = (string) softwareElement.Element(XName.Get("ABSTRACT"));
            this.Features = features;
            this.OriginalElement = softwareElement;
        }

        public string GUID { get; internal set; }

        public Version Version { get; internal set; }

        public bool HideVersion { get; internal set; }

        public string Title { get; internal set; }

        public NodeType NodeType { get; internal set; }

        public string Abstract { get; internal set; }

        public List<VersionedComponent> Features { get; internal set; }

        /// <summary>
        /// Original XElement the VersionedComponent was created for.
        /// </summary>
        public XElement OriginalElement { get; internal set; }

        /// <summary>
        /// Example: the same GUID with versions 1.2 and 1.10 compares 1.2 as lower, because Version
        /// compares each part numerically. Different GUIDs use culture-sensitive String.Compare on
        /// Title, where a null title sorts first. other must not be null.
        /// </summary>
        public int CompareTo(VersionedComponent other)
        {
            if (this.GUID != other.GUID)
            {
                return String.Compare(this.Title, other.Title);
            }
            else
            {
                return this.Version.CompareTo(other.Version);
            }
        }
    }
}
