using System.Windows.Controls;
using NationalInstruments.WIF.Utils;

namespace FileBrowser.Arguments
{
    /// <summary>
    /// State of a download: the dialog whose file receives it, and the wait dialog.
    /// </summary>
    public class DownloadCompleteArgs
    {
        public SaveFileDialog SaveFileDlg { get; set; }

        public WaitDialog WaitDlg { get; set; }
    }
}
