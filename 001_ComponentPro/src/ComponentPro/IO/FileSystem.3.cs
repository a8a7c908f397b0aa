using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using ComponentPro.Diagnostics;

namespace ComponentPro.IO
{
    // The engines of FileSystem: dispatcher, copy, directory transfer, delete, synchronisation and
    // resume, the synchronous public members and the operation state used for cancellation.
    public abstract partial class FileSystem
    {
        #region Fields
        /// <summary>
        /// Copied into clones by CopyMembersToAnotherSystem, as are c_DMM, c_EMM and c_ELM below.
        /// </summary>
        private char[] c_W1K;
        private GetItemInfoParts c_DMM = GetItemInfoParts.All;
        private int c_EMM = 100;
        private bool c_ELM;
        /// <summary>
        /// Static, so one value is shared by every instance, and CopyMembersToAnotherSystem does
        /// not copy it.
        /// </summary>
        private static int c_CLM = 1000;
        /// <summary>
        /// States of the operations running on this file system, added by c_AWK and removed by
        /// c_CWK. The list also serves as the lock for c_loops, so every write to either goes
        /// through lock (c_states).
        /// </summary>
        private readonly List<RemoteFileSystemOperationState> c_states = new List<RemoteFileSystemOperationState>();
        /// <summary>
        /// Count of transfer loops in progress; ParseOpenDirectorySync adds one on entry and takes
        /// it off in its finally block, on the source and, when it is a different object, on the
        /// destination.
        /// </summary>
        private int c_loops;
        #endregion

        /// <summary>
        /// Gives each instance its own UniqueId and records the creating thread as ThreadId.
        /// </summary>
        protected FileSystem()
        {
            // Interlocked makes the increment atomic, so file systems built on different threads
            // at the same moment never receive the same id.
            c_UMJ = Interlocked.Increment(ref c_HFD);
            // Taken once here and never updated, so ThreadId stays the constructing thread even
            // when the object is later used elsewhere.
            c_E4K = Thread.CurrentThread.ManagedThreadId;
        }

        #region Events
        /// <summary>
        /// Occurs when a destination file exists and the overwrite mode is Confirm, or when an item fails.
        /// </summary>
        public event EventHandler<TransferConfirmEventArgs> TransferConfirm
        {
            // ck backs TransferConfirm; OnTransferConfirm reads it into a local first, so a
            // handler removed on another thread between the null test and the call cannot cause a
            // null call.
            add { ck += value; }
            remove { ck -= value; }
        }

        /// <summary>
        /// Occurs while files are copied, deleted or skipped.
        /// </summary>
        public event EventHandler<FileSystemProgressEventArgs> Progress
        {
            add { cl += value; }
            remove { cl -= value; }
        }

        /// <summary>
        /// Raised by c_Overwrite for an existing file under Confirm mode and by c_TransferFile when
        /// an item fails; both read e.NextAction right after this returns, so the handler has to
        /// have finished, which c_Raise ensures.
        /// </summary>
        protected internal virtual void OnTransferConfirm(TransferConfirmEventArgs e)
        {
            EventHandler<TransferConfirmEventArgs> h = ck;
            if (h != null)
                c_Raise(e.AsyncOp, delegate { h(this, e); });
        }

        /// <summary>
        /// Raised at the start, during and at the end of each file copy, on skips and on deletes;
        /// c_CopyFile reads the Skip flag of the start event after this returns.
        /// </summary>
        protected internal virtual void OnProgress(FileSystemProgressEventArgs e)
        {
            EventHandler<FileSystemProgressEventArgs> h = cl;
            if (h != null)
                c_Raise(e.AsyncOp, delegate { h(this, e); });
        }

        // Runs a handler whose answer is read afterwards: on the caller's context when asked for, else here.
        private void c_Raise(AsyncOperation asyncOp, SendOrPostCallback call)
        {
            // Send, not Post: it blocks until the handler has run on the operation's context, so
            // values it sets in the event args are visible here. With no context, or when already
            // on that context, the handler runs inline, which avoids sending from a context into
            // itself.
            if (InvokeFromCurrentThreads && asyncOp != null && asyncOp.SynchronizationContext != null
                && SynchronizationContext.Current != asyncOp.SynchronizationContext)
                asyncOp.SynchronizationContext.Send(call, null);
            else
                call(null);
        }
        #endregion

        #region Identity and state
        /// <summary>
        /// Gets or sets whether completion handlers and events run on the thread (context) that started the operation.
        /// </summary>
        [DefaultValue(false)]
        [Description("Indicates whether completion handlers and events run on the thread that started the operation.")]
        public bool InvokeFromCurrentThreads
        {
            // Read by c_Raise for each event raised, so a change takes effect from the next event
            // on.
            get { return c_F2E; }
            set { c_F2E = value; }
        }

        [Browsable(false)]
        public int UniqueId
        {
            get { return c_UMJ; }
        }

        [Browsable(false)]
        public int ThreadId
        {
            get { return c_E4K; }
        }

        /// <summary>
        /// Gets the number of transfer loops still running on this file system.
        /// </summary>
        [Browsable(false)]
        public int LoopsTotal
        {
            // Read without the c_states lock that guards the writes in c_AddLoop.
            get { return c_loops; }
        }

        private void c_AddLoop(int delta)
        {
            // Shares the lock with the state list; delta is +1 when a loop starts and -1 when it
            // ends.
            lock (c_states)
                c_loops += delta;
        }

        /// <summary>
        /// Tells that a transfer starts (true) or ends (false) on this file system; returns whether that changed its state.
        /// A remote client shows it in its State, so that it is busy meanwhile; a local file system keeps no state.
        /// </summary>
        internal virtual bool MarkTransferring(bool transferring, AsyncOperation asyncOp)
        {
            // The base keeps no state, so it reports no change and callers that check the result
            // never make the matching false call.
            return false;
        }

        /// <summary>
        /// Registers the state of an operation that starts on this file system.
        /// </summary>
        internal c_XVK c_AWK(AsyncOperation asyncOp)
        {
            // One state per operation per file system; the caller must pass it to c_CWK, as every
            // caller here does in a finally block, or it stays in c_states and, once canceled,
            // keeps IsCanceling true.
            c_XVK state = new c_XVK(asyncOp);
            c_AWK(state);
            return state;
        }

        internal void c_AWK(c_XVK state)
        {
            // Locked because operations on other threads register here while Cancel and
            // IsCanceling walk the same list.
            lock (c_states)
                c_states.Add(state);
        }

        internal void c_CWK(RemoteFileSystemOperationState state)
        {
            // List.Remove drops the first equal entry and does nothing when the state is absent,
            // so a second removal has no further effect.
            lock (c_states)
                c_states.Remove(state);
        }

        internal RemoteFileSystemOperationState CreateOperationState(AsyncOperation asyncOp)
        {
            return c_AWK(asyncOp);
        }

        internal void RestoreOperationState(RemoteFileSystemOperationState state)
        {
            c_CWK(state);
        }

        /// <summary>
        /// Cancels the running operations started with this user state (null: the synchronous ones).
        /// </summary>
        /// <returns>true if an operation was found.</returns>
        public virtual bool Cancel(object userState)
        {
            // Every matching state is marked, not just the first, so several operations started
            // with one user state all stop. Equals(null, null) is true, so a null userState
            // matches each state whose UserState is null.
            bool found = false;
            lock (c_states)
                foreach (RemoteFileSystemOperationState state in c_states)
                    if (Equals(state.UserState, userState))
                    {
                        // Only marks the state; the running code notices it at its next
                        // IsCanceling or CheckForCancellation test, so Cancel returns before the
                        // operation has actually stopped.
                        state.CancelState = OperationCancelState.Canceled;
                        found = true;
                    }
            return found;
        }

        /// <summary>
        /// Any canceled state on this file system counts, not only the caller's own, so one Cancel
        /// makes every operation registered here stop at its next test, until that state is
        /// removed.
        /// </summary>
        internal bool IsCanceling()
        {
            lock (c_states)
                foreach (RemoteFileSystemOperationState state in c_states)
                    if (state.CancelState != OperationCancelState.None)
                        return true;
            return false;
        }

        internal bool c_XYK()
        {
            return IsCanceling();
        }

        /// <summary>
        /// Called between items by the walk, delete and transfer loops; the item travels in the
        /// exception so callers can see where work stopped.
        /// </summary>
        private void c_ThrowIfCanceled(FileInfoBase item)
        {
            if (IsCanceling())
                throw new FileSystemOperationCanceledException(Messages.OperationCanceled, item);
        }

        /// <summary>
        /// Writes a line to the trace listeners of this file system.
        /// </summary>
        internal void c_Trace(TraceEventType eventType, string format, params object[] args)
        {
            // Read once so the logging test and the write use the same listener manager; the file
            // system itself stands in as source when TraceSource is null.
            XTrace trace = TraceListenerManager;
            if (XTrace.ShouldLog(trace, eventType))
                trace.WriteLine(TraceSource ?? this, eventType, "FileSystem", format, args);
        }
        #endregion

        #region Dispatcher
        /// <summary>
        /// The shared dispatcher of asynchronous operations (see AsyncOperationId for the ids).
        /// </summary>
        internal static object c_P(object sender, AsyncOperation asyncOp, int methodId, params object[] args)
        {
            // Every methodId goes to CreateDirectoryAsyncInternal with sender, operation and
            // arguments unchanged.
            return CreateDirectoryAsyncInternal(sender, asyncOp, methodId, args);
        }
        #endregion

        #region Paths
        protected internal virtual void ValidatePath(string path, string paramName)
        {
            // Checks against this file system's InvalidPathChars, so the same path may pass on one
            // file system and fail on another.
            FileSystemPath.ValidatePath(path, paramName, InvalidPathChars);
        }

        protected internal virtual void ValidatePathCanBeEmpty(string path, string paramName)
        {
            FileSystemPath.ValidatePathCanBeEmpty(path, paramName, InvalidPathChars);
        }

        /// <summary>
        /// Joins two path parts with this file system's separator.
        /// </summary>
        public virtual string CombinePath(string path1, string path2)
        {
            // An empty side yields the other side unchanged: CombinePath("", "a.txt") is "a.txt".
            if (string.IsNullOrEmpty(path1))
                return path2;
            if (string.IsNullOrEmpty(path2))
                return path1;
            // When FileSystemPath.c_TNM holds for path2, path2 replaces path1 entirely, the same
            // test GetFullPathSync uses.
            if (FileSystemPath.c_TNM(path2, DirectorySeparators))
                return path2;
            // A separator is added only when path1 lacks a trailing one: with "/" first in
            // DirectorySeparators, ("/home", "x") and ("/home/", "x") both give "/home/x".
            return FileSystemPath.IsDirectorySeparator(path1[path1.Length - 1], DirectorySeparators) ? path1 + path2 : path1 + DirectorySeparators[0] + path2;
        }

        /// <summary>
        /// Returns the parent directory of a path ("" for a bare name, the root for a root item).
        /// </summary>
        public virtual string GetDirectoryName(string path)
        {
            // Trailing separators are removed first, so "/a/b/" gives "/a", the same as "/a/b".
            string trimmed = c_TrimEnd(path);
            int i = trimmed.LastIndexOfAny(DirectorySeparators);
            if (i < 0)
                return "";
            // A separator at index 0 means the parent is the root: "/a" gives "/". Elsewhere
            // everything before the separator is returned.
            return i == 0 ? trimmed.Substring(0, 1) : trimmed.Substring(0, i);
        }

        public virtual string GetFileName(string path)
        {
            string trimmed = c_TrimEnd(path);
            // With no separator LastIndexOfAny is -1, so the whole trimmed path comes back:
            // "a.txt" stays "a.txt", and "/a/b/" gives "b".
            return trimmed.Substring(trimmed.LastIndexOfAny(DirectorySeparators) + 1);
        }

        private string c_TrimEnd(string path)
        {
            // The Length > 1 test keeps a lone root separator: "/" stays "/", and "///" becomes
            // "/".
            while (path.Length > 1 && FileSystemPath.IsDirectorySeparator(path[path.Length - 1], DirectorySeparators))
                path = path.Substring(0, path.Length - 1);
            return path;
        }

        /// <summary>
        /// Makes a path absolute against currentDirectory and, when normalize is set, resolves "." and "..".
        /// </summary>
        internal string GetFullPathSync(string currentDirectory, string path, bool normalize)
        {
            // Without normalisation this is the whole result: "x" against "/home" gives "/home/x",
            // and "a/../b" stays as it is.
            string full = FileSystemPath.c_TNM(path, DirectorySeparators) ? path : CombinePath(currentDirectory, path);
            if (!normalize)
                return full;
            List<string> parts = new List<string>();
            // Splitting on separators leaves empty strings for doubled or leading separators;
            // those and "." are dropped, and ".." removes the last kept part.
            foreach (string part in full.Split(DirectorySeparators))
                if (part == "..")
                {
                    // A lone first part ending in ':' is a drive and is never removed, so
                    // "C:/../x" keeps "C:". With no parts left, ".." is ignored, so "/../x" gives
                    // "/x".
                    if (parts.Count > 1 || parts.Count == 1 && !parts[0].EndsWith(":"))
                        parts.RemoveAt(parts.Count - 1);
                }
                else if (part.Length != 0 && part != ".")
                    parts.Add(part);
            string separator = DirectorySeparators[0].ToString();
            string result = string.Join(separator, parts.ToArray());
            // Split consumed the separators, so a leading one is put back when the input had it:
            // "/a/./b/../c" keeps a and c and gives "/a/c".
            return FileSystemPath.IsDirectorySeparator(full[0], DirectorySeparators) ? separator + result : result;
        }

        /// <summary>
        /// Checks the arguments of an upload into this file system.
        /// </summary>
        internal void c_GZM(FileSystem sourceFileSystem, string sourcePath, string sourcePathParamName, IEnumerable sourceFiles, string destinationPath, TransferOptions options, int threads)
        {
            // Either sourcePath or sourceFiles must be given; a null sourcePath is accepted only
            // with a list of files.
            if (sourceFileSystem == null)
                throw new ArgumentNullException("sourceFileSystem");
            if (sourcePath == null)
            {
                if (sourceFiles == null)
                    throw new ArgumentException("No directory path or files specified to upload.");
            }
            else
                sourceFileSystem.ValidatePathCanBeEmpty(sourcePath, sourcePathParamName);
            // The destination is this file system, so its own path rules apply; the source path
            // was checked by the source's rules.
            ValidatePathCanBeEmpty(destinationPath, "remotePath");
            c_CheckOptions(options, threads);
        }

        /// <summary>
        /// Checks the arguments of a download from this file system.
        /// </summary>
        internal void c_FZM(string sourcePath, IEnumerable sourceFiles, FileSystem destinationFileSystem, string destinationPath, string destinationPathParamName, TransferOptions options, int threads)
        {
            if (sourcePath == null)
            {
                if (sourceFiles == null)
                    throw new ArgumentException("No directory path or files specified to download.");
            }
            else
                ValidatePathCanBeEmpty(sourcePath, "remotePath");
            if (destinationFileSystem == null)
                throw new ArgumentNullException("destinationFileSystem");
            // Here the destination path follows the destination's rules and the parameter name the
            // caller supplied.
            destinationFileSystem.ValidatePathCanBeEmpty(destinationPath, destinationPathParamName);
            c_CheckOptions(options, threads);
        }

        private static void c_CheckOptions(TransferOptions options, int threads)
        {
            if (options == null)
                throw new ArgumentNullException("options");
            // Zero threads passes; only negative counts are rejected.
            if (threads < 0)
                throw new ArgumentOutOfRangeException("threads", CommonMessages.ArgumentOutOfRange);
        }

        /// <summary>
        /// Checks the arguments of a download of a file range to a local file.
        /// </summary>
        internal void ValidateDownloadArguments(string remotePath, string localPath, long remoteOffset, long localOffset, long length)
        {
            ValidatePath(remotePath, "remotePath");
            FileSystemPath.ValidateLocalPath(localPath, "localPath");
            // The local offset is checked here; the remote offset and length go to c_SX.c_XX.
            if (localOffset < 0)
                throw new ArgumentOutOfRangeException("localOffset", CommonMessages.ArgumentOutOfRange);
            c_SX.c_XX(remoteOffset, "remoteOffset", length, "length");
        }

        /// <summary>
        /// Normalises the base path of a multi-file operation. A path ending with a separator ("dir/")
        /// stands for the directory's contents: the separator is removed and false returned. Otherwise the
        /// base directory itself is included (true).
        /// </summary>
        internal bool c_K2K(ref string path)
        {
            // Empty and root paths are never trimmed and return false; other paths without a
            // trailing separator, such as "/data", return true unchanged, so the directory itself
            // is included.
            if (string.IsNullOrEmpty(path) || IsRootPath(path) || !FileSystemPath.IsDirectorySeparator(path[path.Length - 1], DirectorySeparators))
                return !string.IsNullOrEmpty(path) && !IsRootPath(path);
            // For "/data/" the path becomes "/data" and false is returned, so only the directory's
            // contents are handled.
            path = c_TrimEnd(path);
            // A drive left bare by trimming, such as "C:", gets the first separator back, giving
            // "C:" plus separator.
            if (path.Length == 2 && path[1] == ':')
                path += DirectorySeparators[0];
            return false;
        }

        /// <summary>
        /// The difference between the time zones of two file systems, added to times copied from a to b.
        /// </summary>
        internal static TimeSpan CalculateTimeDiff(FileSystem a, FileSystem b)
        {
            // Example: a at +01:00 and b at +03:00 gives +02:00, so a source time of 10:00 is
            // written as 12:00 on b. A null side counts as zero offset.
            return (b == null ? TimeSpan.Zero : b.ServerTimeZoneOffset) - (a == null ? TimeSpan.Zero : a.ServerTimeZoneOffset);
        }

        /// <summary>
        /// Copies the base settings and event handlers into a clone.
        /// </summary>
        internal void CopyMembersToAnotherSystem(FileSystem clone)
        {
            // Settings are copied one by one; a field added to this class reaches clones only if a
            // line is added here.
            clone.c_W1K = c_W1K;
            clone.InvalidFileNameCharsSubstitution = InvalidFileNameCharsSubstitution;
            clone.c_DMM = c_DMM;
            clone.c_EMM = c_EMM;
            clone.c_ELM = c_ELM;
            clone.c_DLM = c_DLM;
            clone.c_F2E = c_F2E;
            clone.TraceSource = TraceSource;
            clone.TraceListenerManager = TraceListenerManager;
            // Delegates are immutable, so the clone gets the handlers subscribed at this moment;
            // later subscriptions on either object do not reach the other.
            clone.ck = ck;
            clone.cl = cl;
        }
        #endregion

        #region Synchronous members
        public virtual FileInfoCollection ListDirectory()
        {
            // Both nulls: the current directory, unfiltered.
            return ListDirectory(null, null);
        }

        public virtual FileInfoCollection ListDirectory(string path)
        {
            return ListDirectory(path, null);
        }

        /// <summary>
        /// Lists a directory (null: the current one), keeping the items that match the condition.
        /// </summary>
        public virtual FileInfoCollection ListDirectory(string path, SearchCondition searchCondition)
        {
            // Unlike most synchronous members the path is not validated here; null lists the
            // current directory.
            return ListDirectorySync(path, path, searchCondition, ListDirFlags.None, null);
        }

        public virtual string[] ListName()
        {
            return ListNameSync(null, null, null);
        }

        protected internal virtual string[] ListNameSync(string path, SearchCondition searchCondition, AsyncOperation asyncOp)
        {
            // Names come in listing order; filtering is done by the listing with the condition
            // given.
            FileInfoCollection list = ListDirectorySync(path, path, searchCondition, ListDirFlags.None, asyncOp);
            string[] names = new string[list.Count];
            for (int i = 0; i < names.Length; i++)
                names[i] = list[i].Name;
            return names;
        }

        public virtual void DeleteDirectory(string path)
        {
            // Validation throws before any file system work; the Sync method then runs with no
            // progress item and no AsyncOperation.
            ValidatePath(path, "path");
            DeleteDirectorySync(path, null, null);
        }

        public virtual bool DirectoryExists(string directoryPath)
        {
            ValidatePath(directoryPath, "directoryPath");
            return DirectoryExistsSync(directoryPath, null);
        }

        public virtual void Rename(string path, string newPath)
        {
            ValidatePath(path, "path");
            ValidatePath(newPath, "newPath");
            RenameSync(path, newPath, null, null);
        }

        public virtual void DeleteFile(string path)
        {
            ValidatePath(path, "path");
            DeleteFileSync(path, null, null);
        }

        public virtual bool FileExists(string filePath)
        {
            ValidatePath(filePath, "filePath");
            return FileExistsSync(filePath, null);
        }

        /// <summary>
        /// Determines whether the directory holds a file that matches the condition.
        /// </summary>
        public virtual bool FileExists(string directoryPath, SearchCondition searchCondition)
        {
            ValidatePath(directoryPath, "directoryPath");
            return FileExistsSync(directoryPath, searchCondition, null);
        }

        protected internal virtual bool FileExistsSync(string directoryPath, SearchCondition searchCondition, AsyncOperation asyncOp)
        {
            // Directories in the listing are ignored; true as soon as one file appears, false for
            // an empty or directories-only listing.
            FileInfoCollection list = ListDirectorySync(directoryPath, directoryPath, searchCondition, ListDirFlags.None, asyncOp);
            for (int i = 0; i < list.Count; i++)
                if (list[i].IsFile)
                    return true;
            return false;
        }

        public virtual FileInfoBase GetItemInfo(string path)
        {
            ValidatePath(path, "path");
            return GetItemInfoSync(path, GetItemInfoParts.All, null);
        }

        public virtual void SetLastWriteTime(string path, DateTime lastWriteTime)
        {
            ValidatePath(path, "path");
            SetLastWriteTimeSync(path, lastWriteTime, null);
        }

        public virtual long GetFileLength(string filePath)
        {
            ValidatePath(filePath, "filePath");
            return GetFileLengthSync(filePath, null);
        }

        public virtual DateTime GetLastWriteTime(string path)
        {
            ValidatePath(path, "path");
            return GetLastWriteTimeSync(path, null);
        }

        public virtual string GetFileChecksum(FileChecksumType type, string path)
        {
            ValidatePath(path, "path");
            return GetFileChecksumSync(type, path, 0, -1, null);
        }

        /// <summary>
        /// Walks a directory and hands each matching file and/or directory to the callback until it returns Stop.
        /// </summary>
        /// <returns>The items handed to the callback.</returns>
        internal FileInfoCollection SearchFileSync(string path, bool recursive, SearchConditionFileTypes types, SearchCondition searchCondition, FileFoundDelegate callback, AsyncOperation asyncOp)
        {
            FileInfoCollection<FileInfoBase> found = new FileInfoCollection<FileInfoBase>();
            c_Walk(path, recursive, searchCondition, asyncOp, delegate(FileInfoBase item)
            {
                // Items of a type not asked for are passed over, but the walk goes on and still
                // enters them when they are directories.
                if ((types & (item.IsDirectory ? SearchConditionFileTypes.Directories : SearchConditionFileTypes.Files)) == 0)
                    return true;
                found.Add(item);
                // The item for which the callback returns Stop has already been added, so it is
                // part of the result; a null callback collects every match.
                return callback == null || callback(item) != SearchAction.Stop;
            });
            return found;
        }

        /// <summary>
        /// Sums the lengths of the matching files.
        /// </summary>
        internal long CalculateTotalSizeSync(string path, bool recursive, SearchCondition searchCondition, AsyncOperation asyncOp)
        {
            long total = 0;
            // Example: files of 10 and 20 bytes plus a subdirectory give 30; directory lengths are
            // never added.
            c_Walk(path, recursive, searchCondition, asyncOp, delegate(FileInfoBase item)
            {
                if (item.IsFile)
                    total += item.Length;
                return true;
            });
            return total;
        }

        // Visits the items of a tree; files must match the condition, directories are walked when recursive.
        private bool c_Walk(string path, bool recursive, SearchCondition searchCondition, AsyncOperation asyncOp, Predicate<FileInfoBase> visit)
        {
            // The listing is asked for with AlwaysIncludeDirs; the condition is applied again
            // below, item by item.
            FileInfoCollection list = ListDirectorySync(path, path, searchCondition, ListDirFlags.AlwaysIncludeDirs, asyncOp);
            for (int i = 0; i < list.Count; i++)
            {
                FileInfoBase item = list[i];
                // Tested before each item, so a Cancel stops the walk between items with that item
                // in the exception.
                c_ThrowIfCanceled(item);
                // Symlinks are neither visited nor descended into.
                if (item.IsSymlink)
                    continue;
                // Matches with walkingTree false: a directory is visited only when its name
                // matches a mask.
                bool matches = searchCondition == null || searchCondition.Matches(item, path, false);
                if (matches && !visit(item))
                    return false;
                // With walkingTree true the base SearchCondition lets every directory through, so
                // the walk still enters directories whose names match no mask.
                if (item.IsDirectory && recursive && (searchCondition == null || searchCondition.Matches(item, path, true))
                    && !c_Walk(item.OriginalPath, true, searchCondition, asyncOp, visit))
                    return false;
            }
            // A false from visit or a nested walk returns through every level, ending the whole
            // walk.
            return true;
        }
        #endregion

        #region Copy engine
        /// <summary>
        /// Copies one file as the item describes it and returns the bytes copied.
        /// </summary>
        internal static long CopyToSync(ProgressFileItem item, AsyncOperation asyncOp)
        {
            // Both file systems are marked busy for the copy; destination is null when the target
            // is a stream.
            FileSystem source = item.SourceFileSystem;
            FileSystem destination = item.DestinationFileSystem;
            bool sourceMarked = source.MarkTransferring(true, asyncOp);
            bool destinationMarked = destination != null && destination.MarkTransferring(true, asyncOp);
            try
            {
                return c_CopyFile(item, asyncOp);
            }
            finally
            {
                // Only marks this call set are undone, so a file system already marked by an
                // enclosing transfer stays marked.
                if (sourceMarked)
                    source.MarkTransferring(false, asyncOp);
                if (destinationMarked)
                    destination.MarkTransferring(false, asyncOp);
            }
        }

        private static long c_CopyFile(ProgressFileItem item, AsyncOperation asyncOp)
        {
            FileSystem source = item.SourceFileSystem;
            FileSystem destination = item.DestinationFileSystem;
            // Source info is fetched only when the item was built from a path alone.
            if (item.SourceFileInfo == null)
                item.SourceFileInfo = source.CreateFileInfoSync(item.SourcePath, GetItemInfoParts.All, asyncOp);
            if (!item.SourceFileInfo.IsFile)
                throw new FileSystemException(Messages.ItemMustBeFile, FileSystemExceptionStatus.InvalidOperation);
            // Destination info is made when missing, so the same-file test and the time restore
            // below have an object to use.
            if (destination != null && item.DestinationFileInfo == null)
                item.DestinationFileInfo = destination.CreateFileInfo(item.DestinationPath, true);
            // Copying a file onto itself on one file system is refused before any stream is
            // opened.
            if (destination != null && destination == source && item.DestinationFileInfo.IsSameAs(item.SourceFileInfo))
                throw new FileSystemException(Messages.CannotCopyToSameFile, FileSystemExceptionStatus.InvalidOperation);

            FileSystemProgressEventArgs start = new FileSystemProgressEventArgs(asyncOp, TransferState.StartCopyingFile, item);
            FileSystemProgressEventArgs.RaiseEvent(start);
            // A handler may set Skip on the start event; the file is then marked skipped,
            // ItemSkipped raised and 0 returned without touching a stream.
            if (start.Skip)
            {
                item.Skipped = true;
                FileSystemProgressEventArgs.RaiseEvent(new FileSystemProgressEventArgs(asyncOp, TransferState.ItemSkipped, item));
                return 0;
            }
            source.c_Trace(TraceEventType.Information, "Copying '{0}' to '{1}'.", item.SourceFileInfo.FullName,
                destination != null ? item.DestinationFileInfo.FullName : "a stream");

            long copied;
            // Four routes: source into a caller's stream, stream-to-stream pump, the destination's
            // own upload from a read stream, or the source's own transfer into the destination's
            // write stream. With neither side offering a stream the copy fails with
            // BothSourceAndDestinationDoNotSupportDataTransfer.
            if (destination == null)
            {
                if (source.CanGetStreamForReading == CanGetStreamResult.No)
                    copied = source.TransferDataFromFileToStreamSync(false, item, item.DestinationStream, asyncOp);
                else
                    using (Stream input = source.GetStreamForReading(item.SourceFileInfo, item.SourceOffset, asyncOp))
                        copied = c_Pump(item, input, item.DestinationStream, asyncOp);
            }
            else if (source.CanGetStreamForReading != CanGetStreamResult.No)
            {
                using (Stream input = source.GetStreamForReading(item.SourceFileInfo, item.SourceOffset, asyncOp))
                {
                    // The read stream stays open while the destination's own transfer reads from
                    // it, and is closed by the using afterwards.
                    if (destination.CanGetStreamForWriting == CanGetStreamResult.No)
                        copied = destination.TransferDataFromStreamToFileSync(item, input, asyncOp);
                    else
                        using (Stream output = destination.GetStreamForWriting(item.DestinationFileInfo, item.DestinationOffset, asyncOp))
                            copied = c_Pump(item, input, output, asyncOp);
                }
            }
            else if (destination.CanGetStreamForWriting != CanGetStreamResult.No)
            {
                using (Stream output = destination.GetStreamForWriting(item.DestinationFileInfo, item.DestinationOffset, asyncOp))
                    copied = source.TransferDataFromFileToStreamSync(false, item, output, asyncOp);
            }
            else
                throw new FileSystemException(string.Format(Messages.CannotCopyFile, item.SourceFileInfo.FullName, item.DestinationPath),
                    FileSystemExceptionStatus.BothSourceAndDestinationDoNotSupportDataTransfer);

            // Either side asking for it is enough; the source's last write time is shifted by the
            // zone difference, for example +2 hours when the destination is two hours ahead.
            if (destination != null && (source.RestoreFileProperties || destination.RestoreFileProperties))
                destination.SetLastWriteTimeSync(item.DestinationFileInfo.FullName, item.SourceFileInfo.LastWriteTime + CalculateTimeDiff(source, destination), asyncOp);
            FileSystemProgressEventArgs.RaiseEvent(new FileSystemProgressEventArgs(asyncOp, TransferState.FileCopied, item.BytesTransferred, 0, item));
            return copied;
        }

        /// <summary>
        /// Moves item.Length bytes (-1: all) from input to output, raising Progress every ProgressInterval
        /// and stopping with FileSystemOperationCanceledException when the operation is canceled.
        /// </summary>
        internal static long c_Pump(ProgressFileItem item, Stream input, Stream output, AsyncOperation asyncOp)
        {
            // The interval comes from the source, or from the destination when the source is a
            // plain stream; 100 is used when neither is set.
            FileSystem owner = item.SourceFileSystem ?? item.DestinationFileSystem;
            int interval = owner != null ? owner.ProgressInterval : 100;
            byte[] buffer = new byte[64 * 1024];
            long total = 0, pending = 0;
            // -1 reads to the end; a positive count stops after that many bytes, or earlier when
            // the input runs out.
            long remaining = item.Length;
            int last = Environment.TickCount;
            while (remaining != 0)
            {
                // Tested before each block, so cancellation takes effect within one 64 KiB block
                // and leaves the bytes already written in output.
                if (item.CheckForCancellation())
                    throw new FileSystemOperationCanceledException(Messages.OperationCanceled, item.SourceFileInfo);
                // Example: remaining 100000 asks for 65536 first and then 34464, after which
                // remaining is 0 and the loop ends.
                int n = input.Read(buffer, 0, remaining < 0 || remaining > buffer.Length ? buffer.Length : (int)remaining);
                if (n <= 0)
                    break;
                output.Write(buffer, 0, n);
                total += n;
                pending += n;
                if (remaining > 0)
                    remaining -= n;
                // Interval 0 reports after every block; otherwise at most one report per interval
                // milliseconds, using a TickCount difference, which stays correct when TickCount
                // wraps.
                if (interval == 0 || Environment.TickCount - last >= interval)
                {
                    // total is the running sum and pending the bytes since the previous report;
                    // pending is reset after each report.
                    FileSystemProgressEventArgs.RaiseEvent(new FileSystemProgressEventArgs(asyncOp, TransferState.Copying, total, pending, item));
                    pending = 0;
                    last = Environment.TickCount;
                }
            }
            // Flushed once at the end; the last partial interval is reported afterwards, so
            // listeners see the final total.
            output.Flush();
            if (pending > 0)
                FileSystemProgressEventArgs.RaiseEvent(new FileSystemProgressEventArgs(asyncOp, TransferState.Copying, total, pending, item));
            return total;
        }

        internal long CopyToSync(FileInfoBase sourceFile, string sourcePath, long sourceOffset, FileSystem destinationFileSystem, FileInfoBase destinationFile, string destinationPath,
            long destinationOffset, long length, AsyncOperation asyncOp)
        {
            // Registered on both sides, so Cancel on either file system stops the copy.
            c_XVK state = c_AWK(asyncOp);
            // Registered on both sides, so Cancel on either file system stops the copy; both
            // states are removed in finally.
            c_XVK destinationState = destinationFileSystem.c_AWK(asyncOp);
            try
            {
                return CopyToSync(FileSystemTransferStatistics.c_BWK(asyncOp, this, sourceFile, sourcePath, null, sourceOffset, destinationFileSystem, destinationFile, destinationPath, null,
                    destinationOffset, length), asyncOp);
            }
            finally
            {
                c_CWK(state);
                destinationFileSystem.c_CWK(destinationState);
            }
        }

        /// <summary>
        /// Only the source registers a state, as a stream belongs to no file system.
        /// </summary>
        internal long CopyToSync(FileInfoBase sourceFile, string sourcePath, Stream destinationStream, long sourceOffset, long length, AsyncOperation asyncOp)
        {
            c_XVK state = c_AWK(asyncOp);
            try
            {
                return CopyToSync(FileSystemTransferStatistics.c_BWK(asyncOp, this, sourceFile, sourcePath, null, sourceOffset, null, null, null, destinationStream, 0, length), asyncOp);
            }
            finally
            {
                c_CWK(state);
            }
        }

        /// <summary>
        /// Copies length bytes (-1: to the end) of a stream, from sourceOffset, into a file at destinationOffset.
        /// </summary>
        internal static long ParseOpenPipedIOSync(Stream source, long sourceOffset, FileSystem destinationFileSystem, FileInfoBase destinationFile, string destinationPath,
            long destinationOffset, long length, AsyncOperation asyncOp)
        {
            // Without a file system the destination file's own is used, so destinationFile must
            // then be non-null.
            if (destinationFileSystem == null)
                destinationFileSystem = destinationFile.FileSystem;
            // Offsets of zero or less leave the stream where it is, so a stream that cannot seek
            // is usable when no offset is asked for.
            if (sourceOffset > 0)
                source.Seek(sourceOffset, SeekOrigin.Begin);
            ProgressFileItem item = FileSystemTransferStatistics.c_BWK(asyncOp, null, null, null, source, sourceOffset, destinationFileSystem, destinationFile, destinationPath, null,
                destinationOffset, length);
            if (item.DestinationFileInfo == null)
                item.DestinationFileInfo = destinationFileSystem.CreateFileInfo(destinationPath, true);
            // Only the destination is registered and marked, as the source is a plain stream.
            c_XVK state = destinationFileSystem.c_AWK(asyncOp);
            bool marked = destinationFileSystem.MarkTransferring(true, asyncOp);
            try
            {
                // Without a write stream the destination's own transfer reads from source
                // directly.
                if (destinationFileSystem.CanGetStreamForWriting == CanGetStreamResult.No)
                    return destinationFileSystem.TransferDataFromStreamToFileSync(item, source, asyncOp);
                using (Stream output = destinationFileSystem.GetStreamForWriting(item.DestinationFileInfo, destinationOffset, asyncOp))
                    return c_Pump(item, source, output, asyncOp);
            }
            finally
            {
                destinationFileSystem.c_CWK(state);
                if (marked)
                    destinationFileSystem.MarkTransferring(false, asyncOp);
            }
        }

        internal static long c_RJM(Stream source, long sourceOffset, FileSystem destinationFileSystem, FileInfoBase destinationFile, string destinationPath,
            long destinationOffset, long length, AsyncOperation asyncOp)
        {
            return ParseOpenPipedIOSync(source, sourceOffset, destinationFileSystem, destinationFile, destinationPath, destinationOffset, length, asyncOp);
        }

        /// <summary>
        /// Resumes a file copy from the length the destination already has; returns the bytes copied now.
        /// </summary>
        internal static long ResumeTransferFileSync(FileSystem source, FileInfoBase sourceFile, string sourcePath, FileSystem destination, string destinationPath,
            out long sourceLength, AsyncOperation asyncOp)
        {
            if (sourceFile == null)
                sourceFile = source.CreateFileInfoSync(sourcePath, GetItemInfoParts.All, asyncOp);
            sourceLength = sourceFile.Length;
            // done is the destination's current length, 0 when missing; it becomes both offsets,
            // so the copy continues where it stopped.
            long done = destination.FileExistsSync(destinationPath, asyncOp) ? destination.GetFileLengthSync(destinationPath, asyncOp) : 0;
            // A missing source is a placeholder of length -1; the copy then fails on it as any download of it does.
            if (sourceLength >= 0 && done >= sourceLength)
                return 0;
            // Example: a 1000-byte source and a 400-byte destination copy from offset 400 to the
            // end; a destination of 1000 bytes or more returns 0 without copying.
            return source.CopyToSync(sourceFile, null, done, destination, null, destinationPath, done, -1, asyncOp);
        }

        internal static long c_CKM(FileSystem source, FileInfoBase sourceFile, string sourcePath, FileSystem destination, string destinationPath, out long sourceLength, AsyncOperation asyncOp)
        {
            return ResumeTransferFileSync(source, sourceFile, sourcePath, destination, destinationPath, out sourceLength, asyncOp);
        }

        /// <summary>
        /// Appends the rest of a stream to a file, starting at the file's current length.
        /// </summary>
        internal static long ResumeTransferFileToFileSystemSync(Stream source, FileSystem destination, string destinationPath, AsyncOperation asyncOp)
        {
            // Example: a destination of 4096 bytes seeks the stream to 4096 and appends the rest
            // at 4096, so the stream must be able to seek whenever done is above 0.
            long done = destination.FileExistsSync(destinationPath, asyncOp) ? destination.GetFileLengthSync(destinationPath, asyncOp) : 0;
            return ParseOpenPipedIOSync(source, done, destination, null, destinationPath, done, -1, asyncOp);
        }

        internal static long c_CMM(Stream source, FileSystem destination, string destinationPath, AsyncOperation asyncOp)
        {
            return ResumeTransferFileToFileSystemSync(source, destination, destinationPath, asyncOp);
        }
        #endregion

        #region Directory transfer engine
        /// <summary>
        /// Transfers a file or directory tree (or a list of items of the source directory) into a destination directory.
        /// </summary>
        internal static FileSystemTransferStatistics ParseOpenDirectorySync(FileSystem source, string sourcePath, bool includeBaseDirectory, IEnumerable files, FileSystem destination,
            string destinationPath, TransferOptions options, int threads, bool waitForThreads, AsyncOperation asyncOp)
        {
            FileSystemTransferStatistics statistics = new FileSystemTransferStatistics();
            FileServicesStatistics loop = new FileServicesStatistics();
            // States are registered on both sides so Cancel on either file system stops the
            // transfer; both are removed in finally.
            c_XVK sourceState = source.c_AWK(asyncOp);
            c_XVK destinationState = destination.c_AWK(asyncOp);
            source.EnsureFileSystem(destination, null, null);
            destination.EnsureFileSystem(source, null, null);
            // Loop counters and busy marks are taken before the try and released in finally; the
            // destination is counted separately only when it is a different object.
            source.c_AddLoop(1);
            if (destination != source)
                destination.c_AddLoop(1);
            bool sourceMarked = source.MarkTransferring(true, asyncOp);
            bool destinationMarked = destination.MarkTransferring(true, asyncOp);
            try
            {
                // An empty destination path means the destination's current directory.
                if (string.IsNullOrEmpty(destinationPath))
                    destinationPath = destination.GetCurrentDirectorySync(asyncOp);
                // Creates the destination directory first when it does not exist, with no progress
                // item recorded.
                c_W3K(new c_P3K(destinationPath, true, asyncOp, destination, null, default(c_P3K.c_Q3K)));
                if (files == null)
                {
                    FileInfoBase root = source.CreateFileInfoSync(sourcePath, GetItemInfoParts.All, asyncOp);
                    // A single file goes to destinationPath/name; a directory goes to
                    // destinationPath/name when includeBaseDirectory is set, else its contents go
                    // straight in. Example: "/data" into "/backup" gives "/backup/data/...", while
                    // "/data/" gives "/backup/...".
                    if (root.IsFile)
                        c_TransferFile(root, destination, destination.CombinePath(destinationPath, root.Name), options, statistics, sourceState, asyncOp);
                    else
                        c_TransferDirectory(root, destination, includeBaseDirectory ? destination.CombinePath(destinationPath, root.Name) : destinationPath, options, statistics, sourceState, asyncOp);
                }
                else
                    foreach (object entry in files)
                    {
                        // List entries may be FileInfoBase items or names relative to sourcePath;
                        // anything else, or an empty name, stops the whole transfer with
                        // ArgumentException.
                        FileInfoBase item = entry as FileInfoBase;
                        if (item == null)
                        {
                            string name = entry as string;
                            if (name == null)
                                throw new ArgumentException(Messages.InvalidSourceListItem, "files");
                            if (name.Length == 0)
                                throw new ArgumentException(Messages.EmptyFileNameInList, "files");
                            item = source.CreateFileInfoSync(source.CombinePath(sourcePath, name), GetItemInfoParts.All, asyncOp);
                        }
                        // Listed directories always keep their own name at the destination;
                        // symlinked ones are skipped under SymlinksResolveAction.Skip.
                        if (item.IsFile)
                            c_TransferFile(item, destination, destination.CombinePath(destinationPath, item.Name), options, statistics, sourceState, asyncOp);
                        else if (!item.IsSymlink || options.SymlinksResolveAction != SymlinksResolveAction.Skip)
                            c_TransferDirectory(item, destination, destination.CombinePath(destinationPath, item.Name), options, statistics, sourceState, asyncOp);
                    }
            }
            finally
            {
                // FinishTransfer runs even when the transfer failed, with the statistics gathered
                // so far.
                source.c_AddLoop(-1);
                if (destination != source)
                    destination.c_AddLoop(-1);
                if (sourceMarked)
                    source.MarkTransferring(false, asyncOp);
                if (destinationMarked)
                    destination.MarkTransferring(false, asyncOp);
                source.c_CWK(sourceState);
                destination.c_CWK(destinationState);
                source.FinishTransfer(loop, statistics, asyncOp);
                if (destination != source)
                    destination.FinishTransfer(loop, statistics, asyncOp);
            }
            return statistics;
        }

        internal static FileSystemTransferStatistics c_SBM(FileSystem source, string sourcePath, bool includeBaseDirectory, IEnumerable files, FileSystem destination,
            string destinationPath, TransferOptions options, int threads, bool waitForThreads, AsyncOperation asyncOp)
        {
            return ParseOpenDirectorySync(source, sourcePath, includeBaseDirectory, files, destination, destinationPath, options, threads, waitForThreads, asyncOp);
        }

        /// <summary>
        /// Ends a transfer loop on this file system. Sftp extends it under this name, Scp as c_H6K.
        /// </summary>
        internal virtual void FinishTransfer(FileServicesStatistics statistics, FileSystemTransferStatistics transferStatistics, AsyncOperation asyncOp)
        {
            // The base only traces; overriding either method changes how transfers end for that
            // file system.
            c_H6K(statistics, transferStatistics, asyncOp);
        }

        internal virtual void c_H6K(c_XXK statistics, FileSystemTransferStatistics transferStatistics, AsyncOperation asyncOp)
        {
            // FileList counts every recorded item, directories and skipped files included.
            c_Trace(TraceEventType.Information, "Transfer finished: {0} item(s), {1} byte(s).", transferStatistics.FileList.Count, transferStatistics.TotalBytesTransferred);
        }

        /// <summary>
        /// Connects and authenticates a file system the transfer needs, when it is given the parameters
        /// to do so; returns true if it connected here. Without parameters nothing is connected.
        /// </summary>
        internal static bool EnsureClient(FileSystem fileSystem, object[] connectionParameters, object[] authenticationParameters)
        {
            // With no parameters there is nothing to connect and false is returned; otherwise this
            // base throws FileSystemNotSupportedException.
            if (connectionParameters == null && authenticationParameters == null)
                return false;
            throw new FileSystemNotSupportedException("EnsureClient");
        }

        internal static bool c_RCM(FileSystem fileSystem, object[] connectionParameters, object[] authenticationParameters)
        {
            return EnsureClient(fileSystem, connectionParameters, authenticationParameters);
        }

        private static void c_TransferDirectory(FileInfoBase directory, FileSystem destination, string destinationPath, TransferOptions options, FileSystemTransferStatistics statistics,
            c_XVK state, AsyncOperation asyncOp)
        {
            FileSystem source = directory.FileSystem;
            SearchCondition condition = options.SearchCondition;
            bool made = false;
            // Made at once when the tree is to be built, when empty directories are wanted, or
            // under Auto with no condition; otherwise only before the first file or subdirectory
            // is sent, so a directory with nothing to transfer is not created.
            if (options.BuildDirectoryTree || options.CreateEmptyDirectories == OptionValue.Yes || (options.CreateEmptyDirectories == OptionValue.Auto && condition == null))
                made = c_MakeDirectory(directory, destination, destinationPath, statistics, asyncOp);
            // Example of the lazy case with mask "*.txt": a directory holding only "a.log" is
            // listed, nothing matches, and no destination directory appears.
            FileInfoCollection list = source.ListDirectorySync(directory.OriginalPath, directory.OriginalPath, condition, ListDirFlags.AlwaysIncludeDirs | ListDirFlags.ForMultiFileOperation, asyncOp);
            for (int i = 0; i < list.Count; i++)
            {
                FileInfoBase item = list[i];
                // SymlinksResolveAction has only the Skip member, so every symlink in the listing
                // is skipped here.
                if (item.IsSymlink && options.SymlinksResolveAction == SymlinksResolveAction.Skip)
                    continue;
                if (item.IsFile)
                {
                    // The condition is applied again per file, whatever the listing returned.
                    if (condition != null && !condition.Matches(item, directory.OriginalPath, false))
                        continue;
                    if (!made)
                        made = c_MakeDirectory(directory, destination, destinationPath, statistics, asyncOp);
                    // Names are adapted to the destination's rules before joining, for files and
                    // subdirectories alike.
                    c_TransferFile(item, destination, destination.CombinePath(destinationPath, c_FileName(destination, item.Name)), options, statistics, state, asyncOp);
                }
                else if (item.IsDirectory && options.Recursive && (condition == null || condition.Matches(item, directory.OriginalPath, true)))
                {
                    // The parent is made before descending, so the child's path has somewhere to
                    // go; it stays made even if the child ends up with nothing to transfer.
                    if (!made)
                        made = c_MakeDirectory(directory, destination, destinationPath, statistics, asyncOp);
                    c_TransferDirectory(item, destination, destination.CombinePath(destinationPath, c_FileName(destination, item.Name)), options, statistics, state, asyncOp);
                }
            }
        }

        // Replaces the characters the destination does not allow in names, when a substitute is set.
        private static string c_FileName(FileSystem destination, string name)
        {
            // Example: with ':' invalid and '_' as substitute, "a:b.txt" becomes "a_b.txt";
            // without a substitute names pass unchanged.
            char[] invalid = destination.InvalidFileNameChars;
            if (invalid == null || destination.InvalidFileNameCharsSubstitution == null)
                return name;
            foreach (char c in invalid)
                name = name.Replace(c, destination.InvalidFileNameCharsSubstitution.Value);
            return name;
        }

        private static bool c_MakeDirectory(FileInfoBase directory, FileSystem destination, string path, FileSystemTransferStatistics statistics, AsyncOperation asyncOp)
        {
            // The directory is recorded in FileList like a file, with no operation set on the
            // item; c_W3K creates it only when it does not exist.
            ProgressFileItem item = new ProgressFileItem(directory, null, false);
            item.SourceFileSystem = directory.FileSystem;
            item.DestinationFileSystem = destination;
            item.DestinationPath = path;
            item.TransferStatistics = statistics;
            statistics.FileList.Add(item);
            c_W3K(new c_P3K(path, true, asyncOp, destination, item, default(c_P3K.c_Q3K)));
            // Always true, so callers can assign the result to their made flag.
            return true;
        }

        private static void c_TransferFile(FileInfoBase file, FileSystem destination, string destinationPath, TransferOptions options, FileSystemTransferStatistics statistics,
            c_XVK state, AsyncOperation asyncOp)
        {
            FileSystem source = file.FileSystem;
            // Both sides are tested, since Cancel may have been called on either.
            source.c_ThrowIfCanceled(file);
            destination.c_ThrowIfCanceled(file);
            ProgressFileItem item = new ProgressFileItem(file, null, false);
            item.SourceFileSystem = source;
            item.SourcePath = file.FullName;
            item.DestinationFileSystem = destination;
            item.DestinationPath = destinationPath;
            item.c_M = asyncOp;
            item.c_WWK = state;
            item.TransferStatistics = statistics;
            // Added before the copy, so failed and skipped files appear in FileList too.
            statistics.FileList.Add(item);
            try
            {
                // Existence is tested first, so a new file bypasses the overwrite decision
                // entirely.
                FileInfoBase existing = destination.FileExistsSync(destinationPath, asyncOp) ? destination.CreateFileInfoSync(destinationPath, GetItemInfoParts.All, asyncOp) : null;
                // c_Overwrite may set offsets or change DestinationPath before the copy runs.
                if (existing != null && !c_Overwrite(item, existing, options, state, asyncOp))
                {
                    item.Skipped = true;
                    FileSystemProgressEventArgs.RaiseEvent(new FileSystemProgressEventArgs(asyncOp, TransferState.ItemSkipped, item));
                    return;
                }
                CopyToSync(item, asyncOp);
            }
            catch (FileSystemOperationCanceledException)
            {
                // Cancellation is rethrown without asking, so it ends the whole transfer.
                throw;
            }
            catch (Exception x)
            {
                // Any other failure is offered to TransferConfirm with the exception and Confirm
                // as default answer; every answer but Skip rethrows, while Skip marks the item
                // skipped and lets the next item proceed.
                TransferConfirmEventArgs e = new TransferConfirmEventArgs(asyncOp, item, x, FileOverwriteMode.Confirm);
                destination.OnTransferConfirm(e);
                if (e.NextAction != FileOverwriteMode.Skip)
                    throw;
                item.Skipped = true;
            }
        }

        /// <summary>
        /// Decides by the overwrite mode what to do with a destination file that exists; sets the offsets
        /// for resuming or the new path for renaming. Returns false to skip the file.
        /// </summary>
        private static bool c_Overwrite(ProgressFileItem item, FileInfoBase existing, TransferOptions options, c_XVK state, AsyncOperation asyncOp)
        {
            FileInfoBase file = item.SourceFileInfo;
            FileOverwriteMode mode = options.FileOverwriteMode;
            if (mode == FileOverwriteMode.Confirm)
            {
                // An answer given earlier with ApplyToAll is reused for every later conflict in
                // the same operation; without a state each conflict asks again.
                if (state != null && state.c_AllAnswer != null)
                    mode = state.c_AllAnswer.Value;
                else
                {
                    // The default answer is Skip, so with no handler an existing file is kept.
                    TransferConfirmEventArgs e = new TransferConfirmEventArgs(asyncOp, item, null, FileOverwriteMode.Skip);
                    item.DestinationFileSystem.OnTransferConfirm(e);
                    mode = e.NextAction;
                    if (e.ApplyToAll && state != null)
                        state.c_AllAnswer = mode;
                }
            }
            // Skip, an unanswered Confirm and any mode not listed below reach default and return
            // false.
            switch (mode)
            {
                case FileOverwriteMode.Overwrite:
                    return true;
                case FileOverwriteMode.OverwriteOlderFiles:
                    // Replaced only when the destination is older: destination 09:00, source 10:00
                    // gives true. Times are compared as stored, without the zone shift applied
                    // when copying.
                    return existing.LastWriteTime < file.LastWriteTime;
                case FileOverwriteMode.OverwriteNewerFiles:
                    return existing.LastWriteTime > file.LastWriteTime;
                case FileOverwriteMode.OverwriteFilesWithDifferentLastModifiedTime:
                    return existing.LastWriteTime != file.LastWriteTime;
                case FileOverwriteMode.OverwriteFilesWithDifferentSizes:
                    // Only sizes count; a file of the same size with other content is kept.
                    return existing.Length != file.Length;
                case FileOverwriteMode.OverwriteFilesWithDifferentChecksums:
                    {
                        // Both sides hash with the same algorithm, the first of the source's types
                        // that the destination also supports; equal strings mean the file is
                        // skipped.
                        FileChecksumType type = c_CommonChecksum(file.FileSystem, existing.FileSystem);
                        return file.FileSystem.GetFileChecksumSync(type, file.FullName, 0, -1, asyncOp)
                            != existing.FileSystem.GetFileChecksumSync(type, existing.FullName, 0, -1, asyncOp);
                    }
                case FileOverwriteMode.CustomCompare:
                    {
                        if (options.Comparer == null)
                            throw new FileSystemException(Messages.CustomComparerNull, FileSystemExceptionStatus.InvalidOperation);
                        // The comparer gets one destination and its single result decides;
                        // Resumable is handled exactly as ResumeFileTransfer.
                        FileComparisonResult result = options.Comparer.Compare(file, new FileInfoBase[] { existing })[0];
                        if (result == FileComparisonResult.Resumable)
                            goto case FileOverwriteMode.ResumeFileTransfer;
                        return result == FileComparisonResult.NotEqual;
                    }
                case FileOverwriteMode.ResumeFileTransfer:
                    // Example: a 400-byte destination of a 1000-byte source sets both offsets to
                    // 400; a destination as long or longer is left alone.
                    if (existing.Length >= file.Length)
                        return false;
                    item.SourceOffset = item.DestinationOffset = existing.Length;
                    return true;
                case FileOverwriteMode.Rename:
                    {
                        FileSystem destination = item.DestinationFileSystem;
                        string directory = destination.GetDirectoryName(item.DestinationPath);
                        // For "report.txt" this tries "report (1).txt", "report (2).txt" and so
                        // on, taking the first name not present in the destination directory.
                        string name = Path.GetFileNameWithoutExtension(existing.Name), extension = Path.GetExtension(existing.Name);
                        string path;
                        int n = 1;
                        do
                            path = destination.CombinePath(directory, string.Format("{0} ({1}){2}", name, n++, extension));
                        while (destination.FileExistsSync(path, asyncOp));
                        item.DestinationPath = path;
                        return true;
                    }
                default:
                    return false;
            }
        }

        private static FileChecksumType c_CommonChecksum(FileSystem a, FileSystem b)
        {
            // Order follows a's list: with a = [SHA1, MD5] and b = [MD5, SHA1], SHA1 is chosen. No
            // shared type fails with NotSupported.
            FileChecksumType[] other = b.GetSupportedChecksumTypes();
            foreach (FileChecksumType type in a.GetSupportedChecksumTypes())
                if (Array.IndexOf(other, type) >= 0)
                    return type;
            throw new FileSystemException(Messages.NoCommonChecksum, FileSystemExceptionStatus.NotSupported);
        }

        /// <summary>
        /// Performs a queued item operation: delete a file.
        /// </summary>
        internal static void c_W3K(c_P2K op)
        {
            // Cancellation is tested before each delete; the item's file info, when there is an
            // item, goes into the exception.
            op.c_FS.c_ThrowIfCanceled(op.c_Item != null ? op.c_Item.SourceFileInfo : null);
            op.c_FS.DeleteFileSync(op.c_Path, op.c_Item, op.c_M);
            op.c_FS.c_Trace(TraceEventType.Information, "Deleted '{0}'.", op.c_Path);
            // Progress is raised only for deletes that carry an item.
            if (op.c_Item != null)
                FileSystemProgressEventArgs.RaiseEvent(new FileSystemProgressEventArgs(op.c_M, TransferState.FileDeleted, op.c_Item));
        }

        /// <summary>
        /// Performs a queued item operation: create a directory unless it exists.
        /// </summary>
        internal static void c_W3K(c_P3K op)
        {
            // Existence is tested first, so an existing directory is neither created again nor
            // reported as an error.
            if (!op.c_FS.DirectoryExistsSync(op.c_Path, op.c_M))
                op.c_FS.CreateDirectorySync(op.c_Path, op.c_Item, op.c_M);
        }
        #endregion

        #region Delete engine
        /// <summary>
        /// Deletes a tree or a list of items. Files must match the condition; directories are entered when
        /// recursive and deleted once empty when deleteEmptyDirectory is set (the base one only when included).
        /// </summary>
        internal FileSystemTransferStatistics MultiFileOperationSync(string baseDirectoryPath, bool includeBaseDirectory, IEnumerable files, bool deleteEmptyDirectory,
            MultiFileOperationOptions options, int threads, bool waitForThreads, AsyncOperation asyncOp)
        {
            FileSystemTransferStatistics statistics = new FileSystemTransferStatistics();
            // One state covers the whole delete, so Cancel on this file system stops it at the
            // next item; it is removed in finally even on failure.
            c_XVK state = c_AWK(asyncOp);
            try
            {
                if (files == null)
                {
                    // Without a list the base path is the target: a file is deleted directly, a
                    // directory is walked by c_DeleteTree, which deletes the base itself only when
                    // includeBaseDirectory is set.
                    FileInfoBase root = CreateFileInfoSync(baseDirectoryPath, GetItemInfoParts.All, asyncOp);
                    if (root.IsFile)
                        c_DeleteOne(root, statistics, state, asyncOp);
                    else
                        c_DeleteTree(root, includeBaseDirectory, deleteEmptyDirectory, options, statistics, state, asyncOp);
                }
                else
                    foreach (object entry in files)
                    {
                        FileInfoBase item = entry as FileInfoBase;
                        if (item == null)
                        {
                            string name = entry as string;
                            if (name == null)
                                throw new ArgumentException(Messages.InvalidSourceListItem, "files");
                            if (name.Length == 0)
                                throw new ArgumentException(Messages.EmptyFileNameInList, "files");
                            item = CreateFileInfoSync(CombinePath(baseDirectoryPath, name), GetItemInfoParts.All, asyncOp);
                        }
                        // Listed files must still match the condition; listed directories are
                        // deleted recursively with themselves included, or, without Recursive,
                        // only when deleteEmptyDirectory is set and an unfiltered listing shows
                        // them empty.
                        if (item.IsFile)
                        {
                            if (options.SearchCondition == null || options.SearchCondition.Matches(item, baseDirectoryPath, false))
                                c_DeleteOne(item, statistics, state, asyncOp);
                        }
                        else if (options.Recursive)
                            c_DeleteTree(item, true, deleteEmptyDirectory, options, statistics, state, asyncOp);
                        else if (deleteEmptyDirectory && ListDirectorySync(item.OriginalPath, item.OriginalPath, null, ListDirFlags.AlwaysIncludeDirs, asyncOp).Count == 0)
                            DeleteDirectorySync(item.OriginalPath, null, asyncOp);
                    }
            }
            finally
            {
                c_CWK(state);
            }
            return statistics;
        }

        internal FileSystemTransferStatistics c_L2K(string baseDirectoryPath, bool includeBaseDirectory, IEnumerable files, bool deleteEmptyDirectory,
            MultiFileOperationOptions options, int threads, bool waitForThreads, AsyncOperation asyncOp)
        {
            return MultiFileOperationSync(baseDirectoryPath, includeBaseDirectory, files, deleteEmptyDirectory, options, threads, waitForThreads, asyncOp);
        }

        private void c_DeleteTree(FileInfoBase directory, bool deleteSelf, bool deleteEmptyDirectory, MultiFileOperationOptions options, FileSystemTransferStatistics statistics,
            c_XVK state, AsyncOperation asyncOp)
        {
            SearchCondition condition = options.SearchCondition;
            FileInfoCollection list = ListDirectorySync(directory.OriginalPath, directory.OriginalPath, condition, ListDirFlags.AlwaysIncludeDirs | ListDirFlags.ForMultiFileOperation, asyncOp);
            // left starts at the listing's count and drops for each file deleted and each
            // subdirectory gone afterwards; rejected files and kept subdirectories hold it above
            // zero.
            int left = list.Count;
            for (int i = 0; i < list.Count; i++)
            {
                FileInfoBase item = list[i];
                c_ThrowIfCanceled(item);
                if (item.IsFile)
                {
                    if (condition == null || condition.Matches(item, directory.OriginalPath, false))
                    {
                        c_DeleteOne(item, statistics, state, asyncOp);
                        left--;
                    }
                }
                else if (item.IsDirectory && !item.IsSymlink && options.Recursive && (condition == null || condition.Matches(item, directory.OriginalPath, true)))
                {
                    // Subdirectories delete themselves only when deleteEmptyDirectory is set; the
                    // base follows deleteSelf instead.
                    c_DeleteTree(item, deleteEmptyDirectory, deleteEmptyDirectory, options, statistics, state, asyncOp);
                    // Existence is tested after the call because c_DeleteTree returns nothing and
                    // the subtree may have been kept.
                    if (!DirectoryExistsSync(item.OriginalPath, asyncOp))
                        left--;
                }
            }
            // Items the condition hid from the listing keep the directory; ask again before deleting it.
            if (deleteSelf && left == 0 && ListDirectorySync(directory.OriginalPath, directory.OriginalPath, null, ListDirFlags.AlwaysIncludeDirs, asyncOp).Count == 0)
            {
                // Example with mask "*.txt": a directory holding a.txt and b.log loses a.txt, left
                // ends at 1, and the directory stays.
                DeleteDirectorySync(directory.OriginalPath, null, asyncOp);
                c_Trace(TraceEventType.Information, "Deleted directory '{0}'.", directory.OriginalPath);
            }
        }

        private void c_DeleteOne(FileInfoBase file, FileSystemTransferStatistics statistics, c_XVK state, AsyncOperation asyncOp)
        {
            // The file is recorded in the statistics before the delete runs, so a failed delete
            // still appears in FileList.
            ProgressFileItem item = new ProgressFileItem(file, null, false);
            item.SourceFileSystem = this;
            item.c_WWK = state;
            item.TransferStatistics = statistics;
            statistics.FileList.Add(item);
            c_W3K(new c_P2K(file.OriginalPath, true, asyncOp, this, item));
        }
        #endregion

        #region Synchronisation
        /// <summary>
        /// Brings the destination directory in line with the source directory (one way), as the options allow.
        /// </summary>
        internal static void SyncDirectoriesSync(FileSystem source, FileSystem destination, string sourcePath, string destinationPath, bool replicateChanges, QuickSyncOptions options,
            AsyncOperation asyncOp)
        {
            // Registered on both sides for the whole synchronisation and removed in finally.
            c_XVK sourceState = source.c_AWK(asyncOp);
            c_XVK destinationState = destination.c_AWK(asyncOp);
            try
            {
                FileInfoBase sourceDirectory = source.CreateFileInfoSync(sourcePath, GetItemInfoParts.All, asyncOp);
                // The source must be a directory; the destination directory is created when
                // missing, then described and handed to SyncDirectory with the options.
                if (!sourceDirectory.IsDirectory)
                    throw new FileSystemException(Messages.ItemMustBeDirectory, FileSystemExceptionStatus.InvalidOperation);
                if (!destination.DirectoryExistsSync(destinationPath, asyncOp))
                    destination.CreateDirectorySync(destinationPath, null, asyncOp);
                FileInfoBase destinationDirectory = destination.CreateFileInfoSync(destinationPath, GetItemInfoParts.All, asyncOp);
                SyncDirectory(source, destination, destinationPath, sourceDirectory, destinationPath, destinationDirectory, options, asyncOp);
            }
            finally
            {
                source.c_CWK(sourceState);
                destination.c_CWK(destinationState);
            }
        }

        /// <summary>
        /// Synchronises a destination directory with a directory of this file system (one way): missing items
        /// are copied, changed files copied again and, with AllowDeletion, extra destination items deleted.
        /// </summary>
        public Task SyncDirectoriesAsync(string sourceDirectoryPath, FileSystem destinationFileSystem, string destinationDirectoryPath, QuickSyncOptions options,
            AsyncCompletedEventHandler callback = null, object userState = null)
        {
            // Arguments are checked on the caller's thread before the task is created, so a bad
            // argument throws from this call itself.
            ValidatePath(sourceDirectoryPath, "sourceDirectoryPath");
            if (destinationFileSystem == null)
                throw new ArgumentNullException("destinationFileSystem");
            destinationFileSystem.ValidatePath(destinationDirectoryPath, "destinationDirectoryPath");
            if (options == null)
                throw new ArgumentNullException("options");
            return AsyncHelper.RunAsyncOp(this, callback, userState, CreateDirectoryAsyncInternal, (int)AsyncOperationId.SyncDirectoriesAsync,
                this, destinationFileSystem, sourceDirectoryPath, destinationDirectoryPath, true, options);
        }

        /// <summary>
        /// Copies a file or directory of this file system into a directory of another one. A source path ending
        /// with a separator copies the directory's contents, otherwise the directory itself.
        /// </summary>
        public Task<FileSystemTransferStatistics> CopyToAsync(string sourcePath, FileSystem destinationFileSystem, string destinationDirectoryPath, TransferOptions options,
            ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> callback = null, object userState = null)
        {
            ValidatePath(sourcePath, "sourcePath");
            if (destinationFileSystem == null)
                throw new ArgumentNullException("destinationFileSystem");
            destinationFileSystem.ValidatePathCanBeEmpty(destinationDirectoryPath, "destinationDirectoryPath");
            if (options == null)
                throw new ArgumentNullException("options");
            // c_K2K strips a trailing separator and reports whether the directory itself is
            // copied: "/data" copies into destination/data, while "/data/" copies the contents
            // straight into the destination directory.
            bool includeBaseDirectory = c_K2K(ref sourcePath);
            return c_A.c_HA<FileSystemTransferStatistics>(this, callback, userState, c_P, 0,
                this, sourcePath, includeBaseDirectory, null, destinationFileSystem, destinationDirectoryPath, options);
        }
        #endregion

        #region Entries of the other dispatcher cases
        /// <summary>
        /// Deletes a tree or a list of items asynchronously (see Delete).
        /// </summary>
        public Task<FileSystemTransferStatistics> DeleteAsync(string baseDirectoryPath, bool includeBaseDirectory, IEnumerable filesToDelete, bool deleteEmptyDirectory,
            MultiFileOperationOptions options, ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> callback = null, object userState = null)
        {
            // Validation happens before the task is created, on the caller's thread.
            ValidateDeleteArguments(baseDirectoryPath, filesToDelete, options);
            return c_A.c_HA<FileSystemTransferStatistics>(this, callback, userState, c_P, (int)AsyncOperationId.MultiFileOperationAsync,
                baseDirectoryPath, includeBaseDirectory, filesToDelete, deleteEmptyDirectory, options);
        }

        /// <summary>
        /// Deletes an empty directory asynchronously.
        /// </summary>
        public Task DeleteDirectoryAsync(string path, AsyncCompletedEventHandler callback = null, object userState = null)
        {
            ValidatePath(path, "path");
            return c_A.c_HA(this, callback, userState, c_P, (int)AsyncOperationId.DeleteDirectoryAsync, path);
        }

        /// <summary>
        /// Searches a directory for files and/or directories matching the condition, handing each to fileFound
        /// until it returns Stop; the task's result holds the items found.
        /// </summary>
        public Task<FileInfoCollection> SearchFileAsync(string path, bool recursive, SearchConditionFileTypes types, SearchCondition searchCondition, FileFoundDelegate fileFound,
            ExtendedAsyncCompletedEventHandler<FileInfoCollection> callback = null, object userState = null)
        {
            // The path may be empty, so ValidatePathCanBeEmpty is used rather than ValidatePath.
            ValidatePathCanBeEmpty(path, "path");
            return c_A.c_HA<FileInfoCollection>(this, callback, userState, c_P, (int)AsyncOperationId.SearchFileAsync, path, recursive, types, searchCondition, fileFound);
        }

        /// <summary>
        /// Sums the lengths of the files under a directory that match the condition.
        /// </summary>
        public Task<long> CalculateTotalSizeAsync(string path, bool recursive, SearchCondition searchCondition, ExtendedAsyncCompletedEventHandler<long> callback = null, object userState = null)
        {
            ValidatePathCanBeEmpty(path, "path");
            return c_A.c_HA<long>(this, callback, userState, c_P, (int)AsyncOperationId.CalculateTotalSizeAsync, path, recursive, searchCondition);
        }
        #endregion

        #region Checksums
        /// <summary>
        /// Hash of length bytes (-1: to the end) of a stream from its current position, in lower-case hex.
        /// </summary>
        internal static string c_Checksum(FileChecksumType type, Stream stream, long length)
        {
            // Only MD5 and SHA1 are computed here; any other type yields a null hash and fails
            // with NotSupported inside the using, which accepts null.
            using (HashAlgorithm hash = type == FileChecksumType.MD5 ? (HashAlgorithm)MD5.Create() : type == FileChecksumType.SHA1 ? (HashAlgorithm)SHA1.Create() : null)
            {
                if (hash == null)
                    throw new FileSystemException(string.Format(Messages.PreferredChecksumNotSupported, type), FileSystemExceptionStatus.NotSupported);
                byte[] buffer = new byte[64 * 1024];
                int n;
                // Length -1 reads to the end; a positive length stops after that many bytes or at
                // end of stream, whichever comes first; length 0 hashes nothing.
                while (length != 0 && (n = stream.Read(buffer, 0, length < 0 || length > buffer.Length ? buffer.Length : (int)length)) > 0)
                {
                    hash.TransformBlock(buffer, 0, n, null, 0);
                    if (length > 0)
                        length -= n;
                }
                // Feeding zero final bytes completes the hash over the blocks given above.
                hash.TransformFinalBlock(buffer, 0, 0);
                // Example: hash bytes 0xAB and 0x01 become "AB-01" from BitConverter, then "ab01".
                return BitConverter.ToString(hash.Hash).Replace("-", "").ToLowerInvariant();
            }
        }
        #endregion
    }
}
