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
    using ProxyType = ComponentPro.Net.ProxyType; // not the global ProxyType of InternalTypes.cs

    [Guid("55D656BC-2519-4500-A4F9-F580EEDC7869"), ClassInterface(ClassInterfaceType.None), ProgId("PelsaTro.DownloadManifests"), ComVisible(true)]
    public class DownloadManifests : ExtensionLibBase, IDHLDownloadManifests, IExtensionLib
    {
        #region Constants
        /// <summary>
        /// Used when test mode is on and no TestHost has been given.
        /// </summary>
        private const string TEST_URL = "127.0.0.1";

        private const string PRODUCTION_URL = "ecportal.dravario-usa.com";
        #endregion

        #region Fields
        private string _ServerAddress;
        private int _ServerPort;
        private string _TransactionContext;
        private bool _Debugging;
        private ProxyConfigInfo _ProxyInfo;
        private bool _FailOnAnyError;
        private bool _HasPasswordChanged;
        #endregion

        #region Private Fields
        private string _CustomerContext = string.Empty;
        private string _AccountUsername = string.Empty;
        private string _AccountPassword = string.Empty;
        private string _LocalDirectory = string.Empty;
        private string _RemoteDirectory = string.Empty;
        private string _RemoteDirectoryFilter = string.Empty;
        private string _TestHost = string.Empty;
        private string _DownloadedFileList = string.Empty;
        private string _ErrorFileList = string.Empty;
        #endregion

        #region COM Properties
        uint IDHLDownloadManifests.ResultCode => (uint)this._ResultCode;
        public string CustomerContext { get => _CustomerContext; set => _CustomerContext = value.Trim(); }
        public string AccountUsername { get => _AccountUsername; set => _AccountUsername = value.Trim(); }
        public string AccountPassword { get => _AccountPassword; set => _AccountPassword = value.Trim(); }
        public string LocalDirectory { get => _LocalDirectory; set => _LocalDirectory = value.Trim(); }
        public string RemoteDirectory { get => _RemoteDirectory; set => _RemoteDirectory = value.Trim(); }
        public string RemoteDirectoryFilter
        {
            get => _RemoteDirectoryFilter;
            set
            {
                // Values of two characters or fewer, and values without a ".", are rejected.
                // "*.zip" passes. The length test runs before Trim, so surrounding spaces count
                // toward it.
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
        public string TestHost { get => _TestHost; set => _TestHost = value.Trim(); }
        public bool FailOnAnyError { get => _FailOnAnyError; set => _FailOnAnyError = value; }
        public bool HasPasswordChanged => _HasPasswordChanged;
        public string DownloadedFileList => _DownloadedFileList;
        public string ErrorFileList => _ErrorFileList;
        #endregion

        #region Constructor and Destructor
        /// <summary>
        /// Sets the default values and then calls Reset. Sftp trace output is routed to the logger
        /// only when debug logging was enabled at construction time.
        /// </summary>
        public DownloadManifests()
        {
            this._AccountUsername = string.Empty;
            this._AccountPassword = string.Empty;
            this._LocalDirectory = string.Empty;
            this._RemoteDirectoryFilter = "*.zip";
            this._RemoteDirectory = string.Empty;
            this._TestFlag = false;
            this._TestHost = TEST_URL;
            this._ErrorFileList = string.Empty;
            this._FailOnAnyError = false;
            this._ServerAddress = "";
            this._ServerPort = 22;
            Reset();

            bool IsDebugging = false;
            if (Logger.IsDebugEnabled())
            {
                IsDebugging = true;
            }

            if (IsDebugging)
            {
                ComponentPro.Diagnostics.XTrace.Default.Level = TraceEventType.Debug;
                // The listener is added to the process-wide default tracer. Each instance created
                // while debugging adds another one, which duplicates the lines.
                ComponentPro.Diagnostics.XTrace.Default.Listeners.Add(new LoggerSFTPSink());
                _Debugging = true;
            }
            else
            {
                _Debugging = false;
            }

            _ProxyInfo = new ProxyConfigInfo();
        }

        #endregion

        #region Methods

        public override void Reset()
        {
            _DownloadedFileList = string.Empty;
            _ErrorFileList = string.Empty;
            _HasPasswordChanged = false;
            _TransactionContext = string.Empty;
            base.Reset();
        }

        /// <summary>
        /// Picks the server from _TestFlag, creates the client with its event handlers, and applies
        /// proxy settings. It returns false with client set to null only when construction throws.
        /// </summary>
        private bool InitializeRequest(out Sftp client, out string TransactionID)
        {
            string strAssemblyStamp = global::ReqExtDefines.GetProductStamp();
            string strProductSuite = global::ReqExtDefines.GetProductSuite(Properties.Resources.DefaultProductSuite);

            TransactionID = Utils.GetRandomHexNumber(10);
            _TransLog.InfoFormat("{0} ({1})", strProductSuite, strAssemblyStamp);

            if (_CustomerContext.Length > 0)
            {
                _TransactionContext = string.Format("{0} ({1}) {2}", strProductSuite, strAssemblyStamp, _CustomerContext);
                // A non-empty customer context replaces the random ID. The same value then appears
                // in the log line and in the transaction context.
                TransactionID = _CustomerContext;
            }
            else
            {
                _TransactionContext = string.Format("{0} ({1}) {2}", strProductSuite, strAssemblyStamp, TransactionID);
            }

            if (_TestFlag)
            {
                // An empty test host falls back to the loopback default. The port is always 22 in
                // every mode.
                if (string.IsNullOrEmpty(_TestHost))
                {
                    _ServerAddress = TEST_URL;
                    _ServerPort = 22;
                }
                else
                {
                    _ServerAddress = _TestHost;
                    _ServerPort = 22;
                }
                _TransLog.InfoFormat("TEST MODE ENABLED. Using SFTP server at {0} on port {1} for testing.", _ServerAddress, _ServerPort);
            }
            else
            {
                _ServerAddress = PRODUCTION_URL;
                _ServerPort = 22;
                _TransLog.Info("PRODUCTION MODE ENABLED.");
            }

            // Now we have all our information. Let's create the client.
            try
            {
                client = new Sftp();
                client.PasswordChangeRequest += new EventHandler<PasswordChangeRequestEventArgs>(client_PasswordChangeRequest);
                client.CommandResponse += new EventHandler<CommandResponseEventArgs>(client_CommandResponse);
                client.Banner += new EventHandler<BannerEventArgs>(client_Banner);
            }
            catch (Exception ex)
            {
                SFTPServiceFunctions.HandleSFTPException("Failed to process DRAVARIO DownloadManifests request: SFTP client creation failed.", this, ex);
                SetResult(ExtensionLibResultCode.Failure, "Failed to process DRAVARIO DownloadManifests request.");
                client = null;
                return false;
            }

            //next, deal with client proxy settings (if any)
            _ProxyInfo.Load();

            if (_ProxyInfo.UseProxy)
            {
                _TransLog.InfoFormat("INFO    -->   NETWORK PROXY ENABLED. ({2} Proxy Server {0}:{1})", _ProxyInfo.ProxyAddress, _ProxyInfo.ProxyPort, _ProxyInfo.ProxyType == ProxyConfigInfo.enumProxyType.SOCKS5 ? "SOCKS5" : "HTTP");
                client.Proxy.Server = _ProxyInfo.ProxyAddress;
                client.Proxy.Port = (int)_ProxyInfo.ProxyPort;
                client.Proxy.UserName = _ProxyInfo.ProxyUser;
                client.Proxy.Password = _ProxyInfo.ProxyPass;
                // Local addresses bypass the proxy. This matters for a loopback test host.
                client.Proxy.BypassProxyOnLocal = true;
                if (_ProxyInfo.ProxyType == ProxyConfigInfo.enumProxyType.SOCKS5)
                {
                    client.Proxy.ProxyType = ProxyType.Socks5;
                }
                else
                {
                    client.Proxy.ProxyType = ProxyType.HttpConnect;
                }
            }
            _TransLog.InfoFormat("Transaction ID: {0}", TransactionID);
            return true;

        }

        public int DownloadAllFiles()
        {
            _TransLog.Info("PelsaTro.DownloadManifests.DownloadAllFiles");

            // Clears the file lists and password flag from any earlier call, because the same COM
            // instance can be reused.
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
            // The setters call Trim on their value, so a null assigned through a property throws
            // there. These checks cover the field defaults and empty input.
            if (_LocalDirectory == null)
            {
                SetError("An internal error has occured in PelsaTro.DownloadManifests.DownloadAllFiles: Local directory cannot be null.");
                SetResult(ExtensionLibResultCode.Error | ExtensionLibResultCode.InvalidData, "Failed to process DRAVARIO DownloadManifests request.");
                return -1;
            }
            else if (_LocalDirectory == string.Empty)
            {
                SetError("An internal error has occured in PelsaTro.DownloadManifests.DownloadAllFiles: Local directory cannot be empty.");
                SetResult(ExtensionLibResultCode.Error | ExtensionLibResultCode.InvalidData, "Failed to process DRAVARIO DownloadManifests request.");
                return -1;
            }
            else if (!Directory.Exists(_LocalDirectory))
            {
                SetError("An internal error has occured in PelsaTro.DownloadManifests.DownloadAllFiles: Local directory is missing or invalid.");
                SetResult(ExtensionLibResultCode.Error | ExtensionLibResultCode.InvalidData, "Failed to process DRAVARIO DownloadManifests request.");
                return -1;
            }

            if (_AccountUsername == null)
            {
                SetError("An internal error has occured in PelsaTro.DownloadManifests.DownloadAllFiles: Username cannot be null.");
                SetResult(ExtensionLibResultCode.Error | ExtensionLibResultCode.InvalidData, "Failed to process DRAVARIO DownloadManifests request.");
                return -1;
            }
            else if (_AccountUsername == string.Empty)
            {
                SetError("An internal error has occured in PelsaTro.DownloadManifests.DownloadAllFiles: Username cannot be empty.");
                SetResult(ExtensionLibResultCode.Error | ExtensionLibResultCode.InvalidData, "Failed to process DRAVARIO DownloadManifests request.");
                return -1;
            }

            if (_AccountPassword == null)
            {
                SetError("An internal error has occured in PelsaTro.DownloadManifests.DownloadAllFiles: Password cannot be null.");
                SetResult(ExtensionLibResultCode.Error | ExtensionLibResultCode.InvalidData, "Failed to process DRAVARIO DownloadManifests request.");
                return -1;
            }
            else if (_AccountPassword == string.Empty)
            {
                SetError("An internal error has occured in PelsaTro.DownloadManifests.DownloadAllFiles: Password cannot be empty.");
                SetResult(ExtensionLibResultCode.Error | ExtensionLibResultCode.InvalidData, "Failed to process DRAVARIO DownloadManifests request.");
                return -1;
            }
            #endregion Parameter Check


            //Start the SFTP client and set some useful stuff
            Sftp client;
            string TransactionID;

            // The return value is ignored. If client creation fails, client is null and Connect
            // below throws a NullReferenceException outside any handler.
            _ = InitializeRequest(out client, out TransactionID);

            //Connect to the remote service
            if (_Debugging)
            {
                Logger.DebugFormat("DownloadAllFiles: Beginning CONNECT performance measurements for transaction ID {0}.", TransactionID);
                stopwatch.Reset();
                stopwatch.Start();
            }
            try
            {
                _TransLog.InfoFormat("Connecting to DRAVARIO SFTP Services ({0}:{1})...", _ServerAddress, _ServerPort);
                // If this fails, the method returns without disposing the client.
                client.Connect(_ServerAddress, _ServerPort);

            }
            catch (Exception ex)
            {
                SFTPServiceFunctions.HandleSFTPException("Exception thrown during DRAVARIO SFTP at step CONNECT.", this, ex);
                if (ex.GetType() == typeof(SftpException))
                {
                    SetResult(ExtensionLibResultCode.Error | ExtensionLibResultCode.RemoteService, "Failed to process DRAVARIO DownloadManifests request.");
                }
                else
                {
                    SetResult(ExtensionLibResultCode.Error, "Failed to process DRAVARIO DownloadManifests request.");
                }
                if (_Debugging)
                {
                    stopwatch.Stop();
                    Logger.DebugFormat("DownloadAllFiles: Ended CONNECT performance measurements for transaction ID {0}. Time elapsed: {1} (Error)", TransactionID, stopwatch.Elapsed);
                }
                return -1;
            }
            if (_Debugging)
            {
                stopwatch.Stop();
                Logger.DebugFormat("DownloadAllFiles: Ended CONNECT performance measurements for transaction ID {0}. Time elapsed: {1}", TransactionID, stopwatch.Elapsed);
            }


            //Authenticate
            if (_Debugging)
            {
                Logger.DebugFormat("DownloadAllFiles: Beginning AUTH performance measurements for transaction ID {0}.", TransactionID);
                stopwatch.Reset();
                stopwatch.Start();
                _TransLog.DebugFormat("Using username {0}.", _AccountUsername);
            }
            try
            {
                _TransLog.Info("Authenticating with DRAVARIO SFTP Services...");
                client.Authenticate(_AccountUsername, _AccountPassword);
            }
            catch (Exception ex)
            {
                SFTPServiceFunctions.HandleSFTPException("Exception thrown during DRAVARIO SFTP at step AUTH.", this, ex);
                if (ex.GetType() == typeof(SftpException))
                {
                    SetResult(ExtensionLibResultCode.Error | ExtensionLibResultCode.RemoteService, "Failed to process DRAVARIO DownloadManifests request.");
                }
                else
                {
                    SetResult(ExtensionLibResultCode.Error, "Failed to process DRAVARIO DownloadManifests request.");
                }
                if (_Debugging)
                {
                    stopwatch.Stop();
                    Logger.DebugFormat("DownloadAllFiles: Ended AUTH performance measurements for transaction ID {0}. Time elapsed: {1} (Error)", TransactionID, stopwatch.Elapsed);
                }
                // The client is disconnected only when it reports a live state. Calling Disconnect
                // on a client that already closed could throw before Dispose runs.
                if ((client.State == RemoteFileSystemState.Connected) || (client.State == RemoteFileSystemState.Ready))
                {
                    client.Disconnect();
                }
                client.Dispose();
                return -1;
            }
            if (_Debugging)
            {
                stopwatch.Stop();
                Logger.DebugFormat("DownloadAllFiles: Ended AUTH performance measurements for transaction ID {0}. Time elapsed: {1}", TransactionID, stopwatch.Elapsed);
            }

            //Do the file transfers

            //Check to see if there's anything to download
            // RemoteDirectory, when given, replaces the account's default folder.
            string serverRoot = string.IsNullOrEmpty(_RemoteDirectory) ? client.GetCurrentDirectory() : _RemoteDirectory;
            _TransLog.InfoFormat("Remote Path: {0}", serverRoot);

            FileInfoCollection filesToDownload;
            // The setter rejects empty values, so this branch depends on the constructor default
            // of "*.zip" or a value set by the caller.
            if (!string.IsNullOrEmpty(_RemoteDirectoryFilter))
            {
                filesToDownload = client.ListDirectory(serverRoot, SearchCondition.Create(_RemoteDirectoryFilter));
            }
            else
            {
                filesToDownload = client.ListDirectory(serverRoot);
            }

            // Server OS and binary transfer are set only once there are files to fetch. An empty
            // listing goes straight to disconnect.
            if (filesToDownload.Count > 0)
            {
                //We have files to download
                _TransLog.InfoFormat("{0} file(s) available for download.", filesToDownload.Count.ToString());

                //DRAVARIO is a Unix shop!
                client.ServerOs = RemoteServerOs.Unix;
                _TransLog.Info("Server OS set to UNIX style.");

                //Files are almost certainly going to be zipped, though. 
                client.TransferType = FileTransferType.Binary;
                _TransLog.Info("File Transfer Type set to Binary.");

                //Transfer files one at a time
                foreach (SftpFileInfo fileInfo in filesToDownload)
                {
                    fileLocal = string.Empty;
                    nDownloadedFileLength = 0;
                    stopwatch.Reset();
                    stopwatch.Start();
                    try
                    {
                        // The separator is always "/" here, so every remote path is built as the
                        // server root plus the file name.
                        if ((dirServerPathSeparator == "/") || (dirServerPathSeparator == ""))
                        {
                            fileServerPath = serverRoot + "/" + fileInfo.Name;
                        }
                        else
                        {
                            fileServerPath = dirServerPathSeparator + "/" + fileInfo.Name;
                        }
                        fileLocal = _LocalDirectory + Path.DirectorySeparatorChar + fileInfo.Name;
                        // A remote file name is joined straight onto the local folder. This check
                        // keeps a name containing ".." or a rooted path from writing outside the
                        // folder. A rejected name is handled like any other download failure in
                        // the catch below.
                        if (!IsWithinDirectory(_LocalDirectory, fileLocal))
                        {
                            throw new IOException(string.Format("Remote file name '{0}' resolves outside the local directory.", fileInfo.Name));
                        }

                        _TransLog.InfoFormat("Downloading '{0}' to '{1}'", fileServerPath, fileLocal);
                        nDownloadedFileLength = client.DownloadFile(fileServerPath, fileLocal);
                        stopwatch.Stop();

                        //Check file transfer
                        if (nDownloadedFileLength > 0)
                        {
                            //check if file sizes match
                            if (nDownloadedFileLength != fileInfo.Length)
                            {
                                //size mismatch
                                string strReason = string.Format("Remote size '{0}' does not match local size '{1}'", fileInfo.Length.ToString(), nDownloadedFileLength.ToString());
                                alertList.Add(new CommonAlert("None", strReason, CommonAlert.CommonAlertSeverityType.WARNING, "PelsaTro", fileLocal, string.IsNullOrEmpty(TransactionID) ? null : TransactionID));
                            }

                            //otherwise set as successful
                            if (_DownloadedFileList.Length == 0)
                                _DownloadedFileList = fileInfo.Name;
                            else
                                _DownloadedFileList = _DownloadedFileList + "|" + fileInfo.Name;

                            nSuccessfulTransfers++;
                        }
                    }
                    catch (Exception ex)
                    {
                        string msg;

                        if (string.IsNullOrEmpty(fileServerPath))
                        {
                            msg = "Exception thrown during DRAVARIO SFTP at step DOWNLOAD.";
                        }
                        else
                        {
                            msg = string.Format("Exception thrown during DRAVARIO SFTP at step DOWNLOAD with remote file '{0}'.", fileServerPath);
                        }

                        SFTPServiceFunctions.HandleSFTPException(msg, this, ex);

                        //If manual operation, we will fail the entire batch.
                        if (_FailOnAnyError)
                        {
                            SetResult(ExtensionLibResultCode.Error, "Transfer Error");

                            //Disconnect if still connected
                            if ((client.State == RemoteFileSystemState.Connected) || (client.State == RemoteFileSystemState.Ready))
                            {
                                client.Disconnect();
                            }

                            //Log
                            if (fileServerPath.Length > 0)
                            {
                                if (_ErrorFileList.Length == 0)
                                    _ErrorFileList = fileInfo.Name;
                                else
                                    _ErrorFileList = _ErrorFileList + "|" + fileInfo.Name;
                            }

                            client.Dispose();
                            SetErrorsAndAlerts(errList, alertList);
                            return nSuccessfulTransfers;
                        }

                        //If scheduled, we should be able to pick up from this this file transfer fails but continue with any file transfer not currently open.
                        //Check connection status
                        if ((client.State == RemoteFileSystemState.Connected) || (client.State == RemoteFileSystemState.Ready))
                        {
                            //Connection is good, move to the next file to transfer.
                            //Log
                            if (fileServerPath.Length > 0)
                            {
                                if (_ErrorFileList.Length == 0)
                                    _ErrorFileList = fileInfo.Name;
                                else
                                    _ErrorFileList = _ErrorFileList + "|" + fileInfo.Name;
                            }

                            nFailedTransfers++;

                        }
                        else
                        {
                            //Remote disconnect from failed file transfer, close session
                            SetResult(ExtensionLibResultCode.Error, "Transfer Error");
                            try
                            {
                                client.Disconnect();
                            }
                            catch { }
                            //Log
                            if (fileServerPath.Length > 0)
                            {
                                if (_ErrorFileList.Length == 0)
                                    _ErrorFileList = fileInfo.Name;
                                else
                                    _ErrorFileList = _ErrorFileList + "|" + fileInfo.Name;
                            }

                            client.Dispose();
                            SetErrorsAndAlerts(errList, alertList);
                            return nSuccessfulTransfers;
                        }

                    }
                    if (_Debugging)
                    {
                        Logger.DebugFormat("client.DownloadFile({0},{1}) Time elapsed: {2}", fileServerPath, fileLocal, stopwatch.Elapsed);
                    }
                }


                //Transfers are complete, everything is successful unless there are failed files
                if (nFailedTransfers == 0)
                {
                    SetResult(ExtensionLibResultCode.Success, nSuccessfulTransfers.ToString() + " file(s) successful.");

                }
                else
                {
                    SetResult(ExtensionLibResultCode.Alert, nSuccessfulTransfers.ToString() + " file(s) successful, " + nFailedTransfers.ToString() + " file(s) failed.");

                }
            }
            else
            {
                SetResult(ExtensionLibResultCode.Success, "No files available for download.");
            }

            //Disconnect SFTP connection
            client.Disconnect();
            client.Dispose();
            SetErrorsAndAlerts(errList, alertList);
            return nSuccessfulTransfers;
        }

        private static bool IsWithinDirectory(string baseDirectory, string path)
        {
            // Normalizes the base to exactly one trailing separator before the prefix test, so a
            // sibling folder such as "C:\Data2" never passes as inside "C:\Data". Example: base
            // "C:\Data\" gives "C:\Data\", and base "C:\Data" gives "C:\Data\" as well.
            string basePath = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath collapses any ".." segments in the remote name. A name like "..\x.zip"
            // resolves to the parent folder, so the prefix test below rejects it.
            string fullPath = Path.GetFullPath(path);
            // Windows paths are case-insensitive, so the comparison ignores case. Otherwise a
            // differently cased but equal path would be rejected.
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        #region Event Handlers

        /// <summary>
        /// Raised by the client during authentication when the server requires a new password. It
        /// shows a modal dialog, so it needs an interactive desktop session.
        /// </summary>
        private void client_PasswordChangeRequest(object sender, PasswordChangeRequestEventArgs e)
        {
            dlgChangePassword newpassdlg = new dlgChangePassword();

            //If this is not our first time through, let the user see why login failed
            if (e.LastAttemptFailed)
                newpassdlg.ErrorText = "Password change attempt failed. Please ensure you are meeting the password complexity requirements and try again.";

            //Prompt user to change password
            bool IsPassFormatValid = false;
            // The loop repeats until the user cancels or enters a non-empty password. Only
            // emptiness is checked here, and complexity is left to the server, which reports
            // failure through LastAttemptFailed.
            do
            {
                _HasPasswordChanged = false;
                newpassdlg.ShowDialog();
                if (newpassdlg.HasCancel)
                {
                    break;
                }
                else
                {
                    if (newpassdlg.Password != string.Empty)
                    {
                        IsPassFormatValid = true;
                        break;
                    }
                    else
                    {
                        IsPassFormatValid = false;
                        newpassdlg.ErrorText = "Password change attempt failed. Please ensure you are entering a valid password and try again.";
                    }
                }
            } while (!IsPassFormatValid);

            if (!newpassdlg.HasCancel)
            {
                // Password change has been accepted.
                try
                {
                    e.NewPassword = newpassdlg.Password;
                    // The new password is kept so the caller can read it back. It is reported
                    // through HasPasswordChanged.
                    _AccountPassword = newpassdlg.Password;
                    _HasPasswordChanged = true;
                    if (_Debugging)
                    {
                        // The password is masked and never written to either log.
                        Logger.DebugFormat("A new password has been set for the DRAVARIO SFTP account: \"{0}\"", "********");
                        _TransLog.DebugFormat("New Password Set: \"{0}\"", "********");
                    }
                }
                catch (Exception ex)
                {
                    SFTPServiceFunctions.HandleSFTPException("Password Change Error", this, ex);

                    SetResult(ExtensionLibResultCode.Error, "Password Change Error");
                    _HasPasswordChanged = false;
                    // Cancelling refuses the change, and Authenticate then fails in
                    // DownloadAllFiles.
                    e.Cancel = true;
                }
            }
            else
            {
                //Password change has been cancelled
                _HasPasswordChanged = false;
                e.Cancel = true;
            }
            newpassdlg.Dispose();

        }

        private void client_CommandResponse(object sender, CommandResponseEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Command))
            //Client Server
            {
                _TransLog.InfoFormat("SFTP CMD:  \"{0}\"", e.Command);
            }
            else
            //Server Client
            {
                _TransLog.InfoFormat("SFTP RESP: \"{0}\"", e.Response);
            }
        }

        private void client_Banner(object sender, BannerEventArgs e)
        {
            _TransLog.InfoFormat("SFTP GREETING: \"{0}\"", e.Banner);
        }

        #endregion
        #endregion
    }

    internal static class SFTPServiceFunctions
    {
        public static void HandleSFTPException(string message, ExtensionLibBase extlibclass, Exception ex, string transactionid = null, [CallerMemberName] string membername = null, [CallerFilePath] string sourcefilepath = null, [CallerLineNumber] int sourcelinenumber = 0)
        {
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
            // The exact type is compared, so any subclass of SftpException takes the generic
            // branch and keeps only the HResult code.
            if (ex.GetType() == typeof(SftpException))
            {
                SftpException ex_fromlib = (SftpException)ex;
                CommonError newError;
                // Protocol errors carry the server's protocol code. Other statuses use the
                // library's own code.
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

    public class LoggerSFTPSink : UltimateTextWriterTraceListener
    {
        public override void TraceData(object source, TraceEventType eventType, string category, string message)
        {

            // source may be null, and this substitutes a label in that case.
            string source_str = source?.GetType().Name ?? "(unspecified)";
            Logger.DebugFormat("SFTP Lib Debug - Source: {0} Event Type: {1} - {2} Message: {3}", source_str, eventType, category, message);
        }
    }
}
