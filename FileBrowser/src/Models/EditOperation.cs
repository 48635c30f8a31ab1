using System.Collections.Generic;

namespace FileBrowser.Models
{
    /// <summary>
    /// Cut/copy clipboard state, plus the position reached in the conflict dialog.
    /// </summary>
    public class EditOperation
    {
        public enum EditType
        {
            None,
            Cut,
            Copy
        };

        // Files that are the target of the edit operation.
        public List<FileNodeInfo> Files { get; set; }
        
        // Conflicting source files for the conflict-handling dialog.
        public FileNodeInfo[] ConflictingSourceFiles { get; set; }

        // Coresponding target source files for the conflict-handling dialog.
        public FileNodeInfo[] ConflictingTargetFiles { get; set; }
        
        // Current index of the conflicting file to display.
        public int ConflictingFileIndex { get; set; }

        // Current active operation.
        public EditType Type { get; set; }

        public EditOperation()
        {
            // Files must exist before Reset runs, because Reset clears it.
            Files = new List<FileNodeInfo>();
            Reset();
        }

        public void Reset()
        {
            Type = EditType.None;
            Files.Clear();
            // The conflict arrays are left as they are; only the index returns to 0.
            ConflictingFileIndex = 0;
        }

        public bool IsActive()
        {
            // Active only with both a Cut or Copy type and at least one file.
            return Type != EditType.None && Files.Count > 0;
        }

    }
}
