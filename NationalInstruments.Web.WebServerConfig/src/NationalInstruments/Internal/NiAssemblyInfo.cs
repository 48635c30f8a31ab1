using System;

namespace NationalInstruments.Internal
{
    /// <summary>
    /// Contains information about this Silverlight assembly.
    /// </summary>
    internal static class NiAssemblyInfo
    {
        /// <summary>
        /// Gets the version of the assembly.
        /// </summary>
        public const string Version = "13.0.0.49153";

        /// <summary>
        /// Gets a value indicating whether the beta expiration date has passed.
        /// </summary>
        /// <returns><c>true</c> iff the expiration date has passed.</returns>
        public static bool IsBetaExpired()
        {
            DateTime currentDate = DateTime.Now;
            return currentDate >= ExpireDate || currentDate < StartDate;
        }

        /// <summary>
        /// The beta expiration date.
        /// </summary>
        internal static readonly DateTime ExpireDate = new DateTime(2013, 5, 15);

        /// <summary>
        /// The beta start date.
        /// </summary>
        internal static readonly DateTime StartDate = new DateTime(2013, 1, 15);
    }
}
