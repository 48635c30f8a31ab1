using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace FileBrowser.Dialogs
{
    /// <summary>
    /// Edits the text of a file. Save Changes closes it with DialogResult true; a read-only editor
    /// can only be closed without saving.
    /// </summary>
    public partial class EditFloatingDialog : ChildWindow
    {
        public EditFloatingDialog(bool readOnly)
        {
            InitializeComponent();
            Title = StringLibrary.EditFloatingDialogTitle;
            SaveButton.Content = StringLibrary.SaveChangesButtonCaption;
            CancelButton.Content = StringLibrary.CancelChangesButtonCaption;
            EditTextBox.IsReadOnly = readOnly;
            SaveButton.IsEnabled = !readOnly;
        }

        /// <summary>
        /// The encoding the file was read in, so it is saved in the same.
        /// </summary>
        public Encoding TextEncoding { get; set; }

        public string Text
        {
            get { return EditTextBox.Text; }
            set { EditTextBox.Text = value; }
        }

        public void ShowDialog()
        {
            Show();
        }

        private void SaveButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void CancelButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
