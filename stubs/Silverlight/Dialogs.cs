// Stand-in for the Silverlight runtime's windows and dialogs: child windows open in the host, and
// message boxes and file dialogs take the answers the host runner was given (`answer`, `file`).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace System.Windows
{
    public enum MessageBoxButton { OK, OKCancel }

    public enum MessageBoxResult { None = 0, OK = 1, Cancel = 2, Yes = 6, No = 7 }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(messageBoxText, "", MessageBoxButton.OK);
        }

        /// <summary>The host shows the box; the answer is the next one it was given, else OK.</summary>
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            MessageBoxResult answer = HostServices.MessageBoxAnswers.Count > 0 ? HostServices.MessageBoxAnswers.Dequeue() : MessageBoxResult.OK;
            if (button == MessageBoxButton.OK)
            {
                answer = MessageBoxResult.OK;
            }
            HostServices.Report("message box \"" + caption + "\": " + messageBoxText + " -> " + answer);
            return answer;
        }
    }

    internal static partial class HostServices
    {
        /// <summary>The answers to the next message boxes.</summary>
        internal static readonly Queue<MessageBoxResult> MessageBoxAnswers = new Queue<MessageBoxResult>();

        /// <summary>The answer to the next file dialog: the paths the user picks.</summary>
        internal static string[] FileAnswer;

        /// <summary>The child windows that are open, the last opened last.</summary>
        internal static readonly List<Controls.ChildWindow> OpenWindows = new List<Controls.ChildWindow>();

        /// <summary>Takes the answer to a file dialog; none means the user cancelled it.</summary>
        internal static string[] TakeFileAnswer()
        {
            string[] answer = FileAnswer;
            FileAnswer = null;
            return answer;
        }
    }
}

namespace System.Windows.Controls
{
    public class ChildWindow : ContentControl
    {
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(object), typeof(ChildWindow), null);

        private bool? _dialogResult;

        public object Title
        {
            get { return GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public bool? DialogResult
        {
            get { return _dialogResult; }
            set
            {
                _dialogResult = value;
                Close();
            }
        }

        public event EventHandler<CancelEventArgs> Closing;
        public event EventHandler Closed;

        public void Show()
        {
            if (!HostServices.OpenWindows.Contains(this))
            {
                HostServices.OpenWindows.Add(this);
                RaiseLoaded();
            }
        }

        public void Close()
        {
            if (!HostServices.OpenWindows.Contains(this))
            {
                return;
            }
            CancelEventArgs args = new CancelEventArgs();
            Closing?.Invoke(this, args);
            if (args.Cancel)
            {
                return;
            }
            HostServices.OpenWindows.Remove(this);
            Closed?.Invoke(this, EventArgs.Empty);
        }
    }

    public class OpenFileDialog
    {
        private FileInfo[] _files = new FileInfo[0];

        public bool Multiselect { get; set; }
        public string Filter { get; set; }

        public FileInfo File
        {
            get { return _files.FirstOrDefault(); }
        }

        public IEnumerable<FileInfo> Files
        {
            get { return _files; }
        }

        public bool? ShowDialog()
        {
            string[] answer = HostServices.TakeFileAnswer();
            if (answer == null)
            {
                return false;
            }
            _files = (Multiselect ? answer : answer.Take(1)).Select(path => new FileInfo(path)).ToArray();
            return true;
        }
    }

    public class SaveFileDialog
    {
        private string _path;

        public string DefaultExt { get; set; }
        public string Filter { get; set; }

        public bool? ShowDialog()
        {
            string[] answer = HostServices.TakeFileAnswer();
            _path = answer == null ? null : answer[0];
            return _path != null;
        }

        public Stream OpenFile()
        {
            return new FileStream(_path, FileMode.Create, FileAccess.Write);
        }
    }
}
