using System.Windows;
using System.Windows.Controls;
using FileBrowser.Models;

namespace FileBrowser.Dialogs
{
    /// <summary>
    /// Asks what to do with a file of the same name in the destination folder: replace it, skip
    /// it, or cancel the rest. With the check box, the choice holds for the remaining conflicts.
    /// </summary>
    public partial class ConflictResoutionDialog : ChildWindow
    {
        public enum ConflictResolutionType
        {
            Overwrite,
            Skip
        }

        private FileNodeInfo _sourceFile;
        private FileNodeInfo _targetFile;

        /// <param name="editType">Copy or Cut</param>
        /// <param name="numConflicts">How many conflicts remain, counting this one</param>
        public ConflictResoutionDialog(EditOperation.EditType editType, int numConflicts)
        {
            InitializeComponent();
            Title = StringLibrary.ConflictResolutionDialogTitle;
            DescriptionText.Text = StringLibrary.ConflictResolutionDialogDescription;
            ReplaceButton.Content = StringLibrary.ReplaceButtonFormatText;
            ReplaceDescriptionText.Text = string.Format(StringLibrary.ReplaceButtonDescriptionFormatText, 1, numConflicts);
            SkipButton.Content = StringLibrary.SkipButtonText;
            SkipDescriptionText.Text = string.Format(StringLibrary.DontReplaceButtonDescription, 1, numConflicts);
            RepeatCheckBox.Content = StringLibrary.ConflictCheckboxText;
            CancelButton.Content = StringLibrary.CancelButtonText;
            ConflictResolution = ConflictResolutionType.Skip;
        }

        public FileNodeInfo SourceFile
        {
            get { return _sourceFile; }
            set
            {
                _sourceFile = value;
                SourceFileText.Text = value.FullPath;
            }
        }

        public FileNodeInfo TargetFile
        {
            get { return _targetFile; }
            set
            {
                _targetFile = value;
                TargetFileText.Text = value.FullPath;
            }
        }

        public ConflictResolutionType ConflictResolution { get; private set; }

        /// <summary>
        /// The choice holds for the remaining conflicts.
        /// </summary>
        public bool RepeatAction
        {
            get { return RepeatCheckBox.IsChecked == true; }
        }

        /// <summary>
        /// The remaining conflicts are all skipped.
        /// </summary>
        public bool CancelAll { get; private set; }

        private void ReplaceButtonClick(object sender, RoutedEventArgs e)
        {
            ConflictResolution = ConflictResolutionType.Overwrite;
            DialogResult = true;
        }

        private void SkipButtonClick(object sender, RoutedEventArgs e)
        {
            ConflictResolution = ConflictResolutionType.Skip;
            DialogResult = true;
        }

        private void CancelButtonClick(object sender, RoutedEventArgs e)
        {
            CancelAll = true;
            DialogResult = false;
        }
    }
}
