/*
 * Tests the file browser page against a share whose entries live under "files" in the session's
 * data folder; the constructor signs in as admin before each test. Tests drive the folder tree and
 * file grid with text commands, then check both the rendered screen text and the files on disk
 * through Disk, which maps a share path to its disk path. A temporary local folder stands for the
 * user's own machine: the "file" command names paths there for the page's file dialogs, used by
 * upload, download and double-click downloads. Dispose ends the session and deletes that local
 * folder.
 */
using System;
using System.IO;
using Xunit;

namespace FrontEnd.Tests
{
    public sealed class FileBrowserPageTests : IDisposable
    {
        private readonly Session _session = new Session("FileBrowser", "FileBrowserPage");
        /// <summary>
        /// CreateTempSubdirectory makes a new, uniquely named folder under the system temp path
        /// with this prefix, so runs don't share local files.
        /// </summary>
        private readonly string _local = Directory.CreateTempSubdirectory("frontend-local").FullName;

        public FileBrowserPageTests()
        {
            // Every test starts signed in as admin; the permission test signs out and in again to
            // watch controls change.
            _session.Do("login admin admin");
        }

        public void Dispose()
        {
            _session.Dispose();
            // Recursive delete, so files that tests downloaded or uploaded into the local folder
            // go too.
            Directory.Delete(_local, true);
        }

        private string Disk(string path)
        {
            // Takes a path relative to the share's /files root: "data/readme.txt" maps to
            // files/data/readme.txt under the session data folder, the file the grid lists as
            // /files/data/readme.txt.
            return System.IO.Path.Combine(_session.Data, "files", path);
        }

        /// <summary>Shows a folder of the share in the grid, through the tree.</summary>
        private void Open(string folder)
        {
            // Tree items appear only after their parent is expanded; config and data sit directly
            // under /files, and any other folder is taken to sit under data, so
            // Open("/files/data/logs") expands /files and /files/data before selecting.
            _session.Do("expand /files");
            if (folder != "/files/config" && folder != "/files/data")
            {
                _session.Do("expand /files/data");
            }
            _session.Do("select _folderTree " + folder);
        }

        [Fact]
        public void BrowseShowsFoldersInTheTreeAndTheFolderContentInTheGrid()
        {
            _session.Do("expand /files");
            // Before /files/data is expanded its subfolder logs is not listed; expanding it adds
            // the logs item.
            Assert.Contains("TreeViewItem #/files/config \"config\"", _session.Screen);
            Assert.Contains("TreeViewItem #/files/data \"data\"", _session.Screen);
            _session.Do("expand /files/data");
            Assert.Contains("TreeViewItem #/files/data/logs \"logs\"", _session.Screen);

            _session.Do("select _folderTree /files/data");
            string screen = _session.Screen;
            Assert.Contains("TextBlock #CurrentPathBreadCrumbs \"/files/data\"", screen);
            // Grid rows read "path | size | last write time"; the folder row shows 0.
            Assert.Contains("DataGridRow \"/files/data/logs | 0 | ", screen);
            // The file's time must match the disk file's UTC last write time in the "R" format
            // (RFC 1123).
            Assert.Contains("DataGridRow \"/files/data/readme.txt | 23 | " + File.GetLastWriteTimeUtc(Disk("data/readme.txt")).ToString("R"), screen);
            // Folders are listed before files.
            Assert.True(screen.IndexOf("/files/data/logs |") < screen.IndexOf("/files/data/readme.txt |"));
        }

        [Fact]
        public void DoubleClickOpensAFolderEditsATextFileAndDownloadsOtherFiles()
        {
            Open("/files/data");
            // With no row selected, a double click opens nothing.
            Assert.DoesNotContain("unhandled exception", _session.Do("dblclick _fileDetailsGrid"));
            _session.Do("select _fileDetailsGrid /files/data/logs");
            // Double-clicking a folder row opens it in the grid.
            _session.Do("dblclick _fileDetailsGrid");
            Assert.Contains("DataGridRow \"/files/data/logs/app.log | 8 | ", _session.Screen);

            _session.Do("select _fileDetailsGrid /files/data/logs/app.log");
            _session.Do("dblclick _fileDetailsGrid");
            // Double-clicking a text file opens the edit dialog titled with its path; Cancel
            // closes it without saving.
            Assert.Contains("EditFloatingDialog \"Edit File /files/data/logs/app.log\"", _session.Screen);
            _session.Do("click CancelButton");

            // Reopens data because the earlier double click moved the grid into logs.
            Open("/files/data");
            string target = System.IO.Path.Combine(_local, "sample.bin");
            // The save path must be given before the double click that starts the download.
            _session.Do("file " + target);
            _session.Do("select _fileDetailsGrid /files/data/sample.bin");
            _session.Do("dblclick _fileDetailsGrid");
            // Compared byte for byte, so the binary file must arrive unchanged.
            Assert.Equal(File.ReadAllBytes(Disk("data/sample.bin")), File.ReadAllBytes(target));
        }

        [Fact]
        public void UploadPutsOneOrSeveralFilesIntoTheCurrentFolder()
        {
            string one = System.IO.Path.Combine(_local, "one.txt");
            string two = System.IO.Path.Combine(_local, "two.log");
            File.WriteAllText(one, "one");
            File.WriteAllText(two, "two");
            Open("/files/config");
            // Upload goes into the folder the grid currently shows; 3 in the row is the size of
            // the three characters written.
            _session.Do("file " + one);
            _session.Do("click UploadFileButton");
            Assert.Equal("one", File.ReadAllText(Disk("config/one.txt")));
            Assert.Contains("DataGridRow \"/files/config/one.txt | 3 | ", _session.Screen);

            File.WriteAllText(one, "one again");
            // Two paths in one command upload both files; one.txt already exists and is replaced
            // with no further command.
            _session.Do("file " + one + " " + two);
            _session.Do("click UploadFileButton");
            Assert.Equal("one again", File.ReadAllText(Disk("config/one.txt")));
            Assert.Equal("two", File.ReadAllText(Disk("config/two.log")));
            Assert.Contains("DataGridRow \"/files/config/two.log | 3 | ", _session.Screen);
            // No wait dialog is left on screen once the upload ends.
            Assert.DoesNotContain("WaitDialog", _session.Screen);
        }

        [Fact]
        public void DownloadWritesTheSelectedFileToThePathGiven()
        {
            Open("/files/config");
            string target = System.IO.Path.Combine(_local, "copy.ini");
            // The file is selected first and the save path is given before Download is clicked.
            _session.Do("select _fileDetailsGrid /files/config/settings.ini");
            _session.Do("file " + target);
            _session.Do("click DownloadFileButton");
            Assert.Equal(File.ReadAllText(Disk("config/settings.ini")), File.ReadAllText(target));
        }

        [Fact]
        public void EditingATextFileAndSavingItChangesItOnDiskInItsOwnEncoding()
        {
            // Rewrites the file with the same text as UTF-16 with a byte order mark, so the save
            // must keep that encoding.
            File.WriteAllText(Disk("config/settings.ini"), File.ReadAllText(Disk("config/settings.ini")), System.Text.Encoding.Unicode);
            Open("/files/config");
            _session.Do("select _fileDetailsGrid /files/config/settings.ini");
            _session.Do("click EditFileButton");
            Assert.Contains("TextBox #EditTextBox \"[main]", _session.Screen);
            // The backslash-n pairs in the command become line breaks in the edit box, as the
            // saved text checked below shows.
            _session.Do("type EditTextBox [main]\\nmode=manual\\n");
            _session.Do("click SaveButton");
            // ReadAllText detects the byte order mark, so the comparison is on text, not bytes.
            Assert.Equal("[main]\nmode=manual\n", File.ReadAllText(Disk("config/settings.ini")));
            // 40 proves the encoding was kept: "[main]\nmode=manual\n" has 19 characters, which is
            // 38 bytes in UTF-16 plus 2 for the byte order mark.
            Assert.Contains("DataGridRow \"/files/config/settings.ini | 40 | ", _session.Screen);
        }

        [Fact]
        public void CopyCutAndPaste()
        {
            Open("/files/data");
            _session.Do("select _fileDetailsGrid /files/data/readme.txt");
            _session.Do("click CopyFileButton");
            _session.Do("click PasteFileButton");
            // Pasting into the source folder gives the copy a "Copy-" prefix.
            Assert.Equal("first line\nsecond line\n", File.ReadAllText(Disk("data/Copy-readme.txt")));
            // Each file takes prefixes until its own name is free.
            _session.Do("select _fileDetailsGrid /files/data/readme.txt /files/data/sample.bin");
            _session.Do("click CopyFileButton");
            _session.Do("click PasteFileButton");
            // readme.txt and Copy-readme.txt are both taken, so the copy takes a second prefix,
            // while sample.bin needs only one.
            Assert.True(File.Exists(Disk("data/Copy-Copy-readme.txt")));
            Assert.True(File.Exists(Disk("data/Copy-sample.bin")));

            Open("/files/config");
            // The copied selection is still held after a paste, so pasting into config with
            // nothing selected copies it again; the source stays.
            _session.Do("click PasteFileButton");
            Assert.True(File.Exists(Disk("config/readme.txt")));
            Assert.True(File.Exists(Disk("data/readme.txt")));

            Open("/files/data");
            _session.Do("select _fileDetailsGrid /files/data/Copy-readme.txt");
            _session.Do("click CutFileButton");
            Open("/files/config");
            _session.Do("click PasteFileButton");
            Assert.True(File.Exists(Disk("config/Copy-readme.txt")));
            // Cut then paste moves the file, and clears what is held so Paste turns disabled.
            Assert.False(File.Exists(Disk("data/Copy-readme.txt")));
            Assert.Contains("Button #PasteFileButton \"Paste\" (disabled)", _session.Screen);
        }

        [Fact]
        public void ANameClashAsksWhetherToReplaceOrSkipForOneFileOrAll()
        {
            File.WriteAllText(Disk("data/a.txt"), "new a");
            File.WriteAllText(Disk("data/b.txt"), "new b");
            File.WriteAllText(Disk("config/a.txt"), "old a");
            File.WriteAllText(Disk("config/b.txt"), "old b");
            Open("/files/data");
            _session.Do("select _fileDetailsGrid /files/data/a.txt /files/data/b.txt /files/data/readme.txt");
            _session.Do("click CopyFileButton");
            Open("/files/config");
            _session.Do("click PasteFileButton");
            // a.txt and b.txt clash with files in config; the dialog asks about each in turn.
            Assert.Contains("ConflictResoutionDialog \"Copying\"", _session.Screen);
            Assert.Contains("TextBlock #SourceFileText \"/files/data/a.txt\"", _session.Screen);
            // readme.txt does not clash and is already copied while the dialog for a.txt waits.
            Assert.True(File.Exists(Disk("config/readme.txt")));
            _session.Do("click ReplaceButton");
            Assert.Equal("new a", File.ReadAllText(Disk("config/a.txt")));
            Assert.Contains("TextBlock #SourceFileText \"/files/data/b.txt\"", _session.Screen);
            _session.Do("click SkipButton");
            // Skip keeps the existing b.txt, and with no clash left the dialog closes.
            Assert.Equal("old b", File.ReadAllText(Disk("config/b.txt")));
            Assert.DoesNotContain("ConflictResoutionDialog", _session.Screen);

            // Restores config/a.txt so both files clash again.
            File.WriteAllText(Disk("config/a.txt"), "old a");
            Open("/files/data");
            _session.Do("select _fileDetailsGrid /files/data/a.txt /files/data/b.txt");
            _session.Do("click CopyFileButton");
            Open("/files/config");
            _session.Do("click PasteFileButton");
            // With the repeat box checked, one Replace answers the remaining clash too, so both
            // files are replaced and the dialog closes after a single click.
            _session.Do("check RepeatCheckBox");
            _session.Do("click ReplaceButton");
            Assert.DoesNotContain("ConflictResoutionDialog", _session.Screen);
            Assert.Equal("new a", File.ReadAllText(Disk("config/a.txt")));
            Assert.Equal("new b", File.ReadAllText(Disk("config/b.txt")));
        }

        [Fact]
        public void NewFolderAndNewFile()
        {
            Open("/files/config");
            _session.Do("click CreateDirButton");
            _session.Do("type NameTextBox backup");
            // The folder is named in NameTextBox and created on OK; it also appears in the tree.
            _session.Do("click OKButton");
            Assert.True(Directory.Exists(Disk("config/backup")));
            Assert.Contains("TreeViewItem #/files/config/backup \"backup\"", _session.Screen);

            File.WriteAllText(Disk("config/backup/keep.txt"), "kept");
            _session.Do("click CreateDirButton");
            _session.Do("type NameTextBox backup");
            _session.Do("click OKButton");
            // Creating a folder whose name already exists leaves the existing folder and its
            // contents in place.
            Assert.True(File.Exists(Disk("config/backup/keep.txt")));

            _session.Do("click CreateFileButton");
            _session.Do("click CreateFileButton");
            // New files take the name NewFile, and the next free name is NewFile_1.
            Assert.True(File.Exists(Disk("config/NewFile")));
            Assert.True(File.Exists(Disk("config/NewFile_1")));
        }

        [Fact]
        public void RenameInPlaceRefusesATakenOrForbiddenName()
        {
            File.WriteAllText(Disk("config/other.ini"), "");
            Open("/files/config");
            _session.Do("select _fileDetailsGrid /files/config/settings.ini");
            _session.Do("click RenameFileButton");
            // Rename turns the grid row into an in-place edit; the new name is applied on disk.
            _session.Do("edit _fileDetailsGrid main.ini");
            Assert.True(File.Exists(Disk("config/main.ini")));
            Assert.False(File.Exists(Disk("config/settings.ini")));

            Assert.Contains("DataGridRow \"/files/config/main.ini | 17 | ", _session.Screen);

            // The target refuses a name that is the folder itself or the one above it, and the old name comes back.
            foreach (string name in new[] { "", ".." })
            {
                _session.Do("click RenameFileButton");
                // The refusal arrives as 403 Forbidden in the command's output, and the row
                // returns to main.ini.
                Assert.Contains("403 Forbidden", _session.Do("edit _fileDetailsGrid " + name));
                Assert.Contains("DataGridRow \"/files/config/main.ini | 17 | ", _session.Screen);
            }
            Assert.True(File.Exists(Disk("config/main.ini")));

            // These edits come with no new Rename click; each refused name shows its error on
            // screen and the file keeps its name.
            _session.Do("edit _fileDetailsGrid other.ini");
            Assert.Contains("(error: A file or folder with that name already exists)", _session.Screen);
            _session.Do("edit _fileDetailsGrid bad:name.ini");
            Assert.Contains("(error: Invalid filename given. The following", _session.Screen);
            _session.Do("edit _fileDetailsGrid caf\u00e9.ini");
            Assert.Contains("(error: Invalid filename given. Only ASCII", _session.Screen);
            Assert.True(File.Exists(Disk("config/main.ini")));
        }

        [Fact]
        public void DeleteAfterConfirmation()
        {
            File.WriteAllText(Disk("config/more.ini"), "");
            Open("/files/data");
            _session.Do("select _fileDetailsGrid /files/data/readme.txt");
            // The answer holds for one confirmation only: this delete is cancelled, and the next
            // click, with no answer set, deletes.
            _session.Do("answer Cancel");
            _session.Do("click DeleteFileButton");
            Assert.True(File.Exists(Disk("data/readme.txt")));
            _session.Do("click DeleteFileButton");
            Assert.False(File.Exists(Disk("data/readme.txt")));

            _session.Do("select _fileDetailsGrid /files/data/logs");
            _session.Do("click DeleteFileButton");
            // A folder is deleted with its contents and disappears from both tree and grid.
            Assert.False(Directory.Exists(Disk("data/logs")));
            Assert.DoesNotContain("/files/data/logs", _session.Screen);

            Open("/files/config");
            _session.Do("select _fileDetailsGrid /files/config/settings.ini /files/config/more.ini");
            string output = _session.Do("click DeleteFileButton");
            // Deleting two entries asks once, naming the count; config held only these two, so it
            // ends empty.
            Assert.Contains("delete the selected 2 files or folders?", output);
            Assert.Empty(Directory.GetFileSystemEntries(Disk("config")));
        }

        [Fact]
        public void KeysCopyCutPasteAndDelete()
        {
            Open("/files/data");
            _session.Do("select _fileDetailsGrid /files/data/readme.txt");
            // Ctrl+C then Ctrl+V works like Copy and Paste, making Copy-readme.txt.
            _session.Do("key _fileDetailsGrid C ctrl");
            _session.Do("key _fileDetailsGrid V ctrl");
            Assert.True(File.Exists(Disk("data/Copy-readme.txt")));

            _session.Do("select _fileDetailsGrid /files/data/Copy-readme.txt");
            // Ctrl+X works like Cut; pasting in config moves the file out of data.
            _session.Do("key _fileDetailsGrid X ctrl");
            Open("/files/config");
            _session.Do("key _fileDetailsGrid V ctrl");
            Assert.True(File.Exists(Disk("config/Copy-readme.txt")));
            Assert.False(File.Exists(Disk("data/Copy-readme.txt")));

            _session.Do("select _fileDetailsGrid /files/config/Copy-readme.txt");
            // The Delete key deletes the selected grid entry.
            _session.Do("key _fileDetailsGrid Delete");
            Assert.False(File.Exists(Disk("config/Copy-readme.txt")));

            _session.Do("select _folderTree /files/data/logs");
            // Delete also works on a folder selected in the tree.
            _session.Do("key _folderTree Delete");
            Assert.False(Directory.Exists(Disk("data/logs")));
        }

        [Fact]
        public void WhatNeedsPermissionsFollowsTheSignedInUser()
        {
            Open("/files/config");
            Assert.Contains("Button #CreateFileButton \"New File\"\n", _session.Screen);

            _session.Do("logout");
            string screen = _session.Screen;
            // Signed out, the tree, grid and New File button are all disabled.
            Assert.Contains("TreeView #_folderTree (disabled)", screen);
            Assert.Contains("DataGrid #_fileDetailsGrid (disabled)", screen);
            Assert.Contains("Button #CreateFileButton \"New File\" (disabled)", screen);

            _session.Do("login guest guest");
            // A guest sign-in still leaves the tree disabled.
            Assert.Contains("TreeView #_folderTree (disabled)", _session.Screen);

            _session.Do("login admin admin");
            // Signing in as admin again re-enables the tree and New File.
            Assert.Contains("TreeView #_folderTree\n", _session.Screen);
            Assert.Contains("Button #CreateFileButton \"New File\"\n", _session.Screen);
        }
    }
}
