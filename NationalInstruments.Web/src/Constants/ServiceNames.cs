namespace NationalInstruments.Web.Constants
{
    /// <summary>
    /// Class for fsws constants
    /// </summary>
    public class ServiceNames
    {
        /// <summary>
        /// Fsws service name for user access
        /// </summary>
        public const string Fsws = "fsws";

        /// <summary>
        /// Upload single file service name
        /// </summary>
        public const string UploadSingle = "uploadsingle";

        /// <summary>
        /// Download single file service name
        /// </summary>
        public const string DownloadSingle = "downloadsingle";

        /// <summary>
        /// Directory list service name
        /// </summary>
        public const string DirList = "dirlist";

        /// <summary>
        /// Delete single file service name
        /// </summary>
        public const string DeleteSingle = "deletesingle";

        /// <summary>
        /// Delete multiple files service name
        /// </summary>
        public const string DeleteMultiple = "deletemultiple";

        /// <summary>
        /// Create directory service name
        /// </summary>
        public const string CreateDir = "createdir";

        /// <summary>
        /// Delete directory service name
        /// </summary>
        public const string DeleteDir = "deletedir";

        /// <summary>
        /// Delete directories service name
        /// </summary>
        public const string DeleteDirs = "deletedirs";

        /// <summary>
        /// Move file service name
        /// </summary>
        public const string MoveFile = "movefile";

        /// <summary>
        /// Move files service name
        /// </summary>
        public const string MoveFiles = "movefiles";

        /// <summary>
        /// Copy file service name
        /// </summary>
        public const string CopyFile = "copyfile";

        /// <summary>
        /// Copy files service name
        /// </summary>
        public const string CopyFiles = "copyfiles";

        /// <summary>
        /// Touch file service name
        /// </summary>
        public const string TouchFile = "touchfile";

        /// <summary>
        /// Private constructor
        /// </summary>
        private ServiceNames()
        {
        }
    }
}
