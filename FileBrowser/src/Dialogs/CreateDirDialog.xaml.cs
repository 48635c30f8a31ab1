using System.Windows;
using System.Windows.Controls;

namespace FileBrowser.Dialogs
{
    /// <summary>
    /// Asks the name of a new folder in Path. OK closes it with DialogResult true.
    /// </summary>
    public partial class CreateDirDialog : ChildWindow
    {
        public CreateDirDialog()
        {
            InitializeComponent();
            Title = StringLibrary.CreateDirectoryDialogTitle;
            CaptionText.Text = StringLibrary.CreateDirectoryCaption;
            OKButton.Content = StringLibrary.OKButtonText;
            CancelButton.Content = StringLibrary.CancelButtonText;
        }

        /// <summary>
        /// The folder the new folder goes into.
        /// </summary>
        public string Path { get; set; }

        public string NewDirectoryName
        {
            get { return NameTextBox.Text; }
        }

        private void OKButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void CancelButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
