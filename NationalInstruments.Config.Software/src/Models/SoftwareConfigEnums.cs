namespace NationalInstruments.Config.Software.Models
{

    /// <summary>
    /// Return Values from the installer calls.
    /// </summary>
    public enum InstallUninstallErrorCode
    {
        /// <summary>
        /// Success is zero and every failure code is negative; NoData is the only other positive
        /// code.
        /// </summary>
        Success = 0,
        NoData = 1,
        InvalidArg = -1,
        NotRemovable = -2,
        Duplicates = -3,
        NotInstallable = -4,
        WrongDevice = -5,
        WrongOS = -6,
        OldOSVersion = -7,
        CorruptConfig = -9,
        CDFUnsupported = -11,
        InvalidSoftwareSet = -12,
        IncompleteSoftwareSet = -13,
        SoftwareSetItemMissing = -14,
        TopLevelHidden = -15,
        InvalidAddon = -16,
        UnsupportedOS = -20,
        InvalidStartup = -21,
        DuplicateStartup = -22,
    }

    /// <summary>
    /// Return Values from the general install/query calls
    /// </summary>
    public enum GeneralInstallUninstallErrorCode
    {
        /// <summary>
        /// These values fill gaps in the InstallUninstallErrorCode numbering, so the two sets never
        /// share a value.
        /// </summary>
        IOError = -8,
        BuffOverflow = -10,
        NoRTImagesFolder = -17,
        NoRTImagesRegistry = -18
    }

    /// <summary>
    /// Error categories that describe a failed query.
    /// </summary>
    public enum QueryErrorCode
    {
        None = 0,
        Corrupt = 1,
        GeneralUnknown = 2,
        GeneralError = 3,
        WebError = 4,
        WebRequestNoResponse = 5,
        ParserGeneral = 6,
        PreExisting = 7,
        QueryResult = 8,
        Canceled = 9,
    }

    // Indicates the different types of nodes in the Project Explorer.
    // Used for sorting by object type.
    public enum NodeType
    {
        /// <summary>
        /// The numeric values set the sort order by node type, with Startup first.
        /// </summary>
        Startup = 0,
        Group = 1,
        Standard = 2,
        Addon = 3,
    }

    public enum Operation
    {
        Install = 0,
        Uninstall,
    }
}
