using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using System.Xml.Linq;
using System.Windows.Data;
using System.Windows.Navigation;
using Path;
using System.Windows.Input;
using System.Windows.Threading;
using System.Linq;
using FileBrowser.Models;
using FileBrowser.Arguments;
using FileBrowser.Controls;
using FileBrowser.Dialogs;
using FileBrowser.ViewModels;
using FileBrowser.Comparers;
using NationalInstruments.Web;
using NationalInstruments.Security.Authentication.Client;
using NationalInstruments.WIF.Utils;
using System.Text;

namespace FileBrowser
{
    /// <summary>
    /// Displays all files and directories for the current client.
    /// If the user is executing remotely, one can also upload or download files to the client.
    /// Files or folders can be deleted or edited.  New folders can be created and nested.
    /// </summary>
    public partial class FileBrowserPage : NationalInstruments.DynamicNavigation.DynamicPage
    {
        /// <summary>
        /// Tag of the placeholder child that marks a folder whose subfolders have not been listed
        /// yet; TreeItemHasBeenExpanded checks for exactly this value.
        /// </summary>
        private const string DummyNodeTag = "dummyNode_314159";
        /// <summary>
        /// Second mouse-up within this many milliseconds of the first counts as a double click,
        /// because the timer below uses this interval.
        /// </summary>
        private const int DoubleClickThreshold = 1000;		// milliseconds
        /// <summary>
        /// Permission names are matched case-insensitively in HasPermission.
        /// </summary>
        private const string ReadPermission = "FSRead";
        private const string WritePermission = "FSWrite";
        /// <summary>
        /// Prepended to a file name when it is pasted into its own folder, e.g. "a.txt" becomes
        /// "Copy-a.txt".
        /// </summary>
        private const string CopyConflictPrefix = "Copy-";

        private DispatcherTimer _doubleClickTimer;

        /// <summary>
        /// True while PopulateFileBrowser rebuilds the grid. SyncTreeView changes the tree
        /// selection during that rebuild, and this flag stops the selection event from starting
        /// another listing.
        /// </summary>
        private bool _repopulatingFileBrowser;
        private bool _treeHasFocus;
        private bool _gridHasFocus;
        /// <summary>
        /// Set from the conflict dialog's "repeat" choice or from Cancel All. While it is set, the
        /// remaining conflicts are handled with _conflictResolutionType and no further dialog is
        /// shown.
        /// </summary>
        private bool _repeatConflictResolution;

        private string _currentFileBrowserPath = string.Empty;
        private string _fileSeparator = "/";
        /// <summary>
        /// Full path of the single selected file or folder, or empty when several items or nothing
        /// is selected. Download, edit and the wait dialog titles read it.
        /// </summary>
        private string _selectedItem = string.Empty;
        /// <summary>
        /// Path of the file open in the editor. It is kept from download until the upload callback
        /// clears it.
        /// </summary>
        private string _editingFile = string.Empty;
        private EditOperation _editOperation = new EditOperation();

        // File and folder permissions - True if user has them, false otherwise
        private bool _canWrite;
        private bool _canRead;

        /// <summary>
        /// Root data for the tree. Only its role as the root node's DataContext is used here.
        /// </summary>
        private FileNodeInfo _rootFolderData = new FileNodeInfo(FileNodeInfo.Nodetype.Folder, "/", "/c/", "0", "0");
        private TreeViewItem _rootFolder = new TreeViewItem();

        private FileBrowser.Dialogs.ConflictResoutionDialog.ConflictResolutionType _conflictResolutionType = FileBrowser.Dialogs.ConflictResoutionDialog.ConflictResolutionType.Skip;
        private NIAuthenticator _authClient = NIAuthenticator.Instance;
        private RootViewModel _mainViewModel = new RootViewModel();
        private bool _isGridEditing;
        /// <summary>
        /// Sorted view over the shared listing. PopulateFileBrowser detaches it from the grid while
        /// it refills DirectoryList and then reattaches it.
        /// </summary>
        private PagedCollectionView allFilesAndFolders = new PagedCollectionView(DirectoryList.AllFilesAndFolders);
        private System.Collections.Specialized.INotifyCollectionChanged sortchangeNotifier;
        private bool sortedByNodeType = false;
        /// <summary>
        /// Makes sure the root listing starts once, either here or on the first permission update
        /// that authorizes the user.
        /// </summary>
        private bool _treeNavigationOnRootDone = false;

        /// <summary>
        /// Constructor
        /// </summary>
        public FileBrowserPage()
        {
            InitializeComponent();

            App.ServerIP = new Uri(Application.Current.Host.Source.AbsoluteUri).GetComponents(UriComponents.Host | UriComponents.StrongPort, UriFormat.UriEscaped);
            App.HttpScheme = new Uri(Application.Current.Host.Source.AbsoluteUri).GetComponents(UriComponents.Scheme, UriFormat.UriEscaped) + Uri.SchemeDelimiter;
            App.PathHelper = new PathHelper(_fileSeparator);

            // Tree items use the full path as both Tag and Name, so FindName can look up a
            // folder's node by its path. The root's path is "/files".
            _rootFolder.Tag = _rootFolder.Name = "/files";
            _rootFolder.DataContext = _rootFolderData;
            _rootFolder.Header = new FolderNode();
            _rootFolder.Expanded += FolderExpanded;

            _folderTree.Items.Add(_rootFolder);

            // At startup, lets set up it so that if we are authorized, we start loading up the data right away
            bool authed = (_canRead || _canWrite) && !string.IsNullOrEmpty(_authClient.Password);
            if (authed)
            {
                StartTreeNavigation(_rootFolder); // start searching for sub folders
                _treeNavigationOnRootDone = true;
            }

            // Set up a sort for the file browser
            SortDescription sortDescription = new SortDescription("NodeType", ListSortDirection.Ascending);
            allFilesAndFolders.SortDescriptions.Add(sortDescription);

            sortDescription = new SortDescription("NodeDisplayName", ListSortDirection.Ascending);
            allFilesAndFolders.SortDescriptions.Add(sortDescription);
            _fileDetailsGrid.ItemsSource = allFilesAndFolders;

            // click timer to distinguish between single and double click
            _doubleClickTimer = new DispatcherTimer();
            // The timer measures the double-click window. It is stopped by a second click, by
            // mouse movement, or by its own tick.
            _doubleClickTimer.Interval = new TimeSpan(0, 0, 0, 0, DoubleClickThreshold);
            _doubleClickTimer.Tick += DoubleClickTimerTick;

            _layoutRoot.DataContext = _mainViewModel;

            // set Column Headers
            _fileDetailsGrid.Columns[0].Header = StringLibrary.FileNameColumnTitle;
            _fileDetailsGrid.Columns[1].Header = StringLibrary.FileSizeColumnTitle;
            _fileDetailsGrid.Columns[2].Header = StringLibrary.ModDateColumnTitle;

            if (_authClient != null)
            {
                _authClient.PermissionsChanged += FBPermissionsChanged;
                // Applies the permissions already known, and may start the root listing if they
                // authorize the user.
                SetPermissionsState(_authClient.Permissions);
            }
            // Clicking a column header replaces the sort descriptions, so SortDescriptionsChanged
            // watches the collection to put the NodeType grouping back.
            sortchangeNotifier = allFilesAndFolders.SortDescriptions;
            sortchangeNotifier.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(SortDescriptionsChanged);

        }

        /// <summary>
        /// Whenever sorting is active, NodeType is kept as the primary sort key. The Insert below
        /// raises this event again, and sortedByNodeType stops that from inserting a second time.
        /// The flag resets only when all sort descriptions are cleared.
        /// </summary>
        private void SortDescriptionsChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if ( allFilesAndFolders.SortDescriptions.Count() > 0 && !sortedByNodeType )
            {
                sortedByNodeType = true;
                // Sort descriptions are collocting here, as long as we have one, lets sort NT first
                // add the nt first
                allFilesAndFolders.SortDescriptions.Insert(0, new SortDescription("NodeType", ListSortDirection.Ascending));
            }
            else if (allFilesAndFolders.SortDescriptions.Count() == 0)
            {
                sortedByNodeType = false;
            }
        }

        #region Gui Callbacks
        /// <summary>
        /// OnBeginningEdit callback, puts grid in edit state so that new selections also open up for editing
        /// </summary>
        void FileDetailsGridBeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            _isGridEditing = true;
        }

        void FileDetailsGridCellEditEnded(object sender, DataGridCellEditEndedEventArgs e)
        {
            _isGridEditing = false;
        }

        /// <summary>
        /// Validation error handler for file and folder names.
        /// </summary>
        void FileDetailsGridBindingValidationError(object sender, ValidationErrorEventArgs e)
        {
        }

        /// <summary>
        /// Clicks can leave the grid without focus, and keyboard shortcuts and StartDelete depend
        /// on _gridHasFocus.
        /// </summary>
        void FileDetailsGridMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DataGrid grid = sender as DataGrid;
            grid.Focus();			// in case focus has been lost
        }

        /// <summary>
        /// Expand and reduce Column Size
        /// </summary>
        void FileDetailsGridSizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                DataGrid dataGrid = sender as DataGrid;
                double currentTotalWidth, remainingToSplit;
                if (dataGrid.RenderSize.Width != 0)
                {
                    currentTotalWidth = 0;
                    foreach (DataGridColumn column in dataGrid.Columns)
                    {
                        currentTotalWidth += column.ActualWidth;
                    }
                    // 18 pixels are reserved for the vertical scroll bar.
                    remainingToSplit = dataGrid.RenderSize.Width - 18 - currentTotalWidth;	// account for scroll bar width!
                    foreach (DataGridColumn column in dataGrid.Columns)
                    {
                        column.Width = new DataGridLength(column.ActualWidth + remainingToSplit / dataGrid.Columns.Count);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// This method manages the folder tree selection change events.  Direction navigation to the selected folder occurs in the methods below.
        /// </summary>
        void FolderTreeSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            TreeView t = sender as TreeView;

            // The Tag is the folder's full path, so selecting a tree node lists that folder in the
            // grid.
            StartFileDetailsNavigation((t.SelectedItem as TreeViewItem).Tag.ToString());
        }

        /// <summary>
        /// This method manages the file and folder table selection changed events.
        /// </summary>
        void FileDetailsGridSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataGrid d = sender as DataGrid;
            SetToolbarButtonState(d.SelectedItems);
        }

        /// <summary>
        /// Manages what happens when you either single or double click the file details grids (folder name, file name, etc.)
        /// </summary>
        void FileDetailsGridMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            DataGrid grid = sender as DataGrid;
            if (_doubleClickTimer.IsEnabled)
            {
                _doubleClickTimer.Stop();
                FileNodeInfo fni = (FileNodeInfo)grid.SelectedItem;
                if (fni == null)
                {
                    // A double click on empty space or a header, with no row selected, opens nothing.
                }
                else if (fni.NodeType == FileNodeInfo.Nodetype.Folder)
                {
                    StartFileDetailsNavigation(fni.FullPath);
                }
                else
                {
                    if (FileIsEditable(fni.NodeName) && _canRead)
                        EditSelectedFile();		// Edit button
                    else if (_canRead)
                        DownloadSelectedFile();	// Download
                }
            }
            else
            {
                _doubleClickTimer.Start();
            }
        }

        /// <summary>
        /// Specifies whether I received a valid double click.  If I didn't one is trying to select a group.
        /// </summary>
        void FileDetailsGridMouseMove(object sender, MouseEventArgs e)
        {
            if (_doubleClickTimer.IsEnabled)
            {
                _doubleClickTimer.Stop();
            }
        }

        /// <summary>
        /// Opens an editor for in place editing of files
        /// </summary>
        private void EditButtonClick(object sender, RoutedEventArgs e)
        {
            EditSelectedFile();
        }

        /// <summary>
        /// Starts the process for uploading a file
        /// </summary>
        private void UploadFileButtonClick(object sender, RoutedEventArgs e)
        {
            UploadFile();
        }

        /// <summary>
        /// Starts the process for downloading the selected file
        /// </summary>
        private void DownloadFileButtonClick(object sender, RoutedEventArgs e)
        {
            DownloadSelectedFile();
        }

        /// <summary>
        /// Either delete the selected file or folder in the File Details Grid and Folder tree.
        /// </summary>
        private void DeleteFileButtonClick(object sender, RoutedEventArgs e)
        {
            StartDelete();
        }

        /// <summary>
        /// Start copy operation (Ctrl+C)
        /// </summary>
        /// <remarks>
        /// The current selection is stored in a list. The list is then available to perform
        /// cut or paste operations regardless of what has been selected afterwards.
        /// </remarks>
        private void CopyFileButtonClick(object sender, RoutedEventArgs e)
        {
            SetupCopyFiles();
        }

        /// <summary>
        /// Paste a previously [cut | selected | copied] file in to the current folder. (Ctrl+V)
        /// </summary>
        private void PasteFileButtonClick(object sender, RoutedEventArgs e)
        {
            SetupPasteFile();
        }

        /// <summary>
        /// Cut operation (Ctrl+X). Fundamentally the same as copy but the source files will
        /// be removed after the paste operation. Cut operations are restricted to the
        /// current folder.
        /// </summary>
        private void CutFileButtonClick(object sender, RoutedEventArgs e)
        {
            SetupCutFiles();
        }

        /// <summary>
        /// Handles the copy, cut, paste and delete keys in the file details grid.
        /// </summary>
        private void FileDetailsGridKeyDown(object sender, KeyEventArgs e)
        {
            // Shortcuts run only when the matching toolbar button is enabled, so they follow the
            // same permission and selection rules.
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (e.Key == Key.C && CopyFileButton.IsEnabled)
                {
                    SetupCopyFiles();
                }
                else if (e.Key == Key.X && CutFileButton.IsEnabled)
                {
                    SetupCutFiles();
                }
                else if (e.Key == Key.V && PasteFileButton.IsEnabled)
                {
                    SetupPasteFile();
                }
            }
            else
            {
                switch (e.Key)
                {
                    case Key.Delete:
                        // To avoid deleting an object, if DEL is pressed while Edit cell is open 
                        if (DeleteFileButton.IsEnabled && !_isGridEditing)
                        {
                            StartDelete();
                            e.Handled = true;
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Deletes the selected folder when DELETE is hit on the keyboard
        /// </summary>
        private void FolderTreeKeyDown(object sender, KeyEventArgs e)
        {
            TreeView tree = sender as TreeView;
            TreeViewItem tvi = tree.SelectedItem as TreeViewItem;

            // The Delete key on the tree goes through the same button state, so the root folder,
            // which never gets delete enabled, cannot be deleted this way.
            if (e.Key == Key.Delete && DeleteFileButton.IsEnabled)
                DeleteFolder(tvi.Tag.ToString(), true);
        }

        private void RenameFileButtonClick(object sender, RoutedEventArgs e)
        {
            // Rename is done by editing the name cell in place. The cell's two-way binding on
            // NodeName carries the new name.
            _fileDetailsGrid.BeginEdit();
        }

        private void CreateDirButtonClick(object sender, RoutedEventArgs e)
        {
            StartCreateDir(_currentFileBrowserPath);
        }

        private void CreateFileButtonClick(object sender, RoutedEventArgs e)
        {
            StartCreateFile();
        }

        /// <summary>
        /// Event that fires when the Grid control gets focus. Selection may change when the folder tree or grid change focus.
        /// </summary>
        private void FileDetailsGridGotFocus(object sender, RoutedEventArgs e)
        {
            _gridHasFocus = true;
            _treeHasFocus = false;

            DataGrid grid = sender as DataGrid;

            SetToolbarButtonState(grid.SelectedItems);
        }

        /// <summary>
        /// Event that fires when the folder tree gets focus. Selection may change when the folder tree or grid change focus.
        /// </summary>
        private void FolderTreeGotFocus(object sender, RoutedEventArgs e)
        {
            _treeHasFocus = true;
            _gridHasFocus = false;

            TreeView tree = sender as TreeView;

            SetToolbarButtonState(tree.SelectedItem);
        }

        /// <summary>
        /// This event fires when a user expands a node in the folder tree.  The method checks the state of a node.  If this is a
        /// node that has never been expanded before and I'm connected to a server, then navigate there to populate folder list.
        /// </summary>
        private void FolderExpanded(object sender, RoutedEventArgs e)
        {
            TreeViewItem tvi = sender as TreeViewItem;
            if (!TreeItemHasBeenExpanded(tvi))
            {
                tvi.Items.Clear();
                StartTreeNavigation(tvi);
            }
        }

        /// <summary>
        /// Sync the tree view with the File Details grid based on a folder selection.
        /// </summary>
        private void SyncTreeView(string fullPath)
        {
            // Tree items are named by full path. A path with no node yet, such as a folder in an
            // unexpanded branch, leaves the tree unchanged.
            TreeViewItem tvi = (TreeViewItem)_folderTree.FindName(fullPath);
            if (tvi != null)
            {
                // Builds the chain from the root down to the target, which ExpandPath needs in
                // that order.
                List<object> foldersInPath = new List<object>();
                foldersInPath.Insert(0, tvi);
                if (tvi.Parent is TreeViewItem)
                {
                    for (object parent = tvi.Parent; parent != null && parent is TreeViewItem; parent = ((TreeViewItem)parent).Parent)
                    {
                        foldersInPath.Insert(0, parent);
                    }
                }
                _folderTree.ExpandPath(foldersInPath.ToArray());
                _folderTree.SelectItem(tvi);
            }
        }
        #endregion

        #region UI Content
        /// <summary>
        /// This is a helper method to determine whether you want enable or disable your buttons in the File Details Grid
        /// </summary>
        private void SetToolbarButtonState(object selectedObject)
        {
            _selectedItem = string.Empty;

            // disable all buttons to start
            UploadFileButton.IsEnabled = _canWrite && !string.IsNullOrEmpty(_authClient.Password);
            CreateDirButton.IsEnabled = _canWrite && !string.IsNullOrEmpty(_authClient.Password);
            CreateFileButton.IsEnabled = _canWrite && !string.IsNullOrEmpty(_authClient.Password);

            DownloadFileButton.IsEnabled =
            DeleteFileButton.IsEnabled =
            EditFileButton.IsEnabled =
            RenameFileButton.IsEnabled =
            CopyFileButton.IsEnabled =
            CutFileButton.IsEnabled = false;

            // If this is not a valid selection don't prevent paste of the selected files.
            PasteFileButton.IsEnabled = PasteFileButton.IsEnabled && _canWrite && !string.IsNullOrEmpty(_authClient.Password);

            if (selectedObject != null && !string.IsNullOrEmpty(_authClient.Password))
            {
                if (selectedObject is TreeViewItem)	// we are dealing with folders selections here
                {
                    TreeViewItem tvi = selectedObject as TreeViewItem;
                    _selectedItem = tvi.Tag.ToString();
                    // The root folder can never be deleted from the tree.
                    if (tvi != _rootFolder)		// you are not allowed to delete a parent folder!
                        DeleteFileButton.IsEnabled = _canWrite;

                    CreateDirButton.IsEnabled = _canWrite;
                    CreateFileButton.IsEnabled = _canWrite;
                }
                else if (selectedObject is FileNodeInfo)	// one selection in the grid
                {
                    FileNodeInfo fni = selectedObject as FileNodeInfo;
                    _selectedItem = fni.FullPath;
                    if (fni.NodeType != FileNodeInfo.Nodetype.Folder)
                    {
                        DownloadFileButton.IsEnabled = _canRead;
                        DeleteFileButton.IsEnabled = _canWrite;
                        EditFileButton.IsEnabled = _canRead && FileIsEditable(fni.NodeName);
                        RenameFileButton.IsEnabled = _canWrite;
                        CopyFileButton.IsEnabled = _canWrite;
                        CutFileButton.IsEnabled = _canWrite;
                    }
                    else
                    {
                        // The root folder's path can never be deleted from the grid either.
                        if (_selectedItem != _rootFolder.Name)
                            DeleteFileButton.IsEnabled = _canWrite;
                    }
                }
                else if (selectedObject is IList)		// Multiple selections in the grid
                {
                    IList iList = selectedObject as IList;
                    if (iList != null)
                    {
                        List<FileNodeInfo> selectedFiles = new List<FileNodeInfo>();
                        List<FileNodeInfo> selectedFolders = new List<FileNodeInfo>();
                        foreach (FileNodeInfo fNode in iList)
                        {
                            if (fNode.NodeType == FileNodeInfo.Nodetype.File)
                                selectedFiles.Add(fNode);
                            else if (fNode.NodeType == FileNodeInfo.Nodetype.Folder)
                                selectedFolders.Add(fNode);
                        }

                        int filesSelected = selectedFiles.Count();
                        int foldersSelected = selectedFolders.Count();

                        // Files only: edit, rename and download need exactly one file, while
                        // delete, copy and cut work on several. Any folder in the selection leaves
                        // only delete, and only when the root is not among the folders.
                        if (filesSelected > 0 && foldersSelected <= 0)
                        {
                            if (filesSelected == 1)
                            {
                                _selectedItem = selectedFiles.First().FullPath;
                                EditFileButton.IsEnabled = _canRead && FileIsEditable(selectedFiles.First().NodeName);
                                RenameFileButton.IsEnabled = _canWrite;
                                DownloadFileButton.IsEnabled = _canRead;
                            }

                            DeleteFileButton.IsEnabled = _canWrite;
                            CopyFileButton.IsEnabled = _canWrite;
                            CutFileButton.IsEnabled = _canWrite;
                        }
                        else if (foldersSelected > 0)
                        {
                            var parentFolderSelected = selectedFolders.Where(folder => folder.FullPath == _rootFolder.Name);
                            if (parentFolderSelected.Count() == 0)
                                DeleteFileButton.IsEnabled = _canWrite;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Setup WebDAV client to start tree navigation.
        /// </summary>
        /// <param name="tvi"></param>
        private void StartTreeNavigation(TreeViewItem tvi)
        {
            FilesystemClient client = new FilesystemClient(_authClient.CreateWebRequest, _authClient.Username, _authClient.Password);

            _mainViewModel.Updating = true;
            client.DirectoryListAsync(App.HttpScheme, App.ServerIP, tvi.Tag.ToString(), PopulateFolderTree, tvi);
        }

        /// <summary>
        /// Callback that adds the sub folders of a tree node from a directory listing
        /// </summary>
        private void PopulateFolderTree(int errorCode, string errorString, Stream response, object state)
        {
            TreeViewItem tvi = state as TreeViewItem;

            if (errorCode != FilesystemClient.ERROR_SUCCESS)
            {
                // A 405 status is taken to mean WebDAV is not enabled on the server. The whole
                // browser is disabled, and the permission error is hidden so only that message
                // shows.
                if (errorCode == 405)
                {
                    // We get 405 back when the server doesn't have WebDAV enabled.
                    _mainViewModel.DisplayWebDAVNotInstalled = true;
                    _mainViewModel.DisplayLoginOrPermissionsError = false;

                    _fileDetailsGrid.IsEnabled = false;
                    _folderTree.IsEnabled = false;
                    UploadFileButton.IsEnabled =
                    CreateDirButton.IsEnabled =
                    CreateFileButton.IsEnabled =
                    DownloadFileButton.IsEnabled =
                    DeleteFileButton.IsEnabled =
                    EditFileButton.IsEnabled =
                    RenameFileButton.IsEnabled =
                    CopyFileButton.IsEnabled =
                    CutFileButton.IsEnabled = false;
                }
                else
                {
                    MessageBox.Show("An error occurred during directory list: \n" + errorString, "Error", MessageBoxButton.OK);
                }

                // The response stream is closed on every exit path from this callback.
                if (response != null)
                {
                    response.Close();
                }

                _mainViewModel.Updating = false;
                return;
            }

            string webResponse;
            try // the response parsing may result in exceptions. Don't let them bring down the stack
            {
                webResponse = new StreamReader(response).ReadToEnd();
            }

            catch (Exception e)
            {
                MessageBox.Show("An exception occurred during directory list: \n" + e, "Error", MessageBoxButton.OK);
                return;
            }
            finally
            {
                response.Close();
                // The busy indicator is cleared whether reading succeeded or failed.
                _mainViewModel.Updating = false;
            }

            XNamespace d = "DAV:";
            XDocument listing = XDocument.Parse(webResponse);

            var files = listing.Descendants(d + "response");

            // Expanding a node changes the current path to that node. Later uploads, pastes and
            // new files target it.
            SetCurrentDirectory(tvi.Tag.ToString());

            foreach (XElement elem in files)
            {
                // A listing contains an entry for the folder itself, and entries whose href equals
                // the current path are skipped. The comparison is exact and ordinal.
                bool filter = ((string)elem.Descendants(d + "href").First()).Equals(_currentFileBrowserPath);
                if (filter == false && IsDirectoryElement(elem))
                {
                    string fullName = (string)elem.Descendants(d + "href").First();
                    string dirName = (string)elem.Descendants(d + "displayname").First();

                    FileNodeInfo fi = new FileNodeInfo(FileNodeInfo.Nodetype.Folder, dirName, fullName, "0", "0");
                    this.AddFolderToTree(tvi, fi);
                }
            }

        }

        /// <summary>
        /// Startup process for navigating to an folder directory
        /// </summary>
        private void StartFileDetailsNavigation(string folderName)
        {
            if (!_repopulatingFileBrowser)
            {
                _currentFileBrowserPath = folderName;
                // The trailing "..." marks the path as loading until SetCurrentDirectory writes
                // the plain path.
                _mainViewModel.CurrentPath += "...";

                FilesystemClient client = new FilesystemClient(_authClient.CreateWebRequest, _authClient.Username, _authClient.Password);
                _mainViewModel.Updating = true;

                client.DirectoryListAsync(App.HttpScheme, App.ServerIP, folderName, PopulateFileBrowser);
            }
        }

        /// <summary>
        /// This method determines when a node in the folder tree has ben explored.
        /// </summary>
        /// <param name="tvi"></param>
        /// <returns>if it's expandable</returns>
        private bool TreeItemHasBeenExpanded(TreeViewItem tvi)
        {
            // A node counts as unexplored only when its single child is the placeholder. Any other
            // count, including zero, means it has already been listed.
            return ((tvi.Items.Count != 1) || (((TreeViewItem)tvi.Items[0]).Tag.ToString() != DummyNodeTag));
        }

        /// <summary>
        /// Callback method to add a subfolder to the selected node in the tree
        /// </summary>
        private void AddFolderToTree(TreeViewItem parent, FileNodeInfo folder)
        {
            TreeViewItem child;
            child = new TreeViewItem();
            child.Tag = folder.FullPath;
            // The Name is the full path, which SyncTreeView, DeleteFoldersComplete and
            // CreateDirComplete rely on through FindName.
            child.Name = folder.FullPath;
            child.DataContext = folder;
            child.Header = new FolderNode();

            // if we are going to add a child item, then we need to mark it as a dummy node so that we can explore it later
            TreeViewItem dummyNode = new TreeViewItem();
            dummyNode.Tag = DummyNodeTag;
            child.Items.Add(dummyNode);

            child.Expanded += FolderExpanded;
            parent.Items.Add(child);
        }

        /// <summary>
        /// Callback function that parses the http response from when one requests a list of folders and files
        /// </summary>
        /// <param name="errorCode"></param>
        /// <param name="errorString"></param>
        /// <param name="response"></param>
        /// <param name="state"></param>
        private void PopulateFileBrowser(int errorCode, string errorString, Stream response, object state)
        {
            if (errorCode != FilesystemClient.ERROR_SUCCESS)
            {
                MessageBox.Show("An error occurred during directory list: \n" + errorString, "Error", MessageBoxButton.OK);
                if (response != null)
                {
                    response.Close();
                }
                _mainViewModel.Updating = false;
                return;
            }

            // First we need to parse the responses as it comes in.  We will get xml from the _server.
            string webResponse;
            try // the response parsing may result in exceptions. Don't let them bring down the stack
            {
                webResponse = new StreamReader(response).ReadToEnd();
            }

            catch (Exception e)
            {
                MessageBox.Show("An exception occurred during directory list: \n" + e, "Error", MessageBoxButton.OK);
                return;
            }
            finally
            {
                response.Close();
                _mainViewModel.Updating = false;
            }
            _repopulatingFileBrowser = true;

            try
            {
                DirectoryList.Clear();
                // The grid is detached while DirectoryList is refilled and reattached at line 840.
                _fileDetailsGrid.ItemsSource = null;

                XNamespace d = "DAV:";
                XDocument listing = XDocument.Parse(webResponse);

                var files = listing.Descendants(d + "response");

                SetCurrentDirectory(_currentFileBrowserPath);

                // Populate tree
                TreeViewItem parent = _folderTree.SelectedItem as TreeViewItem;
                bool treeItemHasBeenExpanded = TreeItemHasBeenExpanded(parent);
                if (!treeItemHasBeenExpanded)
                {
                    parent.Items.Clear();
                }

                foreach (XElement elem in files)
                {
                    bool filter = ((string)elem.Descendants(d + "href").First()).Equals(_currentFileBrowserPath);
                    if (filter == false)
                    {
                        if (IsDirectoryElement(elem))
                        {
                            string fullName = (string)elem.Descendants(d + "href").First();
                            string dirName = (string)elem.Descendants(d + "displayname").First();
                            string lastModifiedDate = (string)elem.Descendants(d + "getlastmodified").First();

                            // Folders get an empty size in the grid, while tree-only folder nodes
                            // use "0".
                            var folderNode = new FileNodeInfo(FileNodeInfo.Nodetype.Folder, dirName, fullName, string.Empty, lastModifiedDate);
                            DirectoryList.Add(folderNode);

                            // Only want to add the node to the tree if it wasn't previously expanded
                            if (!treeItemHasBeenExpanded)
                                AddFolderToTree(parent, folderNode);
                        }
                        else
                        {
                            string fullPath = (string)elem.Descendants(d + "href").First();
                            string fileName = (string)elem.Descendants(d + "displayname").First();
                            string size = (string)elem.Descendants(d + "getcontentlength").First();
                            string lastModifiedDate = (string)elem.Descendants(d + "getlastmodified").First();
                            DirectoryList.Add(new FileNodeInfo(FileNodeInfo.Nodetype.File, fileName, fullPath, size, lastModifiedDate));
                        }
                    }
                }

                _fileDetailsGrid.ItemsSource = allFilesAndFolders;

                // Selecting the tree node raises SelectedItemChanged, and the
                // _repopulatingFileBrowser flag makes that handler skip a second listing.
                SyncTreeView(_currentFileBrowserPath);
                _fileDetailsGrid.Focus();

            }
            catch (XmlException e)
            {
                MessageBox.Show(String.Format(StringLibrary.FatalErrorParsingTargetResponseError, e.Message), StringLibrary.ErrorDialogTitleText, MessageBoxButton.OK);
            }
            catch (Exception)
            {
                // Only XML parse errors are reported. Any other exception is rethrown, after the
                // flag is reset in finally.
                throw;
            }
            finally
            {
                _repopulatingFileBrowser = false;
            }
        }

        private bool IsDirectoryElement(XElement xelem)
        {
            XNamespace d = "DAV:";
            // A response element is a folder when its resourcetype contains a collection element.
            // The first resourcetype is assumed to be present.
            return xelem.Descendants(d + "resourcetype").First().Descendants(d + "collection").Count() > 0;
        }

        /// <summary>
        /// Sets the the current directory for the root the folder tree and the file details grid
        /// </summary>
        private void SetCurrentDirectory(string curDir)
        {
            _currentFileBrowserPath = curDir;
            _mainViewModel.CurrentPath = _currentFileBrowserPath;
        }

        /// <summary>
        /// Startup the file upload process
        /// </summary>
        private void UploadFile()
        {
            var client = new FilesystemClient(_authClient.CreateWebRequest, _authClient.Username, _authClient.Password);
            OpenFileDialog ofd = new OpenFileDialog() { Multiselect = true };
            // Every selected file uploads into the current folder, and all uploads share one wait
            // dialog.
            WaitDialog wd = new WaitDialog() { Title = String.Format(StringLibrary.UploadWaitDialogTitle, _selectedItem) };

            try
            {
                if (ofd.ShowDialog().GetValueOrDefault())
                {
                    wd.Show();
                    uint count = (uint)ofd.Files.Count();
                    uint counter = 1;

                    foreach (FileInfo fileToUpload in ofd.Files)
                    {
                        // Count is decremeneted for each upload, so that the final
                        // upload can be used to check if a wait dialog should close.
                        UploadCompleteArgs uca = new UploadCompleteArgs(count - counter, wd);
                        client.UploadFileAsync(fileToUpload, App.HttpScheme, App.ServerIP, _currentFileBrowserPath, UploadComplete, uca);
                        ++counter;
                    }
                }
            }
            catch (Exception error)
            {
                wd.Close();
                MessageBox.Show(StringLibrary.ErrorDialogMessageText + error, StringLibrary.ErrorDialogTitleText, MessageBoxButton.OK);
            }
        }

        private void UploadComplete(int errorCode, string errorString, Stream response, object state)
        {
            UploadCompleteArgs uca = state as UploadCompleteArgs;
            // Only the upload marked with count 0 closes the shared wait dialog.
            if (uca.Count == 0)
            {
                WaitDialog wd = uca.WaitDlg;
                wd.Close();
            }

            // Each upload refreshes the listing on success or shows its own error.
            GenericOperationComplete(errorCode, errorString, response, null);
        }

        /// <summary>
        /// This method is to download a file.
        /// </summary>
        /// <remarks>
        /// The actual work is done by an anonymous method, activated by the ConfirmButton.Click event, 
        /// which does the writing via the FileStream, and Write methods of the FileStream, and then 
        /// should do a close on the file, which for the non-Silverlight versions will flush and close the 
        /// file stream. But in Silverlight, if you call Flush and Close explicitly, you get an exception 
        /// (Why is this?) if you call the Flush or Close pair a second time, and in any case, you can't call 
        /// Close first.
        /// </remarks>
        private void DownloadSelectedFile()
        {
            var client = new FilesystemClient(_authClient.CreateWebRequest, _authClient.Username, _authClient.Password);

            WaitDialog wd = new WaitDialog() { Title = String.Format(StringLibrary.DownloadWaitDialogTitle, _selectedItem) };

            try
            {
                // The suggested extension is taken from the selected remote file's name.
                SaveFileDialog sfd = new SaveFileDialog() { DefaultExt = App.PathHelper.GetFileExtension(_selectedItem) };

                if (sfd.ShowDialog().GetValueOrDefault())
                {
                    wd.Show();
                    DownloadCompleteArgs dca = new DownloadCompleteArgs();
                    dca.SaveFileDlg = sfd;
                    dca.WaitDlg = wd;

                    // The SaveFileDialog travels with the request, because its file can only be
                    // opened through that dialog instance.
                    client.DownloadFileAsync(App.HttpScheme, App.ServerIP, _selectedItem, DownloadComplete, dca);
                }
            }
            catch (Exception error)
            {
                MessageBox.Show(StringLibrary.ErrorDialogMessageText + error, StringLibrary.ErrorDialogTitleText, MessageBoxButton.OK);
            }
        }

        private void DownloadComplete(int errorCode, string errorString, Stream response, object state)
        {
            DownloadCompleteArgs dca = state as DownloadCompleteArgs;
            SaveFileDialog sfd = dca.SaveFileDlg;
            WaitDialog wd = dca.WaitDlg;

            // The wait dialog closes before the error check, so it goes away on both success and
            // failure.
            wd.Close();
            if (errorCode != 0)
            {
                MessageBox.Show(StringLibrary.ErrorDialogMessageText + errorString, StringLibrary.ErrorDialogTitleText, MessageBoxButton.OK);
                if (response != null)
                {
                    response.Close();
                }
                return;
            }

            // retrieve and save the file asynchronously into a stream
            try
            {
                Stream sfdStream = sfd.OpenFile();
                // The whole file is buffered in memory, and its length must fit in an int. A
                // single Read call is used to fill the buffer.
                int length = (int)response.Length;
                byte[] bytes = new byte[length];
                response.Read(bytes, 0, length);
                sfdStream.Write(bytes, 0, length);
                sfdStream.Close();
            }
            catch (Exception error)
            {
                MessageBox.Show(StringLibrary.ErrorDialogMessageText + error, StringLibrary.ErrorDialogTitleText, MessageBoxButton.OK);
            }
            finally
            {
                response.Close();
            }
        }

        /// <summary>
        /// Converts a System.Collections.IList to a strongly typed List
        /// </summary>
        public static List<T> ConvertToListOf<T>(IList iList)
        {
            List<T> list = new List<T>();
            foreach (T obj in iList)
            {
                list.Add(obj);
            }
            return list;
        }

        /// <summary>
        /// Populate a list with selected files and set copy and paste buttons
        /// </summary>
        private void SetupCopyFiles()
        {
            _editOperation.Reset();
            // Each new clipboard operation starts with no remembered conflict choice.
            _repeatConflictResolution = false;

            if (_fileDetailsGrid.SelectedItems != null)
            {
                // store list of selected files (for later pasting)
                List<FileNodeInfo> filteredFilesToCopy = ConvertToListOf<FileNodeInfo>(_fileDetailsGrid.SelectedItems);
                _editOperation.Files = filteredFilesToCopy;
                _editOperation.Type = EditOperation.EditType.Copy;
                PasteFileButton.IsEnabled = _canWrite;
            }
        }

        /// <summary>
        /// Populate a list with selected files and set copy and paste buttons
        /// </summary>
        private void SetupCutFiles()
        {
            _editOperation.Reset();
            _repeatConflictResolution = false;

            if (_fileDetailsGrid.SelectedItems != null)
            {
                // store list of selected files (for later pasting)
                List<FileNodeInfo> filteredFilesToCut = ConvertToListOf<FileNodeInfo>(_fileDetailsGrid.SelectedItems);
                _editOperation.Files = filteredFilesToCut;
                _editOperation.Type = EditOperation.EditType.Cut;
                PasteFileButton.IsEnabled = _canWrite;
            }
        }

        /// <summary>
        /// Setup the copy operation for pasting a list of files.
        /// </summary>
        private void SetupPasteFile()
        {
            if (_editOperation.IsActive())
            {
                if (_editOperation.Type == EditOperation.EditType.Copy)
                {
                    if (!CopyFiles())
                    {
                        _editOperation.Reset();
                        PasteFileButton.IsEnabled = false;
                    }
                }
                else if (_editOperation.Type == EditOperation.EditType.Cut)
                {
                    if (!MoveFiles())
                    {
                        _editOperation.Reset();
                        PasteFileButton.IsEnabled = false;
                    }
                }
                else
                {
                    PasteFileButton.IsEnabled = false;
                }
            }
            else
            {
                PasteFileButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Displays a move or copy conflict resolution dialog
        /// </summary>
        /// <param name="sourceFile">Source FileNodeInfo object</param>
        /// <param name="targetFile">Target FileNodeInfo object</param>
        /// <param name="editType">Move or copy</param>
        /// <returns></returns>
        private FileBrowser.Dialogs.ConflictResoutionDialog CreateConflictDialog(FileNodeInfo sourceFile, FileNodeInfo targetFile, EditOperation.EditType editType, int numConflicts)
        {
            FileBrowser.Dialogs.ConflictResoutionDialog conflictResolutionDialog = new FileBrowser.Dialogs.ConflictResoutionDialog(editType, numConflicts);
            conflictResolutionDialog.SourceFile = sourceFile;
            conflictResolutionDialog.TargetFile = targetFile;

            if (editType == EditOperation.EditType.Copy)
            {
                conflictResolutionDialog.Title = StringLibrary.CopyFileDialogTitle;
                conflictResolutionDialog.Closed += HandleNextCopyFile;
            } // move
            else
            {
                conflictResolutionDialog.Title = StringLibrary.MoveFileDialogTitle;
                conflictResolutionDialog.Closed += HandleNextMoveFile;
            }

            return conflictResolutionDialog;
        }

        /// <summary>
        /// Setup for the Move operation which involves resolving any conflicts before multiple
        /// file moves are performed.
        /// </summary>
        /// <returns>true if the operation was possible</returns>
        private bool MoveFiles()
        {
            bool result = true;

            try
            {
                if (App.PathHelper.Split(_editOperation.Files.First().FullPath)[0] != _currentFileBrowserPath)
                {
                    // files that are about to be overwritten
                    _editOperation.ConflictingSourceFiles = _editOperation.Files.Intersect(DirectoryList.AllFilesAndFolders, new FileNameEqualityComparer()).ToArray();

                    // files that will be moved without conflict
                    IEnumerable<FileNodeInfo> copiedFilesWithoutConflict = _editOperation.Files.Except(DirectoryList.AllFilesAndFolders, new FileNameEqualityComparer());

                    if (_editOperation.ConflictingSourceFiles.Length > 0)
                    {
                        // sort the source files for conflicts by name
                        Array.Sort(_editOperation.ConflictingSourceFiles, new FileNameComparer());

                        // get a match for each conflicting file in the destination folder
                        _editOperation.ConflictingTargetFiles = DirectoryList.AllFilesAndFolders.Intersect(_editOperation.Files, new FileNameEqualityComparer()).ToArray();

                        // sort the target files for conflicts by name
                        Array.Sort(_editOperation.ConflictingTargetFiles, new FileNameComparer());

                        // setup the state info to handle each subsequent file move 
                        _editOperation.ConflictingFileIndex = 0;
                        // Only the first conflict is shown here. HandleNextMoveFile steps through
                        // the rest as each dialog closes.
                        FileNodeInfo sourceFile = _editOperation.ConflictingSourceFiles[_editOperation.ConflictingFileIndex];
                        FileNodeInfo targetFile = _editOperation.ConflictingTargetFiles[_editOperation.ConflictingFileIndex];

                        // get conflict resolution from user
                        var conflictDlg = CreateConflictDialog(sourceFile, targetFile, EditOperation.EditType.Cut, _editOperation.ConflictingSourceFiles.Length);

                        // HandleNextMoveFile will be called on the dialog's closed event
                        conflictDlg.Show();

                    }

                    // move the non-conflicting files
                    var noConflictsNoop = MoveFiles(copiedFilesWithoutConflict.ToList(), _currentFileBrowserPath);
                }
            }
            catch (Exception)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Handle the child window closed event to either move the file selected
        /// on a Cut or check for and resolve any subsequent conflicts.
        /// </summary>
        private void HandleNextMoveFile(object sender, EventArgs e)
        {
            // Get the dialog reference
            FileBrowser.Dialogs.ConflictResoutionDialog conflictResolutionDialog = sender as FileBrowser.Dialogs.ConflictResoutionDialog;

            // check for repeat action
            if (_repeatConflictResolution = conflictResolutionDialog.RepeatAction)
            {
                // save the conflict resolution type (overwrite, skip, or cancel)
                _conflictResolutionType = conflictResolutionDialog.ConflictResolution;
            }

            // there is no cancel option on the individual dialogs but the cancel all has the same effect
            if (conflictResolutionDialog.CancelAll)
            {
                _repeatConflictResolution = true;
                _conflictResolutionType = FileBrowser.Dialogs.ConflictResoutionDialog.ConflictResolutionType.Skip;
            }

            // initiate the move operation if the result is an overwrite 
            if (conflictResolutionDialog.DialogResult.GetValueOrDefault() && conflictResolutionDialog.ConflictResolution == FileBrowser.Dialogs.ConflictResoutionDialog.ConflictResolutionType.Overwrite)
            {
                MoveFile(conflictResolutionDialog.SourceFile, _currentFileBrowserPath);
            }

            // move on to the next file if there are more files in the list to process
            _editOperation.ConflictingFileIndex++;

            // check for more files to move
            if (_editOperation.ConflictingFileIndex < _editOperation.ConflictingSourceFiles.Length)
            {
                FileNodeInfo sourceFileInfo;
                sourceFileInfo = _editOperation.ConflictingSourceFiles[_editOperation.ConflictingFileIndex];
                if (!_repeatConflictResolution)
                {
                    // store the target file
                    FileNodeInfo targetFileInfo;
                    targetFileInfo = _editOperation.ConflictingTargetFiles[_editOperation.ConflictingFileIndex];

                    // The dialog shows how many conflicts remain, counting this one.
                    FileBrowser.Dialogs.ConflictResoutionDialog newDialog = CreateConflictDialog(sourceFileInfo, targetFileInfo, EditOperation.EditType.Cut, _editOperation.ConflictingSourceFiles.Length - _editOperation.ConflictingFileIndex);
                    newDialog.Show();
                }
                else if (_conflictResolutionType == FileBrowser.Dialogs.ConflictResoutionDialog.ConflictResolutionType.Overwrite)
                {
                    // move all the remaining files
                    FileNodeInfo[] conflictingFiles = new FileNodeInfo[_editOperation.ConflictingSourceFiles.Length - _editOperation.ConflictingFileIndex];

                    int newIndex = 0;
                    // get the remaining overlapping files
                    for (int index = _editOperation.ConflictingFileIndex; index < _editOperation.ConflictingSourceFiles.Length; ++index)
                    {
                        conflictingFiles[newIndex++] = _editOperation.ConflictingSourceFiles[index];
                    }

                    var noConflict = MoveFiles(conflictingFiles.ToList(), _currentFileBrowserPath);
                }
            }

        }

        /// <summary>
        /// Issue a Move command for a single file
        /// </summary>
        /// <param name="sourceFile">Source object</param>
        /// <param name="targetDirectory">Target Directory</param>
        /// <returns></returns>
        public bool MoveFile(FileNodeInfo sourceFile, string targetDirectory)
        {
            bool result = true;

            try
            {
                string fileNameOnly = sourceFile.NodeName;
                FilesystemClient client = new FilesystemClient(_authClient.CreateWebRequest, _authClient.Username, _authClient.Password);
                client.MoveFileAsync(App.HttpScheme, App.ServerIP, sourceFile.FullPath, App.PathHelper.Join(targetDirectory, fileNameOnly), ClipboardOperationComplete);
            }
            catch (Exception)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Issue a MOVE command to the FileSystem WEBDAV server for a list of files
        /// </summary>
        /// <param name="sourceFiles">List of files to move</param>
        /// <param name="targetDirectory">Target directory</param>
        /// <returns></returns>
        public bool MoveFiles(IList<FileNodeInfo> sourceFiles, string targetDirectory)
        {
            bool result = true;

            try
            {
                // This line gets all the source file paths into a string array
                IEnumerable<string> sourceFileNames = sourceFiles.Select(file => file.FullPath);

                // This next bit creates a string array containing all the target path and file names
                IEnumerable<string> targetFileNames = sourceFiles.Select(file => App.PathHelper.Join(targetDirectory, file.NodeName));

                FilesystemClient client = new FilesystemClient(_authClient.CreateWebRequest, _authClient.Username, _authClient.Password);
                client.MoveFilesAsync(App.HttpScheme, App.ServerIP, sourceFileNames.ToArray(), targetFileNames.ToArray(), ClipboardOperationComplete);
            }
            catch (Exception)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Setup for the copy operation which involves resolving any conflicts before multiple
        /// file copies are performed.
        /// </summary>
        /// <returns>true if the operation was possible</returns>
        private bool CopyFiles()
        {
            bool result = true;

            try
            {
                // The source folder is taken from the first copied file.
                if (App.PathHelper.Split(_editOperation.Files.First().FullPath)[0] == _currentFileBrowserPath)
                {
                    // files to be copied
                    IEnumerable<string> copiedFiles;
                    copiedFiles = from file in _editOperation.Files select CopyConflictPrefix + file.NodeName;

                    // all files in destination folder
                    IEnumerable<string> filesList;
                    filesList = from file in DirectoryList.AllFilesAndFolders select file.NodeName;

                    // find if any copied files do conflict
                    IEnumerable<string> list = copiedFiles.Intersect(filesList);
                    // Each pass adds another prefix to names that still clash, e.g. "Copy-a.txt"
                    // already existing gives "Copy-Copy-a.txt".
                    while (list.Count() > 0)
                    {
                        List<string> clashing = list.ToList();
                        copiedFiles = (from file in copiedFiles select clashing.Contains(file) ? CopyConflictPrefix + file : file).ToList();
                        list = copiedFiles.Intersect(filesList);
                    }
                    CopyFiles(_editOperation.Files, _currentFileBrowserPath, copiedFiles.ToArray());
                }
                else
                {
                    // files that are about to be overwritten
                    _editOperation.ConflictingSourceFiles = _editOperation.Files.Intersect(DirectoryList.AllFilesAndFolders, new FileNameEqualityComparer()).ToArray();

                    // files that will be copied without conflict
                    IEnumerable<FileNodeInfo> copiedFilesWithoutConflict = _editOperation.Files.Except(DirectoryList.AllFilesAndFolders, new FileNameEqualityComparer());

                    if (_editOperation.ConflictingSourceFiles.Length > 0)
                    {
                        // sort the source files for conflicts by name
                        Array.Sort(_editOperation.ConflictingSourceFiles, new FileNameComparer());

                        // get a match for each conflicting file in the destination folder
                        _editOperation.ConflictingTargetFiles = DirectoryList.AllFilesAndFolders.Intersect(_editOperation.Files, new FileNameEqualityComparer()).ToArray();

                        // sort the target files for conflicts by name
                        Array.Sort(_editOperation.ConflictingTargetFiles, new FileNameComparer());

                        // setup the state info to handle each subsequent file copy 
                        _editOperation.ConflictingFileIndex = 0;
                        FileNodeInfo sourceFile = _editOperation.ConflictingSourceFiles[_editOperation.ConflictingFileIndex];
                        FileNodeInfo targetFile = _editOperation.ConflictingTargetFiles[_editOperation.ConflictingFileIndex];

                        // get conflict resolution from user
                        var conflictDlg = CreateConflictDialog(sourceFile, targetFile, EditOperation.EditType.Copy, _editOperation.ConflictingSourceFiles.Length);

                        // HandleNextCopyFile will be called on the dialog's closed event
                        conflictDlg.Show();

                    }

                    // copy the non-conflicting files
                    IEnumerable<string> non_conflictList;
                    non_conflictList = from file in copiedFilesWithoutConflict select file.NodeName;
                    // Non-conflicting files keep their names, and they are copied while the first
                    // dialog is open.
                    CopyFiles(copiedFilesWithoutConflict.ToList(), _currentFileBrowserPath, non_conflictList.ToArray());
                }
            }
            catch (Exception)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Handle the child window closed event to either copy the file selected
        /// on a Copy or check for and resolve any subsequent conflicts.
        /// </summary>
        private void HandleNextCopyFile(object sender, EventArgs e)
        {
            // Get the dialog reference
            FileBrowser.Dialogs.ConflictResoutionDialog conflictResolutionDialog = sender as FileBrowser.Dialogs.ConflictResoutionDialog;

            // check for repeat action
            if (_repeatConflictResolution = conflictResolutionDialog.RepeatAction)
            {
                // save the conflict resolution type (overwrite, skip, or cancel)
                _conflictResolutionType = conflictResolutionDialog.ConflictResolution;
            }

            // there is no cancel option on the individual dialogs but the cancel all has the same effect
            if (conflictResolutionDialog.CancelAll)
            {
                _repeatConflictResolution = true;
                _conflictResolutionType = FileBrowser.Dialogs.ConflictResoutionDialog.ConflictResolutionType.Skip;
            }

            // initiate the copy operation if the result is an overwrite 
            if (conflictResolutionDialog.DialogResult.GetValueOrDefault() && conflictResolutionDialog.ConflictResolution == FileBrowser.Dialogs.ConflictResoutionDialog.ConflictResolutionType.Overwrite)
            {
                // On Overwrite the copy keeps the source name, replacing the file in the
                // destination.
                CopyFile(conflictResolutionDialog.SourceFile, _currentFileBrowserPath, conflictResolutionDialog.SourceFile.NodeName);
            }

            // move on to the next file to copy if there are more files in the list to process
            _editOperation.ConflictingFileIndex++;

            // check for more files to copy
            if (_editOperation.ConflictingFileIndex < _editOperation.ConflictingSourceFiles.Length)
            {
                FileNodeInfo sourceFileInfo;
                sourceFileInfo = _editOperation.ConflictingSourceFiles[_editOperation.ConflictingFileIndex];
                if (!_repeatConflictResolution)
                {
                    // store the target file
                    FileNodeInfo targetFileInfo;
                    targetFileInfo = _editOperation.ConflictingTargetFiles[_editOperation.ConflictingFileIndex];

                    FileBrowser.Dialogs.ConflictResoutionDialog newDialog = CreateConflictDialog(sourceFileInfo, targetFileInfo, EditOperation.EditType.Copy, _editOperation.ConflictingSourceFiles.Length - _editOperation.ConflictingFileIndex);
                    newDialog.Show();
                }
                else if (_conflictResolutionType == FileBrowser.Dialogs.ConflictResoutionDialog.ConflictResolutionType.Overwrite)
                {
                    // copy all the remaining files
                    FileNodeInfo[] conflictingFiles = new FileNodeInfo[_editOperation.ConflictingSourceFiles.Length - _editOperation.ConflictingFileIndex];

                    int newIndex = 0;
                    // get the remaining overlapping files
                    for (int index = _editOperation.ConflictingFileIndex; index < _editOperation.ConflictingSourceFiles.Length; ++index)
                    {
                        conflictingFiles[newIndex++] = _editOperation.ConflictingSourceFiles[index];
                    }

                    IEnumerable<string> noconflict_copiedfilenames;
                    noconflict_copiedfilenames = from file in conflictingFiles select file.NodeName;
                    CopyFiles(conflictingFiles.ToList(), _currentFileBrowserPath, noconflict_copiedfilenames.ToArray());
                }
            }
        }

        /// <summary>
        /// Copy a file to the FileSystem WEBDAV server
        /// </summary>
        /// <param name="sourceFile">Source file</param>
        /// <param name="targetDirectory">Target directory</param>
        /// <param name="targetFileName">Name of the target file</param>
        /// <returns></returns>
        private bool CopyFile(FileNodeInfo sourceFile, string targetDirectory, string targetFileName)
        {
            bool result = true;

            try
            {
                FilesystemClient client = new FilesystemClient(_authClient.CreateWebRequest, _authClient.Username, _authClient.Password);
                client.CopyFileAsync(App.HttpScheme, App.ServerIP, sourceFile.FullPath, App.PathHelper.Join(targetDirectory, targetFileName), ClipboardOperationComplete);
            }
            catch (Exception)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Copy a list of files to the FileSystem WEBDAV server
        /// </summary>
        /// <param name="files">List of files to copy</param>
        /// <param name="targetDirectory">Target Directory</param>
        /// <param name="targetFileNames">Names of target files</param>
        /// <returns></returns>
        private bool CopyFiles(IList<FileNodeInfo> files, string targetDirectory, string[] targetFileNames)
        {
            bool result = true;
            try
            {
                if (targetFileNames.Length != files.Count)
                {
                    throw new ArgumentOutOfRangeException();
                }

                // This file converts the string portions of the list of objects to an array of strings containing the file paths
                IEnumerable<string> srcFiles = files.Select(file => file.FullPath);

                // Create a full path name for the target files by merging the targetDirectory with each target name.
                for (int i = 0; i < targetFileNames.Length; ++i)
                {
                    // The caller's array is rewritten in place to hold full target paths.
                    targetFileNames[i] = App.PathHelper.Join(targetDirectory, targetFileNames[i]);
                }

                FilesystemClient client = new FilesystemClient(_authClient.CreateWebRequest, _authClient.Username, _authClient.Password);
                client.CopyFilesAsync(App.HttpScheme, App.ServerIP, srcFiles.ToArray(), targetFileNames, ClipboardOperationComplete);
            }
            catch (Exception)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Completion Callback handler for both copy and move APIs (generic except title and error message constants)
        /// </summary>
        /// <param name="errorCode"></param>
        /// <param name="errorString"></param>
        /// <param name="response"></param>
        /// <param name="state"></param>
        private void ClipboardOperationComplete(int errorCode, string errorString, Stream response, object state)
        {
            if (response != null)
            {
                response.Close();
            }

            if (errorCode != 0)
            {
                MessageBox.Show(StringLibrary.ErrorDialogMessageText + errorString, StringLibrary.ErrorDialogTitleText, MessageBoxButton.OK);
                return;
            }

            // Successful operations require a refresh
            StartFileDetailsNavigation(_currentFileBrowserPath);

            // a completed Cut operation can't be pasted again
            if (_editOperation.Type == EditOperation.EditType.Cut)
            {
                PasteFileButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// This method looks for potential matches and prompts for overwrite permission before uploading a new file.
        /// </summary>
        private bool SearchAndPromptForOverwrite(string fileName, bool prompt)
        {
            bool result = true;

            foreach (FileNodeInfo f in DirectoryList.AllFilesAndFolders)
            {
                if (f.NodeName == fileName)
                {
                    if (prompt)
                    {
                        if (MessageBoxResult.Cancel == MessageBox.Show(StringLibrary.ConfirmOverwriteText, StringLibrary.ConfirmOverwriteDialogTitle, MessageBoxButton.OKCancel))
                        {
                            result = false;
                        }
                        break;
                    }

                    result = false;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// This is a helper method to delete the selected files or folders of the grid or the folder tree.
        /// </summary>
        private void StartDelete()
        {
            if (_gridHasFocus)
            {
                var selectedNodes = _fileDetailsGrid.SelectedItems;

                // One item gets a confirmation naming its path, while several items get a single
                // confirmation showing their count.
                if (selectedNodes.Count == 1)
                {
                    FileNodeInfo fileNode = selectedNodes[0] as FileNodeInfo;
                    if (fileNode.NodeType == FileNodeInfo.Nodetype.File)
                    {
                        DeleteFile(fileNode.FullPath, true);
                    }
                    else if (fileNode.NodeType == FileNodeInfo.Nodetype.Folder)
                    {
                        DeleteFolder(fileNode.FullPath, true);
                    }
                }
                else
                {
                    // Convert from IList to List<FileNodeInfo>
                    var fileList = new List<FileNodeInfo>();
                    foreach (var f in selectedNodes)
                        fileList.Add (f as FileNodeInfo);

                    DeleteFilesAndFolders(fileList);
                }
            }
            else if (_treeHasFocus)
            {
                TreeViewItem tvi = _folderTree.SelectedItem as TreeViewItem;
                DeleteFolder(tvi.Tag.ToString(), true);
            }
        }

        /// <summary>
        /// Method does the high level work for calling the FileSystem WEBDAV server for deleting a single folder.
        /// </summary>
        /// <param name="folderPath">Path of folder to delete.  This includes the folder name at the end of the path.</param>
        /// <param name="prompt">Allows user to cancel the deletion process.</param>
        private void DeleteFolder(string folderPath, bool prompt)
        {
            FilesystemClient client = new FilesystemClient(_authClient.CreateWebRequest, _authClient.Username, _authClient.Password);

            try
            {
                bool selected = prompt ? MessageBox.Show(String.Format(StringLibrary.ConfirmDeleteDialogText, StringLibrary.FileText, folderPath), StringLibrary.ConfirmDeleteDialogTitle, MessageBoxButton.OKCancel) == MessageBoxResult.OK : true;
                if (selected)
                {
                    // The list is passed as callback state so DeleteFoldersComplete knows which
                    // tree nodes to remove.
                    List<string> foldersToDelete = new List<string>(1);
                    foldersToDelete.Add(folderPath);
                    client.DeleteFileAsync(App.HttpScheme, App.ServerIP, folderPath, DeleteFoldersComplete, foldersToDelete);
                }
            }
            catch (Exception error)
            {
                MessageBox.Show(StringLibrary.ErrorDialogMessageText + error, StringLibrary.ErrorDialogTitleText, MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Completion Callback handler for delete folders.  Called after delete is completed calling the FileSystem WEBDAV server.
        /// </summary>
        /// <param name="errorCode"></param>
        /// <param name="errorString"></param>
        /// <param name="response"></param>
        /// <param name="state"></param>
        private void DeleteFoldersComplete(int errorCode, string errorString, Stream response, object state)
        {
            if (errorCode == FilesystemClient.ERROR_SUCCESS)
            {
                IEnumerable<string> foldersToRemove = state as IEnumerable<string>;

                foreach (string folder in foldersToRemove)
                {
                    TreeViewItem tvi = (TreeViewItem)_folderTree.FindName(folder);
                    if (tvi != null && tvi.Parent is TreeViewItem)
                    {
                        TreeViewItem parent = (TreeViewItem)tvi.Parent;
                        _folderTree.SelectItem(parent);
                        parent.Items.Remove(tvi);
                    }
                }
            }

            GenericOperationComplete(errorCode, errorString, response, state);
        }

        /// <summary>
        /// Method does the high level work for calling the FileSystem WEBDAV server for deleting a single file.
        /// </summary>
        /// <param name="filePath">Path to the file to delete.  This includes the name of the file at the end of the path.</param>
        /// <param name="prompt">Allows user to cancel the deletion process.</param>
        private void DeleteFile(string filePath, bool prompt)
        {
            FilesystemClient client = new FilesystemClient(_authClient.CreateWebRequest, _authClient.Username, _authClient.Password);

            try
            {
                bool selected = prompt ? MessageBox.Show(string.Format(StringLibrary.ConfirmDeleteDialogText, StringLibrary.FileText, filePath), StringLibrary.ConfirmDeleteDialogTitle, MessageBoxButton.OKCancel) == MessageBoxResult.OK : true;
                if (selected)
                {
                    var filesToDelete = new List<string>(1);
                    filesToDelete.Add(filePath);
                    client.DeleteFileAsync(App.HttpScheme, App.ServerIP, filePath, DeleteFilesComplete, filesToDelete);
                }
            }
            catch (Exception error)
            {
                MessageBox.Show(StringLibrary.ErrorDialogMessageText + error, StringLibrary.ErrorDialogTitleText, MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Method does the high level work for calling the FileSystem WEBDAV server for deleting a file or folder lists.
        /// </summary>
        /// <param name="nodeList">List of files and folders to delete</param>
        private void DeleteFilesAndFolders(List<FileNodeInfo> nodeList)
        {
            if (MessageBox.Show(String.Format(StringLibrary.DeleteMulitpleObjectsFormatText, nodeList.Count), StringLibrary.DeleteMultipleObjectsTitleText, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                // These queries are lazy over nodeList. They are also passed as callback state and
                // enumerated again in the completion handlers.
                IEnumerable<string> filesToDelete = nodeList.Where(file => file.NodeType == FileNodeInfo.Nodetype.File).Select(file => file.FullPath);
                IEnumerable<string> foldersToDelete = nodeList.Where(folder => folder.NodeType == FileNodeInfo.Nodetype.Folder).Select(folder => folder.FullPath);

                FilesystemClient client = new FilesystemClient(_authClient.CreateWebRequest, _authClient.Username, _authClient.Password);

                if (filesToDelete.Count() > 0)
                    client.DeleteFilesAsync(App.HttpScheme, App.ServerIP, filesToDelete.ToArray(), DeleteFilesComplete, filesToDelete);
                if (foldersToDelete.Count() > 0)
                    client.DeleteFilesAsync(App.HttpScheme, App.ServerIP, foldersToDelete.ToArray(), DeleteFoldersComplete, foldersToDelete);
            }
        }

        /// <summary>
        /// Completion Callback handler for delete files.  Called after delete is completed by the FileSystem WEBDAV server.
        /// </summary>
        /// <param name="errorCode"></param>
        /// <param name="errorString"></param>
        /// <param name="response"></param>
        /// <param name="state"></param>
        private void DeleteFilesComplete(int errorCode, string errorString, Stream response, object state)
        {
            IEnumerable<string> filesToRemove = state as IEnumerable<string>;

            // If this is a delete and the copy-cut-paste list is active, lets see if we are deleting something that is in that list
            if (errorCode == FilesystemClient.ERROR_SUCCESS)
            {
                IEnumerable<string> selectedFiles = _editOperation.Files.Select(file => file.FullPath);
                var intersectList = selectedFiles.Intersect(filesToRemove);
                if ( intersectList.Count() > 0)
                {
                    _editOperation.Reset();
                    PasteFileButton.IsEnabled = false;
                }
            }

            GenericOperationComplete(errorCode, errorString, response, state);
        }

        /// <summary>
        /// Check which file type we are dealing with here.  If the file is a text file, then launch the editor.
        /// If not simply download the file.
        /// </summary>
        private bool FileIsEditable(string filename)
        {
            FileNodeInfo.Filetype ft = FileNodeInfo.GetFileType(filename);
            switch (ft)
            {
                case FileNodeInfo.Filetype.text:
                case FileNodeInfo.Filetype.log:
                case FileNodeInfo.Filetype.html:
                case FileNodeInfo.Filetype.css:
                case FileNodeInfo.Filetype.xml:
                case FileNodeInfo.Filetype.config:
                case FileNodeInfo.Filetype.ini:
                case FileNodeInfo.Filetype.json:
                case FileNodeInfo.Filetype.cdf:
                case FileNodeInfo.Filetype.dnf:
                case FileNodeInfo.Filetype.code:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Use a WEBDAV client get file method to retreive a file for in place edits.  Once
        /// the file is downloaded the Floating Rich Text Box editor will open on your local
        /// machine in the browser window.
        /// <see cref="DownloadFileCompletedForRichTextEdit"/>
        /// </summary>
        private void EditSelectedFile()
        {
            var client = new FilesystemClient(_authClient.CreateWebRequest, _authClient.Username, _authClient.Password);
            _editingFile = _selectedItem;

            WaitDialog wd = new WaitDialog() { Title = String.Format(StringLibrary.DownloadWaitDialogTitle, _editingFile) };

            try
            {
                wd.Show();
                client.DownloadFileAsync(App.HttpScheme, App.ServerIP, _editingFile, DownloadFileCompletedForRichTextEdit, wd);
            }
            catch (Exception error)
            {
                wd.Close();
                MessageBox.Show(StringLibrary.ErrorDialogMessageText + error, StringLibrary.ErrorDialogTitleText, MessageBoxButton.OK);
            }

        }

        /// <summary>
        /// Callback completion method to fire when one downloads a file using web client.  Once one has
        /// the contents of a file, one can open and edit them using the floating RTB.
        /// </summary>
        /// <param name="errorCode"></param>
        /// <param name="errorString"></param>
        /// <param name="file"></param>
        /// <param name="state"></param>
        private void DownloadFileCompletedForRichTextEdit(int errorCode, string errorString, Stream file, object state)
        {
            WaitDialog wd = state as WaitDialog;
            wd.Close();

            if (errorCode == FilesystemClient.ERROR_SUCCESS)
            {
                try
                {
                    // create the new floating dialog
                    Dialogs.EditFloatingDialog newEditWindow = new Dialogs.EditFloatingDialog(!_canWrite);
                    newEditWindow.Closed += EditDialogClosed;

                    StreamReader sr = new StreamReader(file, new UTF8Encoding(false));
                    // The detected encoding is kept so that saving writes the text back in the
                    // same encoding.
                    newEditWindow.Text = sr.ReadToEnd();
                    newEditWindow.TextEncoding = sr.CurrentEncoding;
                    newEditWindow.Title = StringLibrary.EditFileDialogTitle + " " + _editingFile;
                    newEditWindow.ShowDialog();

                    sr.Close();

                }
                catch (Exception error)
                {
                    MessageBox.Show(StringLibrary.ErrorDialogMessageText + error, StringLibrary.ErrorDialogTitleText, MessageBoxButton.OK);
                }
                finally
                {
                    if (file != null)
                    {
                        file.Close();
                    }
                }
            }
            else
            {
                MessageBox.Show(StringLibrary.ErrorDialogMessageText + errorString, StringLibrary.ErrorDialogTitleText, MessageBoxButton.OK);
                if (file != null)
                {
                    file.Close();
                }

            }
        }

        /// <summary>
        /// Close event for the floating window used for editing text files.
        /// </summary>
        private void EditDialogClosed(object sender, EventArgs e)
        {
            Dialogs.EditFloatingDialog dialog = sender as Dialogs.EditFloatingDialog;
            if (dialog.DialogResult.GetValueOrDefault())
            {
                var client = new FilesystemClient(_authClient.CreateWebRequest, _authClient.Username, _authClient.Password);

                try
                {
                    Stream rtbStream = new MemoryStream(dialog.TextEncoding.GetPreamble().Concat(dialog.TextEncoding.GetBytes(dialog.Text)).ToArray());
					client.UploadFileAsync(rtbStream, App.HttpScheme, App.ServerIP, _editingFile, UploadFileFromDialogComplete);
                }
                catch (Exception error)
                {
                    MessageBox.Show(StringLibrary.ErrorDialogMessageText + error, StringLibrary.ErrorDialogTitleText, MessageBoxButton.OK);
                }
            }
        }

        /// <summary>
        /// Completion Callback handler for when one uploads a file from the Floating Rich Text Editor.
        /// Check for success or failure here.  If successful, refresh the current views, otherwise
        /// send an error message.
        /// </summary>
        public void UploadFileFromDialogComplete(int errorCode, string errorString, Stream response, object state)
        {
            if (response != null)
            {
                response.Close();
            }

            if (errorCode == FilesystemClient.ERROR_SUCCESS)
            {
                StartFileDetailsNavigation(_currentFileBrowserPath);
            }
            else
            {
                MessageBox.Show(StringLibrary.UploadErrorMessageText + errorString, StringLibrary.ErrorDialogTitleText, MessageBoxButton.OK);
            }

            // Editing is enabled again based on the file just saved, before its path is cleared.
            EditFileButton.IsEnabled = _canRead && FileIsEditable(_editingFile);
            _editingFile = string.Empty;

        }

        /// <summary>
        /// Startup method to create a new folder in web browser.
        /// </summary>
        /// <param name="path">path of containing folder.  This will need to include the name of the sub folder at the end of
        /// the string before calling the file system API.</param>
        private void StartCreateDir(string path)
        {
            var childWindow = new Dialogs.CreateDirDialog();
            childWindow.Closed += CreateDirDialogClosed;
            childWindow.Path = path;		// current selected browser path
            childWindow.Show();
        }

        /// <summary>
        /// Close handler for create folder dialog
        /// </summary>
        private void CreateDirDialogClosed(object sender, EventArgs e)
        {
            var dialog = sender as Dialogs.CreateDirDialog;
            if (dialog.DialogResult.GetValueOrDefault())
            {
                // if we don't find a match, proceed with creating the new folder
                if (SearchAndPromptForOverwrite(dialog.NewDirectoryName, false))
                {
                    var client = new FilesystemClient(_authClient.CreateWebRequest, _authClient.Username, _authClient.Password);
                    string newDirPath = App.PathHelper.Join(dialog.Path, dialog.NewDirectoryName);
                    client.CreateDirAsync(App.HttpScheme, App.ServerIP, newDirPath, CreateDirComplete, newDirPath);
                }
            }
        }

        /// <summary>
        /// Completion Callback handler for create folder.  Called after the folder is created by the FileSystem WEBDAV server.
        /// </summary>
        /// <param name="errorCode"></param>
        /// <param name="errorString"></param>
        /// <param name="response"></param>
        /// <param name="state"></param>
        void CreateDirComplete(int errorCode, string errorString, Stream response, object state)
        {
            // The refresh is issued before the tree node is added.
            GenericOperationComplete(errorCode, errorString, response, state);
            if (errorCode == FilesystemClient.ERROR_SUCCESS)
            {
                string fullPath = state as string;
                // The result is used as parent path at index 0 and leaf name at index 1. The
                // parent's node is found by its path name, and if that node is absent only the
                // grid shows the folder.
                string[] folders = App.PathHelper.Split(fullPath);

                // "find" the top level node
                TreeViewItem parent = (TreeViewItem)_folderTree.FindName(folders[0]);
                FileNodeInfo subDir = new FileNodeInfo(FileNodeInfo.Nodetype.Folder, folders[1], fullPath, "0", "0");

                if (parent != null)
                {
                    AddFolderToTree(parent, subDir);
                }
            }
        }

        /// <summary>
        /// This method creates an empty file with a name that does not exist yet in the current folder.
        /// </summary>
        private void StartCreateFile()
        {
            const string DefaultNewFileName = "NewFile";

            // Search for duplicate names.  The API is able to touch files but only if the file does not exist.
            // If we find a matching filename by this process, we need to create NewFile_1, NewFile_2 because
            // the native API is not able to create or touch files if the files exist.

            string curFileName = DefaultNewFileName;
            string newFileName = curFileName;
            ushort newFileIndex = 1;
            while (!SearchAndPromptForOverwrite(newFileName, false))
            {
                newFileName = DefaultNewFileName + "_" + newFileIndex;
                newFileIndex++;
            }

            // Create a new file (Touch the file because API limitation to overwrite existing file)
            var client = new FilesystemClient(_authClient.CreateWebRequest, _authClient.Username, _authClient.Password);
            client.TouchFileAsync(App.HttpScheme, App.ServerIP, App.PathHelper.Join(_currentFileBrowserPath, newFileName), GenericOperationComplete);
        }

        /// <summary>
        /// This method for much web client completion events where a refresh is all that is needed upon success of
        /// a web request.  Errors provide a dialog with error string provided back by *.NET APIs.
        /// </summary>
        /// <param name="errorCode"></param>
        /// <param name="errorString"></param>
        /// <param name="response"></param>
        /// <param name="state">I don't' use this parameter </param>
        private void GenericOperationComplete(int errorCode, string errorString, Stream response, object state)
        {
            if (response != null)
            {
                response.Close();
            }

            if (errorCode == FilesystemClient.ERROR_SUCCESS)
            {
                StartFileDetailsNavigation(_currentFileBrowserPath);
            }
            else
            {
                MessageBox.Show(StringLibrary.ErrorDialogMessageText + errorString, StringLibrary.ErrorDialogTitleText, MessageBoxButton.OK);
            }
        }
        #endregion


        #region Infrastructure
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
        }


        /// <summary>
        /// Simple sleep timer
        /// </summary>
        private void DoubleClickTimerTick(object sender, EventArgs e)
        {
            _doubleClickTimer.Stop();
        }

        private bool HasPermission(string permission, Permission[] permissions)
        {
            IEnumerable<string> ns =
                from p in permissions select p.Name;

            return ns.Contains(
                permission,
                StringComparer.InvariantCultureIgnoreCase);
        }

        private void FBPermissionsChanged(object sender, PermissionsChangedEventArgs args)
        {
            // Permission updates may arrive off the UI thread, and controls are only touched on
            // the dispatcher.
            this.Dispatcher.BeginInvoke(() => SetPermissionsState(args.Permissions));
        }

        private void SetPermissionsState(Permission[] permissions)
        {
            // With backend security disabled, users get both read and write.
            if (_authClient.SecurityStatus == NIAuthenticator.BackendSecurityStatus.Disabled)
            {
                _canRead = _canWrite = true;
            }
            else
            {
                _canRead = HasPermission(ReadPermission, permissions);
                _canWrite = HasPermission(WritePermission, permissions);
            }

            // This is a lame way to enable read-only, but the nipages file.readonly property
            // doesn't actually work right.
            if (!_canWrite)
            {
                // Without write permission the name column cannot be edited, which blocks renaming
                // in place.
                _fileDetailsGrid.Columns[0].IsReadOnly = true;
            }
            else
            {
                _fileDetailsGrid.Columns[0].IsReadOnly = false;
            }

            // The permission error is hidden while the WebDAV-missing message shows, and the
            // password error is hidden while either of the other two shows.
            _mainViewModel.DisplayLoginOrPermissionsError = !_mainViewModel.DisplayWebDAVNotInstalled && !_canWrite && !_canRead;

            // password is empty when login is disabled
            _mainViewModel.DisplayInvalidPasswordError = string.IsNullOrEmpty(_authClient.Password) && !_mainViewModel.DisplayWebDAVNotInstalled && !_mainViewModel.DisplayLoginOrPermissionsError;

            bool authed = (_canRead || _canWrite) && !string.IsNullOrEmpty(_authClient.Password);

            if (authed && !_treeNavigationOnRootDone)
            {
                StartTreeNavigation(_rootFolder); // start searching for sub folders
                _treeNavigationOnRootDone = true;
            }

            // The tree and grid are usable only with read or write permission and a non-empty
            // password.
            _fileDetailsGrid.IsEnabled = _folderTree.IsEnabled = authed;

            // Buttons are recomputed from whichever control last had focus.
            SetToolbarButtonState(_treeHasFocus ? _folderTree.SelectedItem : _fileDetailsGrid.SelectedItems);
        }


        #endregion
    }
}
