using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using System.Threading;
using ComponentPro.Async;
using ComponentPro.Diagnostics;
using System.Threading.Tasks;

namespace ComponentPro.IO
{
    ///<summary>
    ///Base abstract class for all file system components.
    ///</summary>
    [System.ComponentModel.ToolboxItem(false)]
    public abstract partial class FileSystem : 
        Component,
        c_C,
        IFileSystem, ITraceSource
    {
        #region Private Fields
        /// <summary>
        /// Null by default, which matches the DefaultValue attribute on
        /// InvalidFileNameCharsSubstitution.
        /// </summary>
        private char? invalidFileNameCharsSubstitution = null;
        private const int c_BLM = 400;
        private ExtendedAsyncCompletedEventHandler<long> ce;
        private AsyncCompletedEventHandler cf;
        private ExtendedAsyncCompletedEventHandler<FileInfoCollection> cg;
        private ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> ch;
        private ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> ci;
        private ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> cj;
        private int c_UMJ;
        private static int c_HFD;
        private c_KJM c_TJM;
        private int c_E4K;
        private EventHandler<TransferConfirmEventArgs> ck;
        private int c_UMK;
        private EventHandler<FileSystemProgressEventArgs> cl;
        private EventHandler<TransferThreadStateChangedEventArgs> cm;
        private bool c_F2E;
        private ExtendedAsyncCompletedEventHandler<string> cn;
        private AsyncCompletedEventHandler co;
        private ExtendedAsyncCompletedEventHandler<string> cp;
        private AsyncCompletedEventHandler cq;
        private ExtendedAsyncCompletedEventHandler<bool> cr;
        private ExtendedAsyncCompletedEventHandler<bool> cs;
        private ExtendedAsyncCompletedEventHandler<DateTime> ct;
        private ExtendedAsyncCompletedEventHandler<long> cu;
        private ExtendedAsyncCompletedEventHandler<FileInfoBase> cv;
        private ExtendedAsyncCompletedEventHandler<FileInfoCollection> cw;
        private ExtendedAsyncCompletedEventHandler<string[]> cx;
        private AsyncCompletedEventHandler cy;
        private AsyncCompletedEventHandler cz;
        private ExtendedAsyncCompletedEventHandler<string> da;
        private TimeSpan c_DLM;
        private object c_H7E;
        private XTrace c_J7E;
        #endregion

        #region Abstract Members
        /// <summary>
        /// Converts an exception thrown by the file system into the exception to report.
        /// </summary>
        /// <param name="x">The original exception.</param>
        /// <returns>The processed exception.</returns>
        protected internal abstract Exception ProcessException(Exception x);

        /// <summary>
        /// Gets the directory separator characters used by the file system.
        /// </summary>
        public abstract char[] DirectorySeparators { get; }

        /// <summary>
        /// Gets the characters that are not allowed in paths.
        /// </summary>
        public abstract char[] InvalidPathChars { get; }

        /// <summary>
        /// Gets the features supported by the file system.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public abstract FileSystemFeatures FileSystemFeatures { get; }

        protected internal abstract string GetCurrentDirectorySync(AsyncOperation asyncOp);

        /// <summary>
        /// Gets the checksum types supported by the file system.
        /// </summary>
        /// <returns>An array of supported checksum types.</returns>
        public abstract FileChecksumType[] GetSupportedChecksumTypes();

        protected internal abstract void SetCurrentDirectorySync(string path, AsyncOperation asyncOp);

        protected internal abstract CanGetStreamResult CanGetStreamForWriting { get; }

        protected internal abstract CanGetStreamResult CanGetStreamForReading { get; }

        /// <summary>
        /// Creates a file information object for the specified path.
        /// </summary>
        /// <param name="path">The path of the item.</param>
        /// <param name="originalPath">The original path of the item.</param>
        /// <param name="isFile">A boolean value that indicates whether the item is a file.</param>
        /// <returns>The created <see cref="ComponentPro.IO.FileInfoBase"/> object.</returns>
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public abstract FileInfoBase CreateFileInfo(string path, string originalPath, bool isFile);

        protected internal abstract FileInfoBase CreateFileInfoSync(string path, GetItemInfoParts infoParts, AsyncOperation asyncOp);

        protected internal abstract FileInfoCollection CreateItemCollection();

        protected internal abstract string CreateDirectorySync(string path, ProgressFileItem currentProgressFile, AsyncOperation asyncOp);

        protected internal abstract void DeleteDirectorySync(string path, ProgressFileItem currentProgressFile, AsyncOperation asyncOp);

        protected internal abstract FileInfoCollection ListDirectorySync(string path, string basePath, SearchCondition searchCondition, ListDirFlags flags, AsyncOperation asyncOp);

        protected internal abstract bool DirectoryExistsSync(string directoryPath, AsyncOperation asyncOp);

        protected internal abstract bool FileExistsSync(string filePath, AsyncOperation asyncOp);

        protected internal abstract void RenameSync(string path, string newPath, ProgressFileItem currentProgressItem, AsyncOperation asyncOp);

        protected internal abstract void SetLastWriteTimeSync(string path, DateTime lastWriteTime, AsyncOperation asyncOp);

        protected internal abstract DateTime GetLastWriteTimeSync(string path, AsyncOperation asyncOp);

        protected internal abstract long GetFileLengthSync(string filePath, AsyncOperation asyncOp);

        protected internal abstract long TransferDataFromStreamToFileSync(ProgressFileItem currentProgressFileItem, Stream source, AsyncOperation asyncOp);

        protected internal abstract long TransferDataFromFileToStreamSync(bool forComparison, ProgressFileItem currentProgressFileItem, Stream destinationStream, AsyncOperation asyncOp);

        protected internal abstract Stream GetStreamForWriting(FileInfoBase file, long offset, AsyncOperation asyncOp);

        protected internal abstract Stream GetStreamForReading(FileInfoBase file, long offset, AsyncOperation asyncOp);

        protected internal abstract FileInfoBase GetItemInfoSync(string path, GetItemInfoParts parts, AsyncOperation asyncOp);

        protected internal abstract void DeleteFileSync(string path, ProgressFileItem currentProgressFile, AsyncOperation asyncOp);

        protected internal abstract string GetFileChecksumSync(FileChecksumType type, string path, long offset, long count, AsyncOperation asyncOp);

        protected internal abstract FileSystem Clone();
        #endregion

        #region Properties
        /// <summary>
        /// Prepares the file system for a transfer from the specified source file system.
        /// </summary>
        /// <param name="sourceFileSystem">The source file system.</param>
        /// <param name="connectionParameters">The connection parameters.</param>
        /// <param name="authnParameters">The authentication parameters.</param>
        protected internal virtual void EnsureFileSystem(FileSystem sourceFileSystem, object[] connectionParameters, object[] authnParameters)
        {
        }

        /// <summary>
        /// Gets or sets the characters that are not allowed in file names.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public virtual char[] InvalidFileNameChars
        {
            get { return c_W1K; }
            set { c_W1K = value; }
        }

        /// <summary>
        /// Gets or sets the substitution character that will replace the invalid characters found in file or directory name while transferring files from another file system.
        /// </summary>
        [Description("Specifies the substitution character that will replace the invalid characters found in file or directory name while transferring files from another file system.")]
        [Category("Behavior")]
        [DefaultValue((string)null)]
        public virtual char? InvalidFileNameCharsSubstitution
        {
            get { return invalidFileNameCharsSubstitution; }
            set { invalidFileNameCharsSubstitution = value; }
        }
        #endregion

        #region Current Directory
        /// <summary>
        /// Gets the current directory.
        /// </summary>
        /// <returns>The path of the current directory.</returns>
        public virtual string GetCurrentDirectory()
        {
            // A null async operation marks a plain synchronous call.
            return GetCurrentDirectorySync(null);
        }

        /// <summary>
        /// Sets the current directory.
        /// </summary>
        /// <param name="path">The path of the new current directory.</param>
        public virtual void SetCurrentDirectory(string path)
        {
            // Validates before calling the abstract implementation, so subclasses can assume a
            // checked path.
            ValidatePath(path, "path");
            SetCurrentDirectorySync(path, null);
        }

        /// <summary>
        /// Determines whether the specified path is the root path.
        /// </summary>
        /// <param name="path">The path to check.</param>
        /// <returns>true if the path is the root path; otherwise, false.</returns>
        protected internal virtual bool IsRootPath(string path)
        {
            // Only a one-character path made of a directory separator counts as root. For example
            // "/" is root, while "/a" or a drive form like "C:\" is not. Null gives false instead
            // of throwing.
            return path != null && path.Length == 1 && FileSystemPath.c_XUK(path[0], DirectorySeparators);
        }
        #endregion

        #region CreateFileInfo
        /// <summary>
        /// Creates a file information object for the specified path.
        /// </summary>
        /// <param name="path">The path of the item.</param>
        /// <param name="isFile">A boolean value that indicates whether the item is a file.</param>
        /// <returns>The created <see cref="ComponentPro.IO.FileInfoBase"/> object.</returns>
        public FileInfoBase CreateFileInfo(string path, bool isFile)
        {
            // With no separate original path, the given path is used for both.
            return CreateFileInfo(path, path, isFile);
        }

        /// <summary>
        /// Creates a file information object for the specified path with all information parts retrieved.
        /// </summary>
        /// <param name="path">The path of the item.</param>
        /// <returns>The created <see cref="ComponentPro.IO.FileInfoBase"/> object.</returns>
        public FileInfoBase CreateFileInfo(string path)
        {
            // Asks for every information part, which can cost more than CreateFileInfo(path,
            // isFile), since that overload is handed to the subclass without a parts request.
            return CreateFileInfoSync(path, GetItemInfoParts.All, null);
        }
        #endregion

        /// <summary>
        /// Shared by the static CopyToAsync overload, which passes a null caller, so nothing here
        /// may depend on caller being set. Both files are checked before any work is queued, so a
        /// null argument throws synchronously instead of failing the task.
        /// </summary>
        internal static Task<long> c_Y1K(c_C caller, FileInfoBase sourceFile, FileInfoBase destinationFile, ExtendedAsyncCompletedEventHandler<long> callback, object userState)
        {
            if (sourceFile == null)
                throw new System.ArgumentNullException("sourceFile");

            if (destinationFile == null)
                throw new System.ArgumentNullException("destinationFile");

            // The number tells the shared async dispatcher which operation to run. Each
            // CopyToAsync overload uses its own code, from 23 to 30, and the arguments after it
            // must match what that code expects, in order.
            return c_A.c_HA<long>(
                caller, callback, userState,
                c_P,
                23, sourceFile, destinationFile
            );
        }

        #region Events
        #region OnCopyToCompleted
        /// <summary>
        /// Occurs when an asynchronous CopyToAsync operation completes.
        /// </summary>
        [Description("Occurs when an asynchronous CopyToAsync operation completes.")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public event ExtendedAsyncCompletedEventHandler<long> CopyToCompleted
        {
            // Subscribes without a lock. The loop reads the field, builds the combined delegate,
            // and swaps it in only if the field still holds what was read. If another thread
            // changed the field in between, it retries from the new value, so no concurrent
            // subscription is lost.
            add
            {
                ExtendedAsyncCompletedEventHandler<long> current = this.copyToCompleted, previous;
                do
                {
                    previous = current;
                    ExtendedAsyncCompletedEventHandler<long> combined = (ExtendedAsyncCompletedEventHandler<long>)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange<ExtendedAsyncCompletedEventHandler<long>>(ref this.copyToCompleted, combined, previous);
                }
                while ((object)current != (object)previous);
            }
            // Same compare-and-swap loop as add, so a concurrent add or remove is never
            // overwritten by a stale value.
            remove
            {
                ExtendedAsyncCompletedEventHandler<long> current = this.copyToCompleted, previous;
                do
                {
                    previous = current;
                    ExtendedAsyncCompletedEventHandler<long> removed = (ExtendedAsyncCompletedEventHandler<long>)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange<ExtendedAsyncCompletedEventHandler<long>>(ref this.copyToCompleted, removed, previous);
                }
                while ((object)current != (object)previous);
            }
        }

        private ExtendedAsyncCompletedEventHandler<long> copyToCompleted;

        /// <summary>
        /// Raises the <see cref="E:CopyToCompleted"/> event.
        /// </summary>
        /// <param name="sender">The source <see cref="ComponentPro.IO.FileSystem"/> instance that raised the event.</param>
        /// <param name="e">The <see cref="ComponentPro.Async.ExtendedAsyncCompletedEventArgs"/> instance containing the event data.</param>
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        protected virtual void OnCopyToCompleted(object sender, ExtendedAsyncCompletedEventArgs<long> e)
        {
            // Copies the field to a local first. A concurrent remove of the last handler then
            // cannot set the field to null between the null check and the call.
            ExtendedAsyncCompletedEventHandler<long> hh = copyToCompleted;
            if (hh != null)
            {
                hh(sender, e);
            }
        }
        #endregion

        #region CopyToAsync (FileInfoBase sourceFile, FileInfoBase destinationFile)
        /// <summary>
        /// Copies a file from one file system to another file system.
        /// </summary>
        /// <param name="sourceFile">A <see cref="ComponentPro.IO.FileInfoBase"/> object that represents the source file.</param>
        /// <param name="destinationFile">A <see cref="ComponentPro.IO.FileInfoBase"/> object that represents the destination file.</param>
        /// <param name="callback">The callback to use when the operation completes.</param>
        /// <param name="userState">An object that contains state information for this operation.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public static Task<long> CopyToAsync(FileInfoBase sourceFile, FileInfoBase destinationFile, ExtendedAsyncCompletedEventHandler<long> callback, object userState = null)
        {
            // No instance exists here, so the caller passed on is null.
            return c_Y1K(null, sourceFile, destinationFile, callback, userState);
        }
        #endregion

        #region CopyToAsync (FileInfoBase sourceFile, FileSystem destinationFileSystem, string destinationFileName)
        /// <summary>
        /// Copies a file from the source file system to the destination file system.
        /// </summary>
        /// <param name="sourceFile">A <see cref="ComponentPro.IO.FileInfoBase"/> object that represents the source file.</param>
        /// <param name="destinationFileSystem">The <see cref="ComponentPro.IO.FileSystem"/> object that represents the destination file system.</param>
        /// <param name="destinationFileName">A string that represents the name of the destination file.</param>
        /// <param name="callback">The callback to use when the operation completes.</param>
        /// <param name="userState">An object that contains state information for this operation.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public Task<long> CopyToAsync(FileInfoBase sourceFile, FileSystem destinationFileSystem, string destinationFileName, ExtendedAsyncCompletedEventHandler<long> callback, object userState = null)
        {
            if (sourceFile == null)
                throw new System.ArgumentNullException("sourceFile");

            if (destinationFileSystem == null)
                throw new System.ArgumentNullException("destinationFileSystem");

            // The destination path is checked against the destination file system's rules, not
            // this one's, because the two can use different separators and invalid characters.
            destinationFileSystem.ValidatePath(destinationFileName, "destinationFileName");

            return c_A.c_HA<long>(
                this, callback, userState,
                c_P,
                24, sourceFile, destinationFileSystem, destinationFileName
            );
        }

        /// <summary>
        /// Copies a file from the source file system to the destination file system and raises the <see cref="E:CopyToCompleted"/> event when done.
        /// </summary>
        /// <param name="sourceFile">A <see cref="ComponentPro.IO.FileInfoBase"/> object that represents the source file.</param>
        /// <param name="destinationFileSystem">The <see cref="ComponentPro.IO.FileSystem"/> object that represents the destination file system.</param>
        /// <param name="destinationFileName">A string that represents the name of the destination file.</param>
        /// <param name="userState">An object that contains state information for this operation.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public Task<long> CopyToAsync(FileInfoBase sourceFile, FileSystem destinationFileSystem, string destinationFileName, object userState = null)
        {
            // Routes completion to OnCopyToCompleted so the CopyToCompleted event is raised. The
            // overload that takes a callback raises the event only if it is given this handler.
            // The same pattern is used by every overload without a callback.
            return CopyToAsync(sourceFile, destinationFileSystem, destinationFileName, new ExtendedAsyncCompletedEventHandler<long>(OnCopyToCompleted), userState);
        }
        #endregion

        #region CopyToAsync (string sourceFilePath, FileSystem destinationFileSystem, string destinationFilePath)
        /// <summary>
        /// Copies the local file at the specified path to the destination file system at the destination file path.
        /// </summary>
        /// <param name="sourceFilePath">A string that represents the local path of the source file.</param>
        /// <param name="destinationFileSystem">The <see cref="ComponentPro.IO.FileSystem"/> object that represents the destination file system.</param>
        /// <param name="destinationFilePath">A string that represents the path of the destination file, which can be the path to a file or a directory.</param>
        /// <param name="callback">The callback to use when the operation completes.</param>
        /// <param name="userState">An object that contains state information for this operation.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public Task<long> CopyToAsync(string sourceFilePath, FileSystem destinationFileSystem, string destinationFilePath, ExtendedAsyncCompletedEventHandler<long> callback, object userState = null)
        {
            // The source path belongs to this file system and is validated against its rules. The
            // destination path is validated by the destination file system below.
            ValidatePath(sourceFilePath, "sourceFilePath");

            if (destinationFileSystem == null)
                throw new System.ArgumentNullException("destinationFileSystem");

            destinationFileSystem.ValidatePath(destinationFilePath, "destinationFilePath");

            return c_A.c_HA<long>(
                this, callback, userState,
                c_P,
                25, sourceFilePath, destinationFileSystem, destinationFilePath
            );
        }

        /// <summary>
        /// Copies the local file at the specified path to the destination file system and raises the <see cref="E:CopyToCompleted"/> event when done.
        /// </summary>
        /// <param name="sourceFilePath">A string that represents the local path of the source file.</param>
        /// <param name="destinationFileSystem">The <see cref="ComponentPro.IO.FileSystem"/> object that represents the destination file system.</param>
        /// <param name="destinationFilePath">A string that represents the path of the destination file, which can be the path to a file or a directory.</param>
        /// <param name="userState">An object that contains state information for this operation.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public Task<long> CopyToAsync(string sourceFilePath, FileSystem destinationFileSystem, string destinationFilePath, object userState = null)
        {
            return CopyToAsync(sourceFilePath, destinationFileSystem, destinationFilePath, new ExtendedAsyncCompletedEventHandler<long>(OnCopyToCompleted), userState);
        }
        #endregion

        #region CopyToAsync (FileInfoBase sourceFile, long length, FileInfoBase destinationFile, long sourceOffset, long destinationOffset)
        /// <summary>
        /// Copies a portion of a source file into a destination file without locking the file during the copy.
        /// </summary>
        /// <param name="sourceFile">A <see cref="ComponentPro.IO.FileInfoBase"/> object that represents the source file.</param>
        /// <param name="length">A long value that specifies the length of the portion of the source file to copy.</param>
        /// <param name="destinationFile">A <see cref="ComponentPro.IO.FileInfoBase"/> object that represents the destination file.</param>
        /// <param name="sourceOffset">A long value that specifies the offset of the portion of the source file to copy.</param>
        /// <param name="destinationOffset">A long value that specifies the offset to start writing into the destination file.</param>
        /// <param name="callback">The callback to use when the operation completes.</param>
        /// <param name="userState">An object that contains state information for this operation.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public Task<long> CopyToAsync(FileInfoBase sourceFile, long length, FileInfoBase destinationFile, long sourceOffset, long destinationOffset, ExtendedAsyncCompletedEventHandler<long> callback, object userState = null)
        {
            if (sourceFile == null)
                throw new System.ArgumentNullException("sourceFile");

            if (destinationFile == null)
                throw new System.ArgumentNullException("destinationFile");

            // Only the source offset is checked on its own here. The destination offset and the
            // length are checked together by the next call.
            if (sourceOffset < 0)
                throw new System.ArgumentOutOfRangeException(
                    "sourceOffset", string.Format("Argument is out of range of valid values.")
                );

            // Runs after the null and source-offset checks, so the first invalid argument reported
            // follows the parameter order.
            c_SX.c_XX(destinationOffset, "destinationOffset", length, "length");

            return c_A.c_HA<long>(
                this, callback, userState,
                c_P,
                26, sourceFile, length, destinationFile, sourceOffset, destinationOffset
            );
        }

        /// <summary>
        /// Copies a portion of a source file into a destination file and raises the <see cref="E:CopyToCompleted"/> event when done.
        /// </summary>
        /// <param name="sourceFile">A <see cref="ComponentPro.IO.FileInfoBase"/> object that represents the source file.</param>
        /// <param name="length">A long value that specifies the length of the portion of the source file to copy.</param>
        /// <param name="destinationFile">A <see cref="ComponentPro.IO.FileInfoBase"/> object that represents the destination file.</param>
        /// <param name="sourceOffset">A long value that specifies the offset of the portion of the source file to copy.</param>
        /// <param name="destinationOffset">A long value that specifies the offset to start writing into the destination file.</param>
        /// <param name="userState">An object that contains state information for this operation.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public Task<long> CopyToAsync(FileInfoBase sourceFile, long length, FileInfoBase destinationFile, long sourceOffset, long destinationOffset, object userState = null)
        {
            return CopyToAsync(sourceFile, length, destinationFile, sourceOffset, destinationOffset, new ExtendedAsyncCompletedEventHandler<long>(OnCopyToCompleted), userState);
        }
        #endregion

        #region CopyToAsync (FileInfoBase sourceFile, long length, FileSystem destinationFileSystem, string destinationFilePath, long sourceOffset, long destinationOffset)
        /// <summary>
        /// Copies a portion of a source file into a destination file without locking the file during the copy.
        /// </summary>
        /// <param name="sourceFile">A <see cref="ComponentPro.IO.FileInfoBase"/> object that represents the source file.</param>
        /// <param name="length">A long value that specifies the length of the portion of the source file to copy.</param>
        /// <param name="destinationFileSystem">The <see cref="ComponentPro.IO.FileSystem"/> object that represents the destination file system.</param>
        /// <param name="destinationFilePath">A string that represents the path of the destination file, which can be the path to a file or a directory.</param>
        /// <param name="sourceOffset">A long value that specifies the offset of the portion of the source file to copy.</param>
        /// <param name="destinationOffset">A long value that specifies the offset to start writing into the destination file.</param>
        /// <param name="callback">The callback to use when the operation completes.</param>
        /// <param name="userState">An object that contains state information for this operation.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public Task<long> CopyToAsync(FileInfoBase sourceFile, long length, FileSystem destinationFileSystem, string destinationFilePath, long sourceOffset, long destinationOffset, ExtendedAsyncCompletedEventHandler<long> callback, object userState = null)
        {
            if (sourceFile == null)
                throw new System.ArgumentNullException("sourceFile");

            if (destinationFileSystem == null)
                throw new System.ArgumentNullException("destinationFileSystem");

            destinationFileSystem.ValidatePath(destinationFilePath, "destinationFilePath");

            if (sourceOffset < 0)
                throw new System.ArgumentOutOfRangeException(
                    "sourceOffset", string.Format("Argument is out of range of valid values.")
                );

            c_SX.c_XX(destinationOffset, "destinationOffset", length, "length");

            return c_A.c_HA<long>(
                this, callback, userState,
                c_P,
                27, sourceFile, length, destinationFileSystem, destinationFilePath, sourceOffset, destinationOffset
            );
        }

        /// <summary>
        /// Copies a portion of a source file into a destination file and raises the <see cref="E:CopyToCompleted"/> event when done.
        /// </summary>
        /// <param name="sourceFile">A <see cref="ComponentPro.IO.FileInfoBase"/> object that represents the source file.</param>
        /// <param name="length">A long value that specifies the length of the portion of the source file to copy.</param>
        /// <param name="destinationFileSystem">The <see cref="ComponentPro.IO.FileSystem"/> object that represents the destination file system.</param>
        /// <param name="destinationFilePath">A string that represents the path of the destination file, which can be the path to a file or a directory.</param>
        /// <param name="sourceOffset">A long value that specifies the offset of the portion of the source file to copy.</param>
        /// <param name="destinationOffset">A long value that specifies the offset to start writing into the destination file.</param>
        /// <param name="userState">An object that contains state information for this operation.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public Task<long> CopyToAsync(FileInfoBase sourceFile, long length, FileSystem destinationFileSystem, string destinationFilePath, long sourceOffset, long destinationOffset, object userState = null)
        {
            return CopyToAsync(sourceFile, length, destinationFileSystem, destinationFilePath, sourceOffset, destinationOffset, new ExtendedAsyncCompletedEventHandler<long>(OnCopyToCompleted), userState);
        }
        #endregion

        #region CopyToAsync (string sourceFilePath, long length, FileSystem destinationFileSystem, string destinationFilePath, long sourceOffset, long destinationOffset)
        /// <summary>
        /// Copies a portion of the local source file located at the specified path into a destination file without locking the file during the copy.
        /// </summary>
        /// <param name="sourceFilePath">A string that represents the local path of the source file.</param>
        /// <param name="length">A long value that specifies the length of the portion of the source file to copy.</param>
        /// <param name="destinationFileSystem">The <see cref="ComponentPro.IO.FileSystem"/> object that represents the destination file system.</param>
        /// <param name="destinationFilePath">A string that represents the path of the destination file, which can be the path to a file or a directory.</param>
        /// <param name="sourceOffset">A long value that specifies the offset of the portion of the source file to copy.</param>
        /// <param name="destinationOffset">A long value that specifies the offset to start writing into the destination file.</param>
        /// <param name="callback">The callback to use when the operation completes.</param>
        /// <param name="userState">An object that contains state information for this operation.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public Task<long> CopyToAsync(string sourceFilePath, long length, FileSystem destinationFileSystem, string destinationFilePath, long sourceOffset, long destinationOffset, ExtendedAsyncCompletedEventHandler<long> callback, object userState = null)
        {
            ValidatePath(sourceFilePath, "sourceFilePath");

            if (destinationFileSystem == null)
                throw new System.ArgumentNullException("destinationFileSystem");

            destinationFileSystem.ValidatePath(destinationFilePath, "destinationFilePath");

            if (sourceOffset < 0)
                throw new System.ArgumentOutOfRangeException(
                    "sourceOffset", string.Format("Argument is out of range of valid values.")
                );

            c_SX.c_XX(destinationOffset, "destinationOffset", length, "length");

            return c_A.c_HA<long>(
                this, callback, userState,
                c_P,
                28, sourceFilePath, length, destinationFileSystem, destinationFilePath, sourceOffset, destinationOffset
            );
        }

        /// <summary>
        /// Copies a portion of the local source file located at the specified path into a destination file and raises the <see cref="E:CopyToCompleted"/> event when done.
        /// </summary>
        /// <param name="sourceFilePath">A string that represents the local path of the source file.</param>
        /// <param name="length">A long value that specifies the length of the portion of the source file to copy.</param>
        /// <param name="destinationFileSystem">The <see cref="ComponentPro.IO.FileSystem"/> object that represents the destination file system.</param>
        /// <param name="destinationFilePath">A string that represents the path of the destination file, which can be the path to a file or a directory.</param>
        /// <param name="sourceOffset">A long value that specifies the offset of the portion of the source file to copy.</param>
        /// <param name="destinationOffset">A long value that specifies the offset to start writing into the destination file.</param>
        /// <param name="userState">An object that contains state information for this operation.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public Task<long> CopyToAsync(string sourceFilePath, long length, FileSystem destinationFileSystem, string destinationFilePath, long sourceOffset, long destinationOffset, object userState = null)
        {
            return CopyToAsync(sourceFilePath, length, destinationFileSystem, destinationFilePath, sourceOffset, destinationOffset, new ExtendedAsyncCompletedEventHandler<long>(OnCopyToCompleted), userState);
        }
        #endregion

        #region CopyToAsync (FileInfoBase sourceFile, long length, Stream destStream, long sourceOffset, long destinationOffset)
        /// <summary>
        /// Copies a portion of a source file into a destination stream without locking the file during the copy.
        /// </summary>
        /// <param name="sourceFile">A <see cref="ComponentPro.IO.FileInfoBase"/> object that represents the source file.</param>
        /// <param name="length">A long value that specifies the length of the portion of the source file to copy.</param>
        /// <param name="destStream">The destination <see cref="System.IO.Stream"/> object.</param>
        /// <param name="sourceOffset">A long value that specifies the offset of the portion of the source file to copy.</param>
        /// <param name="destinationOffset">A long value that specifies the offset to start writing into the destination stream.</param>
        /// <param name="callback">The callback to use when the operation completes.</param>
        /// <param name="userState">An object that contains state information for this operation.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public Task<long> CopyToAsync(FileInfoBase sourceFile, long length, Stream destStream, long sourceOffset, long destinationOffset, ExtendedAsyncCompletedEventHandler<long> callback, object userState = null)
        {
            if (sourceFile == null)
                throw new System.ArgumentNullException("sourceFile");

            if (destStream == null)
                throw new System.ArgumentNullException("destStream");

            if (sourceOffset < 0)
                throw new System.ArgumentOutOfRangeException(
                    "sourceOffset", string.Format("Argument is out of range of valid values.")
                );

            c_SX.c_XX(destinationOffset, "destinationOffset", length, "length");

            return c_A.c_HA<long>(
                this, callback, userState,
                c_P,
                29, sourceFile, length, destStream, sourceOffset, destinationOffset
            );
        }

        /// <summary>
        /// Copies a portion of a source file into a destination stream and raises the <see cref="E:CopyToCompleted"/> event when done.
        /// </summary>
        /// <param name="sourceFile">A <see cref="ComponentPro.IO.FileInfoBase"/> object that represents the source file.</param>
        /// <param name="length">A long value that specifies the length of the portion of the source file to copy.</param>
        /// <param name="destStream">The destination <see cref="System.IO.Stream"/> object.</param>
        /// <param name="sourceOffset">A long value that specifies the offset of the portion of the source file to copy.</param>
        /// <param name="destinationOffset">A long value that specifies the offset to start writing into the destination stream.</param>
        /// <param name="userState">An object that contains state information for this operation.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public Task<long> CopyToAsync(FileInfoBase sourceFile, long length, Stream destStream, long sourceOffset, long destinationOffset, object userState = null)
        {
            return CopyToAsync(sourceFile, length, destStream, sourceOffset, destinationOffset, new ExtendedAsyncCompletedEventHandler<long>(OnCopyToCompleted), userState);
        }
        #endregion

        #region CopyToAsync (string sourceFilePath, long length, Stream destStream, long sourceOffset, long destinationOffset)
        /// <summary>
        /// Copies a portion of the local source file located at the specified path into a destination stream without locking the file during the copy.
        /// </summary>
        /// <param name="sourceFilePath">A string that represents the local path of the source file.</param>
        /// <param name="length">A long value that specifies the length of the portion of the source file to copy.</param>
        /// <param name="destStream">The destination <see cref="System.IO.Stream"/> object.</param>
        /// <param name="sourceOffset">A long value that specifies the offset of the portion of the source file to copy.</param>
        /// <param name="destinationOffset">A long value that specifies the offset to start writing into the destination stream.</param>
        /// <param name="callback">The callback to use when the operation completes.</param>
        /// <param name="userState">An object that contains state information for this operation.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public Task<long> CopyToAsync(string sourceFilePath, long length, Stream destStream, long sourceOffset, long destinationOffset, ExtendedAsyncCompletedEventHandler<long> callback, object userState = null)
        {
            ValidatePath(sourceFilePath, "sourceFilePath");

            if (destStream == null)
                throw new System.ArgumentNullException("destStream");

            if (sourceOffset < 0)
                throw new System.ArgumentOutOfRangeException(
                    "sourceOffset", string.Format("Argument is out of range of valid values.")
                );

            c_SX.c_XX(destinationOffset, "destinationOffset", length, "length");

            return c_A.c_HA<long>(
                this, callback, userState,
                c_P,
                30, sourceFilePath, length, destStream, sourceOffset, destinationOffset
            );
        }

        /// <summary>
        /// Copies a portion of the local source file located at the specified path into a destination stream and raises the <see cref="E:CopyToCompleted"/> event when done.
        /// </summary>
        /// <param name="sourceFilePath">A string that represents the local path of the source file.</param>
        /// <param name="length">A long value that specifies the length of the portion of the source file to copy.</param>
        /// <param name="destStream">The destination <see cref="System.IO.Stream"/> object.</param>
        /// <param name="sourceOffset">A long value that specifies the offset of the portion of the source file to copy.</param>
        /// <param name="destinationOffset">A long value that specifies the offset to start writing into the destination stream.</param>
        /// <param name="userState">An object that contains state information for this operation.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public Task<long> CopyToAsync(string sourceFilePath, long length, Stream destStream, long sourceOffset, long destinationOffset, object userState = null)
        {
            return CopyToAsync(sourceFilePath, length, destStream, sourceOffset, destinationOffset, new ExtendedAsyncCompletedEventHandler<long>(OnCopyToCompleted), userState);
        }
        #endregion

        #region OnCopyFromCompleted
        /// <summary>
        /// Occurs when an asynchronous CopyFromAsync operation completes.
        /// </summary>
        [Description("Occurs when an asynchronous CopyFromAsync operation completes.")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public event ExtendedAsyncCompletedEventHandler<long> CopyFromCompleted
        {
            // Same lock-free compare-and-swap subscription as CopyToCompleted, working on
            // copyFromCompleted.
            add
            {
                ExtendedAsyncCompletedEventHandler<long> current = this.copyFromCompleted, previous;
                do
                {
                    previous = current;
                    ExtendedAsyncCompletedEventHandler<long> combined = (ExtendedAsyncCompletedEventHandler<long>)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange<ExtendedAsyncCompletedEventHandler<long>>(
                        ref this.copyFromCompleted, combined, previous
                    );
                }
                while ((object)current != (object)previous);
            }
            // Retries until the removal is applied to the current value, so a concurrent
            // subscription is not dropped.
            remove
            {
                ExtendedAsyncCompletedEventHandler<long> current = this.copyFromCompleted, previous;
                do
                {
                    previous = current;
                    ExtendedAsyncCompletedEventHandler<long> removed = (ExtendedAsyncCompletedEventHandler<long>)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange<ExtendedAsyncCompletedEventHandler<long>>(
                        ref this.copyFromCompleted, removed, previous
                    );
                }
                while ((object)current != (object)previous);
            }
        }

        private ExtendedAsyncCompletedEventHandler<long> copyFromCompleted;

        /// <summary>
        /// Raises the <see cref="E:CopyFromCompleted"/> event.
        /// </summary>
        /// <param name="sender">The source <see cref="ComponentPro.IO.FileSystem"/> instance that raised the event.</param>
        /// <param name="e">The <see cref="ComponentPro.Async.ExtendedAsyncCompletedEventArgs"/> instance containing the event data.</param>
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        protected virtual void OnCopyFromCompleted(object sender, ExtendedAsyncCompletedEventArgs<long> e)
        {
            // Reads the field once into a local so the null check and the call see the same
            // delegate even if handlers change concurrently.
            ExtendedAsyncCompletedEventHandler<long> hh = copyFromCompleted;
            if (hh != null)
            {
                hh(sender, e);
            }
        }
        #endregion

        #region CopyFromAsync (Stream source, FileInfoBase destinationFile)
        /// <summary>
        /// Copies all the data from the source stream into the destination file.
        /// </summary>
        /// <param name="source">The source <see cref="System.IO.Stream"/> object to copy the data from.</param> 
        /// <param name="destinationFile">A <see cref="ComponentPro.IO.FileInfoBase"/> object that represents the destination file.</param>
        /// <param name="callback">The callback to use when the operation completes</param>
        /// <param name="userState">An object that contains state information for this operation.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public Task<long> CopyFromAsync(Stream source, FileInfoBase destinationFile, ExtendedAsyncCompletedEventHandler<long> callback, object userState = null)
        {
            if (source == null)
                throw new System.ArgumentNullException("source");

            if (destinationFile == null)
                throw new System.ArgumentNullException("destinationFile");

            // Code 22 is shared by all four CopyFromAsync overloads, which fix the argument order.
            // This overload targets a file object, so the path slot is null and the file system
            // comes from destinationFile. Offsets are 0, and -1 fills the length slot where no
            // length was given.
            return c_A.c_HA<long>(
                this, callback, userState,
                c_P,
                22,
                source, 0L, destinationFile.FileSystem,
                destinationFile, null, 0L, -1L
            );
        }

        /// <summary>
        /// Copies all the data from the source stream into the destination file and raises the <see cref="E:CopyFromCompleted"/> event when done.
        /// </summary>
        /// <param name="source">The source <see cref="System.IO.Stream"/> object to copy the data from.</param> 
        /// <param name="destinationFile">A <see cref="ComponentPro.IO.FileInfoBase"/> object that represents the destination file.</param>
        /// <param name="userState">An object that contains state information for this operation.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public Task<long> CopyFromAsync(Stream source, FileInfoBase destinationFile, object userState = null)
        {
            // Routes completion through OnCopyFromCompleted so CopyFromCompleted subscribers are
            // notified.
            return CopyFromAsync(source, destinationFile, new ExtendedAsyncCompletedEventHandler<long>(OnCopyFromCompleted), userState);
        }
        #endregion

        #region CopyFromAsync (Stream source, long sourceOffset, FileInfoBase destinationFile, long destinationOffset, long length)
        /// <summary>
        /// Copies a portion of the source stream into the destination file, starting at the specified source offset and desination offset, and with the specified length.
        /// </summary>
        /// <param name="source">The source <see cref="System.IO.Stream"/> object to copy the data from.</param>
        /// <param name="sourceOffset">A long value that represents the source offset to start copying the data from.</param>
        /// <param name="destinationFile">A <see cref="ComponentPro.IO.FileInfoBase"/> object that represents the destination file.</param>
        /// <param name="destinationOffset">A long value that represents the offset in the destination file to start writing the data to.</param>
        /// <param name="length">A long value that represents the length of the data to copy.</param>
        /// <param name="callback">The callback to use when the operation completes</param>
        /// <param name="userState">An object that contains state information for this operation.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public Task<long> CopyFromAsync(Stream source, long sourceOffset, FileInfoBase destinationFile, long destinationOffset, long length, ExtendedAsyncCompletedEventHandler<long> callback, object userState = null)
        {
            if (source == null)
                throw new System.ArgumentNullException("source");

            if (destinationFile == null)
                throw new System.ArgumentNullException("destinationFile");

            // For CopyFromAsync the roles are swapped compared with CopyToAsync: the destination
            // offset is checked alone and the source offset is checked together with the length.
            if (destinationOffset < 0)
                throw new System.ArgumentOutOfRangeException("destinationOffset",
                    string.Format("Argument is out of range of valid values.")
                );

            c_SX.c_XX(sourceOffset, "sourceOffset", length, "length");

            // Same layout as the whole-stream overload but with the caller's offsets and length.
            // The destination file system is still taken from destinationFile, not from this
            // instance.
            return c_A.c_HA<long>(
                this, callback, userState,
                c_P,
                22,
                source, sourceOffset, destinationFile.FileSystem,
                destinationFile, null, destinationOffset, length
            );
        }

        /// <summary>
        /// Copies a portion of the source stream into the destination file and raises the <see cref="E:CopyFromCompleted"/> event when done.
        /// </summary>
        /// <param name="source">The source <see cref="System.IO.Stream"/> object to copy the data from.</param>
        /// <param name="sourceOffset">A long value that represents the source offset to start copying the data from.</param>
        /// <param name="destinationFile">A <see cref="ComponentPro.IO.FileInfoBase"/> object that represents the destination file.</param>
        /// <param name="destinationOffset">A long value that represents the offset in the destination file to start writing the data to.</param>
        /// <param name="length">A long value that represents the length of the data to copy.</param>
        /// <param name="userState">An object that contains state information for this operation.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public Task<long> CopyFromAsync(Stream source, long sourceOffset, FileInfoBase destinationFile, long destinationOffset, long length, object userState = null)
        {
            return CopyFromAsync(source, sourceOffset, destinationFile, destinationOffset, length, new ExtendedAsyncCompletedEventHandler<long>(OnCopyFromCompleted), userState);
        }
        #endregion

        #region CopyFromAsync (Stream source, string destFilePath)
        /// <summary>
        /// Copies a the data sored in source stream to the desitantion file located at the specified path.
        /// </summary>
        /// <param name="source">The source <see cref="System.IO.Stream"/> object to copy the data from.</param> 
        /// <param name="destFilePath">The path of the destination file.</param>
        /// <param name="callback">The callback to use when the operation completes</param>
        /// <param name="userState">An object that contains state information for this operation.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public Task<long> CopyFromAsync(Stream source, string destFilePath, ExtendedAsyncCompletedEventHandler<long> callback, object userState = null)
        {
            if (source == null)
                throw new System.ArgumentNullException("source");

            // The path is validated against this instance because this instance is passed as the
            // destination file system.
            ValidatePath(destFilePath, "destFilePath");
            // Path form of code 22: this instance is the destination file system, the file object
            // slot is null and the path is filled instead.
            return c_A.c_HA<long>(
                this, callback, userState,
                c_P,
                22,
                source, 0L, this, null, destFilePath, 0L, -1L
            );
        }

        /// <summary>
        /// Copies the data stored in the source stream to the destination file located at the specified path and raises the <see cref="E:CopyFromCompleted"/> event when done.
        /// </summary>
        /// <param name="source">The source <see cref="System.IO.Stream"/> object to copy the data from.</param> 
        /// <param name="destFilePath">The path of the destination file.</param>
        /// <param name="userState">An object that contains state information for this operation.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public Task<long> CopyFromAsync(Stream source, string destFilePath, object userState = null)
        {
            return CopyFromAsync(source, destFilePath, new ExtendedAsyncCompletedEventHandler<long>(OnCopyFromCompleted), userState);
        }
        #endregion

        #region CopyFromAsync (Stream source, long sourceOffset, string destFilePath, long destinationOffset, long length)
        /// <summary>
        /// Copies a portion of the source stream into the destination file located at the specified path, starting at the specified source offset and desination offset, and with the specified length.
        /// </summary>
        /// <param name="source">The source <see cref="System.IO.Stream"/> object to copy the data from.</param>
        /// <param name="sourceOffset">A long value that represents the source offset to start copying the data from.</param>
        /// <param name="destFilePath">The path of the destination file.</param>
        /// <param name="destinationOffset">A long value that represents the offset in the destination file to start writing the data to.</param>
        /// <param name="length">A long value that represents the length of the data to copy.</param>
        /// <param name="callback">The callback to use when the operation completes</param>
        /// <param name="userState">An object that contains state information for this operation.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public Task<long> CopyFromAsync(Stream source, long sourceOffset, string destFilePath, long destinationOffset, long length, ExtendedAsyncCompletedEventHandler<long> callback, object userState = null)
        {
            if (source == null)
                throw new System.ArgumentNullException("source");

            // Path validation comes before the offset checks, so a bad path is reported first.
            ValidatePath(destFilePath, "destFilePath");

            if (destinationOffset < 0)
                throw new System.ArgumentOutOfRangeException("destinationOffset",
                    string.Format("Argument is out of range of valid values.")
                );

            c_SX.c_XX(sourceOffset, "sourceOffset", length, "length");

            // Same slot order as the other code-22 calls: the file object slot is null and
            // destFilePath is used on this file system.
            return c_A.c_HA<long>(
                this, callback, userState,
                c_P,
                22,
                source, sourceOffset, this, null, destFilePath, destinationOffset, length
            );
        }

        /// <summary>
        /// Copies a portion of the source stream into the destination file located at the specified path and raises the <see cref="E:CopyFromCompleted"/> event when done.
        /// </summary>
        /// <param name="source">The source <see cref="System.IO.Stream"/> object to copy the data from.</param>
        /// <param name="sourceOffset">A long value that represents the source offset to start copying the data from.</param>
        /// <param name="destFilePath">The path of the destination file.</param>
        /// <param name="destinationOffset">A long value that represents the offset in the destination file to start writing the data to.</param>
        /// <param name="length">A long value that represents the length of the data to copy.</param>
        /// <param name="userState">An object that contains state information for this operation.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public Task<long> CopyFromAsync(Stream source, long sourceOffset, string destFilePath, long destinationOffset, long length, object userState = null)
        {
            return CopyFromAsync(source, sourceOffset, destFilePath, destinationOffset, length, new ExtendedAsyncCompletedEventHandler<long>(OnCopyFromCompleted), userState);
        }
        #endregion
        #endregion

        #region Methods
        #region DeleteDirectory

        /// <summary>
        /// Deletes a directory from the file system recursively.
        /// </summary>
        /// <param name="directoryPath">The directory to be deleted.</param>
        /// <param name="recursive">A boolean value that indicates whether the directory and its files and subdirectories will be deleted or just the directory.</param>
        /// <returns>A <see cref="ComponentPro.IO.FileSystemTransferStatistics"/> object that contains the statistics for the delete process.</returns>
        public FileSystemTransferStatistics DeleteDirectory(string directoryPath, bool recursive)
        {
            ValidatePath(directoryPath, "directoryPath");
            // Deleting a directory always includes the directory itself and deletes empty
            // directories, with no search condition. Only recursion is up to the caller.
            return Delete(directoryPath, true, null, false, recursive, true, null);
        }

        #endregion

        #region Delete (IEnumerable filesToDelete, bool recursive)

        /// <summary>
        /// Deletes a list of files and/or directories.
        /// </summary>
        /// <param name="filesToDelete">A collection of file or directory names.</param>
        /// <param name="recursive">A boolean value that indicates whether to delete the directories in the list recursively or just the specified directory only.</param>
        /// <param name="deleteEmptyDirectory">A boolean value that indicates whether empty directories should be deleted or not.</param>
        /// <param name="searchCondition">
        /// A <see cref="ComponentPro.IO.SearchCondition"/> object that determines what files to transfer. 
        /// Only files and directories that meet the search criteria are deleted.
        /// Leave the property as null to transfer all files and directories regardless of type, 
        /// filename, size, attributes etc.
        /// </param>
        /// <returns>A <see cref="ComponentPro.IO.FileSystemTransferStatistics"/> object that contains the statistics for the delete process.</returns>
        public virtual FileSystemTransferStatistics Delete(IEnumerable filesToDelete, bool recursive, bool deleteEmptyDirectory, SearchCondition searchCondition)
        {
            // List mode: the base path is null, so the validation below requires filesToDelete to
            // be non-null. The base directory flag is false because there is no base directory.
            return Delete(null, false, filesToDelete, false, recursive, deleteEmptyDirectory, searchCondition);
        }
        #endregion

        #region Delete (string baseDirectoryPath, bool recursive, bool deleteEmptyDirectory, SearchCondition searchCondition)

        /// <summary>
        /// Deletes the specified directory. All files and directories in the specified directory that match the conditions set in the specified search condition will be deleted.
        /// </summary>
        /// <param name="baseDirectoryPath">The path of the directory to delete.</param>
        /// <param name="recursive">A boolean value that determines whether the directory and its file and subdirectories are handled recursively or just the specified directory only.</param>
        /// <param name="deleteEmptyDirectory">A boolean value that indicates whether the empty directory should be deleted or not.</param>
        /// <param name="searchCondition">
        /// A <see cref="ComponentPro.IO.SearchCondition"/> object that determines what files to transfer. 
        /// Only files and directories that meet the search criteria are deleted.
        /// Leave the property as null to transfer all files and directories regardless of type, 
        /// filename, size, attributes etc.
        /// </param>
        /// <returns>A <see cref="ComponentPro.IO.FileSystemTransferStatistics"/> object that contains the statistics for the delete process.</returns>
        public virtual FileSystemTransferStatistics Delete(string baseDirectoryPath, bool recursive, bool deleteEmptyDirectory, SearchCondition searchCondition)
        {
            // c_K2K can rewrite baseDirectoryPath through ref. Its result becomes
            // includeBaseDirectory, so it must run before the path is passed on.
            bool includeBaseDirectory = c_K2K(ref baseDirectoryPath);
            return Delete(baseDirectoryPath, includeBaseDirectory, null, false, recursive, deleteEmptyDirectory, searchCondition);
        }
        #endregion

        #region Delete (string baseDirectoryPath, bool recursive, bool deleteEmptyDirectory)

        /// <summary>
        /// Deletes the specified directory. All files and directories in the specified directory will be deleted.
        /// </summary>
        /// <param name="baseDirectoryPath">The path of the directory to delete.</param>
        /// <param name="recursive">A boolean value that determines whether the directory and its file and subdirectories are handled recursively.</param>
        /// <param name="deleteEmptyDirectory">A boolean value that indicates whether the empty directory should be deleted or not.</param>
        /// <returns>A <see cref="ComponentPro.IO.FileSystemTransferStatistics"/> object that contains the statistics for the delete process.</returns>
        public virtual FileSystemTransferStatistics Delete(string baseDirectoryPath, bool recursive, bool deleteEmptyDirectory)
        {
            bool includeBaseDirectory = c_K2K(ref baseDirectoryPath);
            return Delete(baseDirectoryPath, includeBaseDirectory, null, false, recursive, deleteEmptyDirectory, null);
        }
        #endregion

        #region Delete (string baseDirectoryPath, bool recursive, SearchCondition searchCondition)

        /// <summary>
        /// Deletes the specified directory. All files and directories in the specified directory that match the conditions set in the specified search condition will be deleted.
        /// </summary>
        /// <param name="baseDirectoryPath">The path of the directory to delete.</param>
        /// <param name="recursive">A boolean value that determines whether the directory and its file and subdirectories are handled recursively.</param>
        /// <param name="searchCondition">
        /// A <see cref="ComponentPro.IO.SearchCondition"/> object that determines what files to transfer. 
        /// Only files and directories that meet the search criteria are deleted.
        /// Leave the property as null to transfer all files and directories regardless of type, 
        /// filename, size, attributes etc.
        /// </param>
        /// <returns>A <see cref="ComponentPro.IO.FileSystemTransferStatistics"/> object that contains the statistics for the delete process.</returns>
        public virtual FileSystemTransferStatistics Delete(string baseDirectoryPath, bool recursive, SearchCondition searchCondition)
        {
            bool includeBaseDirectory = c_K2K(ref baseDirectoryPath);
            return Delete(baseDirectoryPath, includeBaseDirectory, null, false, recursive, true, searchCondition);
        }
        #endregion

        #region Delete (string baseDirectoryPath, bool recursive)

        /// <summary>
        /// Deletes the specified directory. All files and directories in the specified directory will be deleted.
        /// </summary>
        /// <param name="baseDirectoryPath">The path of the directory to delete.</param>
        /// <param name="recursive">A boolean value that determines whether the directory and its file and subdirectories are handled recursively.</param>
        /// <returns>A <see cref="ComponentPro.IO.FileSystemTransferStatistics"/> object that contains the statistics for the delete process.</returns>
        public virtual FileSystemTransferStatistics Delete(string baseDirectoryPath, bool recursive)
        {
            bool includeBaseDirectory = c_K2K(ref baseDirectoryPath);
            return Delete(baseDirectoryPath, includeBaseDirectory, null, false, recursive, true, null);
        }
        #endregion

        #region Delete (string baseDirectoryPath)

        /// <summary>
        /// Deletes the specified directory and all its files and subdirectories.
        /// </summary>
        /// <param name="baseDirectoryPath">The path of the directory to delete.</param>
        /// <returns>A <see cref="ComponentPro.IO.FileSystemTransferStatistics"/> object that contains the statistics for the delete process.</returns>
        public virtual FileSystemTransferStatistics Delete(string baseDirectoryPath)
        {
            // Recursive delete that also removes empty directories, since the two-argument
            // overload passes true for deleteEmptyDirectory.
            return Delete(baseDirectoryPath, true);
        }
        #endregion

        #region Delete (string baseDirectoryPath, bool includeBaseDirectory, IEnumerable filesToDelete, bool buildTree, bool recursive, bool deleteEmptyDirectory, SearchCondition searchCondition)

        /// <summary>
        /// Deletes the specified directory and all its files and subdirectories.
        /// </summary>
        /// <param name="baseDirectoryPath">The path of the directory to delete.</param>
        /// <param name="includeBaseDirectory">A boolean value that indicates whether the base directory itself is included in the delete process or not.</param>
        /// <param name="filesToDelete">A collection of file or directory names.</param>
        /// <param name="buildTree">A boolean value that determines whether a tree structure with the directory and all its files and subdirectories should be built first, before the delete process. </param>
        /// <param name="recursive">A boolean value that indicates whether to delete the directories in the list recursively or just the specified directory only.</param>
        /// <param name="deleteEmptyDirectory">A boolean value that indicates whether empty directories should be deleted or not.</param>
        /// <param name="searchCondition">
        /// A <see cref="ComponentPro.IO.SearchCondition"/> object that determines what files to transfer. 
        /// Only files and directories that meet the search criteria are deleted.
        /// Leave the property as null to transfer all files and directories regardless of type, 
        /// filename, size, attributes etc.
        /// </param>
        /// <returns>A <see cref="ComponentPro.IO.FileSystemTransferStatistics"/> object that contains the statistics for the delete process.</returns>
        public virtual FileSystemTransferStatistics Delete(string baseDirectoryPath, bool includeBaseDirectory, IEnumerable filesToDelete, bool buildTree, bool recursive, bool deleteEmptyDirectory, SearchCondition searchCondition)
        {
            // Symbolic links are always skipped during delete, whatever the caller passes. Only
            // buildTree, recursive and the search condition come from the arguments.
            MultiFileOperationOptions options = new MultiFileOperationOptions(buildTree, recursive, searchCondition, SymlinksResolveAction.Skip);
            // Arguments are validated before c_L2K runs, so no delete starts with an invalid
            // combination.
            ValidateDeleteArguments(baseDirectoryPath, filesToDelete, options);

            // The trailing 0, false and null are fixed start values for the top-level call.
            return c_L2K(baseDirectoryPath, includeBaseDirectory, filesToDelete,
               deleteEmptyDirectory, options, 0, false, null
            );
        }
        #endregion

        #region Delete (string baseDirectoryPath, bool includeBaseDirectory, IEnumerable filesToDelete, bool deleteEmptyDirectory, MultiFileOperationOptions options)

        /// <summary>
        /// Deletes the specified directory and all its files and subdirectories.
        /// </summary>
        /// <param name="baseDirectoryPath">The path of the directory to delete.</param>
        /// <param name="includeBaseDirectory">A boolean value that indicates whether the base directory itself is included in the delete process or not.</param>
        /// <param name="filesToDelete">A collection of file or directory names.</param>
        /// <param name="deleteEmptyDirectory">A boolean value that indicates whether empty directories should be deleted or not.</param>
        /// <param name="options">A <see cref="ComponentPro.IO.MultiFileOperationOptions"/> object that represents the options to use while deleting the files/directories. </param>
        /// <returns>A <see cref="ComponentPro.IO.FileSystemTransferStatistics"/> object that contains the statistics for the delete process.</returns>
        public virtual FileSystemTransferStatistics Delete(string baseDirectoryPath, bool includeBaseDirectory, IEnumerable filesToDelete,
            bool deleteEmptyDirectory, MultiFileOperationOptions options)
        {
            // This overload takes the caller's options as given. Unlike the overload above, it
            // does not force symlink skipping, and a null options throws here.
            ValidateDeleteArguments(baseDirectoryPath, filesToDelete, options);

            return c_L2K(baseDirectoryPath, includeBaseDirectory, filesToDelete,
                deleteEmptyDirectory, options, 0, false, null);
        }
		#endregion

        #region ValidateDeleteArguments
        /// <summary>
        /// Rules: at least one of baseDirectoryPath and filesToDelete must be non-null. A non-null
        /// base path may be empty but must otherwise be valid. Options are always required.
        /// </summary>
        private void ValidateDeleteArguments(string baseDirectoryPath, IEnumerable filesToDelete, MultiFileOperationOptions options)
        {
            if (baseDirectoryPath == null)
            {
                // Both null leaves nothing to delete, so this is rejected as one argument error
                // rather than a null-argument error for a single parameter.
                if (filesToDelete == null)
                    throw new System.ArgumentException("No directory path or files specified to delete.");
            }
            else
            {
                // An empty base path is accepted here, unlike the stricter ValidatePath used
                // elsewhere.
                ValidatePathCanBeEmpty(baseDirectoryPath, "baseDirectoryPath");
            }

            if (options == null)
                throw new System.ArgumentNullException("options");
        }
        #endregion
        #endregion
    }
}
