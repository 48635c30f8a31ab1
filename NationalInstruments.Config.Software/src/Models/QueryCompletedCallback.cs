using System;

namespace NationalInstruments.Config.Software.Models
{
    /// <summary>
    /// Handles callbacks to the asynchronous Query call.
    /// </summary>
    /// <param name="args"></param>
    public delegate void QueryCompletedCallback(QueryCompletedArgs args);

    /// <summary>
    /// Options that are specified when doing the update
    /// </summary>
    [Flags]
    public enum MxSoftwareManagementOptions
    {
        /// <summary>
        /// The values are single bits and may be combined; zero means no options.
        /// </summary>
        MxSoftwareOptionsNone = 0x0,

        /// <summary>
        /// Preserve the primary NIC IP address during the software management operation.
        /// Note: Currently this only works for Install Software Set operations.
        /// </summary>
        MxSoftwarePreservePrimaryNIC = 0x4,

        /// <summary>
        /// Force the system into SafeMode as part of an Install Software Set operation.  If
        /// SafeMode enter fails, the install software set operation will fail.
        /// </summary>
        MxFormatForceSafeMode = 0x20,

        /// <summary>
        /// Preserve the second and/or third NIC IP addresses during the software management operation.
        /// Note: Currently this only works for Install Software Set operations.
        /// </summary>
        MxSoftwarePreserveSecondaryNICs = 0x1000,
    }
}
