namespace FileBrowser.Arguments
{
    /// <summary>
    /// State of a rename: the folder and both names, so a failed rename can be undone.
    /// </summary>
    public class RenameCompletedArgs
    {
        public string NewName { get; set; }

        public string OldName { get; set; }

        public string Path { get; set; }
    }
}
