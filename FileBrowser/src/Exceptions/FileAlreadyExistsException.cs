using System;

namespace FileBrowser.Exceptions
{
    /// <summary>
    /// A file or folder of that name is already in the folder.
    /// </summary>
    public class FileAlreadyExistsException : Exception
    {
        public FileAlreadyExistsException(string message)
            : base(message)
        {
        }
    }
}
