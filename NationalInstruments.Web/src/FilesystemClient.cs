using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Windows;

namespace NationalInstruments.Web
{
    /// <summary>
    /// This creates a filesystem client that wraps the filesystem web server's HTTP
    /// operations and can be compiled into any Silverlight application
    /// </summary>
    public class FilesystemClient
    {
        /// <summary>
        /// The response code a callback gets when the operation succeeded
        /// </summary>
        public const int ERROR_SUCCESS = (int)ErrorCode.NoError;

        /// <summary>
        /// Filesystem client constructor using empty credentials
        /// </summary>
        /// <param name="factory">Webrequest factory.  Defaults to System.Net.WebRequest.Create</param>
        public FilesystemClient(WebRequestFactoryFunction factory)
            : this(factory, string.Empty, string.Empty)
        {
        }

        /// <summary>
        /// Filesystem client constructor
        /// </summary>
        /// <param name="factory">Webrequest factory.  Defaults to System.Net.WebRequest.Create</param>
        /// <param name="username">The username to use when performing WebRequests</param>
        /// <param name="password">The password to use when performing WebRequests</param>
        public FilesystemClient(WebRequestFactoryFunction factory, string username, string password)
        {
            this._username = username;
            this._password = password;
            // If no custom factory function is specified, use
            // the standard .NET web request API.
            if (factory != null)
            {
                this._webRequestFactory = factory;
            }
            else
            {
                this._webRequestFactory = new WebRequestFactoryFunction(System.Net.WebRequest.Create);
            }
        }

        /// <summary>
        /// Uploads the file asynchronously.
        /// It returns immediately and when the operation has completed
        /// the callback is passed the result code as well as the argument
        /// passed to this function for state.  The Request will be async
        /// just like the reads and writes to the files on the server.  This 
        /// version will make sure to close the fileStream before calling the callback.
        /// </summary>
        /// <param name="file">File to upload</param>
        /// <param name="httpScheme">The scheme, http or https to be used</param>
        /// <param name="destinationIP">The Destination IP, i.e. localhost to upload the file to</param>
        /// <param name="destinationPath">The destination directory to save the file in</param>
        /// <param name="callback">Callback called when the operation has completed</param>
        public void UploadFileAsync(FileInfo file, string httpScheme, string destinationIP, string destinationPath, FilesystemClient.Callback callback)
        {
            this.UploadFileAsync(file, httpScheme, destinationIP, destinationPath, callback, null);
        }

        /// <summary>
        /// Uploads the file asynchronously.
        /// It returns immediately and when the operation has completed
        /// the callback is passed the result code as well as the argument
        /// passed to this function for state.  The Request will be async
        /// just like the reads and writes to the files on the server.  This 
        /// version will make sure to close the fileStream before calling the callback.
        /// </summary>
        /// <param name="file">File to upload</param>
        /// <param name="httpScheme">The scheme, http or https to be used</param>
        /// <param name="destinationIP">The Destination IP, i.e. localhost to upload the file to</param>
        /// <param name="destinationPath">The destination directory to save the file in</param>
        /// <param name="callback">Callback called when the operation has completed</param>
        /// <param name="state">Extra state that gets passed to the callback function</param>
        public void UploadFileAsync(FileInfo file, string httpScheme, string destinationIP, string destinationPath, FilesystemClient.Callback callback, object state)
        {
            // OpenRead runs synchronously on the caller's thread, so a missing or locked file
            // throws here rather than being reported through the callback.
            FileStream fileStream = file.OpenRead();
            // The file name is appended to the directory with a single '/'. For example, "/Data"
            // and "mydata.dat" become "/Data/mydata.dat". A destinationPath that already ends in
            // '/' therefore yields a doubled slash. The stream opened here is owned by the upload
            // from this point and is closed in UploadFileRequestCallback.
            this.UploadFileAsync(fileStream, httpScheme, destinationIP, destinationPath + '/' + file.Name, callback, state);
        }

        /// <summary>
        /// Uploads the filestream asynchronously.
        /// It returns immediately and when the operation has completed
        /// the callback is passed the result code as well as the argument
        /// passed to this function for state.  The Request will be async
        /// just like the reads and writes to the files on the server.  This 
        /// version will make sure to close the fileStream before calling the callback.
        /// </summary>
        /// <param name="fileStream">Stream of the file to upload</param>
        /// <param name="httpScheme">The scheme, http or https to be used</param>
        /// <param name="destinationIP">The Destination IP, i.e. localhost to upload the file to</param>
        /// <param name="destinationPath">The full destination path and name to save the file as</param>
        /// <param name="callback">Callback called when the operation has completed</param>
        public void UploadFileAsync(Stream fileStream, string httpScheme, string destinationIP, string destinationPath, FilesystemClient.Callback callback)
        {
            this.UploadFileAsync(fileStream, httpScheme, destinationIP, destinationPath, callback, null);
        }

        /// <summary>
        /// Uploads the filestream asynchronously.
        /// It returns immediately and when the operation has completed
        /// the callback is passed the result code as well as the argument
        /// passed to this function for state.  The Request will be async
        /// just like the reads and writes to the files on the server.  This 
        /// version will make sure to close the fileStream before calling the callback.
        /// </summary>
        /// <param name="fileStream">Stream of the file to upload</param>
        /// <param name="httpScheme">The scheme, http or https to be used</param>
        /// <param name="destinationIP">The Destination IP, i.e. localhost to upload the file to</param>
        /// <param name="destinationPath">The full destination path and name to save the file as</param>
        /// <param name="callback">Callback called when the operation has completed</param>
        /// <param name="state">Extra state that gets passed to the callback function</param>
        public void UploadFileAsync(Stream fileStream, string httpScheme, string destinationIP, string destinationPath, FilesystemClient.Callback callback, object state)
        {
            string sUri = httpScheme + destinationIP + destinationPath;
            Uri uri = new Uri(sUri);

            WebRequest webRequest = this._webRequestFactory.Invoke(uri);

            webRequest.UseDefaultCredentials = false;
            webRequest.Credentials = new NetworkCredential(this._username, this._password);

            webRequest.Method = "PUT";

            UploadCallbackStatus status = new UploadCallbackStatus();
            status.DataStream = fileStream;
            status.DoneCallback = callback;
            status.UserState = state;
            status.Request = webRequest;

            status.Request.BeginGetRequestStream(UploadFileRequestCallback, status);
        }

        /// <summary>
        /// A BeginGetRequestStream was started.  Writes the file data to the
        /// request stream and then starts getting the response.
        /// </summary>
        /// <param name="result">
        /// The async result holding the upload status object.
        /// </param>
        private static void UploadFileRequestCallback(IAsyncResult result)
        {
            UploadCallbackStatus status = (UploadCallbackStatus)result.AsyncState;

            Stream webStream = null;

            try
            {
                webStream = status.Request.EndGetRequestStream(result);

                // write the file data to the request stream
                CopyStream(status.DataStream, webStream);

                // The request body must be closed before BeginGetResponse is called, because the
                // request is only complete once its stream is closed.
                webStream.Close();

                // now move onto the next phase of the PUT.
                status.Request.BeginGetResponse(FilesystemClient.ResponseCallback, status);
            }
            catch (Exception ex)
            {
                // The request is aborted so that a half-written PUT is not left open when the body
                // copy or EndGetRequestStream fails.
                status.Request.Abort();
                Deployment.Current.Dispatcher.BeginInvoke(
                    status.DoneCallback,
                    ErrorCode.GenericException,
                    "An exception occurred: " + ex.ToString(),
                    null,
                    status.UserState);
            }
            finally
            {
                // close the file
                status.DataStream.Close();
                if (webStream != null)
                {
                    webStream.Close();
                }
            }
        }

        /// <summary>
        /// The callback function for the filesystem client.
        /// </summary>
        /// <param name="responseCode">
        /// Response code.  See enum ErrorCode, otherwise an HTTP status code
        /// </param>
        /// <param name="errorString">Error string if any.</param>
        /// <param name="response">Response if any</param>
        /// <param name="state">State object (user can use for any purpose).</param>
        public delegate void Callback(int responseCode, string errorString, Stream response, object state);

        /// <summary>
        /// Downloads the desired remote path. This does
        /// not block but rather begins to download the file and the callback
        /// will be called when the command has completed.
        /// </summary>
        /// <param name="httpScheme">http or https</param>
        /// <param name="destinationIP">The Destination IP, i.e. localhost to download the file from</param>
        /// <param name="remotePath">the remote path of the file to download, i.e.
        /// /CompactRIO/Target/Data/mydata.dat</param>
        /// <param name="callback">Callback called when the operation has completed</param>
        public void DownloadFileAsync(string httpScheme, string destinationIP, string remotePath, FilesystemClient.Callback callback)
        {
            this.DownloadFileAsync(httpScheme, destinationIP, remotePath, callback, null);
        }

        /// <summary>
        /// Downloads the desired remote path. This does
        /// not block but rather begins to download the file and the callback
        /// will be called when the command has completed.
        /// </summary>
        /// <param name="httpScheme">http or https</param>
        /// <param name="destinationIP">The Destination IP, i.e. localhost to download the file from</param>
        /// <param name="remotePath">the remote path of the file to download, i.e.
        /// /CompactRIO/Target/Data/mydata.dat</param>
        /// <param name="callback">Callback called when the operation has completed</param>
        /// <param name="state">Extra state that gets passed to the callback function</param>
        public void DownloadFileAsync(string httpScheme, string destinationIP, string remotePath, FilesystemClient.Callback callback, object state)
        {
            KickoffRequest(httpScheme, destinationIP, "GET", remotePath, null, callback, state);
        }

        /// <summary>
        /// Lists the contents of the directory with a depth of 1.
        /// This can be used to get the list of files in a directory as well as directories
        /// in a directory.  This does not block and when the command has completed
        /// the callback function will be called.
        /// </summary>
        /// <param name="httpScheme">http or https</param>
        /// <param name="destinationIP">The Destination IP, i.e. localhost</param>
        /// <param name="remotePath">Remote path string reference, i.e.
        /// /CompactRIO/Target/Data</param>
        /// <param name="callback">Callback called when the operation has completed</param>
        public void DirectoryListAsync(string httpScheme, string destinationIP, string remotePath, FilesystemClient.Callback callback)
        {
            this.DirectoryListAsync(httpScheme, destinationIP, remotePath, callback, null);
        }

        /// <summary>
        /// Lists the contents of the directory with a depth of 1.
        /// This can be used to get the list of files in a directory as well as directories
        /// in a directory.  This does not block and when the command has completed
        /// the callback function will be called.
        /// </summary>
        /// <param name="httpScheme">http or https</param>
        /// <param name="destinationIP">The Destination IP, i.e. localhost</param>
        /// <param name="remotePath">Remote path string reference, i.e.
        /// /CompactRIO/Target/Data</param>
        /// <param name="callback">Callback called when the operation has completed</param>
        /// <param name="state">Extra state that gets passed to the callback function</param>
        public void DirectoryListAsync(string httpScheme, string destinationIP, string remotePath, FilesystemClient.Callback callback, object state)
        {
            Dictionary<string, string> headers = new Dictionary<string, string>();
            // Depth 1 limits PROPFIND to the directory itself and its immediate children. Without
            // this header a server may apply its default depth, which can be deeper.
            headers.Add("Depth", "1");
            KickoffRequest(httpScheme, destinationIP, "PROPFIND", remotePath, headers, callback, state);
        }

        /// <summary>
        /// Deletes the file specified. This does not block and when the command has completed
        /// the callback function will be called.
        /// </summary>
        /// <param name="httpScheme">http or https</param>
        /// <param name="destinationIP">The Destination IP, i.e. localhost</param>
        /// <param name="remotePath">Remote path string reference, i.e.
        /// /CompactRIO/Target/Data/mydata.dat</param>
        /// <param name="callback">Callback called when the operation has completed</param>
        /// <param name="state">Extra state that gets passed to the callback function</param>
        public void DeleteFileAsync(string httpScheme, string destinationIP, string remotePath, FilesystemClient.Callback callback, object state)
        {
            KickoffRequest(httpScheme, destinationIP, "DELETE", remotePath, null, callback, state);
        }

        /// <summary>
        /// Deletes the files specified one after another. This does not block and when the command has completed
        /// the callback function will be called.
        /// </summary>
        /// <param name="httpScheme">http or https</param>
        /// <param name="destinationIP">The Destination IP, i.e. localhost</param>
        /// <param name="remotePaths">Remote path string references, i.e.
        /// /CompactRIO/Target/Data/mydata.dat</param>
        /// <param name="callback">Callback called when the operation has completed</param>
        /// <param name="state">Extra state that gets passed to the callback function</param>
        public void DeleteFilesAsync(string httpScheme, string destinationIP, string[] remotePaths, FilesystemClient.Callback callback, object state)
        {
            // if there is only one then just do the desired operation
            if (remotePaths.Length == 1)
            {
                this.DeleteFileAsync(httpScheme, destinationIP, remotePaths[0], callback, state);
                return;
            }

            // setup the callbackmanager
            IntermediateCallbackInfo info = new IntermediateCallbackInfo();

            info.Index = 0;
            info.HttpScheme = httpScheme;
            info.DestinationIP = destinationIP;
            info.RemotePaths = remotePaths;
            info.DoneCallback = callback;
            info.DoneState = state;

            // step 1 is to call the first one and specify the check manager as the callback
            this.DeleteFileAsync(info.HttpScheme, info.DestinationIP, info.RemotePaths[info.Index], this.DeleteFilesAsyncCallback, info);
        }

        /// <summary>
        /// This function is used as a callback function to keep track of the multiple file delete.
        /// Checks to see if there has been any error and then either delete the next file, or calls
        /// the original callback function that was passed to the DeleteFilesAsync
        /// </summary>
        /// <param name="errorCode">Error code</param>
        /// <param name="errorString">Error string</param>
        /// <param name="response">Response stream</param>
        /// <param name="state">Callback state</param>
        private void DeleteFilesAsyncCallback(int errorCode, string errorString, Stream response, object state)
        {
            // The state here is always the IntermediateCallbackInfo passed by DeleteFilesAsync or
            // by this method itself.
            IntermediateCallbackInfo info = state as IntermediateCallbackInfo;

            // The first failure stops the chain. Paths after the failing index are never
            // attempted, and earlier deletes are not undone.
            if (errorCode != ERROR_SUCCESS)
            {
                Deployment.Current.Dispatcher.BeginInvoke(
                    info.DoneCallback,
                    errorCode,
                    errorString,
                    null,
                    info.DoneState);
                return;
            }

            // Index is advanced only after a success has been confirmed, so it always names the
            // path of the request currently in flight.
            info.Index++;

            // we have to do two kickoffs here.  One to make sure that we call the original
            // callback within the client and one to set the callback to be the callback of this
            // object so that we can loop again
            if (info.Index >= (info.RemotePaths.Length - 1))
            {
                this.DeleteFileAsync(info.HttpScheme, info.DestinationIP, info.RemotePaths[info.Index], info.DoneCallback, info.DoneState);
                return;
            }

            this.DeleteFileAsync(info.HttpScheme, info.DestinationIP, info.RemotePaths[info.Index], this.DeleteFilesAsyncCallback, info);
        }

        /// <summary>
        /// Creates the specified directory. This does not block and when the command has completed
        /// the callback function will be called.
        /// </summary>
        /// <param name="httpScheme">http or https</param>
        /// <param name="destinationIP">The Destination IP, i.e. localhost</param>
        /// <param name="remotePath">Remote path string reference, i.e.
        /// /CompactRIO/Target/SubDir</param>
        /// <param name="callback">Callback called when the operation has completed</param>
        public void CreateDirAsync(string httpScheme, string destinationIP, string remotePath, FilesystemClient.Callback callback)
        {
            this.CreateDirAsync(httpScheme, destinationIP, remotePath, callback, null);
        }

        /// <summary>
        /// Creates the specified directory. This does not block and when the command has completed
        /// the callback function will be called.
        /// </summary>
        /// <param name="httpScheme">http or https</param>
        /// <param name="destinationIP">The Destination IP, i.e. localhost</param>
        /// <param name="remotePath">Remote path string reference, i.e.
        /// /CompactRIO/Target/SubDir</param>
        /// <param name="callback">Callback called when the operation has completed</param>
        /// <param name="state">Extra state that gets passed to the callback function</param>
        public void CreateDirAsync(string httpScheme, string destinationIP, string remotePath, FilesystemClient.Callback callback, object state)
        {
            KickoffRequest(httpScheme, destinationIP, "MKCOL", remotePath, null, callback, state);
        }

        /// <summary>
        /// Moves the specified file to it's destination. This does not block and when the command has completed
        /// the callback function will be called.
        /// </summary>
        /// <param name="httpScheme">The scheme, http or https to be used</param>
        /// <param name="destinationIP">The Destination IP, i.e. localhost</param>
        /// <param name="sourcePath">Remote path string reference for the source file to move, i.e.
        /// /CompactRIO/Target/SubDir/mydata.dat</param>
        /// <param name="destinationPath">Remote path string reference for the destination path, i.e.
        /// /CompactRIO/Target/NewDir/mydata.dat</param>
        /// <param name="callback">Callback called when the operation has completed</param>
        public void MoveFileAsync(string httpScheme, string destinationIP, string sourcePath, string destinationPath, FilesystemClient.Callback callback)
        {
            this.MoveFileAsync(httpScheme, destinationIP, sourcePath, destinationPath, callback, null);
        }

        /// <summary>
        /// Moves the specified file to it's destination. This does not block and when the command has completed
        /// the callback function will be called.
        /// </summary>
        /// <param name="httpScheme">The scheme, http or https to be used</param>
        /// <param name="destinationIP">The Destination IP, i.e. localhost</param>
        /// <param name="sourcePath">Remote path string reference for the source file to move, i.e.
        /// /CompactRIO/Target/SubDir/mydata.dat</param>
        /// <param name="destinationPath">Remote path string reference for the destination path, i.e.
        /// /CompactRIO/Target/NewDir/mydata.dat</param>
        /// <param name="callback">Callback called when the operation has completed</param>
        /// <param name="state">Extra state that gets passed to the callback function</param>
        public void MoveFileAsync(string httpScheme, string destinationIP, string sourcePath, string destinationPath, FilesystemClient.Callback callback, object state)
        {
            Dictionary<string, string> headers = new Dictionary<string, string>();
            headers.Add("Destination", httpScheme + destinationIP + destinationPath);
            KickoffRequest(httpScheme, destinationIP, "MOVE", sourcePath, headers, callback, state);
        }

        /// <summary>
        /// Moves the specified files to their destination. This does not block and when the command has completed
        /// the callback function will be called.
        /// </summary>
        /// <param name="httpScheme">The scheme, http or https to be used</param>
        /// <param name="destinationIP">The Destination IP, i.e. localhost</param>
        /// <param name="sourcePaths">Remote path string reference for the source files to move, i.e.
        /// /CompactRIO/Target/SubDir/mydata.dat</param>
        /// <param name="destinationPaths">Remote path string reference for the destination paths, i.e.
        /// /CompactRIO/Target/NewDir/mydata.dat</param>
        /// <param name="callback">Callback called when the operation has completed</param>
        public void MoveFilesAsync(string httpScheme, string destinationIP, string[] sourcePaths, string[] destinationPaths, FilesystemClient.Callback callback)
        {
            this.MoveFilesAsync(httpScheme, destinationIP, sourcePaths, destinationPaths, callback, null);
        }

        /// <summary>
        /// Moves the specified files to their destination. This does not block and when the command has completed
        /// the callback function will be called.
        /// </summary>
        /// <param name="httpScheme">The scheme, http or https to be used</param>
        /// <param name="destinationIP">The Destination IP, i.e. localhost</param>
        /// <param name="sourcePaths">Remote path string reference for the source files to move, i.e.
        /// /CompactRIO/Target/SubDir/mydata.dat</param>
        /// <param name="destinationPaths">Remote path string reference for the destination paths, i.e.
        /// /CompactRIO/Target/NewDir/mydata.dat</param>
        /// <param name="callback">Callback called when the operation has completed</param>
        /// <param name="state">Extra state that gets passed to the callback function</param>
        public void MoveFilesAsync(string httpScheme, string destinationIP, string[] sourcePaths, string[] destinationPaths, FilesystemClient.Callback callback, object state)
        {
            // if there is only one then just do the desired operation
            if (Math.Min(sourcePaths.Length, destinationPaths.Length) == 1)
            {
                this.MoveFileAsync(httpScheme, destinationIP, sourcePaths[0], destinationPaths[0], callback, state);
                return;
            }

            // setup the callbackmanager
            IntermediateCallbackInfo info = new IntermediateCallbackInfo();

            info.Index = 0;
            info.HttpScheme = httpScheme;
            info.DestinationIP = destinationIP;
            info.SourcePaths = sourcePaths;
            // For move and copy operations, RemotePaths holds the destinations, and SourcePaths
            // holds the files being moved or copied.
            info.RemotePaths = destinationPaths;
            info.DoneCallback = callback;
            info.DoneState = state;

            // step 1 is to call the first one and specify the check manager as the callback
            this.MoveFileAsync(info.HttpScheme, info.DestinationIP, info.SourcePaths[info.Index], info.RemotePaths[info.Index], this.MoveFilesAsyncCallback, info);
        }

        /// <summary>
        /// This function is used as a callback function to keep track of the multiple file move.
        /// Checks to see if there has been any error and then either move the next file, or calls
        /// the original callback function that was passed to the MoveFilesAsync
        /// </summary>
        /// <param name="errorCode">Error code</param>
        /// <param name="errorString">Error string</param>
        /// <param name="response">Response stream</param>
        /// <param name="state">Callback state</param>
        private void MoveFilesAsyncCallback(int errorCode, string errorString, Stream response, object state)
        {
            // The state here always comes from MoveFilesAsync or from this method itself, carrying
            // the source paths and destination paths as paired arrays.
            IntermediateCallbackInfo info = state as IntermediateCallbackInfo;

            // The first failed move ends the sequence. Files already moved stay at their
            // destinations, and later pairs are not attempted.
            if (errorCode != ERROR_SUCCESS)
            {
                Deployment.Current.Dispatcher.BeginInvoke(
                    info.DoneCallback,
                    errorCode,
                    errorString,
                    null,
                    info.DoneState);
                return;
            }

            info.Index++;

            // we have to do two kickoffs here.  One to make sure that we call the original
            // callback within the client and one to set the callback to be the callback of this
            // object so that we can loop again
            if (info.Index >= (Math.Min(info.SourcePaths.Length, info.RemotePaths.Length) - 1))
            {
                this.MoveFileAsync(info.HttpScheme, info.DestinationIP, info.SourcePaths[info.Index], info.RemotePaths[info.Index], info.DoneCallback, info.DoneState);
                return;
            }

            this.MoveFileAsync(info.HttpScheme, info.DestinationIP, info.SourcePaths[info.Index], info.RemotePaths[info.Index], this.MoveFilesAsyncCallback, info);
        }

        /// <summary>
        /// Copy the specified file to its destination. This does not block and when the command has completed
        /// the callback function will be called.
        /// </summary>
        /// <param name="httpScheme">http or https</param>
        /// <param name="destinationIP">The Destination IP, i.e. localhost</param>
        /// <param name="sourcePath">Remote path string reference for the file to copy, i.e.
        /// /CompactRIO/Target/SubDir/mydata.dat</param>
        /// <param name="destinationPath">Remote path string reference for the destination to copy to, i.e.
        /// /CompactRIO/Target/Data/mydata.dat</param>
        /// <param name="callback">Callback called when the operation has completed</param>
        public void CopyFileAsync(string httpScheme, string destinationIP, string sourcePath, string destinationPath, FilesystemClient.Callback callback)
        {
            this.CopyFileAsync(httpScheme, destinationIP, sourcePath, destinationPath, callback, null);
        }

        /// <summary>
        /// Copy the specified file to its destination. This does not block and when the command has completed
        /// the callback function will be called.
        /// </summary>
        /// <param name="httpScheme">http or https</param>
        /// <param name="destinationIP">The Destination IP, i.e. localhost</param>
        /// <param name="sourcePath">Remote path string reference for the file to copy, i.e.
        /// /CompactRIO/Target/SubDir/mydata.dat</param>
        /// <param name="destinationPath">Remote path string reference for the destination to copy to, i.e.
        /// /CompactRIO/Target/Data/mydata.dat</param>
        /// <param name="callback">Callback called when the operation has completed</param>
        /// <param name="state">Extra state that gets passed to the callback function</param>
        public void CopyFileAsync(string httpScheme, string destinationIP, string sourcePath, string destinationPath, FilesystemClient.Callback callback, object state)
        {
            Dictionary<string, string> headers = new Dictionary<string, string>();
            // As for MOVE, the Destination header must be an absolute URI, so it is assembled from
            // the scheme, host and destination path.
            headers.Add("Destination", httpScheme + destinationIP + destinationPath);
            KickoffRequest(httpScheme, destinationIP, "COPY", sourcePath, headers, callback, state);
        }

        /// <summary>
        /// Copy the specified files to their destination. This does not block and when the command has completed
        /// the callback function will be called.
        /// </summary>
        /// <param name="httpScheme">http or https</param>
        /// <param name="destinationIP">The Destination IP, i.e. localhost</param>
        /// <param name="sourcePaths">Remote path string references for the files to copy, i.e.
        /// /CompactRIO/Target/SubDir/mydata.dat</param>
        /// <param name="destinationPaths">Remote path string references for the destinations to copy to, i.e.
        /// /CompactRIO/Target/Data/mydata.dat</param>
        /// <param name="callback">Callback called when the operation has completed</param>
        public void CopyFilesAsync(string httpScheme, string destinationIP, string[] sourcePaths, string[] destinationPaths, FilesystemClient.Callback callback)
        {
            this.CopyFilesAsync(httpScheme, destinationIP, sourcePaths, destinationPaths, callback, null);
        }

        /// <summary>
        /// Copy the specified files to their destination. This does not block and when the command has completed
        /// the callback function will be called.
        /// </summary>
        /// <param name="httpScheme">http or https</param>
        /// <param name="destinationIP">The Destination IP, i.e. localhost</param>
        /// <param name="sourcePaths">Remote path string references for the files to copy, i.e.
        /// /CompactRIO/Target/SubDir/mydata.dat</param>
        /// <param name="destinationPaths">Remote path string references for the destinations to copy to, i.e.
        /// /CompactRIO/Target/Data/mydata.dat</param>
        /// <param name="callback">Callback called when the operation has completed</param>
        /// <param name="state">Extra state that gets passed to the callback function</param>
        public void CopyFilesAsync(string httpScheme, string destinationIP, string[] sourcePaths, string[] destinationPaths, FilesystemClient.Callback callback, object state)
        {
            // if there is only one then just do the desired operation
            if (Math.Min(sourcePaths.Length, destinationPaths.Length) == 1)
            {
                this.CopyFileAsync(httpScheme, destinationIP, sourcePaths[0], destinationPaths[0], callback, state);
                return;
            }

            // setup the callbackmanager
            IntermediateCallbackInfo info = new IntermediateCallbackInfo();

            info.Index = 0;
            info.HttpScheme = httpScheme;
            info.DestinationIP = destinationIP;
            info.SourcePaths = sourcePaths;
            info.RemotePaths = destinationPaths;
            info.DoneCallback = callback;
            info.DoneState = state;

            // step 1 is to call the first one and specify the check manager as the callback
            this.CopyFileAsync(info.HttpScheme, info.DestinationIP, info.SourcePaths[info.Index], info.RemotePaths[info.Index], this.CopyFilesAsyncCallback, info);
        }

        /// <summary>
        /// This function is used as a callback function to keep track of the multiple file copies.
        /// Checks to see if there has been any error and then either copy the next file, or calls
        /// the original callback function that was passed to the CopyFilesAsync
        /// </summary>
        /// <param name="errorCode">Error code</param>
        /// <param name="errorString">Error string</param>
        /// <param name="response">Response stream</param>
        /// <param name="state">Callback state</param>
        private void CopyFilesAsyncCallback(int errorCode, string errorString, Stream response, object state)
        {
            // The state here always comes from CopyFilesAsync or from this method itself.
            // SourcePaths holds the copy sources, and RemotePaths holds the copy destinations.
            IntermediateCallbackInfo info = state as IntermediateCallbackInfo;

            // Copies stop at the first error. Files copied before it remain on the server.
            if (errorCode != ERROR_SUCCESS)
            {
                Deployment.Current.Dispatcher.BeginInvoke(
                    info.DoneCallback,
                    errorCode,
                    errorString,
                    null,
                    info.DoneState);
                return;
            }

            info.Index++;

            // we have to do two kickoffs here.  One to make sure that we call the original
            // callback within the client and one to set the callback to be the callback of this
            // object so that we can loop again
            if (info.Index >= (Math.Min(info.SourcePaths.Length, info.RemotePaths.Length) - 1))
            {
                this.CopyFileAsync(info.HttpScheme, info.DestinationIP, info.SourcePaths[info.Index], info.RemotePaths[info.Index], info.DoneCallback, info.DoneState);
                return;
            }

            this.CopyFileAsync(info.HttpScheme, info.DestinationIP, info.SourcePaths[info.Index], info.RemotePaths[info.Index], this.CopyFilesAsyncCallback, info);
        }

        /// <summary>
        /// Touch the specified file. This does not block and when the command has completed
        /// the callback function will be called.
        /// </summary>
        /// <param name="httpScheme">http or https</param>
        /// <param name="destinationIP">The Destination IP, i.e. localhost</param>
        /// <param name="remotePath">Remote path string reference for the file to touch, i.e.
        /// /CompactRIO/Target/Data/mydata.dat</param>
        /// <param name="callback">Callback called when the operation has completed</param>
        public void TouchFileAsync(string httpScheme, string destinationIP, string remotePath, FilesystemClient.Callback callback)
        {
            this.TouchFileAsync(httpScheme, destinationIP, remotePath, callback, null);
        }

        /// <summary>
        /// Touch the specified file. This does not block and when the command has completed
        /// the callback function will be called.
        /// </summary>
        /// <param name="httpScheme">http or https</param>
        /// <param name="destinationIP">The Destination IP, i.e. localhost</param>
        /// <param name="remotePath">Remote path string reference for the file to touch, i.e.
        /// /CompactRIO/Target/Data/mydata.dat</param>
        /// <param name="callback">Callback called when the operation has completed</param>
        /// <param name="state">Extra state that gets passed to the callback function</param>
        public void TouchFileAsync(string httpScheme, string destinationIP, string remotePath, FilesystemClient.Callback callback, object state)
        {
            // A PUT with no body is sent here. Unlike UploadFileAsync, no request stream is
            // written, so the request goes straight to BeginGetResponse.
            KickoffRequest(httpScheme, destinationIP, "PUT", remotePath, null, callback, state);
        }

        /// <summary>
        /// Sets up and kicks off the HTTP web request.
        /// </summary>
        /// <param name="httpScheme">http or https</param>
        /// <param name="destinationIP">The Destination IP, i.e. localhost</param>
        /// <param name="remotePath">Remote path string reference for the request, i.e.
        /// /CompactRIO/Target/Data/mydata.dat</param>
        /// <param name="action">The action to take, this is the HTTP Method to use</param>
        /// <param name="headers">The headers if used</param>
        /// <param name="callback">Callback called when the operation has completed</param>
        /// <param name="state">Extra state that gets passed to the callback function</param>
        private void KickoffRequest(string httpScheme, string destinationIP, string action, string remotePath, Dictionary<string, string> headers, FilesystemClient.Callback callback, object state)
        {
            string sUri = httpScheme + destinationIP + remotePath;
            Uri uri = new Uri(sUri);

            WebRequest webRequest = this._webRequestFactory.Invoke(uri);

            webRequest.UseDefaultCredentials = false;
            // Credentials are set explicitly on every request and default credentials are turned
            // off, so only the username and password given to the constructor are ever offered.
            webRequest.Credentials = new NetworkCredential(this._username, this._password);

            webRequest.Method = action;

            // if headers is not null, set them up on the webRequest
            if (headers != null)
            {
                foreach (KeyValuePair<string, string> element in headers)
                {
                    // The indexer assignment replaces any value already set for the same header
                    // name instead of adding a second one.
                    webRequest.Headers[element.Key] = element.Value;
                }
            }

            CallbackStatus status = new CallbackStatus();
            status.DoneCallback = callback;
            status.Request = webRequest;
            status.UserState = state;

            status.Request.BeginGetResponse(ResponseCallback, status);
        }

        /// <summary>
        /// There was a BeginGetResponse that was started.  Gets the response
        /// out and passes it to the done callback.
        /// </summary>
        /// <param name="result">
        /// The async result holding the callback status object.
        /// </param>
        private static void ResponseCallback(IAsyncResult result)
        {
            CallbackStatus status = (CallbackStatus)result.AsyncState;

            HttpWebResponse webResponse = null;

            try
            {
                webResponse = (HttpWebResponse)status.Request.EndGetResponse(result);

                // Read the whole response stream into memory so that it can be
                // handed to the callback after the response has been closed.
                Stream stream = new MemoryStream((int)Math.Min(Math.Max(200, webResponse.ContentLength), Int32.MaxValue));

                CopyStream(webResponse.GetResponseStream(), stream);

                // The stream is rewound so the callback reads from the first byte rather than from
                // the end left by CopyStream. The callback owns this MemoryStream and it stays
                // readable after webResponse is closed in the finally block.
                stream.Seek(0, SeekOrigin.Begin);
                // Every result is posted through the dispatcher, so callbacks always run on the UI
                // thread, not on the network thread that completed the request. The response
                // stream is passed only on success; on every error path it is null.
                Deployment.Current.Dispatcher.BeginInvoke(
                    status.DoneCallback,
                    (int)FilesystemClient.ErrorCode.NoError,
                    "No error.",
                    stream,
                    status.UserState);
            }
            catch (WebException exc)
            {
                // A WebException that carries an HTTP response is reported with the HTTP status
                // code as the response code, for example 404 with the text "404 Not Found". A
                // WebException without a response, such as a failed connection, is reported as
                // GenericException (-1). So a callback sees 0 for success, -1 for a client-side
                // failure, or a positive HTTP status.
                HttpWebResponse webResp = exc.Response as HttpWebResponse;
                if (webResp == null)
                {
                    Deployment.Current.Dispatcher.BeginInvoke(
                        status.DoneCallback,
                        (int)FilesystemClient.ErrorCode.GenericException,
                        "An exception occurred: " + exc.ToString(),
                        null,
                        status.UserState);
                    return;
                }

                Deployment.Current.Dispatcher.BeginInvoke(
                    status.DoneCallback,
                    (int)webResp.StatusCode,
                    (int)webResp.StatusCode + " " + webResp.StatusDescription,
                    null,
                    status.UserState);
                // The error response was read for its status alone, so it is closed here.
                webResp.Close();
            }
            catch (Exception ex)
            {
                // Any non-web failure, such as a read error while copying the body, aborts the
                // request before the error is reported.
                status.Request.Abort();
                Deployment.Current.Dispatcher.BeginInvoke(
                    status.DoneCallback,
                    (int)FilesystemClient.ErrorCode.GenericException,
                    "An exception occurred: " + ex.ToString(),
                    null,
                    status.UserState);
            }
            finally
            {
                if (webResponse != null)
                {
                    // The response is closed on every path. The callback never sees it directly,
                    // only the in-memory copy made above.
                    webResponse.Close();
                }
            }
        }

        /// <summary>
        /// Copies data from one stream to another.
        /// </summary>
        /// <param name="from">
        /// Source steam
        /// </param>
        /// <param name="to">
        /// Destination stream
        /// </param>
        private static void CopyStream(Stream from, Stream to)
        {
            byte[] Buf = new byte[FilesystemClient.BufLength];
            int read;

            // Read returns 0 only at the end of the stream. Each chunk is at most BufLength (4096)
            // bytes, and only the bytes actually read are written, so a short final read is not
            // padded.
            while ((read = from.Read(Buf, 0, FilesystemClient.BufLength)) > 0)
            {
                to.Write(Buf, 0, read);
            }
        }

        /// <summary>
        /// Access to any web request given the URI
        /// </summary>
        /// <param name="uri">A URI</param>
        /// <returns>A web request, or null if the URI cannot be
        /// used to create the web request.</returns>
        public delegate WebRequest WebRequestFactoryFunction(Uri uri);

        #region Private
        /// <summary>
        /// This is the chunk size used by CopyStream for both upload bodies and downloaded
        /// responses.
        /// </summary>
        private const int BufLength = 4096;
        private string _username;
        private string _password;
        // function for creating the web requests
        private WebRequestFactoryFunction _webRequestFactory;

        /// <summary>
        /// Used for the response callback to keep track of the web requests
        /// and include any extra callback state that needs to make it back to the callback
        /// </summary>
        private class CallbackStatus
        {
            /// <summary>
            /// The current webrequest
            /// </summary>
            public WebRequest Request;

            /// <summary>
            /// The callback to call when all is said and done
            /// </summary>
            public Callback DoneCallback;

            /// <summary>
            /// User state to pass back to the done callback
            /// </summary>
            public object UserState;
        }

        /// <summary>
        /// Used when multiple files are being deleted, moved or copied.
        /// This will keep track of which file is being handled
        /// </summary>
        private class IntermediateCallbackInfo
        {
            /// <summary>
            /// Index of which file to handle
            /// </summary>
            public int Index;

            /// <summary>
            /// HTTP Scheme http or https
            /// </summary>
            public string HttpScheme;

            /// <summary>
            /// Destination ip
            /// </summary>
            public string DestinationIP;

            /// <summary>
            /// Array of source paths to use when multiple files are available
            /// </summary>
            public string[] SourcePaths;

            /// <summary>
            /// Array of remote paths to use when multiple files are available
            /// </summary>
            public string[] RemotePaths;

            /// <summary>
            /// The original callback specified by the user of the api
            /// </summary>
            public Callback DoneCallback;

            /// <summary>
            /// State passed in by the user of the api
            /// </summary>
            public object DoneState;
        }

        /// <summary>
        /// Used for the Upload methods
        /// </summary>
        private class UploadCallbackStatus : CallbackStatus
        {
            /// <summary>
            /// DataStream to use
            /// </summary>
            public Stream DataStream;
        }

        /// <summary>
        /// Fileserver error codes plus http error codes plus our own codes
        /// </summary>
        public enum ErrorCode
        {
            /// <summary>
            /// No error
            /// </summary>
            NoError = 0,
            /// <summary>
            /// Generic exception
            /// </summary>
            GenericException = -1,
        }
        #endregion
    }
}
