using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using FileAttributes = System.IO.FileAttributes;

namespace ComponentPro.IO
{
    /// <summary>
    /// A file or directory of a file system.
    /// </summary>
    public abstract class FileInfoBase
    {
        private string originalPath;

        public abstract string Name { get; }
        public abstract string SymlinkPath { get; }
        public abstract string FullName { get; }
        public abstract void UpdateFullName(string newFullName);
        public abstract DateTime CreationTime { get; }
        public abstract DateTime LastAccessTime { get; }
        public abstract DateTime LastWriteTime { get; }
        public abstract FileAttributes Attributes { get; }
        public abstract long Length { get; }
        public abstract bool IsFile { get; }
        public abstract bool IsDirectory { get; }
        public abstract bool IsSymlink { get; }
        public abstract FileSystem FileSystem { get; protected internal set; }
        protected internal abstract void ApplyPropertiesFromSync(FileInfoBase source, AsyncOperation asyncOp);
        protected internal abstract bool RefreshSync(AsyncOperation asyncOp);
        public abstract bool IsSameAs(FileInfoBase info);
        public abstract Stream OpenRead(FileShare share);
        public abstract Stream OpenWrite(bool overwrite, FileShare share);

        /// <summary>
        /// Gets the path as it was given to the file system; the full name when none was given.
        /// </summary>
        public string OriginalPath
        {
            get { return originalPath ?? FullName; }
            internal set { originalPath = value; }
        }
    }

    /// <summary>
    /// A list of files and directories.
    /// </summary>
    [Serializable]
    public class FileInfoCollection : IEnumerable
    {
        internal readonly List<FileInfoBase> c_items = new List<FileInfoBase>();

        public int Count
        {
            get { return c_items.Count; }
        }

        public FileInfoBase this[int index]
        {
            get { return c_items[index]; }
        }

        public IEnumerator GetEnumerator()
        {
            return c_items.GetEnumerator();
        }
    }

    /// <summary>
    /// A list of files and directories of one kind.
    /// </summary>
    [Serializable]
    public class FileInfoCollection<T> : FileInfoCollection where T : FileInfoBase
    {
        /// <summary>
        /// Gets or sets the number of items the listing held before any filter was applied.
        /// </summary>
        public int UnfilteredCount { get; set; }

        public void Add(T item)
        {
            c_items.Add(item);
        }

        public void Insert(int index, T item)
        {
            c_items.Insert(index, item);
        }
    }

    [Flags]
    public enum ListDirFlags
    {
        None = 0,
        Contents = 1,
        Recursive = 2,
        AlwaysIncludeDirs = 4,
        ForMultiFileOperation = 8,
    }

    public enum SymlinksResolveAction
    {
        Skip,
    }

    public enum SearchAction
    {
        Continue,
        Stop,
    }

    public enum RemoteServerOs
    {
        Unknown,
        Unix,
        Windows,
    }

    [Flags]
    public enum SearchConditionFileTypes
    {
        Files = 1,
        Directories = 2,
    }

    /// <summary>
    /// Selects files by name masks such as "*.zip" or "report??.txt;*.csv".
    /// </summary>
    public class SearchCondition
    {
        private readonly Regex[] masks;

        private SearchCondition(Regex[] masks)
        {
            this.masks = masks;
        }

        /// <summary>
        /// Creates a condition from masks separated by ';' or ','; '*' stands for any run of characters, '?' for one.
        /// </summary>
        public static SearchCondition Create(string fileMasks)
        {
            if (fileMasks == null)
                throw new ArgumentNullException("fileMasks");
            if (fileMasks.Trim().Length == 0)
                throw new ArgumentException(Messages.FileMasksEmpty, "fileMasks");
            List<Regex> list = new List<Regex>();
            foreach (string part in fileMasks.Split(';', ','))
            {
                string mask = part.Trim();
                if (mask.Length == 0)
                    continue;
                if (mask.IndexOfAny(FileSystemPath.DefaultDirectorySeparators) >= 0)
                    throw new ArgumentException(Messages.FileMasksContainsPath, "fileMasks");
                if (mask.IndexOfAny(new char[] { '<', '>', '|', '"', '\0' }) >= 0)
                    throw new ArgumentException(Messages.IllegalCharactersInMask, "fileMasks");
                list.Add(new Regex("^" + Regex.Escape(mask).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline));
            }
            return new SearchCondition(list.ToArray());
        }

        /// <summary>
        /// Determines whether the item matches. Masks select files; a directory met while walking a tree
        /// (walkingTree true) always passes so the walk can go on below it.
        /// </summary>
        public virtual bool Matches(FileInfoBase item, string basePath, bool walkingTree)
        {
            if (walkingTree && item.IsDirectory)
                return true;
            foreach (Regex mask in masks)
                if (mask.IsMatch(item.Name))
                    return true;
            return false;
        }

        /// <summary>
        /// Determines whether the item matches at least one of the conditions.
        /// </summary>
        public static bool MatchesOneCondition(FileInfoBase item, SearchCondition[] conditions)
        {
            if (conditions != null)
                foreach (SearchCondition condition in conditions)
                    if (condition != null && condition.Matches(item, null, false))
                        return true;
            return false;
        }
    }

    /// <summary>
    /// Options of a multi-file operation (delete).
    /// </summary>
    public class MultiFileOperationOptions
    {
        public MultiFileOperationOptions(bool buildDirectoryTree, bool recursive, SearchCondition searchCondition, SymlinksResolveAction symlinksResolveAction)
        {
            BuildDirectoryTree = buildDirectoryTree;
            Recursive = recursive;
            SearchCondition = searchCondition;
            SymlinksResolveAction = symlinksResolveAction;
        }

        /// <summary>
        /// Gets or sets whether every directory of the source tree is made at the destination, even those left empty by the search condition.
        /// </summary>
        public bool BuildDirectoryTree { get; set; }
        public bool Recursive { get; set; }
        public SearchCondition SearchCondition { get; set; }
        public SymlinksResolveAction SymlinksResolveAction { get; set; }
    }

    /// <summary>
    /// Options of a file or directory transfer.
    /// </summary>
    public class TransferOptions : MultiFileOperationOptions
    {
        public TransferOptions(bool buildDirectoryTree, bool recursive, OptionValue createEmptyDirectories, SearchCondition searchCondition, FileOverwriteMode fileOverwriteMode, SymlinksResolveAction symlinksResolveAction)
            : base(buildDirectoryTree, recursive, searchCondition, symlinksResolveAction)
        {
            CreateEmptyDirectories = createEmptyDirectories;
            FileOverwriteMode = fileOverwriteMode;
        }

        public TransferOptions(SearchCondition searchCondition, FileOverwriteMode fileOverwriteMode)
            : this(false, true, OptionValue.Auto, searchCondition, fileOverwriteMode, SymlinksResolveAction.Skip)
        {
        }

        /// <summary>
        /// Gets or sets whether source directories with nothing to transfer are made at the destination:
        /// Auto makes them when there is no search condition.
        /// </summary>
        public OptionValue CreateEmptyDirectories { get; set; }
        public FileOverwriteMode FileOverwriteMode { get; set; }

        /// <summary>
        /// Gets or sets the comparer used by FileOverwriteMode.CustomCompare.
        /// </summary>
        public FileComparer Comparer { get; set; }
    }

    /// <summary>
    /// Options of a one-way folder synchronisation.
    /// </summary>
    public class QuickSyncOptions
    {
        public QuickSyncOptions()
        {
            Recursive = true;
            AllowCreation = true;
            AllowResuming = true;
            Comparer = new FileComparer();
        }

        public bool Recursive { get; set; }
        public SearchCondition SearchCondition { get; set; }

        /// <summary>
        /// Gets or sets whether items missing at the destination are copied.
        /// </summary>
        public bool AllowCreation { get; set; }

        /// <summary>
        /// Gets or sets whether files present on both sides are compared and brought up to date.
        /// </summary>
        public bool AllowResuming { get; set; }

        /// <summary>
        /// Gets or sets whether destination items missing at the source are deleted.
        /// </summary>
        public bool AllowDeletion { get; set; }
        public FileComparer Comparer { get; set; }
    }

    /// <summary>
    /// Compares a source file with destination files. The default treats a destination as equal
    /// when it has the source's length and is not older than the source.
    /// </summary>
    public class FileComparer
    {
        public virtual FileComparisonResult[] Compare(FileInfoBase source, FileInfoBase[] destinations)
        {
            FileComparisonResult[] results = new FileComparisonResult[destinations.Length];
            for (int i = 0; i < destinations.Length; i++)
                results[i] = destinations[i].Length == source.Length && destinations[i].LastWriteTime >= source.LastWriteTime
                    ? FileComparisonResult.Equal : FileComparisonResult.NotEqual;
            return results;
        }
    }
}
