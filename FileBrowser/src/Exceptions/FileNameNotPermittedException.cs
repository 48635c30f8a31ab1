using System;

namespace FileBrowser.Exceptions
{
    /// <summary>
    /// The name has a character that file names may not have.
    /// </summary>
    public class FileNameNotPermittedException : Exception
    {
        public FileNameNotPermittedException(string message)
            : base(message)
        {
        }
    }
}
