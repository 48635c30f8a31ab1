using NationalInstruments.WIF.Utils;

namespace FileBrowser.Arguments
{
    /// <summary>
    /// State of one upload: how many uploads follow it, and the wait dialog they share.
    /// </summary>
    public class UploadCompleteArgs
    {
        public UploadCompleteArgs(uint count, WaitDialog waitDlg)
        {
            Count = count;
            WaitDlg = waitDlg;
        }

        public uint Count { get; private set; }

        public WaitDialog WaitDlg { get; private set; }
    }
}
