using System.Collections.Generic;
using FileBrowser.Models;

namespace FileBrowser.Comparers
{
    /// <summary>
    /// Orders files by name, ordinally, so files that FileNameEqualityComparer finds equal sort to
    /// the same place.
    /// </summary>
    public class FileNameComparer : IComparer<FileNodeInfo>
    {
        public int Compare(FileNodeInfo x, FileNodeInfo y)
        {
            return string.CompareOrdinal(x.NodeName, y.NodeName);
        }
    }
}
