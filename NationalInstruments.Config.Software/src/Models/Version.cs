using System;
namespace NationalInstruments.Config.Software.Models
{
    /// <summary>
    /// Stores version information and provides helper methods for sorting.
    /// </summary>
    public class Version : IComparable<Version>
    {
        string versionString;

        public Version(string version)
        {
            if (version == null)
            {
                // A null version leaves versionString null, so ToString returns null.
                VersionArray = new uint[0];
            }
            else
            {
                this.versionString = version;
                var versionSplit = version.Split('.');
                var numberOfElements = versionSplit.Length;
                VersionArray = new uint[numberOfElements];
                for (int i = 0; i < numberOfElements; i++)
                {
                    // Each part must parse as an unsigned integer; "1.a" or an empty part such as
                    // "1..2" throws.
                    VersionArray[i] = uint.Parse(versionSplit[i]);
                }
            }

        }
        /// <summary>
        /// Gets the version from the array.
        /// </summary>
        public uint[] VersionArray { get; private set; }

        /// <summary>
        /// Compares two versions
        /// </summary>
        /// <param name="versionA"></param>
        /// <param name="versionB"></param>
        /// <returns></returns>
        public static int Compare(Version versionA, Version versionB)
        {
            if (versionA == null)
            {
                // A null version sorts before any non-null one; two nulls are equal.
                return versionB == null ? 0 : -1;
            }
            else
            {
                return versionA.CompareTo(versionB);
            }
        }

        /// <summary>
        /// Compares instance to another
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public int CompareTo(Version other)
        {
            // Any version compares greater than null.
            return other == null ? 1 : CompareTo(other.VersionArray);
        }

        /// <summary>
        /// Checks the version against another version array
        /// </summary>
        /// <param name="otherVersionArray"></param>
        /// <returns></returns>
        private int CompareTo(uint[] otherVersionArray)
        {
            // Compare this instance with another
            if (this.VersionArray != otherVersionArray)
            {
                var selfLength = this.VersionArray.Length;
                var otherLength = otherVersionArray.Length;
                for (int i = 0; i < selfLength; i++)
                {
                    // This may have more elements.
                    if (i < otherLength)
                    {
                        var c = this.VersionArray[i].CompareTo(otherVersionArray[i]);
                        if (c != 0)
                        {
                            // The sign is negated, so a higher number sorts first: comparing 2.0
                            // with 1.5 returns -1.
                            return -c;
                        }
                    }
                    else
                    {
                        // This version is longer with equal leading parts, so it sorts first:
                        // 1.2.1 against 1.2 returns -1.
                        return -1;
                    }
                }

                // The other may have more elements.
                if (selfLength != otherLength)
                {
                    // The other version is longer, so this one sorts after it.
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Provides the string representing version information
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return this.versionString;
        }
    }
}
