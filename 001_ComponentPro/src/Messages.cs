/// <summary>
/// Holds the library's user-facing message texts as compile-time constants. Entries with {0} or {1}
/// are composite format strings, so a string.Format call using one must pass at least as many
/// arguments as its highest placeholder needs, e.g. CannotMoveItem and RenameFailed need two; too
/// few arguments throw FormatException. Entries without placeholders can be used as they stand.
/// Because the texts are const, each use site gets the literal copied in when it is compiled.
/// </summary>
internal static class Messages
{
	public const string FileAlreadyInCollection = "FileInfoCollection already contains file '{0}'.";
	public const string SameFileSystemCopyNotAllowed = "The file system does not allow copying files on the same file system.";
	public const string ItemNotUnderBasePath = "File or directory '{0}' is invalid, it must be under '{1}'. You may consider setting the sourceBasePath, baseDirectoryPath, localDirectoryPath, or remoteDirectoryPath parameter or a parameter with a similar name to null. That will avoid checking the input file list.";
	public const string EmptyFileNameInList = "Source file list contains an empty file name.";
	public const string InvalidSourceListItem = "Source file list must comprise paths in String and FileInfoBase instances.";
	public const string CannotGetDirectoryHierarchy = "Unable to retrieve directory hierarchy of '{0}'.";
	public const string CannotCalculateChecksums = "Cannot calculate checksums for '{0}' and '{1}' file.";
	public const string CannotDeleteEmptyDirectory = "Unable to delete empty directory '{0}'.";
	public const string DeleteEmptyDirectoryTimeout = "Timeout exceeded while deleting empty directory '{0}'.";
	public const string CannotDeleteFile = "Unable to delete file '{0}'.";
	public const string CannotProcessItem = "Unable to {0} file or directory '{1}'.";
	public const string CannotOpenFile = "Unable to open file '{0}' for {1}.";
	public const string CannotMoveItem = "Unable to move item '{0}' to '{1}'.";
	public const string CannotRestoreProperties = "Unable to restore properties for item '{0}'.";
	public const string TimeoutExceeded = "Timeout exceeded.";
	public const string OperationCanceled = "The operation was canceled.";
	public const string CannotCreateEmptyDirectory = "Unable to create empty directory '{0}'.";
	public const string CannotCopyFile = "Unable to copy file from {0} to {1}.";
	public const string FileAlreadyExists = "File '{0}' already exists.";
	public const string DirectoryAlreadyExists = "Directory '{0}' already exists.";
	public const string SymlinkFound = "Symlink '{0}' found.";
	public const string RecursiveSymlinkFound = "Recursive symlink '{0}' found. The directory is being added twice.";
	public const string RecursiveLinkOrDuplicateItem = "Recursive link or duplicate item '{0}' detected. This might either be caused by recursive links or incorrect settings in the TransferOptions object. Please make sure there is no duplicate item in the list of files to transfer and the BuildDirectoryTree property of the TransferOptions object does cause any confliction.";
	public const string CannotResolveSymlink = "Cannot resolve symlink '{0}'.";
	public const string CustomComparerNull = "CustomCompare mode selected but the custom Comparer is null.";
	public const string SyncComparerNull = "Comparer in SyncOptions is null.";
	public const string IllegalCharactersInPath = "Illegal characters in path.";
	public const string IllegalCharactersInMask = "Illegal characters in mask.";
	public const string CannotCancelItemNotInTransfer = "Cannot cancel this item when it's not in a transfer.";
	public const string CannotCopyToSameFile = "Cannot copy to the same file.";
	public const string AndConditionRequiresTwo = "An AndSearchCondition requires at least two conditions.";
	public const string FileMasksEmpty = "The fileMasks is an empty string, or contains only whitespace.";
	public const string FileMasksContainsPath = "The fileMasks contains a path.";
	public const string OperationNotSupported = "The '{0}' operation is not supported.";
	public const string PropertyNotAvailable = "This '{0}' property is not available for file '{1}' because it does not exist or inaccessible.";
	public const string ItemNotFound = "File or directory '{0}' not found.";
	public const string DirectoryNotFound = "Directory '{0}' not found.";
	public const string FileNotFound = "File '{0}' not found.";
	public const string FileReadOnly = "File '{0}' is read-only.";
	public const string UnreadableStream = "Unreadble stream.";
	public const string StreamReadOnly = "Stream is read-only.";
	public const string NotMemoryFile = "{0} is not a memory file.";
	public const string RenameFailed = "Failed to rename file '{0}' to '{1}'.";
	public const string CopyFailed = "Failed to copy file '{0}' to '{1}'.";
	public const string InvalidFileName = "File name '{0}' contains one or more invalid characters.";
	public const string InvalidDirectoryName = "Directory name '{0}' contains one or more invalid characters.";
	public const string NoCommonChecksum = "Source and destination file do not support checksum types in common.";
	public const string PreferredChecksumNotSupported = "Either source or destination file system doesn't support the preferred checksum '{0}'.";
	public const string ItemMustBeFile = "The item must be a file.";
	public const string ItemMustBeDirectory = "The item must be a directory.";
	public const string CannotApplyAttributesDifferentType = "Cannot apply attributes from an item to another one with a different type. e.g. from a File to a Directory or vice versa.";
	public const string NoNewNameOrPattern = "Neither new name for the file nor renaming pattern is set.";
}
