using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace ComponentPro.IO
{
    /// <summary>
    /// The result of a multi-file operation: the items handled and the bytes moved.
    /// </summary>
    public class FileSystemTransferStatistics
    {
        private readonly List<ProgressFileItem> fileList = new List<ProgressFileItem>();
        private long totalBytesTransferred;

        public List<ProgressFileItem> FileList
        {
            get { return fileList; }
        }

        public long TotalBytesTransferred
        {
            get { return totalBytesTransferred; }
            set { totalBytesTransferred = value; }
        }

        /// <summary>
        /// Gets the number of files copied or deleted (directories and skipped items left out).
        /// </summary>
        public int FilesProcessed
        {
            get { return fileList.FindAll(delegate(ProgressFileItem i) { return !i.Skipped && i.SourceFileInfo != null && i.SourceFileInfo.IsFile; }).Count; }
        }

        /// <summary>
        /// Builds the descriptor of a one-file copy. The source is a file object, a path or a stream,
        /// the destination the same or nothing (delete); length -1 means up to the end of the source.
        /// </summary>
        internal static ProgressFileItem c_BWK(AsyncOperation asyncOp, FileSystem sourceFileSystem, FileInfoBase sourceFile, string sourcePath, Stream sourceStream, long sourceOffset,
            FileSystem destinationFileSystem, FileInfoBase destinationFile, string destinationPath, Stream destinationStream, long destinationOffset, long length)
        {
            if (sourceFile == null && sourcePath == null && sourceStream == null)
                throw new ArgumentNullException("sourceFile");
            ProgressFileItem item = new ProgressFileItem(sourceFile, destinationFile, false);
            item.SourceFileSystem = sourceFileSystem ?? (sourceFile != null ? sourceFile.FileSystem : null);
            item.SourcePath = sourcePath ?? (sourceFile != null ? sourceFile.FullName : null);
            item.SourceOffset = sourceOffset;
            item.DestinationFileSystem = destinationFileSystem ?? (destinationFile != null ? destinationFile.FileSystem : null);
            item.DestinationPath = destinationPath ?? (destinationFile != null ? destinationFile.FullName : null);
            item.DestinationStream = destinationStream;
            item.DestinationOffset = destinationOffset;
            item.Length = length;
            item.c_M = asyncOp;
            item.TransferStatistics = new FileSystemTransferStatistics();
            item.TransferStatistics.FileList.Add(item);
            return item;
        }

        internal static ProgressFileItem PrepareProgressFileItem(AsyncOperation asyncOp, FileSystem sourceFileSystem, FileInfoBase sourceFile, string sourcePath, Stream sourceStream, long sourceOffset,
            FileSystem destinationFileSystem, FileInfoBase destinationFile, string destinationPath, Stream destinationStream, long destinationOffset, long length)
        {
            return c_BWK(asyncOp, sourceFileSystem, sourceFile, sourcePath, sourceStream, sourceOffset, destinationFileSystem, destinationFile, destinationPath, destinationStream, destinationOffset, length);
        }
    }

    /// <summary>
    /// One file or directory within a transfer or delete operation.
    /// </summary>
    public class ProgressFileItem
    {
        public ProgressFileItem(FileInfoBase sourceFileInfo, FileInfoBase destinationFileInfo, bool skipped)
        {
            SourceFileInfo = sourceFileInfo;
            DestinationFileInfo = destinationFileInfo;
            Skipped = skipped;
            Length = -1;
        }

        public FileInfoBase SourceFileInfo { get; internal set; }
        public FileInfoBase DestinationFileInfo { get; set; }
        public FileSystem SourceFileSystem { get; internal set; }
        public FileSystem DestinationFileSystem { get; internal set; }
        public string SourcePath { get; internal set; }
        public string DestinationPath { get; internal set; }
        internal Stream DestinationStream { get; set; }
        public long SourceOffset { get; set; }
        public long DestinationOffset { get; set; }

        /// <summary>
        /// Gets the number of bytes to copy; -1 copies up to the end of the source.
        /// </summary>
        public long Length { get; internal set; }
        public long BytesTransferred { get; set; }

        /// <summary>
        /// Gets whether the item was left out (by the overwrite mode or a Progress handler).
        /// </summary>
        public bool Skipped { get; internal set; }
        public FileSystemTransferStatistics TransferStatistics { get; internal set; }

        internal AsyncOperation c_M;

        /// <summary>
        /// The bytes to copy from SourceOffset (-1: to the end).
        /// </summary>
        internal long c_O1K
        {
            get { return Length; }
        }

        /// <summary>
        /// The state of the operation the item belongs to.
        /// </summary>
        internal c_XVK c_WWK { get; set; }

        /// <summary>
        /// Returns true when the operation was canceled on the item's state or on either file system.
        /// </summary>
        public bool CheckForCancellation()
        {
            return (c_WWK != null && c_WWK.CancelState != OperationCancelState.None)
                || (SourceFileSystem != null && SourceFileSystem.IsCanceling())
                || (DestinationFileSystem != null && DestinationFileSystem.IsCanceling());
        }
    }

    public enum TransferState
    {
        StartCopyingFile,
        Copying,
        FileCopied,
        ItemSkipped,
        Download,
        Upload,
        FileDeleted,
    }

    /// <summary>
    /// Data of the Progress event of a file system.
    /// </summary>
    public class FileSystemProgressEventArgs : EventArgs
    {
        public FileSystemProgressEventArgs(AsyncOperation asyncOp, TransferState state, ProgressFileItem item)
            : this(asyncOp, state, 0, 0, item)
        {
        }

        /// <param name="bytesTransferred">Bytes of the item copied so far.</param>
        /// <param name="delta">Bytes copied since the previous event; they are added to the item and its statistics.</param>
        public FileSystemProgressEventArgs(AsyncOperation asyncOp, TransferState state, long bytesTransferred, long delta, ProgressFileItem item)
        {
            AsyncOp = asyncOp;
            State = state;
            BytesTransferred = bytesTransferred;
            Delta = delta;
            Item = item;
        }

        public AsyncOperation AsyncOp { get; private set; }
        public TransferState State { get; private set; }
        public long BytesTransferred { get; private set; }
        public long Delta { get; private set; }
        public ProgressFileItem Item { get; private set; }

        /// <summary>
        /// Set by a handler of StartCopyingFile to leave the file out.
        /// </summary>
        public bool Skip { get; set; }

        /// <summary>
        /// Counts the delta in the item and its statistics, then raises Progress on the item's file systems.
        /// </summary>
        public static void RaiseEvent(FileSystemProgressEventArgs e)
        {
            ProgressFileItem item = e.Item;
            if (item == null)
                return;
            item.BytesTransferred += e.Delta;
            if (item.TransferStatistics != null)
                item.TransferStatistics.TotalBytesTransferred += e.Delta;
            if (item.SourceFileSystem != null)
                item.SourceFileSystem.OnProgress(e);
            if (item.DestinationFileSystem != null && item.DestinationFileSystem != item.SourceFileSystem)
                item.DestinationFileSystem.OnProgress(e);
        }
    }

    /// <summary>
    /// Data of the TransferConfirm event: a destination file exists (Exception is null) or an item failed.
    /// </summary>
    public class TransferConfirmEventArgs : EventArgs
    {
        public TransferConfirmEventArgs(AsyncOperation asyncOp, ProgressFileItem item, Exception exception, FileOverwriteMode nextAction)
        {
            AsyncOp = asyncOp;
            Item = item;
            Exception = exception;
            NextAction = nextAction;
        }

        public AsyncOperation AsyncOp { get; private set; }
        public ProgressFileItem Item { get; private set; }
        public Exception Exception { get; private set; }

        /// <summary>
        /// The handler's answer: Skip leaves the item out, Overwrite, Rename or ResumeFileTransfer handle an
        /// existing file that way; Confirm (for an error) rethrows it. ApplyToAll keeps the answer for the other files.
        /// </summary>
        public FileOverwriteMode NextAction { get; set; }
        public bool ApplyToAll { get; set; }
    }

    /// <summary>
    /// Data of a transfer loop's start or end (the type of FileSystem's event field cm).
    /// </summary>
    public class TransferThreadStateChangedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// An error of a file system operation.
    /// </summary>
    [Serializable]
    public class FileSystemException : Exception
    {
        private readonly FileSystemExceptionStatus status;

        public FileSystemException(string message, FileSystemExceptionStatus status)
            : this(message, status, null)
        {
        }

        public FileSystemException(string message, FileSystemExceptionStatus status, Exception innerException)
            : base(message, innerException)
        {
            this.status = status;
        }

        public FileSystemExceptionStatus Status
        {
            get { return status; }
        }
    }

    [Serializable]
    public class FileSystemOperationCanceledException : FileSystemException
    {
        public FileSystemOperationCanceledException(string message, FileInfoBase item)
            : base(message, FileSystemExceptionStatus.OperationCanceled)
        {
            Item = item;
        }

        public FileInfoBase Item { get; private set; }
    }

    [Serializable]
    public class FileSystemNotSupportedException : FileSystemException
    {
        public FileSystemNotSupportedException(string operationName)
            : base(string.Format(Messages.OperationNotSupported, operationName), FileSystemExceptionStatus.NotSupported)
        {
        }

        public FileSystemNotSupportedException(string operationName, string detail)
            : base(string.Format(Messages.OperationNotSupported, operationName) + " " + detail, FileSystemExceptionStatus.NotSupported)
        {
        }
    }

    /// <summary>
    /// Path checks and separators.
    /// </summary>
    public static class FileSystemPath
    {
        /// <summary>
        /// Separators of a Windows-style path.
        /// </summary>
        public static readonly char[] DefaultDirectorySeparators = new char[] { '\\', '/' };
        internal static readonly char[] c_UNM = new char[] { '/' };
        internal static readonly char[] c_SYK = new char[] { '\0' };

        public static bool IsDirectorySeparator(char c, char[] separators)
        {
            return Array.IndexOf(separators, c) >= 0;
        }

        internal static bool c_XUK(char c, char[] separators)
        {
            return IsDirectorySeparator(c, separators);
        }

        /// <summary>
        /// Determines whether the path is absolute: it starts with a separator or a drive ("C:").
        /// </summary>
        internal static bool c_TNM(string path, char[] separators)
        {
            return path != null && (path.Length > 0 && IsDirectorySeparator(path[0], separators)
                || path.Length > 1 && path[1] == ':' && char.IsLetter(path[0]));
        }

        public static void ValidatePathCanBeEmpty(string path, string paramName, char[] invalidChars)
        {
            if (path == null)
                throw new ArgumentNullException(paramName);
            if (invalidChars != null && path.IndexOfAny(invalidChars) >= 0)
                throw new ArgumentException(Messages.IllegalCharactersInPath, paramName);
        }

        public static void ValidatePath(string path, string paramName, char[] invalidChars)
        {
            ValidatePathCanBeEmpty(path, paramName, invalidChars);
            if (path.Length == 0)
                throw new ArgumentException(CommonMessages.ArgumentEmpty, paramName);
        }

        public static void ValidateLocalPath(string path, string paramName)
        {
            ValidatePath(path, paramName, Path.GetInvalidPathChars());
        }

        public static void ValidateLocalPathCanBeEmpty(string path, string paramName)
        {
            ValidatePathCanBeEmpty(path, paramName, Path.GetInvalidPathChars());
        }

        public static void ValidateRemotePath(string path, string paramName)
        {
            ValidatePath(path, paramName, c_SYK);
        }

        public static void ValidateRemotePathCanBeEmpty(string path, string paramName)
        {
            ValidatePathCanBeEmpty(path, paramName, c_SYK);
        }
    }
}

namespace ComponentPro.IO.LongPath
{
    /// <summary>
    /// Path helpers of the local disk.
    /// </summary>
    public static class LongPath
    {
        public static string Combine(string path1, string path2)
        {
            return Path.Combine(path1, path2);
        }
    }
}
