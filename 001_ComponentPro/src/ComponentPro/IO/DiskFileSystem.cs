/*
 * Maps the FileSystem contract onto System.IO for the local disk. Each path-taking method first
 * resolves its path through c_Full against this instance's own currentDirectory, so changing
 * directory affects only this instance and its later clones. Missing items raise
 * FileSystemException with FileOrDirectoryNotFound status, and ProcessException wraps any other
 * System.IO error the same way. Items are wrapped in DiskFileInfo over a FileInfo or
 * DirectoryInfo. Transfers and checksums open plain FileStreams positioned at an offset and hand
 * them to c_Pump or c_Checksum.
 */
using System;
using System.ComponentModel;
using System.IO;
using FileAttributes = System.IO.FileAttributes;

namespace ComponentPro.IO
{
    /// <summary>
    /// The local disk as a file system. Relative paths are taken from its own current directory,
    /// which starts as the process's.
    /// </summary>
    [System.ComponentModel.ToolboxItem(false)]
    public class DiskFileSystem : FileSystem, IDiskCompatibleFileSystem
    {
        /// <summary>
        /// Every caller of Default shares this one instance and therefore one current directory.
        /// </summary>
        private static readonly DiskFileSystem c_default = new DiskFileSystem();
        /// <summary>
        /// On Windows the separators differ ('\\' and '/'), so both are listed; where they are
        /// equal, one entry avoids a duplicate.
        /// </summary>
        private static readonly char[] c_separators = Path.DirectorySeparatorChar == Path.AltDirectorySeparatorChar
            ? new char[] { Path.DirectorySeparatorChar } : new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
        /// <summary>
        /// Taken once at construction; later changes to the process directory do not move it, and
        /// only SetCurrentDirectorySync or Clone set it.
        /// </summary>
        private string currentDirectory = Environment.CurrentDirectory;

        public DiskFileSystem()
        {
            InvalidFileNameChars = Path.GetInvalidFileNameChars();
            // Trace lines reach output only when XTrace.Default has listeners and a level
            // admitting them.
            TraceListenerManager = ComponentPro.Diagnostics.XTrace.Default;
        }

        /// <summary>
        /// Gets the shared instance.
        /// </summary>
        public static DiskFileSystem Default
        {
            get { return c_default; }
        }

        public override char[] DirectorySeparators
        {
            get { return c_separators; }
        }

        public override char[] InvalidPathChars
        {
            get { return Path.GetInvalidPathChars(); }
        }

        public override FileSystemFeatures FileSystemFeatures
        {
            get
            {
                return FileSystemFeatures.DiskFileSystemCompatible | FileSystemFeatures.ListDirectory | FileSystemFeatures.CopyFileFromAnotherFileSystem
                    | FileSystemFeatures.CopyFileToAnotherFileSystem | FileSystemFeatures.ResumeCopyFrom | FileSystemFeatures.ResumeCopyTo
                    | FileSystemFeatures.MultipleOperationOnSingleInstance | FileSystemFeatures.SameSystemFileCopy;
            }
        }

        protected internal override CanGetStreamResult CanGetStreamForWriting
        {
            get { return CanGetStreamResult.Yes; }
        }

        protected internal override CanGetStreamResult CanGetStreamForReading
        {
            get { return CanGetStreamResult.Yes; }
        }

        /// <summary>
        /// Only these two types are offered; GetFileChecksumSync passes the requested type on to
        /// c_Checksum.
        /// </summary>
        public override FileChecksumType[] GetSupportedChecksumTypes()
        {
            return new FileChecksumType[] { FileChecksumType.MD5, FileChecksumType.SHA1 };
        }

        // The full path of a path given relative to the current directory.
        private string c_Full(string path)
        {
            // Null or empty yields the current directory itself; a rooted path is kept as is by
            // Path.Combine; GetFullPath then resolves "..", e.g. current C:\data and
            // "..\logs\a.txt" give C:\logs\a.txt.
            return Path.GetFullPath(string.IsNullOrEmpty(path) ? currentDirectory : Path.Combine(currentDirectory, path));
        }

        private static FileSystemException c_NotFound(string path)
        {
            // The message shows the path as the caller gave it, not the resolved one.
            return new FileSystemException(string.Format(Messages.ItemNotFound, path), FileSystemExceptionStatus.FileOrDirectoryNotFound);
        }

        protected internal override Exception ProcessException(Exception x)
        {
            // Exceptions raised by this class already carry their status and pass through
            // unchanged.
            if (x is FileSystemException)
                return x;
            if (x is FileNotFoundException || x is DirectoryNotFoundException)
                return new FileSystemException(x.Message, FileSystemExceptionStatus.FileOrDirectoryNotFound, x);
            // Everything else, such as access denied or a non-empty directory on delete, becomes
            // UnknownError with the original as inner exception.
            return new FileSystemException(x.Message, FileSystemExceptionStatus.UnknownError, x);
        }

        protected internal override string GetCurrentDirectorySync(AsyncOperation asyncOp)
        {
            return currentDirectory;
        }

        protected internal override void SetCurrentDirectorySync(string path, AsyncOperation asyncOp)
        {
            // Resolved against the old current directory, so relative changes chain, e.g. "sub"
            // then ".." returns to the start.
            string full = c_Full(path);
            if (!Directory.Exists(full))
                throw new FileSystemException(string.Format(Messages.DirectoryNotFound, path), FileSystemExceptionStatus.FileOrDirectoryNotFound);
            // Stored as a full path; on failure above the current directory stays as it was.
            currentDirectory = full;
        }

        public override FileInfoBase CreateFileInfo(string path, string originalPath, bool isFile)
        {
            string full = c_Full(path);
            // Touches no disk: isFile alone picks FileInfo or DirectoryInfo, and the item need not
            // exist.
            return new DiskFileInfo(this, isFile ? (FileSystemInfo)new FileInfo(full) : new DirectoryInfo(full), originalPath);
        }

        protected internal override FileInfoBase CreateFileInfoSync(string path, GetItemInfoParts infoParts, AsyncOperation asyncOp)
        {
            string full = c_Full(path);
            // Files are tested before directories, and the resolved full path becomes the original
            // path here.
            if (File.Exists(full))
                return new DiskFileInfo(this, new FileInfo(full), full);
            if (Directory.Exists(full))
                return new DiskFileInfo(this, new DirectoryInfo(full), full);
            throw c_NotFound(path);
        }

        protected internal override FileInfoBase GetItemInfoSync(string path, GetItemInfoParts parts, AsyncOperation asyncOp)
        {
            return CreateFileInfoSync(path, parts, asyncOp);
        }

        protected internal override FileInfoCollection CreateItemCollection()
        {
            return new FileInfoCollection<DiskFileInfo>();
        }

        protected internal override string CreateDirectorySync(string path, ProgressFileItem currentProgressFile, AsyncOperation asyncOp)
        {
            // Creates any missing parents too and succeeds when the directory already exists,
            // returning its full name either way.
            return Directory.CreateDirectory(c_Full(path)).FullName;
        }

        protected internal override void DeleteDirectorySync(string path, ProgressFileItem currentProgressFile, AsyncOperation asyncOp)
        {
            string full = c_Full(path);
            if (!Directory.Exists(full))
                throw c_NotFound(path);
            // Non-recursive, so a directory with contents makes Directory.Delete throw, which
            // ProcessException reports as UnknownError.
            Directory.Delete(full, false);
        }

        /// <summary>
        /// Lists one directory level. The condition filters files, and directories too unless Recursive or
        /// AlwaysIncludeDirs is given (they are then filtered by the caller while walking).
        /// </summary>
        protected internal override FileInfoCollection ListDirectorySync(string path, string basePath, SearchCondition searchCondition, ListDirFlags flags, AsyncOperation asyncOp)
        {
            string full = c_Full(path);
            if (!Directory.Exists(full))
                throw new FileSystemException(string.Format(Messages.DirectoryNotFound, path ?? full), FileSystemExceptionStatus.FileOrDirectoryNotFound);
            // True when either flag is set; directories then bypass the condition below.
            bool allDirectories = (flags & (ListDirFlags.AlwaysIncludeDirs | ListDirFlags.Recursive)) != 0;
            FileInfoCollection<DiskFileInfo> list = new FileInfoCollection<DiskFileInfo>();
            FileSystemInfo[] entries = new DirectoryInfo(full).GetFileSystemInfos();
            // Ordinal order by name gives the same listing on every platform; uppercase sorts
            // before lowercase, e.g. "B.txt" before "a.txt".
            Array.Sort(entries, delegate(FileSystemInfo a, FileSystemInfo b) { return string.CompareOrdinal(a.Name, b.Name); });
            foreach (FileSystemInfo entry in entries)
            {
                DiskFileInfo item = new DiskFileInfo(this, entry, entry.FullName);
                // An entry is kept with no condition, when it is a directory and allDirectories
                // holds, or when the condition matches it against basePath.
                if (searchCondition == null || (allDirectories && item.IsDirectory) || searchCondition.Matches(item, basePath, false))
                    list.Add(item);
            }
            // Counts every entry before filtering, e.g. 10 entries with 3 matches give Count 3 and
            // UnfilteredCount 10.
            list.UnfilteredCount = entries.Length;
            return list;
        }

        protected internal override bool DirectoryExistsSync(string directoryPath, AsyncOperation asyncOp)
        {
            return Directory.Exists(c_Full(directoryPath));
        }

        protected internal override bool FileExistsSync(string filePath, AsyncOperation asyncOp)
        {
            // File.Exists is false for a directory, so a directory path yields false rather than
            // an error.
            return File.Exists(c_Full(filePath));
        }

        protected internal override void RenameSync(string path, string newPath, ProgressFileItem currentProgressItem, AsyncOperation asyncOp)
        {
            string from = c_Full(path), to = c_Full(newPath);
            // Directories are tested first; a path that is neither throws not-found. Both Move
            // calls throw when the destination already exists.
            if (Directory.Exists(from))
                Directory.Move(from, to);
            else if (File.Exists(from))
                File.Move(from, to);
            else
                throw c_NotFound(path);
        }

        protected internal override void SetLastWriteTimeSync(string path, DateTime lastWriteTime, AsyncOperation asyncOp)
        {
            string full = c_Full(path);
            if (Directory.Exists(full))
                Directory.SetLastWriteTime(full, lastWriteTime);
            else if (File.Exists(full))
                File.SetLastWriteTime(full, lastWriteTime);
            else
                throw c_NotFound(path);
        }

        protected internal override DateTime GetLastWriteTimeSync(string path, AsyncOperation asyncOp)
        {
            // Going through CreateFileInfoSync makes a missing path throw not-found, and
            // directories are accepted too.
            return CreateFileInfoSync(path, GetItemInfoParts.Time, asyncOp).LastWriteTime;
        }

        protected internal override long GetFileLengthSync(string filePath, AsyncOperation asyncOp)
        {
            string full = c_Full(filePath);
            if (!File.Exists(full))
                throw new FileSystemException(string.Format(Messages.FileNotFound, filePath), FileSystemExceptionStatus.FileOrDirectoryNotFound);
            return new FileInfo(full).Length;
        }

        protected internal override long TransferDataFromStreamToFileSync(ProgressFileItem currentProgressFileItem, Stream source, AsyncOperation asyncOp)
        {
            // The output stream starts at DestinationOffset and is closed when c_Pump returns or
            // throws; its result is the returned count.
            using (Stream output = GetStreamForWriting(currentProgressFileItem.DestinationFileInfo, currentProgressFileItem.DestinationOffset, asyncOp))
                return c_Pump(currentProgressFileItem, source, output, asyncOp);
        }

        protected internal override long TransferDataFromFileToStreamSync(bool forComparison, ProgressFileItem currentProgressFileItem, Stream destinationStream, AsyncOperation asyncOp)
        {
            // Only the input opened here is disposed; destinationStream stays open for the caller.
            using (Stream input = GetStreamForReading(currentProgressFileItem.SourceFileInfo, currentProgressFileItem.SourceOffset, asyncOp))
                return c_Pump(currentProgressFileItem, input, destinationStream, asyncOp);
        }

        /// <summary>
        /// Opens a file for writing at offset, shared with other writers (the parts of a multi-part download); offset 0 replaces the file.
        /// </summary>
        protected internal override Stream GetStreamForWriting(FileInfoBase file, long offset, AsyncOperation asyncOp)
        {
            // Offset 0 truncates; a positive offset keeps the existing bytes and writing resumes
            // there, e.g. resuming at 4096 leaves bytes 0–4095 untouched and does not shorten the
            // file.
            FileStream stream = new FileStream(c_Full(file.FullName), offset == 0 ? FileMode.Create : FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
            if (offset > 0)
                stream.Seek(offset, SeekOrigin.Begin);
            return stream;
        }

        protected internal override Stream GetStreamForReading(FileInfoBase file, long offset, AsyncOperation asyncOp)
        {
            string full = c_Full(file.FullName);
            // Checked first so a missing file reports FileOrDirectoryNotFound rather than the
            // FileStream error.
            if (!File.Exists(full))
                throw new FileSystemException(string.Format(Messages.FileNotFound, file.FullName), FileSystemExceptionStatus.FileOrDirectoryNotFound);
            // ReadWrite sharing lets other readers and writers keep the file open meanwhile.
            FileStream stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (offset > 0)
                stream.Seek(offset, SeekOrigin.Begin);
            return stream;
        }

        protected internal override void DeleteFileSync(string path, ProgressFileItem currentProgressFile, AsyncOperation asyncOp)
        {
            string full = c_Full(path);
            if (!File.Exists(full))
                throw new FileSystemException(string.Format(Messages.FileNotFound, path), FileSystemExceptionStatus.FileOrDirectoryNotFound);
            File.Delete(full);
        }

        protected internal override string GetFileChecksumSync(FileChecksumType type, string path, long offset, long count, AsyncOperation asyncOp)
        {
            // Hashing starts at offset and count is passed to c_Checksum; the stream is closed
            // afterwards.
            using (Stream stream = GetStreamForReading(CreateFileInfo(path, true), offset, asyncOp))
                return c_Checksum(type, stream, count);
        }

        protected internal override FileSystem Clone()
        {
            DiskFileSystem clone = new DiskFileSystem();
            CopyMembersToAnotherSystem(clone);
            // Copied after the shared members so the clone starts in the same directory; after
            // that the two move independently.
            clone.currentDirectory = currentDirectory;
            return clone;
        }

        #region IDiskCompatibleFileSystem
        public void SetAttributes(FileInfoBase info, FileAttributes attributes)
        {
            // These public forms run synchronously with no async operation.
            SetAttributesSync(info, attributes, null);
        }

        public void SetAttributes(string file, FileAttributes attributes)
        {
            SetAttributesSync(file, attributes, null);
        }

        public void SetAttributesSync(string file, FileAttributes attributes, AsyncOperation asyncOp)
        {
            string full = c_Full(file);
            // Both kinds are accepted because File.SetAttributes also applies to directories; a
            // missing item gets a not-found FileSystemException.
            if (!File.Exists(full) && !Directory.Exists(full))
                throw c_NotFound(file);
            File.SetAttributes(full, attributes);
        }

        public void SetAttributesSync(FileInfoBase file, FileAttributes attributes, AsyncOperation asyncOp)
        {
            if (file == null)
                throw new ArgumentNullException("file");
            SetAttributesSync(file.FullName, attributes, asyncOp);
        }
        #endregion
    }

    /// <summary>
    /// A file or directory on the local disk.
    /// </summary>
    internal class DiskFileInfo : FileInfoBase
    {
        /// <summary>
        /// Its runtime type (FileInfo or DirectoryInfo) decides IsFile and IsDirectory; it is
        /// replaced, never mutated, on rename.
        /// </summary>
        private FileSystemInfo info;
        private FileSystem fileSystem;

        internal DiskFileInfo(FileSystem fileSystem, FileSystemInfo info, string originalPath)
        {
            this.fileSystem = fileSystem;
            this.info = info;
            OriginalPath = originalPath;
        }

        public override string Name { get { return info.Name; } }
        public override string SymlinkPath { get { return null; } }
        public override string FullName { get { return info.FullName; } }
        public override DateTime CreationTime { get { return info.CreationTime; } }
        public override DateTime LastAccessTime { get { return info.LastAccessTime; } }
        public override DateTime LastWriteTime { get { return info.LastWriteTime; } }
        public override FileAttributes Attributes { get { return info.Attributes; } }
        /// <summary>
        /// Directories and missing files report 0 instead of throwing.
        /// </summary>
        public override long Length { get { FileInfo file = info as FileInfo; return file != null && file.Exists ? file.Length : 0; } }
        public override bool IsFile { get { return info is FileInfo; } }
        public override bool IsDirectory { get { return info is DirectoryInfo; } }
        /// <summary>
        /// A missing item is never a symlink; only the reparse-point attribute is checked, and
        /// SymlinkPath stays null.
        /// </summary>
        public override bool IsSymlink { get { return info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0; } }

        public override FileSystem FileSystem
        {
            get { return fileSystem; }
            protected internal set { fileSystem = value; }
        }

        public override void UpdateFullName(string newFullName)
        {
            // A new object of the same kind drops any values the old FileSystemInfo had cached.
            info = IsFile ? (FileSystemInfo)new FileInfo(newFullName) : new DirectoryInfo(newFullName);
        }

        protected internal override void ApplyPropertiesFromSync(FileInfoBase source, AsyncOperation asyncOp)
        {
            if (source.IsFile != IsFile)
                throw new FileSystemException(Messages.CannotApplyAttributesDifferentType, FileSystemExceptionStatus.InvalidOperation);
            // Only creation and last-write times are copied, and assigning them writes to the disk
            // item at once.
            info.CreationTime = source.CreationTime;
            info.LastWriteTime = source.LastWriteTime;
        }

        protected internal override bool RefreshSync(AsyncOperation asyncOp)
        {
            // Reloads cached properties; the return says whether the item still exists.
            info.Refresh();
            return info.Exists;
        }

        public override bool IsSameAs(FileInfoBase other)
        {
            // Both sides are normalised; comparison ignores case when the separator is '\\', so
            // C:\A\x.txt equals c:\a\X.TXT there but not on Unix.
            return other is DiskFileInfo && string.Equals(Path.GetFullPath(other.FullName), Path.GetFullPath(FullName),
                Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }

        public override Stream OpenRead(FileShare share)
        {
            return new FileStream(FullName, FileMode.Open, FileAccess.Read, share);
        }

        public override Stream OpenWrite(bool overwrite, FileShare share)
        {
            // Without overwrite, CreateNew throws when the file already exists.
            return new FileStream(FullName, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write, share);
        }
    }
}
