using System.Collections.Generic;
using FileBrowser.Models;

namespace FileBrowser.Comparers
{
    /// <summary>
    /// Two files are the same when their names are, whatever their folders.
    /// </summary>
    public class FileNameEqualityComparer : IEqualityComparer<FileNodeInfo>
    {
        public bool Equals(FileNodeInfo x, FileNodeInfo y)
        {
            return x.NodeName == y.NodeName;
        }

        public int GetHashCode(FileNodeInfo obj)
        {
            return obj.NodeName.GetHashCode();
        }
    }
}
