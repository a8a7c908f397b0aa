/*
 * Implements the low-level SFTP operations behind the Sftp client: listing a directory by name or
 * as raw-list lines, opening remote streams, uploading a file in pipelined blocks, deleting,
 * renaming, resolving paths, setting attributes and times, and authenticating. Most operations
 * hold the lock on c_OD only long enough to call CheckOrInitializeSftp, copy the engine from c_BFL
 * and make the path absolute. They then talk to the server through that local engine reference
 * outside the lock. Socket and SecureShell exceptions are turned into SftpException by the
 * TranslateException overloads. Other exceptions go through ProcessException, which logs them and
 * replaces them if the object was disposed, and are then rethrown. Listings use FetchFileInfo to
 * open a directory or fall back to a single file, and ContinueListing to check cancellation,
 * filter each entry and raise the list-item event; server-specific branches are chosen by
 * comparing c_ZZW with SftpServerBrand values.
 */
namespace ComponentPro.Net
{
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Net.Sockets;

    using ComponentPro;
    using ComponentPro.Diagnostics;
    using ComponentPro.IO;

    /// <summary>
    /// Sftp provides secure file system access over an SSH channel.
    /// </summary>
    public partial class Sftp : FileSystem, IRemoteFileSystem, ISecureShellClient
    {
        #region Internal methods -----------------------------------------------------------------

        /// <summary>
        /// Returns the names in a remote directory, or a one-element array holding the file's name
        /// when path names a single file. The listing reads blocks until FetchNextBlock returns
        /// null and drops empty names, '.' and '..'. It stops early when ContinueListing reports
        /// that a ListItemReceived handler cancelled. Entries rejected by the search condition or
        /// marked Skip by a handler are left out of the result but do not stop the loop.
        /// </summary>
        internal string[] GetNamesOrRawListLowLevel(
            string path,
            SearchCondition searchCondition,
            AsyncOperation asyncOp)
        {
            SftpEngine sftpEngine;
            // Starts as null so the outer finally can use it even if setup fails before
            // CreateOperationState has run.
            RemoteFileSystemOperationState operationState = null;
            SftpFileInfo fileInfo;
            SftpHandle directoryReader;
            string itemName;

            try
            {
                // Only the shared-state setup happens under c_OD; the engine reference is copied
                // into a local so the network calls below run without holding the lock.
                lock (c_OD)
                {
                    CheckOrInitializeSftp();
                    sftpEngine = c_BFL;
                    operationState = CreateOperationState(asyncOp);
                    // A null path lists the location held in c_RUW; any other path is made
                    // absolute by GetAbsolutePath.
                    if (path == null)
                    {
                        path = c_RUW;
                    }
                    else
                    {
                        path = GetAbsolutePath(path);
                    }
                }
                // FetchFileInfo either opens the directory, returning null and setting
                // directoryReader, or returns info for a plain file with directoryReader left
                // null; in any other case it throws.
                fileInfo = FetchFileInfo(
                    sftpEngine, path, searchCondition, out directoryReader, asyncOp);
                if (directoryReader == null)
                {
                    if (fileInfo != null)
                    {
                        bool skip;
                        // The single file still goes through ContinueListing, so cancellation, the
                        // search condition and the ListItemReceived event apply to it as to
                        // directory entries. Its return value is ignored because there is nothing
                        // further to list.
                        ContinueListing(
                            out skip,
                            fileInfo,
                            fileInfo.Name,
                            operationState,
                            searchCondition,
                            false,
                            null);
                        if (!skip)
                        {
                            return new string[] { fileInfo.Name };
                        }
                    }
                }
                else
                {
                    try
                    {
                        // Non-generic list, converted to string[] with ToArray(typeof(string))
                        // when the listing ends.
                        ArrayList names = new ArrayList();
                        bool continueListing = true;
                        while (continueListing)
                        {
                            // Each call reads the next batch of entries from the open handle; null
                            // marks the end of the directory.
                            SftpFileInfo[] nextBlock =
                                sftpEngine.FetchNextBlock(directoryReader, path, asyncOp);
                            if (nextBlock == null)
                            {
                                break;
                            }
                            else
                            {
                                for (int i = 0; i < nextBlock.Length; i++)
                                {
                                    fileInfo = nextBlock[i];
                                    itemName = fileInfo.Name;
                                    if (itemName.Length > 0)
                                    {
                                        // Skips the '.' and '..' entries: either a one-character
                                        // '.' or a two-character name whose second character is
                                        // also '.'. For example, '.x' has length 2 but its second
                                        // character is 'x', so it is kept.
                                        if (itemName.Length <= 2
                                            && itemName[0] == '.' &&
                                                (itemName.Length == 1 || itemName[1] == '.'))
                                        {
                                            continue;
                                        }
                                        bool skip;
                                        // A false result means a ListItemReceived handler set
                                        // Cancel. The name is still added below if Skip was not
                                        // set; the inner loop then breaks and the while condition
                                        // ends the outer loop.
                                        continueListing = ContinueListing(
                                             out skip,
                                             fileInfo,
                                             fileInfo.Name,
                                             operationState,
                                             searchCondition,
                                             false,
                                             null);
                                        if (!skip)
                                        {
                                            names.Add(fileInfo.Name);
                                        }
                                        if (!continueListing)
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        return (string[])names.ToArray(typeof(string));
                    }
                    finally
                    {
                        // Closing the directory handle always runs, including after a
                        // cancellation thrown by ContinueListing.
                        sftpEngine.CloseHandle(directoryReader, true, asyncOp);
                    }
                }
                // Reached only on the single-file branch, when the file was skipped by the filter
                // or a handler, or no file info came back.
                return new string[0];
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                // TranslateException builds and returns the SftpException without throwing it, so
                // the throw happens here.
                throw TranslateException(ex, asyncOp);
            }
            catch (SecureShellException ex)
            {
                throw TranslateException(ex, asyncOp);
            }
            catch (System.Exception ex)
            {
                // ProcessException logs the error, and if the object was disposed meanwhile it
                // throws its own wrapping SftpException; otherwise the original exception is
                // rethrown with its stack trace intact.
                ProcessException(ex);
                throw;
            }
            finally
            {
                // The operation state is restored on every path: a listed directory, a single
                // file, or an error before the directory was opened.
                lock (c_OD)
                {
                    RestoreOperationState(operationState);
                }
            }
        }

        /// <summary>
        /// Uses the same traversal as GetNamesOrRawListLowLevel but returns one raw-list line per
        /// entry, built by SftpFileInfo.GetRawList. It throws an SftpException when the path is a
        /// file rather than a directory. The raw-list line, not the bare name, is what
        /// ContinueListing passes to ListItemReceived handlers.
        /// </summary>
        internal string[] GetItemsLowLevel(
            string path,
            SearchCondition searchCondition,
            AsyncOperation asyncOp)
        {
            SftpEngine sftpEngine;
            RemoteFileSystemOperationState operationState = null;
            SftpFileInfo fileInfo;
            SftpHandle directoryReader;

            try
            {
                lock (c_OD)
                {
                    CheckOrInitializeSftp();
                    sftpEngine = c_BFL;
                    operationState = CreateOperationState(asyncOp);
                    if (path == null)
                    {
                        path = c_RUW;
                    }
                    else
                    {
                        path = GetAbsolutePath(path);
                    }
                }
                fileInfo = FetchFileInfo(
                    sftpEngine, path, searchCondition, out directoryReader, asyncOp);
                // FetchFileInfo returned a file instead of opening a directory; this method has no
                // single-file result and fails with UnknownError status.
                if (directoryReader == null)
                {
                    throw new SftpException(
                        "Server doesn't support retrieving GetRawList for single file, " +
                        "use GetInfo method instead.",
                        SftpExceptionStatus.UnknownError);
                }
                try
                {
                    ArrayList names = new ArrayList();
                    bool continueListing = true;
                    // One timestamp is taken before the loop and passed to every GetRawList call,
                    // so all lines in one listing are formatted against the same current time.
                    DateTime currentTime = DateTime.Now;
                    while (continueListing)
                    {
                        SftpFileInfo[] nextBlock =
                            sftpEngine.FetchNextBlock(directoryReader, path, asyncOp);
                        if (nextBlock == null)
                        {
                            break;
                        }
                        else
                        {
                            for (int i = 0; i < nextBlock.Length; i++)
                            {
                                fileInfo = nextBlock[i];
                                string itemName = fileInfo.Name;
                                if (itemName.Length > 0)
                                {
                                    // Same '.' and '..' filter as in GetNamesOrRawListLowLevel.
                                    if (itemName.Length <= 2 && itemName[0] == '.' &&
                                            (itemName.Length == 1 || itemName[1] == '.'))
                                    {
                                        continue;
                                    }
                                    // The raw line is built before filtering because it is also
                                    // the item name handed to ContinueListing and to the event.
                                    string rawListItem =
                                        fileInfo.GetRawList(currentTime);
                                    bool skip;
                                    continueListing = ContinueListing(
                                        out skip,
                                        fileInfo,
                                        rawListItem,
                                        operationState,
                                        searchCondition,
                                        false,
                                        null);
                                    if (!skip)
                                    {
                                        names.Add(rawListItem);
                                    }
                                    if (!continueListing)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    return (string[])names.ToArray(typeof(string));
                }
                finally
                {
                    // Closes the directory handle even when ContinueListing throws for
                    // cancellation or a block read fails.
                    sftpEngine.CloseHandle(directoryReader, true, asyncOp);
                }
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                throw TranslateException(ex, asyncOp);
            }
            catch (SecureShellException ex)
            {
                throw TranslateException(ex, asyncOp);
            }
            catch (System.Exception ex)
            {
                ProcessException(ex);
                throw;
            }
            finally
            {
                // The operation state is restored on every path: a listed directory, a single
                // file, or an error before the directory was opened.
                lock (c_OD)
                {
                    RestoreOperationState(operationState);
                }
            }
        }

        /// <summary>
        /// Opens a remote stream with the given flags and, when partialUpload is set, makes sure
        /// the file starts empty. For servers other than the three listed brands, the open stream
        /// is truncated in place with SetLength(0). For those brands, or when the server answers
        /// the truncate with a protocol error, the stream is closed and the file is reopened with
        /// Create and Truncate added to mode.
        /// </summary>
        private Stream GetStreamLowLevel(
            string remotePath,
            SftpInputOutputOpenFlags mode,
            bool partialUpload,
            AsyncOperation asyncOp)
        {
            Stream stream = GetStreamLowLevel(remotePath, mode, asyncOp);
            if (partialUpload)
            {
                if (c_ZZW != SftpServerBrand.BitVise34 &&
                        c_ZZW != SftpServerBrand.GlobalScapeOld &&
                        c_ZZW != SftpServerBrand.GlobalScapeNew)
                {
                    try
                    {
                        stream.SetLength(0);
                        return stream;
                    }
                    catch (SftpException ex)
                    {
                        // The stream is closed in either case. A protocol error (the server
                        // refuses the truncate) falls back to reopening the file with Create and
                        // Truncate below; any other error is rethrown.
                        stream.Close();
                        if (ex.Status != SftpExceptionStatus.ProtocolError)
                        {
                            throw;
                        }
                    }
                }
                else
                {
                    // For these brands the first stream is closed untouched and replaced by the
                    // reopen with Create and Truncate below.
                    stream.Close();
                }
                stream = GetStreamLowLevel(
                            remotePath,
                            mode |
                                SftpInputOutputOpenFlags.Create |
                                SftpInputOutputOpenFlags.Truncate,
                            asyncOp);
            }
            return stream;
        }

        /// <summary>
        /// Opens a remote file for writing, creating it if needed, and positions the stream.
        /// Truncate is added only when seeking to offset 0 from Begin or Current. For example,
        /// Begin with 0 empties the file; Begin with 100 keeps the content and writes from byte
        /// 100; End with 0 keeps the content and writes after it.
        /// </summary>
        private Stream GetStreamLowLevel(
            string remotePath,
            SeekOrigin seekOrigin,
            long seekOffset,
            AsyncOperation asyncOp)
        {
            SftpInputOutputOpenFlags mode =
                SftpInputOutputOpenFlags.Write | SftpInputOutputOpenFlags.Create;
            if (seekOrigin != SeekOrigin.End && seekOffset == 0)
            {
                mode |= SftpInputOutputOpenFlags.Truncate;
            }
            Stream stream = GetStreamLowLevel(remotePath, mode, asyncOp);
            stream.Seek(seekOffset, seekOrigin);
            return stream;
        }

        /// <summary>
        /// Turns a local-style path into a slash-separated remote path. It runs the path through
        /// Path.GetFullPath, which resolves relative paths against the process's current directory,
        /// then drops everything up to the first backslash. On Windows, for example, 'dir\file'
        /// with current directory C:\work becomes 'C:\work\dir\file', then 'work\dir\file', then
        /// '/work/dir/file'. When the full path has no backslash, the original input is returned
        /// unchanged.
        /// </summary>
        private string GetRemoteAbsolutePath(string path)
        {
            string absolutePath;
            try
            {
                absolutePath = System.IO.Path.GetFullPath(path);
            }
            catch (PathTooLongException)
            {
                // A path too long for GetFullPath is used as given, so only the backslash handling
                // below applies to it.
                absolutePath = path;
            }
            int pos = absolutePath.IndexOf(PathChars.Backslash);
            if (pos < 0) // not an absolute path
            {
                return path;
            }
            // Moving past the first backslash removes the root prefix of a full path, such as
            // 'C:\'.
            ++pos;
            absolutePath = absolutePath.Substring(pos, absolutePath.Length - pos);
            absolutePath = absolutePath.Replace("\\", "/");
            // Guarantees a leading slash; on Windows, '/a/b' becomes 'C:\a\b' and comes back as
            // '/a/b'.
            if (!absolutePath.StartsWith("/", StringComparison.Ordinal))
            {
                absolutePath = "/" + absolutePath;
            }
            return absolutePath;
        }

        /// <summary>
        /// Resets the client's connection fields to null, false, 0 or Unknown in one block under
        /// c_OD, so another thread taking the lock sees either all the old values or all the
        /// cleared ones.
        /// </summary>
        private void ClearClientState()
        {
            lock (c_OD)
            {
                c_BRD = null;
                c_XZW = false;
                c_YZW = null;
                c_YJD = null;
                c_S7E = false;
                c_JTD = null;
                c_V2W = null;
                c_BFL = null;
                c_VZW = false;
                c_RUW = null;
                c_ZZW = SftpServerBrand.Unknown;
                c_BBL = null;
                c_W2W = 0;
                c_ZAL = null;
                c_JFD = null;
                c_KFD = 0;
                c_MFD = null;
                c_Q0M = RemoteServerOs.Unknown;
            }
        }

        /// <summary>
        /// Wraps a message and its cause in an SftpException with OperationFailed status.
        /// </summary>
        private SftpException CreateSftpException(string message, Exception innerException)
        {
            return new SftpException(
                message, innerException, SftpExceptionStatus.OperationFailed);
        }

        /// <summary>
        /// Sends a keep-alive on the current connection. EnsureConnected runs under c_OD and the
        /// connection reference is copied, so KeepAlive is called outside the lock; a null
        /// connection is skipped without error.
        /// </summary>
        private void Ping()
        {
            SecureShellConnection connection;
            lock (c_OD)
            {
                EnsureConnected();
                connection = c_BRD;
            }
            if (connection != null)
            {
                connection.KeepAlive();
            }
        }

        /// <summary>
        /// Authenticates the connected session with GSSAPI credentials and, on success, initializes
        /// the engines and moves the state to Ready. The credentials are stored in c_VWM before any
        /// check runs. The checks reject a disposed object, a session that is not connected (c_VZW
        /// set or c_BRD null), and a session where c_JTD or c_YJD is already set.
        /// </summary>
        private void AuthenticateGssApi(
            SecureShellGssApiCredentials credentials,
            AsyncOperation asyncOp)
        {
            this.c_VWM = new object[] { credentials };
            lock (c_OD)
            {
                try
                {
                    if (c_B1 == RemoteFileSystemState.Disposed)
                    {
                        throw new ObjectDisposedException(c_YTA);
                    }
                    if (c_VZW || c_BRD == null)
                    {
                        throw new InvalidOperationException(
                            "Not connected to the server.");
                    }
                    if (c_JTD != null || c_YJD != null)
                    {
                        throw new InvalidOperationException(
                            "Already authenticated to the server.");
                    }

                    // The clone is what gets TargetName filled in below, so the object passed in,
                    // which is also the one kept in c_VWM, is not modified by this method.
                    credentials = credentials.Clone();
                    // A missing target name defaults to ServerName; if neither is available,
                    // GSSAPI cannot proceed and an InvalidOperationException is thrown.
                    if (credentials.TargetName == null)
                    {
                        if (ServerName == null)
                        {
                            throw new InvalidOperationException(
                                "Target host name needs to be specified " +
                                    "for GSSAPI authentication.");
                        }
                        credentials.TargetName = ServerName;
                    }

                    // Options are refreshed from c_M7E before each authentication attempt.
                    c_BRD.Options = c_M7E.GetSecureShellOptions();
                    // GSSAPI passes an empty user name with no password or key; the user name the
                    // session ends up with is read back from c_BRD into c_MFD.
                    c_BRD.Authenticate(
                        string.Empty, null, null, credentials, false, null, asyncOp);
                    c_MFD = c_BRD.UserName;
                    InitializeEngines(asyncOp);
                }
                catch (SocketException ex)
                {
                    throw TranslateException(ex, asyncOp);
                }
                catch (SecureShellException ex)
                {
                    // The SshRemote entry in Data is unboxed to bool. Errors flagged as remote are
                    // translated normally. A local error with protocol code "13" becomes an
                    // OperationFailed SftpException directly, without the ExecuteAsync and
                    // ProcessException steps of TranslateException. Anything else is translated.
                    if ((bool)ex.Data["SshRemote"])
                    {
                        throw TranslateException(ex, asyncOp);
                    }
                    else if (ex.ProtocolCode == "13")
                    {
                        throw new SftpException(
                            ex.Message, ex, SftpExceptionStatus.OperationFailed);
                    }

                    throw TranslateException(ex, asyncOp);
                }
                catch (System.Exception ex)
                {
                    // Other failures are first passed to ExecuteAsync(asyncOp, false), as
                    // TranslateException does, then logged and rethrown.
                    ExecuteAsync(asyncOp, false);
                    ProcessException(ex);
                    throw;
                }
            }
            // Reached only when no exception escaped. It runs after the lock is released, so
            // StateChanged handlers run without c_OD held.
            InitializeFileSystemState(RemoteFileSystemState.Ready, asyncOp);
        }

        /// <summary>
        /// Password, private-key or keyboard-interactive counterpart of AuthenticateGssApi. It has
        /// the same connection and already-authenticated checks, the same exception mapping and the
        /// same final switch to Ready. The four arguments are stored in c_VWM before the lock is
        /// taken.
        /// </summary>
        private void AuthenticateInternal(
            string userName,
            string password,
            SecureShellPrivateKey key,
            KeyboardInteractiveAuthenticationEventHandler keyboardInteractiveAuthenticationEventHandler,
            AsyncOperation asyncOp)
        {
            this.c_VWM = new object[]
                                            {
                                                userName, password, key, keyboardInteractiveAuthenticationEventHandler
                                            };
            lock (c_OD)
            {
                try
                {
                    if (c_VZW || c_BRD == null)
                    {
                        throw new InvalidOperationException(
                            "Not connected to the server.");
                    }
                    if (c_JTD != null || c_YJD != null)
                    {
                        throw new InvalidOperationException(
                            "Already authenticated to the server.");
                    }
                    c_BRD.Options = c_M7E.GetSecureShellOptions();
                    // The fourth argument, which carries the credentials in AuthenticateGssApi, is
                    // null here.
                    c_BRD.Authenticate(
                        userName,
                        password,
                        key,
                        null,
                        false,
                        keyboardInteractiveAuthenticationEventHandler,
                        asyncOp);
                    c_MFD = c_BRD.UserName;
                    InitializeEngines(asyncOp);
                }
                catch (SocketException ex)
                {
                    throw TranslateException(ex, asyncOp);
                }
                catch (SecureShellException ex)
                {
                    if ((bool)ex.Data["SshRemote"])
                    {
                        throw TranslateException(ex, asyncOp);
                    }
                    else if (ex.ProtocolCode == "13")
                    {
                        throw new SftpException(
                            ex.Message, ex, SftpExceptionStatus.OperationFailed);
                    }

                    throw TranslateException(ex, asyncOp);
                }
                catch (System.Exception ex)
                {
                    ExecuteAsync(asyncOp, false);
                    ProcessException(ex);
                    throw;
                }
            }
            InitializeFileSystemState(RemoteFileSystemState.Ready, asyncOp);
        }

        /// <summary>
        /// Decides whether path is a directory or a single file. It returns null with
        /// directoryReader set when the directory opens. It returns the file's info with
        /// directoryReader null when the directory cannot be opened, no search condition is given
        /// and the path is a regular file. Otherwise it throws an SftpException built from the
        /// directory-open error, so a file path combined with a search condition always fails.
        /// </summary>
        private SftpFileInfo FetchFileInfo(
            SftpEngine sftpEngine,
            string path,
            SearchCondition searchCondition,
            out SftpHandle directoryReader,
            AsyncOperation asyncOp)
        {
            // For WsFtp servers with FixWsRealPath enabled, the path is first canonicalized
            // through RealPath; a null result keeps the original path.
            if (c_ZZW == SftpServerBrand.WsFtp && c_M7E.FixWsRealPath)
            {
                string canonicalizedPath = sftpEngine.RealPath(path, false, asyncOp);
                if (canonicalizedPath != null)
                {
                    path = canonicalizedPath;
                }
            }
            SftpErrors directoryReaderError;
            // A failed open is expected to come back as a null handle, with its error kept in
            // directoryReaderError for the exception at the end.
            directoryReader = sftpEngine.OpenDirectory(
                path, false, out directoryReaderError, asyncOp);
            if (directoryReader != null)
            {
                return null;
            }
            if (searchCondition == null)
            {
                SftpErrors fileInfoError;
                // File info is only a fallback; a directory that failed to open, or any item that
                // is not a file, still ends in the directory-open error.
                SftpFileInfo fileInfo = sftpEngine.GetInfoByPath(
                    path, true, false, false, SftpAttributes.None,
                    out fileInfoError, c_Q0M, null, asyncOp);
                if (fileInfo != null)
                {
                    if (fileInfo.IsFile)
                    {
                        return fileInfo;
                    }
                }
            }
            throw new SftpException(directoryReaderError);
        }

        /// <summary>
        /// Opens a remote file with the given flags and wraps the handle in an
        /// SftpInputOutputStream. Append is handled per server brand. OpenSsh, GlobalScapeOld and
        /// GlobalScapeNew keep the Append flag and also switch the stream to the FXP append flag.
        /// VShell has Append removed from mode before opening but still gets the stream switch. Any
        /// other brand keeps mode as given, with no switch.
        /// </summary>
        internal Stream GetStreamLowLevel(
            string remotePath,
            SftpInputOutputOpenFlags mode,
            AsyncOperation asyncOp)
        {
            try
            {
                SftpEngine sftpEngine;
                lock (c_OD)
                {
                    CheckOrInitializeSftp();
                    sftpEngine = c_BFL;
                    remotePath = GetAbsolutePath(remotePath);
                }

                bool setFxpAppendFlag = false;
                // Masking with Append and switching on the result tests the Append bit; other bits
                // in mode do not affect which case is taken.
                switch (mode & SftpInputOutputOpenFlags.Append)
                {
                    case SftpInputOutputOpenFlags.Append:
                        switch (c_ZZW)
                        {
                            case SftpServerBrand.OpenSsh:
                            case SftpServerBrand.GlobalScapeOld:
                                setFxpAppendFlag = true;
                                break;
                            case SftpServerBrand.VShell:
                                mode &= ~SftpInputOutputOpenFlags.Append;
                                setFxpAppendFlag = true;
                                break;
                            case SftpServerBrand.GlobalScapeNew:
                                setFxpAppendFlag = true;
                                break;
                        }
                        break;
                }

                SftpHandle sftpFile = sftpEngine.OpenFile(
                    remotePath, mode, true, asyncOp);
                // The stream receives the possibly adjusted mode, so for VShell it is created
                // without Append.
                SftpInputOutputStream result =
                    new SftpInputOutputStream(sftpEngine, sftpFile, mode);
                if (setFxpAppendFlag)
                {
                    result.SwitchToFxpAppendFlag();
                }
                return result;
            }
            catch (SocketException ex)
            {
                throw TranslateException(ex, asyncOp);
            }
            catch (SecureShellException ex)
            {
                throw TranslateException(ex, asyncOp);
            }
            catch (System.Exception ex)
            {
                ProcessException(ex);
                throw;
            }
        }

        /// <summary>
        /// Maps a proxy socket failure to the matching SftpException status, using SocketError for
        /// any status not listed. Unlike the other overloads, it does not call ExecuteAsync.
        /// </summary>
        private Exception TranslateException(ProxySocketException ex)
        {
            ProcessException(ex);
            SftpExceptionStatus exceptionStatus;
            switch (ex.Status)
            {
                case ProxySocketExceptionStatus.ConnectionFailed:
                    exceptionStatus = SftpExceptionStatus.ConnectionFailed;
                    break;
                case ProxySocketExceptionStatus.ConnectionClosed:
                    exceptionStatus = SftpExceptionStatus.ConnectionClosed;
                    break;
                case ProxySocketExceptionStatus.UnknownHost:
                    exceptionStatus = SftpExceptionStatus.UnknownHost;
                    break;
                case ProxySocketExceptionStatus.UnknownProxyHost:
                    exceptionStatus = SftpExceptionStatus.UnknownProxyHost;
                    break;
                default:
                    exceptionStatus = SftpExceptionStatus.SocketError;
                    break;
            }
            return new SftpException(ex.Message, ex, exceptionStatus);
        }

        /// <summary>
        /// Logs x at Error level when tracing allows it and returns x unchanged. If the object has
        /// been disposed and x is not already an ObjectDisposedException, it throws a new
        /// SftpException wrapping x instead. Callers that write ProcessException(ex); throw;
        /// therefore end up throwing that wrapper rather than the original.
        /// </summary>
        protected internal override Exception ProcessException(Exception x)
        {
            if (Diagnostics.XTrace.ShouldLog(
                    this.TraceListenerManager, TraceEventType.Error))
            {
                TraceCore(
                    TraceEventType.Error,
                    TraceEventID.Info,
                    x.ToString());
            }
            if (c_B1 == RemoteFileSystemState.Disposed
                && !(x is ObjectDisposedException))
            {
                throw new SftpException(
                    "Sftp object was disposed while an operation was in progress.",
                    x,
                    SftpExceptionStatus.OperationFailed);
            }
            return x;
        }

        /// <summary>
        /// Logs the exception, passes the async operation to ExecuteAsync(asyncOp, false), and
        /// returns an SftpException built from it for the caller to throw.
        /// </summary>
        private Exception TranslateException(SecureShellException ex, AsyncOperation asyncOp)
        {
            ProcessException(ex);
            ExecuteAsync(asyncOp, false);
            return new SftpException(ex);
        }

        /// <summary>
        /// Follows the same steps as the SecureShellException overload; the message comes from
        /// SocketErrors.GetMessage and the status is SocketError.
        /// </summary>
        private Exception TranslateException(
            System.Net.Sockets.SocketException ex, AsyncOperation asyncOp)
        {
            ProcessException(ex);
            ExecuteAsync(asyncOp, false);
            return new SftpException(
                SocketErrors.GetMessage(ex),
                ex,
                SftpExceptionStatus.SocketError);
        }

        /// <summary>
        /// Handles one listing entry and returns whether the listing should go on. It throws
        /// FileSystemOperationCanceledException when the operation state holds a cancel request,
        /// adjusts fileInfo for the server brand, then filters by searchCondition. An entry that
        /// fails the filter sets skip, returns true and raises no event. Otherwise ListItemReceived
        /// is raised with itemName, and the handler's Skip and Cancel decide skip and the return
        /// value. When directoriesOnly is true, directories bypass the filter.
        /// </summary>
        private bool ContinueListing(
            out bool skip,
            SftpFileInfo fileInfo,
            string itemName,
            RemoteFileSystemOperationState operationState,
            SearchCondition searchCondition,
            bool directoriesOnly,
            string directoryName)
        {
            if (operationState != null)
            {
                // CancelState is read under c_OD, the lock that guards the client's shared state
                // throughout this file.
                lock (c_OD)
                {
                    if (operationState.CancelState != OperationCancelState.None)
                    {
                        TraceCore(TraceEventType.Debug, TraceEventID.Info, "Cancelling operation.");
                        throw new FileSystemOperationCanceledException(
                            "The operation was canceled.",
                            fileInfo);
                    }
                }
            }
            // AdjustForServer runs before the filter, so Matches sees the adjusted item;
            // TreatUnknownItemsAsFiles from c_M7E is passed along.
            fileInfo.AdjustForServer(c_ZZW, c_M7E.TreatUnknownItemsAsFiles);
            if (!directoriesOnly || !fileInfo.IsDirectory)
            {
                if (searchCondition != null &&
                        !searchCondition.Matches(fileInfo, directoryName, false))
                {
                    skip = true;
                    return true;
                }
            }
            SftpListItemReceivedEventArgs eventArgs = new SftpListItemReceivedEventArgs(
                itemName, fileInfo, operationState != null ? operationState.c_M : null);
            OnListItemReceived(eventArgs);
            skip = eventArgs.Skip;
            return !eventArgs.Cancel;
        }

        /// <summary>
        /// Uploads sourceStream to the item's destination and returns the number of bytes written
        /// to the server. Writes are pipelined: each WriteFile request is queued, and once more
        /// than queueSize are outstanding the oldest is completed with FinishWriteFile; the finally
        /// drains the rest before closing the handle. For ASCII transfers to a Unix server, CR LF
        /// pairs are reduced to LF before writing.
        /// </summary>
        internal long UploadFile(
            ProgressFileItem item,
            Stream sourceStream,
            AsyncOperation asyncOp)
        {
            long totalBytes = 0;
            long totalLength = item.Length;
            long currentOffset = item.DestinationOffset;
            SftpInputOutputOpenFlags mode = 0;
            // A start at offset 0 or below truncates the destination unless NoTruncateOnUpload is
            // set; a positive DestinationOffset writes into existing content from that offset.
            if (currentOffset <= 0 && !c_M7E.NoTruncateOnUpload)
            {
                mode |= SftpInputOutputOpenFlags.Truncate;
            }
            ComponentPro.IO.FileTransferType transferFormat = c_X2W;
            bool transferFormatChanged;
            // When c_SVM is set and the destination matches one of its conditions, c_X2W is
            // switched to Ascii for this upload. The previous value is saved in transferFormat and
            // restored in the outer finally, even on failure.
            if (c_SVM != null &&
                    SearchCondition.MatchesOneCondition(
                        item.DestinationFileInfo,
                        c_SVM))
            {
                transferFormat = c_X2W;
                c_X2W = ComponentPro.IO.FileTransferType.Ascii;
                transferFormatChanged = true;
            }
            else
            {
                transferFormatChanged = false;
            }
            try
            {
                SftpEngine sftpEngine;
                string remotePath;
                lock (c_OD)
                {
                    CheckOrInitializeSftp();
                    sftpEngine = c_BFL;
                    remotePath = GetAbsolutePath(item.DestinationFileInfo.FullName);
                }
                mode |= SftpInputOutputOpenFlags.Write;
                SftpHandle sftpFile = null;
                // The file is first opened without Create when writing into existing content at a
                // positive offset, or always for GlobalScapeOld. If that open yields null, or was
                // not attempted, the file is opened again with Create added.
                if ((mode & SftpInputOutputOpenFlags.Truncate) == 0 && currentOffset > 0 ||
                    c_ZZW == SftpServerBrand.GlobalScapeOld)
                {
                    sftpFile = sftpEngine.OpenFile(remotePath, mode, false, asyncOp);
                }
                if (sftpFile == null)
                {
                    mode |= SftpInputOutputOpenFlags.Create;
                    sftpFile = sftpEngine.OpenFile(remotePath, mode, true, asyncOp);
                }

                int queueSize;
                // queueSize is how many write requests may stay unconfirmed; with 0, every write
                // is finished right after it is sent.
                if (c_M7E.EnableSimultaneousTransferBlocks)
                {
                    queueSize = c_M7E.UploadBlocks;
                }
                else
                {
                    queueSize = 0;
                    TraceCore(
                        TraceEventType.Debug,
                        TraceEventID.Info,
                        "Request queuing is disabled in config.");
                }
                Queue requestIDQueue = new Queue();
                int maxUploadBlockSize;
                if (c_M7E.UseSmallUploadBlocks)
                {
                    maxUploadBlockSize = 0x1000; // Safe value for all known servers.
                }
                else
                {
                    maxUploadBlockSize = c_M7E.UploadBlockSize;
                }
                try
                {
                    long totalBytesSinceLastProgressEvent = 0;
                    long bytesSinceLastProgressEvent = 0;
                    int currentTickCount = 0;
                    // An initial progress event with zero bytes is raised before any data is read.
                    FileSystemProgressEventArgs progressEventArgs =
                        new FileSystemProgressEventArgs(
                            asyncOp, TransferState.Copying, 0, 0, item);
                    FileSystemProgressEventArgs.RaiseEvent(progressEventArgs);
                    int lastTickCount = Environment.TickCount;

                    HashCalculator sha1;
                    // With LogChecksums on, the data sent is fed to a SHA-1 hash whose hex digest
                    // is traced after the loop.
                    if (c_M7E.LogChecksums)
                    {
                        sha1 = new HashProvider(HashAlgorithmId.Sha1).CreateHash();
                    }
                    else
                    {
                        sha1 = null;
                    }

                    // The buffer is one byte longer than the largest block.
                    byte[] chunk = new byte[maxUploadBlockSize + 1];
                    bool writeCR = false;
                    // CheckForCancellation is tested before each block; a cancel leaves the loop,
                    // and the finally still drains pending writes and closes the handle.
                    while (!item.CheckForCancellation())
                    {
                        int chunkSize = maxUploadBlockSize;
                        // A c_F6M value from 1 to 1023 caps each block at c_F6M * 256 bytes; for
                        // example, 10 gives at most 2560 bytes. A value of 0, below 0, or 1024 and
                        // above leaves the block size alone.
                        if (c_F6M > 0 && c_F6M < 1024)
                        {
                            chunkSize = System.Math.Min(chunkSize, c_F6M * 256);
                        }
                        int read = chunkSize;
                        uint requestId;
                        if (!writeCR)
                        {
                            // With a known length (0 or more), no more than the remaining bytes
                            // are requested; a negative length reads until the stream ends.
                            if (totalLength >= 0)
                            {
                                read = (int)System.Math.Min(totalLength - totalBytes, read);
                            }
                            if (read > 0)
                            {
                                read = sourceStream.Read(chunk, 0, read);
                            }
                        }
                        else
                        {
                            // A CR held back from the previous block is placed at chunk[0] and new
                            // data is read after it, so an LF at the start of the new data joins
                            // it and the pair is collapsed by the loop below.
                            writeCR = false;

                            if (totalLength >= 0)
                            {
                                read = (int)System.Math.Min(totalLength - totalBytes, read);
                            }
                            chunk[0] = (byte)'\r';
                            if (read > 1)
                            {
                                read = 1 + sourceStream.Read(chunk, 1, read - 1);
                            }
                            // A read of 1 or less means no data followed the held CR. That byte is
                            // flushed by itself, and read is set to 0 to end the loop.
                            if (read <= 1)
                            {
                                // Send deferred CR at the end of stream.
                                requestId = sftpEngine.WriteFile(
                                    sftpFile, currentOffset, chunk, 0, 1, asyncOp);
                                requestIDQueue.Enqueue(requestId);
                                if (sha1 != null)
                                {
                                    sha1.Update(chunk, 0, read);
                                }
                                ++totalBytes;
                                ++currentOffset;
                                read = 0;
                            }
                        }
                        // At end of input, a final progress event is raised only if totalBytes has
                        // grown past the value recorded at the last timed event; then the loop
                        // ends.
                        if (read == 0)
                        {
                            if (totalBytes > bytesSinceLastProgressEvent)
                            {
                                progressEventArgs = new FileSystemProgressEventArgs(
                                    asyncOp, TransferState.Copying, totalBytes, totalBytesSinceLastProgressEvent, item);
                                FileSystemProgressEventArgs.RaiseEvent(progressEventArgs);
                            }
                            break;
                        }
                        // For ASCII transfers to a Unix server, every CR immediately followed by
                        // LF is removed by shifting the rest of the block left one byte. For
                        // example, 'a\r\nb' with read 4 becomes 'a\nb' with read 3.
                        if (c_X2W == ComponentPro.IO.FileTransferType.Ascii
                                && c_Q0M == ComponentPro.IO.RemoteServerOs.Unix)
                        {
                            for (int i = 1; i < read; ++i)
                            {
                                if (chunk[i] == '\n' && chunk[i - 1] == '\r')
                                {
                                    Array.Copy(chunk, i, chunk, i - 1, read - i);
                                    --read;
                                }
                            }
                            // A CR in the last position may be the first half of a pair split
                            // across blocks. It is dropped from this block and put back at the
                            // start of the next one; if it was the only byte, nothing is written
                            // now.
                            if (chunk[read - 1] == '\r')
                            {
                                writeCR = true;
                                --read;
                                if (read == 0)
                                {
                                    continue;
                                }
                            }
                        }
                        requestId = sftpEngine.WriteFile(
                            sftpFile, currentOffset, chunk, 0, read, asyncOp);
                        requestIDQueue.Enqueue(requestId);
                        if (sha1 != null)
                        {
                            sha1.Update(chunk, 0, read);
                        }
                        // Keeps at most queueSize writes outstanding by completing the oldest one
                        // as soon as the queue grows past that.
                        if (requestIDQueue.Count > queueSize)
                        {
                            requestId = (uint)requestIDQueue.Dequeue();
                            sftpEngine.FinishWriteFile(requestId, asyncOp);
                        }
                        // Only bytes actually sent are counted, so stripped CRs add to neither
                        // totalBytes nor the remote offset.
                        totalBytes += read;
                        currentOffset += read;

                        if (read > 0)
                        {
                            // With ProgressInterval 0, an event is raised for every block.
                            // Otherwise an event is raised only once at least ProgressInterval
                            // ticks have passed since the last one, and the bytes in between
                            // accumulate in totalBytesSinceLastProgressEvent. For example, with
                            // ProgressInterval 500 and a block every 100 ticks, about every fifth
                            // block raises an event that reports the bytes of all five.
                            if (ProgressInterval == 0 ||
                                    (currentTickCount = Environment.TickCount) -
                                        lastTickCount >= ProgressInterval)
                            {
                                progressEventArgs = new FileSystemProgressEventArgs(
                                    asyncOp,
                                    TransferState.Copying,
                                    totalBytes,
                                    totalBytesSinceLastProgressEvent + read,
                                    item);
                                FileSystemProgressEventArgs.RaiseEvent(progressEventArgs);
                                lastTickCount = currentTickCount;
                                totalBytesSinceLastProgressEvent = 0;
                                bytesSinceLastProgressEvent = totalBytes;
                            }
                            else
                            {
                                totalBytesSinceLastProgressEvent += read;
                            }
                        }
                    }
                    if (sha1 != null)
                    {
                        // The digest is traced as lowercase hex, with the dashes from BitConverter
                        // removed.
                        byte[] hash = sha1.Finish();
                        TraceCore(
                            TraceEventType.Debug,
                            TraceEventID.Info,
                            "Calculated SHA-1 checksum of data uploaded to '{0}' is '{1}'",
                            new object[] {
                                remotePath,
                                BitConverter.ToString(hash).Replace("-", "").
                                    ToLower(CultureInfo.InvariantCulture)
                            });
                    }
                }
                finally
                {
                    // Outstanding writes are completed before the handle is closed, including
                    // after cancellation or an exception in the loop.
                    while (requestIDQueue.Count > 0)
                    {
                        uint requestId = (uint)requestIDQueue.Dequeue();
                        sftpEngine.FinishWriteFile(requestId, asyncOp);
                    }
                    sftpEngine.CloseHandle(sftpFile, true, asyncOp);
                }
            }
            catch (SocketException ex)
            {
                throw TranslateException(ex, asyncOp);
            }
            catch (SecureShellException ex)
            {
                throw TranslateException(ex, asyncOp);
            }
            catch (System.Exception ex)
            {
                ProcessException(ex);
                throw;
            }
            finally
            {
                // Puts back the transfer type saved before the switch to Ascii for this file.
                if (transferFormatChanged)
                {
                    c_X2W = transferFormat;
                }
            }
            return totalBytes;
        }

        /// <summary>
        /// Deletes the remote directory at the absolute form of remotePath, using the same lock,
        /// engine snapshot and exception mapping as the other low-level calls.
        /// </summary>
        protected internal void DeleteDirectoryLowLevel(
            string remotePath,
            ProgressFileItem item,
            AsyncOperation asyncOp)
        {
            try
            {
                SftpEngine sftpEngine;
                lock (c_OD)
                {
                    CheckOrInitializeSftp();
                    sftpEngine = c_BFL;
                    remotePath = GetAbsolutePath(remotePath);
                }
                sftpEngine.DeleteDirectory(remotePath, asyncOp);
            }
            catch (SocketException ex)
            {
                throw TranslateException(ex, asyncOp);
            }
            catch (SecureShellException ex)
            {
                throw TranslateException(ex, asyncOp);
            }
            catch (System.Exception ex)
            {
                ProcessException(ex);
                throw;
            }
        }

        /// <summary>
        /// Renames a remote item; both paths are made absolute under the same lock before the
        /// single engine call.
        /// </summary>
        private void RenameLowLevel(
            string oldRemotePath,
            string newRemotePath,
            AsyncOperation asyncOp)
        {
            try
            {
                SftpEngine sftpEngine;
                lock (c_OD)
                {
                    CheckOrInitializeSftp();
                    sftpEngine = c_BFL;
                    oldRemotePath = GetAbsolutePath(oldRemotePath);
                    newRemotePath = GetAbsolutePath(newRemotePath);
                }
                sftpEngine.RenameFile(oldRemotePath, newRemotePath, asyncOp);
            }
            catch (SocketException ex)
            {
                throw TranslateException(ex, asyncOp);
            }
            catch (SecureShellException ex)
            {
                throw TranslateException(ex, asyncOp);
            }
            catch (System.Exception ex)
            {
                ProcessException(ex);
                throw;
            }
        }

        /// <summary>
        /// Resolves path on the server to its canonical form, and a null answer from
        /// GetCanonicalPath becomes an SftpException. Trailing slashes are then trimmed and an
        /// empty result becomes '/'. For example, '/home/user/' gives '/home/user', while '/' or
        /// '//' give '/'.
        /// </summary>
        private string ResolveAbsolutePathLowLevel(string path, AsyncOperation asyncOp)
        {
            try
            {
                SftpEngine sftpEngine;
                lock (c_OD)
                {
                    CheckOrInitializeSftp();
                    sftpEngine = c_BFL;
                    path = GetAbsolutePath(path);
                }
                path = sftpEngine.GetCanonicalPath(path, asyncOp);
                if (path == null)
                {
                    throw new SftpException(2u, "No such directory.");
                }
                path = path.TrimEnd('/');
                if (path.Length == 0)
                {
                    path = "/";
                }
                return path;
            }
            catch (SocketException ex)
            {
                throw TranslateException(ex, asyncOp);
            }
            catch (SecureShellException ex)
            {
                throw TranslateException(ex, asyncOp);
            }
            catch (System.Exception ex)
            {
                ProcessException(ex);
                throw;
            }
        }

        /// <summary>
        /// Applies the given attributes to remotePath by path rather than through an open handle.
        /// </summary>
        private void SetFileAttributesLowLevel(
            string remotePath,
            SftpFileAttributes attributes,
            AsyncOperation asyncOp)
        {
            try
            {
                SftpEngine sftpEngine;
                lock (c_OD)
                {
                    CheckOrInitializeSftp();
                    sftpEngine = c_BFL;
                    remotePath = GetAbsolutePath(remotePath);
                }
                sftpEngine.SetAttributesByPath(remotePath, attributes, asyncOp);
            }
            catch (SocketException ex)
            {
                throw TranslateException(ex, asyncOp);
            }
            catch (SecureShellException ex)
            {
                throw TranslateException(ex, asyncOp);
            }
            catch (System.Exception ex)
            {
                ProcessException(ex);
                throw;
            }
        }

        internal void SetFileTimeLowLevel(string remotePath, DateTime value, AsyncOperation asyncOp)
        {
            try
            {
                SftpEngine sftpEngine;
                lock (c_OD)
                {
                    CheckOrInitializeSftp();
                    sftpEngine = c_BFL;
                    remotePath = GetAbsolutePath(remotePath);
                }
                // Only LastWriteTime is assigned on a fresh SftpFileAttributes before it is sent.
                SftpFileAttributes attributes = new SftpFileAttributes();
                attributes.LastWriteTime = value;
                sftpEngine.SetAttributesByPath(remotePath, attributes, asyncOp);
            }
            catch (SocketException ex)
            {
                throw TranslateException(ex, asyncOp);
            }
            catch (SecureShellException ex)
            {
                throw TranslateException(ex, asyncOp);
            }
            catch (System.Exception ex)
            {
                ProcessException(ex);
                throw;
            }
        }

        /// <summary>
        /// Sets c_B1 to state and raises StateChanged with the old and new values; asking for the
        /// state it already holds does nothing and raises no event.
        /// </summary>
        private void InitializeFileSystemState(
            RemoteFileSystemState state, AsyncOperation asyncOp)
        {
            if (this.c_B1 == state)
            {
                return;
            }
            RemoteFileSystemState oldState = this.c_B1;
            this.c_B1 = state;
            OnStateChanged(
                new RemoteFileSystemStateChangedEventArgs(oldState, state, asyncOp));
        }

        #endregion -------------------------------------------------------------------------------
    }
}
