/*
 * Downloads files from a directory on an SFTP server into a local folder and exposes this as a COM
 * object. DownloadAllFiles clears earlier results, checks the local folder and account, opens a
 * session through base-class helpers, lists the remote directory with a wildcard filter, and then
 * downloads the entries one at a time. Names of downloaded files build up in a "|"-delimited list,
 * while errors and alerts are gathered in local lists and stored on the object when the loop
 * finishes normally. SFTPServiceFunctions turns a caught exception into a critical CommonError on
 * the object, and LoggerSFTPSink sends the SFTP library's trace output to the debug log.
 */
using ComponentPro.Diagnostics;
using ComponentPro.IO;
using ComponentPro.Net;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using Brirero.Parcel.PelsaTro.COM;

namespace Brirero.Parcel.PelsaTro
{
    /// <summary>
    /// With ClassInterfaceType.None, COM clients reach members only through the interfaces the
    /// class implements, not through a generated class interface.
    /// </summary>
    [Guid("55D656BC-2519-4500-A4F9-F580EEDC7869"), ClassInterface(ClassInterfaceType.None), ProgId("PelsaTro.DownloadManifests"), ComVisible(true)]
    public class DownloadManifests : ManifestsBase, IDHLDownloadManifests, IExtensionLib
    {
        #region Private Fields
        private string _RemoteDirectory = string.Empty;
        private string _RemoteDirectoryFilter = string.Empty;
        private string _DownloadedFileList = string.Empty;
        #endregion

        #region COM Properties
        /// <summary>
        /// Explicit interface member, so COM callers read the base class's _ResultCode as an
        /// unsigned number.
        /// </summary>
        uint IDHLDownloadManifests.ResultCode => (uint)this._ResultCode;
        /// <summary>
        /// The value is trimmed on assignment; a null value throws from Trim.
        /// </summary>
        public string RemoteDirectory { get => _RemoteDirectory; set => _RemoteDirectory = value.Trim(); }
        public string RemoteDirectoryFilter
        {
            get => _RemoteDirectoryFilter;
            // A value is kept only if it has more than two characters and contains a dot, so
            // "*.zip" passes while "*" or "ab" throw. The length is checked before trimming.
            set
            {
                if (value.Length > 2)
                {
                    if (value.Contains(@"."))
                    {
                        _RemoteDirectoryFilter = value.Trim();
                    }
                    else
                    {
                        throw new Exception("Invalid property value for RemoteDirectoryFilter.");
                    }
                }
                else
                {
                    throw new Exception("Invalid property value for RemoteDirectoryFilter.");
                }
            }
        }
        /// <summary>
        /// Read-only; DownloadAllFiles fills it and Reset empties it.
        /// </summary>
        public string DownloadedFileList => _DownloadedFileList;
        #endregion

        #region Constructor and Destructor
        /// <summary>
        /// The shared defaults are set by ManifestsBase; the file lists are delimited by "|".
        /// </summary>
        public DownloadManifests() : base("|")
        {
            // With these defaults, a caller that sets nothing lists only "*.zip" entries in the
            // account's current remote directory.
            this._RemoteDirectoryFilter = "*.zip";
            this._RemoteDirectory = string.Empty;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Clears the downloaded-file list and then runs the shared reset, so each result describes
        /// one call only.
        /// </summary>
        public override void Reset()
        {
            _DownloadedFileList = string.Empty;
            base.Reset();
        }

        /// <summary>
        /// Returns the number of files downloaded, -1 when parameters or the connection fail, and 0
        /// when the listing is empty.
        /// </summary>
        public int DownloadAllFiles()
        {
            _TransLog.Info("PelsaTro.DownloadManifests.DownloadAllFiles");

            // Runs before the checks, so even a call that returns -1 leaves no stale list or
            // result.
            Reset();

            string fileLocal = "";
            string dirServerPathSeparator = "/";
            string fileServerPath = "";
            int nSuccessfulTransfers = 0;
            int nFailedTransfers = 0;
            long nDownloadedFileLength = 0;
            System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();

            System.Collections.Generic.List<CommonAlert> alertList = new System.Collections.Generic.List<CommonAlert>();
            System.Collections.Generic.List<CommonError> errList = new System.Collections.Generic.List<CommonError>();

            #region Parameter Check
            // The local folder is checked for null, then empty, then existence; each failure sets
            // a parameter error and returns before any connection is made.
            if (_LocalDirectory == null)
            {
                SetParameterError("DownloadAllFiles", "Local directory cannot be null.");
                return -1;
            }
            else if (_LocalDirectory == string.Empty)
            {
                SetParameterError("DownloadAllFiles", "Local directory cannot be empty.");
                return -1;
            }
            else if (!Directory.Exists(_LocalDirectory))
            {
                SetParameterError("DownloadAllFiles", "Local directory is missing or invalid.");
                return -1;
            }

            if (!AccountIsSet("DownloadAllFiles"))
            {
                return -1;
            }
            #endregion Parameter Check


            //Start the SFTP client and set some useful stuff
            Sftp client;
            string TransactionID;

            // The return value is ignored. If client creation fails, client is null and the
            // NullReferenceException of Connect is reported at step CONNECT.
            _ = InitializeRequest(out client, out TransactionID);

            // A failed connect or login ends the call with -1; the helper reports the reason.
            if (!ConnectAndAuthenticate(client, TransactionID, "DownloadAllFiles"))
            {
                return -1;
            }

            //Do the file transfers

            //Check to see if there's anything to download
            string serverRoot;
            FileInfoCollection filesToDownload;
            try
            {
                // RemoteDirectory, when given, replaces the account's default folder.
                serverRoot = string.IsNullOrEmpty(_RemoteDirectory) ? client.GetCurrentDirectory() : _RemoteDirectory;
                _TransLog.InfoFormat("Remote Path: {0}", serverRoot);

                // The filter is turned into a wildcard search condition, so only matching names
                // are listed.
                if (!string.IsNullOrEmpty(_RemoteDirectoryFilter))
                {
                    filesToDownload = client.ListDirectory(serverRoot, SearchCondition.Create(_RemoteDirectoryFilter));
                }
                else
                {
                    filesToDownload = client.ListDirectory(serverRoot);
                }
            }
            catch
            {
                // The session is closed before the error goes on to the caller.
                client.Dispose();
                throw;
            }

            if (filesToDownload.Count > 0)
            {
                //We have files to download
                _TransLog.InfoFormat("{0} file(s) available for download.", filesToDownload.Count.ToString());

                // Called once, after the listing and before the first transfer.
                PrepareTransfers(client);

                //Transfer files one at a time
                foreach (SftpFileInfo fileInfo in filesToDownload)
                {
                    // Per-file values are reset so that logs and error reports for this file never
                    // show the previous file's path, size or time.
                    fileLocal = string.Empty;
                    nDownloadedFileLength = 0;
                    stopwatch.Reset();
                    stopwatch.Start();
                    try
                    {
                        // The separator is "/", so the remote path is the root plus the name:
                        // "/out" and "a.zip" give "/out/a.zip".
                        if ((dirServerPathSeparator == "/") || (dirServerPathSeparator == ""))
                        {
                            fileServerPath = serverRoot + "/" + fileInfo.Name;
                        }
                        else
                        {
                            fileServerPath = dirServerPathSeparator + "/" + fileInfo.Name;
                        }
                        fileLocal = _LocalDirectory + Path.DirectorySeparatorChar + fileInfo.Name;
                        // A listed name such as "..\x.zip" under local "C:\in" resolves to
                        // "C:\x.zip" and is rejected. The IOException is handled by the catch
                        // below like any other failed file.
                        if (!IsWithinDirectory(_LocalDirectory, fileLocal))
                        {
                            throw new IOException(string.Format("Remote file name '{0}' resolves outside the local directory.", fileInfo.Name));
                        }

                        _TransLog.InfoFormat("Downloading '{0}' to '{1}'", fileServerPath, fileLocal);
                        // DownloadFile returns the number of bytes written, which decides below
                        // whether the file counts.
                        nDownloadedFileLength = client.DownloadFile(fileServerPath, fileLocal);
                        stopwatch.Stop();

                        //Check file transfer
                        if (nDownloadedFileLength > 0)
                        {
                            // Only byte counts above zero reach this point. A download that
                            // returns zero is counted neither as success nor as failure, and its
                            // name is not added to the list.
                            AlertOnSizeMismatch(fileInfo.Length, nDownloadedFileLength, fileLocal, TransactionID, alertList);

                            //otherwise set as successful
                            AddToList(ref _DownloadedFileList, fileInfo.Name);

                            nSuccessfulTransfers++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // If the helper decides to stop, the method returns the count so far at
                        // once. The disconnect, the transfer result and the publishing of
                        // collected errors after the loop are then skipped.
                        if (StopAfterFailedFile(client, ex, "DOWNLOAD", fileServerPath, fileInfo.Name, errList, alertList, "DownloadAllFiles"))
                        {
                            return nSuccessfulTransfers;
                        }
                        nFailedTransfers++;
                    }
                    // Timing is logged after each file, whether it succeeded or failed, but only
                    // in debug mode.
                    if (_Debugging)
                    {
                        Logger.DebugFormat("client.DownloadFile({0},{1}) Time elapsed: {2}", fileServerPath, fileLocal, stopwatch.Elapsed);
                    }
                }


                // Sets the overall result from the success and failure counts once every listed
                // file has been tried.
                SetTransfersResult(nSuccessfulTransfers, nFailedTransfers);
            }
            else
            {
                // An empty listing counts as success and leaves the downloaded-file list empty.
                SetResult(ExtensionLibResultCode.Success, "No files available for download.");
            }

            //Disconnect SFTP connection
            client.Disconnect();
            client.Dispose();
            SetErrorsAndAlerts(errList, alertList);
            return nSuccessfulTransfers;
        }

        /// <summary>
        /// GetFullPath resolves ".." segments in both paths. Trailing separators are removed from
        /// the base and one is appended, so "C:\in" does not match "C:\inbox\x". The comparison
        /// ignores case.
        /// </summary>
        private static bool IsWithinDirectory(string baseDirectory, string path)
        {
            string basePath = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        #endregion
    }

    internal static class SFTPServiceFunctions
    {
        /// <summary>
        /// Logs the exception with the caller's member name, file and line from the caller-info
        /// attributes, then stores a critical CommonError on the given object.
        /// </summary>
        public static void HandleSFTPException(string message, ExtensionLibBase extlibclass, Exception ex, string transactionid = null, [CallerMemberName] string membername = null, [CallerFilePath] string sourcefilepath = null, [CallerLineNumber] int sourcelinenumber = 0)
        {
            // Without a message, the log text names only the object's type, and the CommonError
            // message stays empty.
            if (!string.IsNullOrEmpty(message))
            {
                Logger.ErrorEx(message, ex);
                Logger.DebugFormat("Suspect: {0} Error caller: {1}, Error caller source file: {2}, Error caller line: {3}", extlibclass.GetType().Name, membername, sourcefilepath, sourcelinenumber);
            }
            else
            {
                Logger.ErrorEx("An exception has been raised in " + extlibclass.GetType().Name + ".", ex);
                Logger.DebugFormat("Error caller: {0}, Error caller source file: {1}, Error caller line: {2}", membername, sourcefilepath, sourcelinenumber);
            }
            // Compares exact types, so a subclass of SftpException takes the generic branch and is
            // coded by HResult.
            if (ex.GetType() == typeof(SftpException))
            {
                SftpException ex_fromlib = (SftpException)ex;
                CommonError newError;
                // Protocol errors use the server's protocol code, and other SFTP failures use the
                // library's own error code; both prefix the message with the status.
                if (ex_fromlib.Status == SftpExceptionStatus.ProtocolError)
                {
                    newError = new CommonError(ex_fromlib.ProtocolCode, ex_fromlib.Status.ToString() + ": " + message, CommonError.CommonErrorSeverityType.CRITICAL, ex_fromlib?.Message, extlibclass.GetType().Name + ":" + membername, ex_fromlib?.Source, transactionid);
                }
                else
                {
                    newError = new CommonError(ex_fromlib.Code.ToString(), ex_fromlib.Status.ToString() + ": " + message, CommonError.CommonErrorSeverityType.CRITICAL, ex_fromlib?.Message, extlibclass.GetType().Name + ":" + membername, ex_fromlib?.Source, transactionid);
                }
                extlibclass._SetClassErrorProperties(newError);
            }
            else
            {
                var newError = new CommonError(ex.HResult.ToString(), message, CommonError.CommonErrorSeverityType.CRITICAL, ex?.Message, extlibclass.GetType().Name + ":" + membername, ex?.Source, transactionid);
                extlibclass._SetClassErrorProperties(newError);
            }
        }
    }

    /// <summary>
    /// Lets the SFTP library's trace events be written to the debug log.
    /// </summary>
    public class LoggerSFTPSink : UltimateTextWriterTraceListener
    {
        public override void TraceData(object source, TraceEventType eventType, string category, string message)
        {

            // A null source is logged as "(unspecified)"; otherwise only its type name is shown.
            string source_str = source?.GetType().Name ?? "(unspecified)";
            Logger.DebugFormat("SFTP Lib Debug - Source: {0} Event Type: {1} - {2} Message: {3}", source_str, eventType, category, message);
        }
    }
}
