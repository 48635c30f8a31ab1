/*
 * Keeps one process-wide observable collection of listing rows. The static helpers clear it,
 * append to it and search it by NodeName, and FileNodeInfo uses that search to reject duplicate
 * names when renaming.
 */
using System.Collections.ObjectModel;

namespace FileBrowser.Models
{
    public class DirectoryList
    {
        public static void Clear()
        {
            ((ObservableCollection<FileNodeInfo>)AllFilesAndFolders).Clear();
        }

        public static void Add(FileNodeInfo fi)
        {
            ((ObservableCollection<FileNodeInfo>)AllFilesAndFolders).Add(fi);
        }

        /// <summary>
        /// Scans the rows in order with exact, case-sensitive string equality and stops at the
        /// first match. It returns false when the list is empty.
        /// </summary>
        public static bool Contains(string NodeName)
        {
            bool found = false;

            foreach (FileNodeInfo fi in (ObservableCollection<FileNodeInfo>)AllFilesAndFolders)
            {
                if (fi.NodeName == NodeName)
                {
                    found = true;
                    break;
                }
            }

            return found;
        }

        public static ObservableCollection<FileNodeInfo> AllFilesAndFolders = new ObservableCollection<FileNodeInfo>();
    }
}
