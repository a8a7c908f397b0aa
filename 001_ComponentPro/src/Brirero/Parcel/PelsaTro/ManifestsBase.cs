using ComponentPro.Diagnostics;
using ComponentPro.IO;
using ComponentPro.Net;
using System;
using System.Collections.Generic;

namespace Brirero.Parcel.PelsaTro
{
    using ProxyType = ComponentPro.Net.ProxyType; // not the global ProxyType of InternalTypes.cs

    /// <summary>
    /// What DownloadManifests and UploadManifests share: the account and test-host properties, the
    /// server choice, proxy settings, the CONNECT and AUTH steps, the handling of a failed file and
    /// the SFTP event handlers, among them the password-change dialog.
    /// </summary>
    public abstract class ManifestsBase : ExtensionLibBase
    {
        #region Constants
        /// <summary>
        /// Used when test mode is on and no TestHost has been given.
        /// </summary>
        private const string TEST_URL = "127.0.0.1";

        private const string PRODUCTION_URL = "ecportal.dravario-usa.com";
        #endregion

        #region Fields
        protected string _ServerAddress;
        protected int _ServerPort;
        protected string _TransactionContext;
        protected bool _Debugging;
        private ProxyConfigInfo _ProxyInfo;
        protected bool _FailOnAnyError;
        protected bool _HasPasswordChanged;
        /// <summary>
        /// Joins the names in the file lists.
        /// </summary>
        private readonly string _ListDelimiter;
        #endregion

        #region Private Fields
        protected string _CustomerContext = string.Empty;
        protected string _AccountUsername = string.Empty;
        protected string _AccountPassword = string.Empty;
        protected string _LocalDirectory = string.Empty;
        protected string _TestHost = string.Empty;
        protected string _ErrorFileList = string.Empty;
        #endregion

        #region COM Properties
        public string CustomerContext { get => _CustomerContext; set => _CustomerContext = value.Trim(); }
        public string AccountUsername { get => _AccountUsername; set => _AccountUsername = value.Trim(); }
        public string AccountPassword { get => _AccountPassword; set => _AccountPassword = value.Trim(); }
        public string LocalDirectory { get => _LocalDirectory; set => _LocalDirectory = value.Trim(); }
        public string TestHost { get => _TestHost; set => _TestHost = value.Trim(); }
        public bool FailOnAnyError { get => _FailOnAnyError; set => _FailOnAnyError = value; }
        public bool HasPasswordChanged => _HasPasswordChanged;
        public string ErrorFileList => _ErrorFileList;
        #endregion

        #region Constructor and Destructor
        /// <summary>
        /// Sets the default values and then calls Reset. Sftp trace output is routed to the logger
        /// only when debug logging was enabled at construction time.
        /// </summary>
        protected ManifestsBase(string listDelimiter)
        {
            this._ListDelimiter = listDelimiter;
            this._AccountUsername = string.Empty;
            this._AccountPassword = string.Empty;
            this._LocalDirectory = string.Empty;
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
            _ErrorFileList = string.Empty;
            _HasPasswordChanged = false;
            _TransactionContext = string.Empty;
            base.Reset();
        }

        /// <summary>
        /// "Failed to process DRAVARIO DownloadManifests request." and its kin, named by the class.
        /// </summary>
        protected string RequestFailed => "Failed to process DRAVARIO " + GetType().Name + " request.";

        /// <summary>
        /// Appends a name to a file list, delimited as the class's interface says.
        /// </summary>
        protected void AddToList(ref string list, string name)
        {
            if (list.Length == 0)
                list = name;
            else
                list = list + _ListDelimiter + name;
        }

        /// <summary>
        /// Sets an InvalidData error for a refused parameter of the named method.
        /// </summary>
        protected void SetParameterError(string member, string reason)
        {
            SetError("An internal error has occured in PelsaTro." + GetType().Name + "." + member + ": " + reason);
            SetResult(ExtensionLibResultCode.Error | ExtensionLibResultCode.InvalidData, RequestFailed);
        }

        /// <summary>
        /// The username and password checks every request makes before connecting.
        /// </summary>
        protected bool AccountIsSet(string member)
        {
            if (_AccountUsername == null)
            {
                SetParameterError(member, "Username cannot be null.");
                return false;
            }
            else if (_AccountUsername == string.Empty)
            {
                SetParameterError(member, "Username cannot be empty.");
                return false;
            }

            if (_AccountPassword == null)
            {
                SetParameterError(member, "Password cannot be null.");
                return false;
            }
            else if (_AccountPassword == string.Empty)
            {
                SetParameterError(member, "Password cannot be empty.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Picks the server from _TestFlag, creates the client with its event handlers, and applies
        /// proxy settings. It returns false with client set to null only when construction throws.
        /// </summary>
        protected bool InitializeRequest(out Sftp client, out string TransactionID)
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
                client.HostKeyVerifying += new EventHandler<HostKeyVerifyingEventArgs>(client_HostKeyVerifying);
            }
            catch (Exception ex)
            {
                SFTPServiceFunctions.HandleSFTPException("Failed to process DRAVARIO " + GetType().Name + " request: SFTP client creation failed.", this, ex);
                SetResult(ExtensionLibResultCode.Failure, RequestFailed);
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

        /// <summary>
        /// The CONNECT and AUTH steps. On failure the error and result are set and false returned;
        /// a failed CONNECT disposes the client, a failed AUTH disconnects and disposes it.
        /// member names the calling method in the errors and performance lines.
        /// </summary>
        protected bool ConnectAndAuthenticate(Sftp client, string TransactionID, string member)
        {
            //Connect to the remote service
            if (!RunStep("CONNECT", () =>
            {
                _TransLog.InfoFormat("Connecting to DRAVARIO SFTP Services ({0}:{1})...", _ServerAddress, _ServerPort);
                client.Connect(_ServerAddress, _ServerPort);
            }, TransactionID, member))
            {
                // client is null when its creation failed.
                client?.Dispose();
                return false;
            }

            //Authenticate
            if (!RunStep("AUTH", () =>
            {
                if (_Debugging)
                {
                    _TransLog.DebugFormat("Using username {0}.", _AccountUsername);
                }
                _TransLog.Info("Authenticating with DRAVARIO SFTP Services...");
                client.Authenticate(_AccountUsername, _AccountPassword);
            }, TransactionID, member))
            {
                // The client is disconnected only when it reports a live state. Calling Disconnect
                // on a client that already closed could throw before Dispose runs.
                if ((client.State == RemoteFileSystemState.Connected) || (client.State == RemoteFileSystemState.Ready))
                {
                    client.Disconnect();
                }
                client.Dispose();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs one step of the request, timed when debugging. A step that throws sets the error
        /// and the result (RemoteService when the library raised it) and gives false.
        /// </summary>
        private bool RunStep(string step, Action action, string TransactionID, string member)
        {
            System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
            if (_Debugging)
            {
                Logger.DebugFormat("{0}: Beginning {1} performance measurements for transaction ID {2}.", member, step, TransactionID);
                stopwatch.Start();
            }
            try
            {
                action();
            }
            catch (Exception ex)
            {
                SFTPServiceFunctions.HandleSFTPException("Exception thrown during DRAVARIO SFTP at step " + step + ".", this, ex, null, member);
                if (ex.GetType() == typeof(SftpException))
                {
                    SetResult(ExtensionLibResultCode.Error | ExtensionLibResultCode.RemoteService, RequestFailed);
                }
                else
                {
                    SetResult(ExtensionLibResultCode.Error, RequestFailed);
                }
                if (_Debugging)
                {
                    stopwatch.Stop();
                    Logger.DebugFormat("{0}: Ended {1} performance measurements for transaction ID {2}. Time elapsed: {3} (Error)", member, step, TransactionID, stopwatch.Elapsed);
                }
                return false;
            }
            if (_Debugging)
            {
                stopwatch.Stop();
                Logger.DebugFormat("{0}: Ended {1} performance measurements for transaction ID {2}. Time elapsed: {3}", member, step, TransactionID, stopwatch.Elapsed);
            }
            return true;
        }

        /// <summary>
        /// Handles a file whose transfer threw at the given step. It returns true when the batch
        /// stops here, FailOnAnyError being set or the connection lost; the client is then closed,
        /// the result set to Error and the lists handed to the result. Otherwise the file counts as
        /// failed and the batch goes on. member names the calling method in the error.
        /// </summary>
        protected bool StopAfterFailedFile(Sftp client, Exception ex, string step, string fileServerPath, string name, List<CommonError> errList, List<CommonAlert> alertList, string member)
        {
            string msg;

            if (string.IsNullOrEmpty(fileServerPath))
            {
                msg = "Exception thrown during DRAVARIO SFTP at step " + step + ".";
            }
            else
            {
                msg = string.Format("Exception thrown during DRAVARIO SFTP at step {0} with remote file '{1}'.", step, fileServerPath);
            }

            SFTPServiceFunctions.HandleSFTPException(msg, this, ex, null, member);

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
                    AddToList(ref _ErrorFileList, name);
                }

                client.Dispose();
                SetErrorsAndAlerts(errList, alertList);
                return true;
            }

            //If scheduled, we should be able to pick up from this this file transfer fails but continue with any file transfer not currently open.
            //Check connection status
            if ((client.State == RemoteFileSystemState.Connected) || (client.State == RemoteFileSystemState.Ready))
            {
                //Connection is good, move to the next file to transfer.
                //Log
                if (fileServerPath.Length > 0)
                {
                    AddToList(ref _ErrorFileList, name);
                }

                return false;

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
                    AddToList(ref _ErrorFileList, name);
                }

                client.Dispose();
                SetErrorsAndAlerts(errList, alertList);
                return true;
            }
        }

        /// <summary>
        /// Sets the server OS and transfer type once there are files to transfer.
        /// </summary>
        protected void PrepareTransfers(Sftp client)
        {
            //DRAVARIO is a Unix shop!
            client.ServerOs = RemoteServerOs.Unix;
            _TransLog.Info("Server OS set to UNIX style.");

            //Files are almost certainly going to be zipped, though. 
            client.TransferType = FileTransferType.Binary;
            _TransLog.Info("File Transfer Type set to Binary.");
        }

        /// <summary>
        /// Adds a warning alert for fileLocal when the remote and local sizes differ.
        /// </summary>
        protected static void AlertOnSizeMismatch(long remoteLength, long localLength, string fileLocal, string TransactionID, List<CommonAlert> alertList)
        {
            //check if file sizes match
            if (localLength != remoteLength)
            {
                //size mismatch
                string strReason = string.Format("Remote size '{0}' does not match local size '{1}'", remoteLength.ToString(), localLength.ToString());
                alertList.Add(new CommonAlert("None", strReason, CommonAlert.CommonAlertSeverityType.WARNING, "PelsaTro", fileLocal, string.IsNullOrEmpty(TransactionID) ? null : TransactionID));
            }
        }

        /// <summary>
        /// The result once every file has been tried: Success, or Alert when some failed.
        /// </summary>
        protected void SetTransfersResult(int nSuccessfulTransfers, int nFailedTransfers)
        {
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
                    // ConnectAndAuthenticate.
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

        /// <summary>
        /// The plug-in holds no known host key for the carrier's server, so it accepts the key the
        /// server shows, as the library did by default, and logs its fingerprint.
        /// </summary>
        private void client_HostKeyVerifying(object sender, HostKeyVerifyingEventArgs e)
        {
            _TransLog.InfoFormat("SFTP HOST KEY: \"{0}\"", e.Fingerprint);
            e.Accept = true;
        }

        #endregion
        #endregion
    }
}
