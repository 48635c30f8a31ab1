using System.Windows.Controls;

namespace FileBrowser.Controls
{
    /// <summary>
    /// Header of a folder in the tree: shows the name of the FileNodeInfo that is its DataContext.
    /// </summary>
    public partial class FolderNode : UserControl
    {
        public FolderNode()
        {
            InitializeComponent();
        }
    }
}
