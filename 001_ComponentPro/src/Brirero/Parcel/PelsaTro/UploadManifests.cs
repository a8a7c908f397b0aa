using ComponentPro.Net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Brirero.Parcel.PelsaTro.COM;

namespace Brirero.Parcel.PelsaTro
{
    [Guid("22140EC8-DA00-49B5-8EC6-415E2214A38D"), ClassInterface(ClassInterfaceType.None), ProgId("PelsaTro.UploadManifests"), ComVisible(true)]
    public class UploadManifests : ManifestsBase, IDHLUploadManifests, IExtensionLib
    {
        #region Private Fields
        private string _LocalDirectoryFilter = string.Empty;
        private string _LocalFilename = string.Empty;
        private string _RemoteFilename = string.Empty;
        private string _UploadedFileList = string.Empty;
        #endregion

        #region COM Properties
        uint IDHLUploadManifests.ResultCode => (uint)this._ResultCode;
        public string LocalDirectoryFilter { get => _LocalDirectoryFilter; set => _LocalDirectoryFilter = value.Trim(); }
        public string LocalFilename { get => _LocalFilename; set => _LocalFilename = value.Trim(); }
        public string RemoteFilename { get => _RemoteFilename; set => _RemoteFilename = value.Trim(); }
        public string UploadedFileList => _UploadedFileList;
        #endregion

        #region Constructor and Destructor
        /// <summary>
        /// The shared defaults are set by ManifestsBase; the file lists are delimited by line breaks.
        /// </summary>
        public UploadManifests() : base(Environment.NewLine)
        {
        }

        #endregion

        #region Methods

        public override void Reset()
        {
            _UploadedFileList = string.Empty;
            base.Reset();
        }

        /// <summary>
        /// Uploads LocalFilename, joined to LocalDirectory when relative, to the account's folder
        /// under RemoteFilename, or under its own name when RemoteFilename is empty. A failed file
        /// gives false with the result DownloadManifests gives a batch: Alert, or Error with
        /// FailOnAnyError or a lost connection.
        /// </summary>
        public bool UploadFile()
        {
            _TransLog.Info("PelsaTro.UploadManifests.UploadFile");

            // Clears the file lists and password flag from any earlier call, because the same COM
            // instance can be reused.
            Reset();

            if (!InputsAreValid("UploadFile"))
            {
                return false;
            }
            if (_LocalFilename == string.Empty)
            {
                SetParameterError("UploadFile", "Local filename cannot be empty.");
                return false;
            }
            // Path.Combine keeps a rooted LocalFilename as it is.
            string fileLocal = Path.Combine(_LocalDirectory, _LocalFilename);
            if (!File.Exists(fileLocal))
            {
                SetParameterError("UploadFile", "Local file is missing or invalid.");
                return false;
            }

            return Upload(new[] { fileLocal }, _RemoteFilename, "UploadFile") == 1;
        }

        /// <summary>
        /// Uploads every file of LocalDirectory that matches LocalDirectoryFilter to the account's
        /// folder under its own name. It returns the count uploaded, or -1 when a parameter, CONNECT
        /// or AUTH fails.
        /// </summary>
        public int UploadAllFiles()
        {
            _TransLog.Info("PelsaTro.UploadManifests.UploadAllFiles");

            // Clears the file lists and password flag from any earlier call, because the same COM
            // instance can be reused.
            Reset();

            if (!InputsAreValid("UploadAllFiles"))
            {
                return -1;
            }
            if (_LocalDirectoryFilter == string.Empty)
            {
                SetParameterError("UploadAllFiles", "Local directory filter cannot be empty.");
                return -1;
            }

            return Upload(Directory.GetFiles(_LocalDirectory, _LocalDirectoryFilter), string.Empty, "UploadAllFiles");
        }

        /// <summary>
        /// The interface's rules: LocalDirectory is required when LocalDirectoryFilter is set, the
        /// filter when LocalFilename is missing, and LocalFilename when LocalDirectory is missing
        /// (which the first two already imply). Then the account.
        /// </summary>
        private bool InputsAreValid(string member)
        {
            if ((_LocalDirectoryFilter != string.Empty) && (_LocalDirectory == string.Empty))
            {
                SetParameterError(member, "Local directory is required when a local directory filter is set.");
                return false;
            }
            else if ((_LocalFilename == string.Empty) && (_LocalDirectoryFilter == string.Empty))
            {
                SetParameterError(member, "Local directory filter is required when the local filename is missing.");
                return false;
            }
            else if ((_LocalDirectory != string.Empty) && !Directory.Exists(_LocalDirectory))
            {
                SetParameterError(member, "Local directory is missing or invalid.");
                return false;
            }

            return AccountIsSet(member);
        }

        /// <summary>
        /// Connects, uploads the files one at a time to the account's folder (under remoteName when
        /// given, else under their own names) and disconnects. The lists hold the local names.
        /// </summary>
        private int Upload(string[] filesLocal, string remoteName, string member)
        {
            int nSuccessfulTransfers = 0;
            int nFailedTransfers = 0;

            List<CommonAlert> alertList = new List<CommonAlert>();
            List<CommonError> errList = new List<CommonError>();

            //Start the SFTP client and set some useful stuff
            Sftp client;
            string TransactionID;

            // As in DownloadManifests, a failed client creation is reported at step CONNECT.
            _ = InitializeRequest(out client, out TransactionID);

            if (!ConnectAndAuthenticate(client, TransactionID, member))
            {
                return -1;
            }

            string serverRoot;
            try
            {
                serverRoot = client.GetCurrentDirectory();
            }
            catch
            {
                // The session is closed before the error goes on to the caller.
                client.Dispose();
                throw;
            }
            _TransLog.InfoFormat("Remote Path: {0}", serverRoot);

            if (filesLocal.Length > 0)
            {
                _TransLog.InfoFormat("{0} file(s) available for upload.", filesLocal.Length.ToString());
                PrepareTransfers(client);

                //Transfer files one at a time
                foreach (string fileLocal in filesLocal)
                {
                    string name = Path.GetFileName(fileLocal);
                    string fileServerPath = serverRoot + "/" + (remoteName.Length > 0 ? remoteName : name);
                    try
                    {
                        _TransLog.InfoFormat("Uploading '{0}' to '{1}'", fileLocal, fileServerPath);
                        long nUploadedFileLength = client.UploadFile(fileLocal, fileServerPath);
                        AlertOnSizeMismatch(nUploadedFileLength, new FileInfo(fileLocal).Length, fileLocal, TransactionID, alertList);

                        AddToList(ref _UploadedFileList, name);
                        nSuccessfulTransfers++;
                    }
                    catch (Exception ex)
                    {
                        if (StopAfterFailedFile(client, ex, "UPLOAD", fileServerPath, name, errList, alertList, member))
                        {
                            return nSuccessfulTransfers;
                        }
                        nFailedTransfers++;
                    }
                }

                SetTransfersResult(nSuccessfulTransfers, nFailedTransfers);
            }
            else
            {
                SetResult(ExtensionLibResultCode.Success, "No files available for upload.");
            }

            //Disconnect SFTP connection
            client.Disconnect();
            client.Dispose();
            SetErrorsAndAlerts(errList, alertList);
            return nSuccessfulTransfers;
        }

        #endregion
    }
}
