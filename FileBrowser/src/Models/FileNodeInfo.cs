/*
 * Represents one file or folder row of a remote listing. It picks an icon from the file extension
 * and shows the path with each encoded backslash "%5C" turned back into "\". Setting NodeName
 * renames a file on the server: the new name is checked against the shared DirectoryList,
 * non-ASCII and reserved characters, an asynchronous move is started through FilesystemClient, and
 * name, path and display name switch at once. RenameOperationComplete later either restores the
 * old values and shows an error box, or sets the icon for the new name. InternalSetNodeName
 * changes the stored name without any of this.
 */
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media.Imaging;
using NationalInstruments.Security.Authentication.Client;
using NationalInstruments.Web;
using FileBrowser.Exceptions;
using FileBrowser.Arguments;

namespace FileBrowser.Models
{
    /// <summary>
    /// One row of the listing. Within this class, only NodeIcon and NodeDisplayName raise
    /// PropertyChanged; the rename callback replaces the icon on success.
    /// </summary>
    public class FileNodeInfo : INotifyPropertyChanged   
    {
        /// <summary>
        /// Folders get a fixed closed-folder icon and are refused by the rename setter. Files get
        /// an icon chosen by extension.
        /// </summary>
        public enum Nodetype
        {
            Folder,
            File
        }

        /// <summary>
        /// GetFileType returns one of these values. json, cdf, dnf, code and unknown have no case
        /// in SetFileIcon, so they get the default document icon.
        /// </summary>
        public enum Filetype
        {
            text,
            log,
            html,
            css,
            image,
            xml,
            exe,
            dll,
            config,
            ini,
            zip,
            binary,
            vi,
            llb,
            lvproj,
            lvlib,
            lvctl,
            json,
            cdf,
            dnf,
            code,
            unknown
        }

        private BitmapImage _nodeIcon;
        private string _nodeDisplayName;
        /// <summary>
        /// Backing store for NodeName. The constructor, InternalSetNodeName and the failed-rename
        /// path write it directly, so none of them triggers the validation and server call in the
        /// setter.
        /// </summary>
        private string _NodeName;

        public FileNodeInfo(Nodetype type, string nodename, string fullpath, string size, string modtime)
        {
            if(type == Nodetype.Folder)
            {
                // The icon is written to the field, not the property, so no PropertyChanged is
                // raised for folders here.
                _nodeIcon = new BitmapImage(new Uri("Images/Folder_closed.png", UriKind.Relative));
                NodeType = Nodetype.Folder;
            }
            else
            {
                // This assigns NodeIcon through the property, but no handler can be attached yet
                // inside the constructor, so nothing is notified.
                SetFileIcon(nodename);
                NodeType = Nodetype.File;
            }

            FullPath = fullpath;
            _NodeName = nodename;
            // The display text is the whole path, not just the name. For example, "dir%5Ca.txt"
            // shows as "dir\a.txt". A null fullpath throws here.
            NodeDisplayName = fullpath.Replace("%5C", "\\");

            // The size string is parsed as an unsigned decimal. A null, negative, non-numeric or
            // too-large value is caught and leaves Size at 0 instead of failing the constructor.
            try
            { 
                Size = ulong.Parse(size);
            }
            catch (Exception)
            {
                Size = 0;
            }
            ModTime = modtime;
        }

        public BitmapImage NodeIcon 
        { 
            get
            {
                return this._nodeIcon;
            } 
            set
            {
                this._nodeIcon = value;
                OnPropertyChanged("NodeIcon");
            }
        }

        public string NodeDisplayName
        {
            get
            {
                return this._nodeDisplayName;
            }
            set
            {
                this._nodeDisplayName = value;
                OnPropertyChanged("NodeDisplayName");
            }
        }

        public Nodetype NodeType { get; private set; }
        
        public string FullPath { get; set; }
        
        public UInt64 Size { get; set; }
        
        public string ModTime { get; set; }

        /// <summary>
        /// Sets the name with no validation, no server request and no notification. FullPath and
        /// NodeDisplayName keep their old values.
        /// </summary>
        public void InternalSetNodeName(string nodeName)
        {
            _NodeName = nodeName;
        }

        public string NodeName
        {
            get { return _NodeName; }
            // Assigning the current name does nothing. The checks run in the order duplicate,
            // non-ASCII, reserved characters, then folder, and each failure throws before any
            // request is made. A folder given a bad name therefore reports the name error, not the
            // folder error. An empty name passes every check unless another row already has an
            // empty name.
            set
            {
                if(value != _NodeName)
                {
                    // The first element of the split is used as the parent directory, both for the
                    // new target path and for the rollback data.
                    string[] paths = App.PathHelper.Split(FullPath);

                    // The duplicate check covers every row in the shared DirectoryList, not only
                    // rows in this node's directory.
                    if(DirectoryList.Contains(value))
                    { 
                        throw new FileAlreadyExistsException(FileBrowser.StringLibrary.ErrorDuplicateFileNameText);
                    }
                   
                    // Any character above U+007F rejects the name.
                    Match matchNonAscii = Regex.Match(value, @"[^\u0000-\u007F]");
                    if (matchNonAscii.Success)
                    {
                        throw new FileNameNotPermittedException(FileBrowser.StringLibrary.FileNameContainsNonAsciiCharactersErrorMessageText);
                    }

                    // Rejects a name that contains any of \ / : * ? < > |. Regex.Escape keeps
                    // these characters literal inside the character class.
                    Match match = Regex.Match(value, @"[" + Regex.Escape(@"\/:*?<>|") + @"]+");
                    if (match.Success)
                    {
                        throw new FileNameNotPermittedException(StringLibrary.FileNameContainsBadCharsErrorMessageText);
                    }
    
                    if (NodeType == Nodetype.Folder)
                    {
                        throw new InvalidOperationException(StringLibrary.CannotRenameFolderErrorMessage);
                    }
                    // Credentials come from the shared authenticator instance, and a new client is
                    // created for each rename.
                    NIAuthenticator auth = NIAuthenticator.Instance;
                    FilesystemClient fsc = new FilesystemClient(
                                                   new FilesystemClient.WebRequestFactoryFunction(auth.CreateWebRequest),
                                                   auth.Username, auth.Password);

                    // The callback receives this state: the old name and the parent path let it
                    // roll back, and the new name lets it pick the icon.
                    RenameCompletedArgs renameArgs = new RenameCompletedArgs();
                    renameArgs.NewName = value;
                    renameArgs.Path = paths[0];
                    renameArgs.OldName = _NodeName;

                    // This call only starts the move. The outcome arrives later in
                    // RenameOperationComplete.
                    fsc.MoveFileAsync(App.HttpScheme, App.ServerIP,
                                    FullPath,
                                    App.PathHelper.Join(paths[0], value),
                                    new FilesystemClient.Callback(RenameOperationComplete), renameArgs);

                    // Local state switches to the new name before the server answers, so the row
                    // shows it immediately. A failed move reverts it in the callback.
                    _NodeName = value;
                    FullPath = App.PathHelper.Join(paths[0], _NodeName);
                    NodeDisplayName = FullPath.Replace("%5C", "\\");
                } 
            }
        }

        /// <summary>
        /// Called when the asynchronous move finishes, with errorCode 0 meaning success. The
        /// response stream, if any, is closed in both cases.
        /// </summary>
        private void RenameOperationComplete(int errorCode, string errorString,
                                    System.IO.Stream response, object state)
        {
            RenameCompletedArgs callbackArgs = state as RenameCompletedArgs;

            if (response != null)
            {
                response.Close();
            }

            if (errorCode != 0)
            {
                // The rollback rebuilds FullPath from the saved parent and old name instead of
                // keeping the earlier string. The error box then shows the fixed message followed
                // by the server's error text.
                _NodeName = callbackArgs.OldName;
                FullPath = App.PathHelper.Join(callbackArgs.Path, callbackArgs.OldName);
                NodeDisplayName = FullPath.Replace("%5C", "\\");
                MessageBox.Show(StringLibrary.ErrorDialogMessageText + errorString,
                                StringLibrary.ErrorDialogTitleText, MessageBoxButton.OK);
            }
            else
            {
                SetFileIcon(callbackArgs.NewName);
            }
        }

        /// <summary>
        /// Maps the extension category to a relative image path, with document.png as the default.
        /// For example, "Main.VI" gives vi and VI.png, while "notes", which has no dot, gives
        /// unknown and document.png.
        /// </summary>
        private void SetFileIcon(string filename)
        {
            Filetype ft = GetFileType(filename);

            string imageLoc = "Images/document.png";

            switch (ft)
            {
                case Filetype.text:
                case Filetype.log:
                case Filetype.config:
                    imageLoc = "Images/file2.png";
                    break;
                case Filetype.ini:
                    imageLoc = "Images/ini.png";
                    break;
                case Filetype.html:
                case Filetype.css:
                case Filetype.xml:
                    imageLoc = "Images/document.png";
                    break;
                case Filetype.image:
                    imageLoc = "Images/image.png";
                    break;
                case Filetype.exe:
                    imageLoc = "Images/EXE.png";
                    break;
                case Filetype.dll:
                    imageLoc = "Images/DLL.png";
                    break;
                case Filetype.zip:
                    imageLoc = "Images/zipfile.png";
                    break;
                case Filetype.binary:
                    imageLoc = "Images/document.png";
                    break;
                case Filetype.vi:
                    imageLoc = "Images/VI.png";
                    break;
                case Filetype.llb:
                    imageLoc = "Images/llb.png";
                    break;
                case Filetype.lvlib:
                    imageLoc = "Images/lvlibrary.png";
                    break;
                case Filetype.lvproj:
                    imageLoc = "Images/lvproject.png";
                    break;
                case Filetype.lvctl:
                    imageLoc = "Images/xctl.png";
                    break;
                default:
                    break;
            }
            NodeIcon = new BitmapImage(new Uri(imageLoc, UriKind.Relative));
        }

        /// <summary>
        /// Takes the text after the last dot and compares it ignoring case under the current
        /// culture. "a.tar.gz" is judged by "gz", which matches nothing and returns unknown. A name
        /// with no dot, or one ending in a dot, also gives unknown. A null filename throws.
        /// </summary>
        public static Filetype GetFileType(string filename)
        {
            Filetype ft = Filetype.unknown;
            int index = filename.LastIndexOf('.');

            if (index >= 0)
            {
                string ext = filename.Substring(index + 1);

                if(ext.Equals("exe", StringComparison.CurrentCultureIgnoreCase))
                {
                    ft = Filetype.exe;
                }
                else if (ext.Equals("txt", StringComparison.CurrentCultureIgnoreCase))
                {
                    ft = Filetype.text;
                }
                else if(ext.Equals("log", StringComparison.CurrentCultureIgnoreCase) ||
                        ext.Equals("err", StringComparison.CurrentCultureIgnoreCase))
                {
                    ft = Filetype.log;
                }
                else if ( ext.Equals("htm", StringComparison.CurrentCultureIgnoreCase) || 
                          ext.Equals("html", StringComparison.CurrentCultureIgnoreCase))
                {
                    ft = Filetype.html;
                }
                else if (ext.Equals("css", StringComparison.CurrentCultureIgnoreCase))
                {
                    ft = Filetype.css;
                }
                else if (ext.Equals("jpg", StringComparison.CurrentCultureIgnoreCase) || 
                         ext.Equals("png", StringComparison.CurrentCultureIgnoreCase) || 
                         ext.Equals("gif", StringComparison.CurrentCultureIgnoreCase) ||
                         ext.Equals("ico", StringComparison.CurrentCultureIgnoreCase))
                {
                    ft = Filetype.image;
                }
                else if (ext.Equals("xml", StringComparison.CurrentCultureIgnoreCase))
                {
                    ft = Filetype.xml;
                }
                else if (ext.Equals("json", StringComparison.CurrentCultureIgnoreCase))
                {
                    ft = Filetype.json;
                }
                else if (ext.Equals("dll", StringComparison.CurrentCultureIgnoreCase))
                {
                    ft = Filetype.dll;
                }
                else if (ext.Equals("conf", StringComparison.CurrentCultureIgnoreCase) || 
                         ext.Equals("cfg", StringComparison.CurrentCultureIgnoreCase) ||
                         ext.Equals("types", StringComparison.CurrentCultureIgnoreCase))
                {
                    ft = Filetype.config;
                }
                else if (ext.Equals("cdf", StringComparison.CurrentCultureIgnoreCase))
                {
                    ft = Filetype.cdf;
                }
                else if (ext.Equals("dnf", StringComparison.CurrentCultureIgnoreCase))
                {
                    ft = Filetype.dnf;
                }
                else if (ext.Equals("ini", StringComparison.CurrentCultureIgnoreCase))
                {
                    ft = Filetype.ini;
                }
                else if (ext.Equals("js", StringComparison.CurrentCultureIgnoreCase) ||
                         ext.Equals("ejs", StringComparison.CurrentCultureIgnoreCase) ||
                         ext.Equals("py", StringComparison.CurrentCultureIgnoreCase) ||
                         ext.Equals("pl", StringComparison.CurrentCultureIgnoreCase))
                {
                    ft = Filetype.code;
                }
                else if ( ext.Equals("zip", StringComparison.CurrentCultureIgnoreCase) ||
                          ext.Equals("xap", StringComparison.CurrentCultureIgnoreCase) ||
                          ext.Equals("lvws", StringComparison.CurrentCultureIgnoreCase))
                {
                    ft = Filetype.zip;
                }
                else if (ext.Equals("sys", StringComparison.CurrentCultureIgnoreCase) ||
                         ext.Equals("bin", StringComparison.CurrentCultureIgnoreCase))
                {
                    ft = Filetype.binary;
                }
                else if (ext.Equals("vi", StringComparison.CurrentCultureIgnoreCase))
                {
                    ft = Filetype.vi;
                }
                else if (ext.Equals("llb", StringComparison.CurrentCultureIgnoreCase))
                {
                    ft = Filetype.llb;
                }
                else if (ext.Equals("lvproj", StringComparison.CurrentCultureIgnoreCase))
                {
                    ft = Filetype.lvproj;
                }
                else if (ext.Equals("lvlib", StringComparison.CurrentCultureIgnoreCase))
                {
                    ft = Filetype.lvlib;
                }
                else if (ext.Equals("ctl", StringComparison.CurrentCultureIgnoreCase))
                {
                    ft = Filetype.lvctl;
                }
            }
            return ft;
        } 

        /// <summary>
        /// Raises the event for whatever property name it is given and does nothing when no handler
        /// is attached.
        /// </summary>
        public void OnPropertyChanged(string prop)
        {
            if(PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
