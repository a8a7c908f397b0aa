using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Security.Permissions;
using System.Threading.Tasks;

namespace ComponentPro.IO
{
	partial class FileSystem
	{
		#region Events
		/// <summary>
		/// Occurs when an asynchronous CreateDirectoryAsync operation completes.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false), DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
		[Description("Occurs when an asynchronous CreateDirectoryAsync operation completes.")]
		public event ExtendedAsyncCompletedEventHandler<string> CreateDirectoryCompleted;
		/// <summary>
		/// Raises the <see cref="CreateDirectoryCompleted"/> event.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="ComponentPro.ExtendedAsyncCompletedEventArgs&lt;TResult&gt;"/> instance containing the event data.</param>
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false), DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
		protected virtual void OnCreateDirectoryCompleted( object sender, ExtendedAsyncCompletedEventArgs<string> e )
		{
			// The handler is copied to a local first, so a subscriber that removes itself on
			// another thread between the null check and the call cannot cause a
			// NullReferenceException. The same pattern is used in every On*Completed method below.
			ExtendedAsyncCompletedEventHandler<string> handler = CreateDirectoryCompleted; 
			if( handler != null ) handler( sender, e );
		}
		/// <summary>
		/// Occurs when an asynchronous SetCurrentDirectoryAsync operation completes.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false), DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
		[Description("Occurs when an asynchronous SetCurrentDirectoryAsync operation completes.")]
		public event AsyncCompletedEventHandler SetCurrentDirectoryCompleted;
		/// <summary>
		/// Raises the <see cref="SetCurrentDirectoryCompleted"/> event.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="System.ComponentModel.AsyncCompletedEventArgs"/> instance containing the event data.</param>
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false), DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
		protected virtual void OnSetCurrentDirectoryCompleted( object sender, AsyncCompletedEventArgs e )
		{
			AsyncCompletedEventHandler handler = SetCurrentDirectoryCompleted; 
			if( handler != null ) handler( sender, e );
		}
		/// <summary>
		/// Occurs when an asynchronous GetCurrentDirectoryAsync operation completes.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false), DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
		[Description("Occurs when an asynchronous GetCurrentDirectoryAsync operation completes.")]
		public event ExtendedAsyncCompletedEventHandler<string> GetCurrentDirectoryCompleted;
		/// <summary>
		/// Raises the <see cref="GetCurrentDirectoryCompleted"/> event.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="ComponentPro.ExtendedAsyncCompletedEventArgs&lt;TResult&gt;"/> instance containing the event data.</param>
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false), DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
		protected virtual void OnGetCurrentDirectoryCompleted( object sender, ExtendedAsyncCompletedEventArgs<string> e )
		{
			ExtendedAsyncCompletedEventHandler<string> handler = GetCurrentDirectoryCompleted; 
			if( handler != null ) handler( sender, e );
		}
		/// <summary>
		/// Occurs when an asynchronous DeleteFileAsync operation completes.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false), DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
		[Description("Occurs when an asynchronous DeleteFileAsync operation completes.")]
		public event AsyncCompletedEventHandler DeleteFileCompleted;
		/// <summary>
		/// Raises the <see cref="DeleteFileCompleted"/> event.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="System.ComponentModel.AsyncCompletedEventArgs"/> instance containing the event data.</param>
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false), DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
		protected virtual void OnDeleteFileCompleted( object sender, AsyncCompletedEventArgs e )
		{
			AsyncCompletedEventHandler handler = DeleteFileCompleted; 
			if( handler != null ) handler( sender, e );
		}
		/// <summary>
		/// Occurs when an asynchronous DirectoryExistsAsync operation completes.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false), DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
		[Description("Occurs when an asynchronous DirectoryExistsAsync operation completes.")]
		public event ExtendedAsyncCompletedEventHandler<bool> DirectoryExistsCompleted;
		/// <summary>
		/// Raises the <see cref="DirectoryExistsCompleted"/> event.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="ComponentPro.ExtendedAsyncCompletedEventArgs&lt;TResult&gt;"/> instance containing the event data.</param>
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false), DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
		protected virtual void OnDirectoryExistsCompleted( object sender, ExtendedAsyncCompletedEventArgs<bool> e )
		{
			ExtendedAsyncCompletedEventHandler<bool> handler = DirectoryExistsCompleted; 
			if( handler != null ) handler( sender, e );
		}
		/// <summary>
		/// Occurs when an asynchronous FileExistsAsync operation completes.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false), DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
		[Description("Occurs when an asynchronous FileExistsAsync operation completes.")]
		public event ExtendedAsyncCompletedEventHandler<bool> FileExistsCompleted;
		/// <summary>
		/// Raises the <see cref="FileExistsCompleted"/> event.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="ComponentPro.ExtendedAsyncCompletedEventArgs&lt;TResult&gt;"/> instance containing the event data.</param>
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false), DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
		protected virtual void OnFileExistsCompleted( object sender, ExtendedAsyncCompletedEventArgs<bool> e )
		{
			ExtendedAsyncCompletedEventHandler<bool> handler = FileExistsCompleted; 
			if( handler != null ) handler( sender, e );
		}
		/// <summary>
		/// Occurs when an asynchronous GetLastWriteTimeAsync operation completes.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false), DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
		[Description("Occurs when an asynchronous GetLastWriteTimeAsync operation completes.")]
		public event ExtendedAsyncCompletedEventHandler<DateTime> GetLastWriteTimeCompleted;
		/// <summary>
		/// Raises the <see cref="GetLastWriteTimeCompleted"/> event.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="ComponentPro.ExtendedAsyncCompletedEventArgs&lt;TResult&gt;"/> instance containing the event data.</param>
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false), DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
		protected virtual void OnGetLastWriteTimeCompleted( object sender, ExtendedAsyncCompletedEventArgs<DateTime> e )
		{
			ExtendedAsyncCompletedEventHandler<DateTime> handler = GetLastWriteTimeCompleted; 
			if( handler != null ) handler( sender, e );
		}
		/// <summary>
		/// Occurs when an asynchronous GetFileLengthAsync operation completes.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false), DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
		[Description("Occurs when an asynchronous GetFileLengthAsync operation completes.")]
		public event ExtendedAsyncCompletedEventHandler<long> GetFileLengthCompleted;
		/// <summary>
		/// Raises the <see cref="GetFileLengthCompleted"/> event.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="ComponentPro.ExtendedAsyncCompletedEventArgs&lt;TResult&gt;"/> instance containing the event data.</param>
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false), DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
		protected virtual void OnGetFileLengthCompleted( object sender, ExtendedAsyncCompletedEventArgs<long> e )
		{
			ExtendedAsyncCompletedEventHandler<long> handler = GetFileLengthCompleted; 
			if( handler != null ) handler( sender, e );
		}
		#endregion

		#region Implementation
		/// <summary>
		/// Shared worker behind every *Async method in this class: it runs on the background
		/// operation and maps operationId back to the matching *Sync call. The parameters array is
		/// positional, so its order and boxed types must match exactly what the public *Async
		/// method packed. A mismatch throws InvalidCastException or IndexOutOfRangeException at run
		/// time, not at compile time.
		/// </summary>
		internal static object CreateDirectoryAsyncInternal( object sender, AsyncOperation asyncOperation, int operationId, params object[] parameters )
		{
			// The sender is always the FileSystem that started the operation, because each public
			// entry point passes "this" to AsyncHelper.RunAsyncOp.
			FileSystem fileSystem = (FileSystem) sender;

			switch( (AsyncOperationId) operationId )
			{
				// None performs no work and falls through to return null, so a result-bearing Task
				// that gets this id receives the default of its type.
				case AsyncOperationId.None:
				break;
				case AsyncOperationId.CreateDirectoryAsync:
				{
					fileSystem.CreateDirectorySync( (string) parameters[ 0 ], null, asyncOperation );
					break;
				}
				case AsyncOperationId.RenameAsync:
				{
					fileSystem.RenameSync( (string) parameters[ 0 ], (string) parameters[ 1 ], null, asyncOperation );
					break;
				}
				case AsyncOperationId.SetLastWriteTimeAsync:
				{
					fileSystem.SetLastWriteTimeSync( (string) parameters[ 0 ], (DateTime) parameters[ 1 ], asyncOperation );
					break;
				}
				case AsyncOperationId.GetLastWriteTimeAsync:
				{
					return fileSystem.GetLastWriteTimeSync( (string) parameters[ 0 ], asyncOperation );
				}
				case AsyncOperationId.SetCurrentDirectoryAsync:
				{
					fileSystem.SetCurrentDirectorySync( (string) parameters[ 0 ], asyncOperation );
					break;
				}
				case AsyncOperationId.GetCurrentDirectoryAsync:
				{
					return fileSystem.GetCurrentDirectorySync( asyncOperation );
				}
				case AsyncOperationId.DeleteFileAsync:
				{
					fileSystem.DeleteFileSync( (string) parameters[ 0 ], null, asyncOperation );
					break;
				}
				case AsyncOperationId.DeleteDirectoryAsync:
				{
					fileSystem.DeleteDirectorySync( (string) parameters[ 0 ], null, asyncOperation );
					break;
				}
				case AsyncOperationId.MultiFileOperationAsync:
				{
					// The two literals 0 and false are fixed for the asynchronous path; the public
					// arguments only fill slots 0 to 4.
					return fileSystem.MultiFileOperationSync( (string) parameters[ 0 ], (bool) parameters[ 1 ], (IEnumerable) parameters[ 2 ], (bool) parameters[ 3 ],
															  (MultiFileOperationOptions) parameters[ 4 ], 0, false, asyncOperation );
				}
				case AsyncOperationId.DirectoryExistsAsync:
				{
					return fileSystem.DirectoryExistsSync( (string) parameters[ 0 ], asyncOperation );
				}
				case AsyncOperationId.FileExistsAsync:
				{
					return fileSystem.FileExistsSync( (string) parameters[ 0 ], asyncOperation );
				}
				case AsyncOperationId.FileExistsAsync1:
				{
					return fileSystem.FileExistsSync( (string) parameters[ 0 ], (SearchCondition) parameters[ 1 ], asyncOperation );
				}
				case AsyncOperationId.GetFileLengthAsync:
				{
					return fileSystem.GetFileLengthSync( (string) parameters[ 0 ], asyncOperation );
				}
				case AsyncOperationId.GetItemInfoAsync:
				{
					return fileSystem.GetItemInfoSync( (string) parameters[ 0 ], (GetItemInfoParts) parameters[ 1 ], asyncOperation );
				}
				case AsyncOperationId.ListDirectoryAsync:
				{
					return fileSystem.ListDirectorySync( (string) parameters[ 0 ], (string) parameters[ 1 ], (SearchCondition) parameters[ 2 ],
														 (ListDirFlags) parameters[ 3 ], asyncOperation );
				}
				case AsyncOperationId.ListDirectoryNameAsync:
				{
					return fileSystem.ListNameSync( (string) parameters[ 0 ], (SearchCondition) parameters[ 1 ], asyncOperation );
				}
				case AsyncOperationId.SearchFileAsync:
				{
					return fileSystem.SearchFileSync( (string) parameters[ 0 ], (bool) parameters[ 1 ], (SearchConditionFileTypes) parameters[ 2 ],
													  (SearchCondition) parameters[ 3 ], (FileFoundDelegate) parameters[ 4 ], asyncOperation );
				}
				case AsyncOperationId.CalculateTotalSizeAsync:
				{
					return fileSystem.CalculateTotalSizeSync( (string) parameters[ 0 ], (bool) parameters[ 1 ], (SearchCondition) parameters[ 2 ], asyncOperation );
				}
				case AsyncOperationId.GetFileChecksumAsync:
				{
					return fileSystem.GetFileChecksumSync( (FileChecksumType) parameters[ 0 ], (string) parameters[ 1 ], (long) parameters[ 2 ], (long) parameters[ 3 ],
														   asyncOperation );
				}
				case AsyncOperationId.ParseOpenDirectoryAsync:
				{
					// This is a static call: the source FileSystem comes from parameters[0], not
					// from the sender, and the destination comes from parameters[4]. As in the
					// multi-file case, the trailing 0 and false are fixed.
					return ParseOpenDirectorySync( (FileSystem) parameters[ 0 ], (string) parameters[ 1 ], (bool) parameters[ 2 ], 
												   (IEnumerable) parameters[ 3 ], (FileSystem) parameters[ 4 ], 
												   (string) parameters[ 5 ], (TransferOptions) parameters[ 6 ], 0, false, asyncOperation );
				}
				case AsyncOperationId.ParseOpenPipedIOAsync:
				{
					return ParseOpenPipedIOSync( (Stream) parameters[ 0 ], (long) parameters[ 1 ], (FileSystem) parameters[ 2 ],
												 (FileInfoBase) parameters[ 3 ], (string) parameters[ 4 ], (long) parameters[ 5 ], (long) parameters[ 6 ], asyncOperation );
				}
				case AsyncOperationId.ParseOpenUploadAsync:
				{
					FileInfoBase sourceFileInfo = (FileInfoBase) parameters[ 0 ];
					FileInfoBase destinationFileInfo = (FileInfoBase) parameters[ 1 ];
					// The source and destination file systems are both taken from the FileInfoBase
					// objects, not from the sender. A null file info here throws
					// NullReferenceException, not ArgumentNullException. The final -1 is the
					// position; the resumable variants below pass the caller's position in that
					// slot.
					ProgressFileItem fileItem = FileSystemTransferStatistics.PrepareProgressFileItem( asyncOperation, sourceFileInfo.FileSystem, sourceFileInfo, null, null, 0,
																									 destinationFileInfo.FileSystem, destinationFileInfo, null, null, 0, -1 );
					return CopyToSync( fileItem, asyncOperation );
				}
				case AsyncOperationId.ParseOpenDownloadAsync:
				{
					FileInfoBase sourceFileInfo = (FileInfoBase) parameters[ 0 ];
					FileSystem destinationFileSystem = (FileSystem) parameters[ 1 ];
					string destinationPath = (string) parameters[ 2 ];
					// A download uses the sender as the source file system and passes
					// destinationPath instead of a destination file info. The transfer size and
					// buffer size are both 0.
					ProgressFileItem fileItem = FileSystemTransferStatistics.PrepareProgressFileItem( asyncOperation, fileSystem, sourceFileInfo, null, null, 0,
																									 destinationFileSystem, null, destinationPath, null, 0, -1 );
					return CopyToSync( fileItem, asyncOperation );
				}
				case AsyncOperationId.CopyLocalAsync:
				{
					string sourcePath = (string) parameters[ 0 ];
					FileSystem destinationFileSystem = (FileSystem) parameters[ 1 ];
					string destinationPath = (string) parameters[ 2 ];
					// In a local copy the source is given only by path (the third argument), so
					// there is no file info, and the position is -1 as in the other non-resumable
					// copies.
					ProgressFileItem fileItem = FileSystemTransferStatistics.PrepareProgressFileItem( asyncOperation, fileSystem, null, sourcePath, null, 0,
																									 destinationFileSystem, null, destinationPath, null, 0, -1 );
					return CopyToSync( fileItem, asyncOperation );
				}
				// The "1" to "4" variants carry position, transferSize and bufferSize. Each
				// variant unpacks them from different indexes, so the index layout must be kept
				// per case and cannot be shared.
				case AsyncOperationId.ParseOpenUploadAsync1:
				{
					FileInfoBase sourceFileInfo = (FileInfoBase) parameters[ 0 ];
					long position = (long) parameters[ 1 ];
					FileInfoBase destinationFileInfo = (FileInfoBase) parameters[ 2 ];
					long transferSize = (long) parameters[ 3 ];
					long bufferSize = (long) parameters[ 4 ];
					// Unlike ParseOpenUploadAsync, the source file system here is the sender, not
					// sourceFileInfo.FileSystem.
					ProgressFileItem fileItem = FileSystemTransferStatistics.PrepareProgressFileItem( asyncOperation, fileSystem, sourceFileInfo, null, null, transferSize,
																									 destinationFileInfo.FileSystem, destinationFileInfo, null, null, bufferSize, position );
					return CopyToSync( fileItem, asyncOperation );
				}
				case AsyncOperationId.ParseOpenDownloadAsync1:
				{
					FileInfoBase sourceFileInfo = (FileInfoBase) parameters[ 0 ];
					long position = (long) parameters[ 1 ];
					FileSystem destinationFileSystem = (FileSystem) parameters[ 2 ];
					string destinationPath = (string) parameters[ 3 ];
					long transferSize = (long) parameters[ 4 ];
					long bufferSize = (long) parameters[ 5 ];
					ProgressFileItem fileItem = FileSystemTransferStatistics.PrepareProgressFileItem( asyncOperation, fileSystem, sourceFileInfo, null, null, transferSize,
																									 destinationFileSystem, null, destinationPath, null, bufferSize, position );
					return CopyToSync( fileItem, asyncOperation );
				}
				case AsyncOperationId.ParseOpenUploadAsync2:
				{
					string sourcePath = (string) parameters[ 0 ];
					long position = (long) parameters[ 1 ];
					FileSystem destinationFileSystem = (FileSystem) parameters[ 2 ];
					string destinationPath = (string) parameters[ 3 ];
					long transferSize = (long) parameters[ 4 ];
					long bufferSize = (long) parameters[ 5 ];
					ProgressFileItem fileItem = FileSystemTransferStatistics.PrepareProgressFileItem( asyncOperation, fileSystem, null, sourcePath, null, transferSize,
																									 destinationFileSystem, null, destinationPath, null, bufferSize, position );
					return CopyToSync( fileItem, asyncOperation );
				}
				case AsyncOperationId.ParseOpenUploadAsync3:
				{
					FileInfoBase sourceFileInfo = (FileInfoBase) parameters[ 0 ];
					long position = (long) parameters[ 1 ];
					// A stream destination leaves the destination file system, file info and path
					// null. The stream is passed in the slot after them.
					Stream destinationStream = (Stream) parameters[ 2 ];
					long transferSize = (long) parameters[ 3 ];
					long bufferSize = (long) parameters[ 4 ];
					ProgressFileItem fileItem = FileSystemTransferStatistics.PrepareProgressFileItem( asyncOperation, fileSystem, sourceFileInfo, null, null, transferSize,
																									 null, null, null, destinationStream, bufferSize, position );
					return CopyToSync( fileItem, asyncOperation );
				}
				case AsyncOperationId.ParseOpenUploadAsync4:
				{
					string sourcePath = (string) parameters[ 0 ];
					long position = (long) parameters[ 1 ];
					Stream destinationStream = (Stream) parameters[ 2 ];
					long transferSize = (long) parameters[ 3 ];
					long bufferSize = (long) parameters[ 4 ];
					ProgressFileItem fileItem = FileSystemTransferStatistics.PrepareProgressFileItem( asyncOperation, fileSystem, null, sourcePath, null, transferSize,
																									 null, null, null, destinationStream, bufferSize, position );
					return CopyToSync( fileItem, asyncOperation );
				}
				case AsyncOperationId.SyncDirectoriesAsync:
				{
					FileSystem sourceFileSystem = (FileSystem) parameters[ 0 ];
					FileSystem destinationFileSystem = (FileSystem) parameters[ 1 ];
					string sourceDirectoryPath = (string) parameters[ 2 ];
					string destinationDirectoryPath = (string) parameters[ 3 ];
					bool replicateChanges = (bool) parameters[ 4 ];
					QuickSyncOptions syncOptions = (QuickSyncOptions) parameters[ 5 ];
					// Synchronization returns nothing, so this case breaks and the operation
					// result is null.
					SyncDirectoriesSync( sourceFileSystem, destinationFileSystem, sourceDirectoryPath, destinationDirectoryPath, replicateChanges, syncOptions, asyncOperation );
					break;
				}
				default:
					// Any id not listed fails the operation with ArgumentException instead of
					// silently doing nothing.
					throw new ArgumentException( string.Format( "Unexpected async method id: {0} of {1}.", operationId, "FileSystem" ) );
			}

			// Void operations reach this line and report a null result.
			return null;
		}
		#endregion

		#region CreateDirectoryAsync (virtual)
		/// <summary>
		/// Asynchronously creates all directories and subdirectories as specified by path.
		/// If the directory already exists, this method does nothing.
		/// </summary>
		/// <param name="path">The directory path to create.</param>
		/// <param name="callback">A delegate who will be called after the operation completes.</param>
		/// <param name="userState">A user object associated with the operation.</param>
		public Task<string> CreateDirectoryAsync( string path, ExtendedAsyncCompletedEventHandler<string> callback, object userState = null )
		{
			// The path is validated on the calling thread before the background operation starts,
			// so bad input throws synchronously instead of faulting the returned Task.
			ValidatePath( path, "path" );
			// All operations use the same dispatcher, CreateDirectoryAsyncInternal. The enum id
			// selects which *Sync method runs, and the trailing arguments become the parameters
			// array in this order.
			return AsyncHelper.RunAsyncOp<string>( this, callback, userState, CreateDirectoryAsyncInternal, (int) AsyncOperationId.CreateDirectoryAsync, path );
		}
		/// <summary>
		/// Asynchronously creates all directories and subdirectories as specified by path.
		/// If the directory already exists, this method does nothing.
		/// </summary>
		/// <param name="path">The directory path to create.</param>
		/// <param name="userState">A user object associated with the operation.</param>
		public Task<string> CreateDirectoryAsync( string path, object userState = null )
		{
			// This overload routes completion to the CreateDirectoryCompleted event through the
			// virtual raiser, so derived classes can intercept it by overriding
			// OnCreateDirectoryCompleted.
			return CreateDirectoryAsync( path, OnCreateDirectoryCompleted, userState );
		}

		#endregion
		
		#region SetCurrentDirectoryAsync (virtual)
		/// <summary>
		/// Asynchronously sets the current directory to a specified directory (path).
		/// </summary>
		/// <param name="path">The new path to use as the current directory.</param>
		/// <param name="callback">A delegate who will be called after the operation completes.</param>
		/// <param name="userState">A user object associated with the operation.</param>
		public Task SetCurrentDirectoryAsync( string path, AsyncCompletedEventHandler callback, object userState = null )
		{
			// Unlike the other operations, an empty path is accepted here.
			ValidatePathCanBeEmpty( path, "path" );
			// This is the untyped RunAsyncOp: the dispatcher returns null for this id, and the
			// Task carries no result.
			return AsyncHelper.RunAsyncOp( this, callback, userState, CreateDirectoryAsyncInternal, (int) AsyncOperationId.SetCurrentDirectoryAsync, path );
		}
		/// <summary>
		/// Asynchronously sets the current directory to a specified directory (path).
		/// </summary>
		/// <param name="path">The new path to use as the current directory.</param>
		/// <param name="userState">A user object associated with the operation.</param>
		public Task SetCurrentDirectoryAsync( string path, object userState = null )
		{
			return SetCurrentDirectoryAsync( path, OnSetCurrentDirectoryCompleted, userState );
		}
		#endregion
		
		#region GetCurrentDirectoryAsync (virtual)
		/// <summary>
		/// Asynchronously gets the current working directory of the application.
		/// </summary>
		/// <param name="callback">A delegate who will be called after the operation completes.</param>
		/// <param name="userState">A user object associated with the operation.</param>
		/// <returns>The current directory path.</returns>
		public Task<string> GetCurrentDirectoryAsync( ExtendedAsyncCompletedEventHandler<string> callback, object userState = null )
		{
			// No path is validated and no parameters are packed; the dispatcher ignores the
			// parameters array for this id.
			return AsyncHelper.RunAsyncOp<string>( this, callback, userState, CreateDirectoryAsyncInternal, (int) AsyncOperationId.GetCurrentDirectoryAsync );
		}
		/// <summary>
		/// Asynchronously gets the current working directory of the application.
		/// </summary>
		/// <param name="userState">A user object associated with the operation.</param>
		/// <returns>The current directory path.</returns>
		public Task<string> GetCurrentDirectoryAsync( object userState = null )
		{
			return GetCurrentDirectoryAsync( OnGetCurrentDirectoryCompleted, userState );
		}
		#endregion
		
		#region DeleteFileAsync (virtual)
		/// <summary>
		/// Asynchronously deletes the specified file from a directory (file path).
		/// </summary>
		/// <param name="path">The file path of the file to delete.</param>
		/// <param name="callback">A delegate who will be called after the operation completes.</param>
		/// <param name="userState">A user object associated with the operation.</param>
		public Task DeleteFileAsync( string path, AsyncCompletedEventHandler callback, object userState = null )
		{
			ValidatePath( path, "path" );
			return AsyncHelper.RunAsyncOp( this, callback, userState, CreateDirectoryAsyncInternal, (int) AsyncOperationId.DeleteFileAsync, path );
		}
		/// <summary>
		/// Asynchronously deletes the specified file from a directory (file path).
		/// </summary>
		/// <param name="path">The file path of the file to delete.</param>
		/// <param name="userState">A user object associated with the operation.</param>
		public Task DeleteFileAsync( string path, object userState = null )
		{
			return DeleteFileAsync( path, OnDeleteFileCompleted, userState );
		}
		/// <summary>
		/// Asynchronously deletes the specified file from a directory (fileInfo).
		/// </summary>
		/// <param name="fileInfo">The object that represents the file to be deleted.</param>
		/// <param name="callback">A delegate who will be called after the operation completes.</param>
		/// <param name="userState">A user object associated with the operation.</param>
		public Task DeleteFileAsync( FileInfoBase fileInfo, AsyncCompletedEventHandler callback, object userState = null )
		{
			// This check is needed because FullName is read on the caller's thread; without it a
			// null argument would throw NullReferenceException. The resulting path is then
			// validated again by the string overload.
			if ( fileInfo == null )
				throw new ArgumentNullException( "fileInfo" );
			return DeleteFileAsync( fileInfo.FullName, callback, userState );
		}
		/// <summary>
		/// Asynchronously deletes the specified file from a directory (fileInfo).
		/// </summary>
		/// <param name="fileInfo">The object that represents the file to be deleted.</param>
		/// <param name="userState">A user object associated with the operation.</param>
		public Task DeleteFileAsync( FileInfoBase fileInfo, object userState = null )
		{
			return DeleteFileAsync( fileInfo, OnDeleteFileCompleted, userState );
		}

		#endregion
		
		#region DirectoryExistsAsync (virtual)
		/// <summary>
		/// Asynchronously determines whether the given path refers to an existing directory structure on a disk or FTP site.
		/// </summary>
		/// <param name="directoryPath">The path to test.</param>
		/// <param name="callback">A delegate who will be called after the operation completes.</param>
		/// <param name="userState">A user object associated with the operation.</param>
		public Task<bool> DirectoryExistsAsync( string directoryPath, ExtendedAsyncCompletedEventHandler<bool> callback, object userState = null )
		{
			ValidatePath( directoryPath, "directoryPath" );
			return AsyncHelper.RunAsyncOp<bool>( this, callback, userState, CreateDirectoryAsyncInternal, (int) AsyncOperationId.DirectoryExistsAsync, directoryPath );
		}
		/// <summary>
		/// Asynchronously determines whether the given path refers to an existing directory structure on a disk or FTP site.
		/// </summary>
		/// <param name="directoryPath">The path to test.</param>
		/// <param name="userState">A user object associated with the operation.</param>
		public Task<bool> DirectoryExistsAsync( string directoryPath, object userState = null )
		{
			return DirectoryExistsAsync( directoryPath, OnDirectoryExistsCompleted, userState );
		}
		#endregion

		#region FileExistsAsync (virtual)
		/// <summary>
		/// Asynchronously determines whether the given file path refers to an existing file on a disk or FTP site.
		/// </summary>
		/// <param name="filePath">The file path to test.</param>
		/// <param name="callback">A delegate who will be called after the operation completes.</param>
		/// <param name="userState">A user object associated with the operation.</param>
		public Task<bool> FileExistsAsync( string filePath, ExtendedAsyncCompletedEventHandler<bool> callback, object userState = null )
		{
			ValidatePath( filePath, "filePath" );
			return AsyncHelper.RunAsyncOp<bool>( this, callback, userState, CreateDirectoryAsyncInternal, (int) AsyncOperationId.FileExistsAsync, filePath );
		}
		/// <summary>
		/// Asynchronously determines whether the given file path refers to an existing file on a disk or FTP site.
		/// </summary>
		/// <param name="filePath">The file path to test.</param>
		/// <param name="userState">A user object associated with the operation.</param>
		public Task<bool> FileExistsAsync( string filePath, object userState = null )
		{
			return FileExistsAsync( filePath, OnFileExistsCompleted, userState );
		}

		/// <summary>
		/// Asynchronously determines whether a file or a directory exists in the specified directory (path).
		/// </summary>
		/// <param name="directoryPath">The path of the directory that will be checked.</param>
		/// <param name="searchCondition">Search parameters used to initiate a file search.</param>
		/// <param name="callback">A delegate who will be called after the operation completes.</param>
		/// <param name="userState">A user object associated with the operation.</param>
		public Task<bool> FileExistsAsync( string directoryPath, SearchCondition searchCondition, ExtendedAsyncCompletedEventHandler<bool> callback, object userState = null )
		{
			ValidatePath( directoryPath, "directoryPath" );
			// The order directoryPath, searchCondition must match parameters[0] and parameters[1]
			// in the FileExistsAsync1 case. searchCondition itself is not checked for null here.
			return AsyncHelper.RunAsyncOp<bool>( this, callback, userState, CreateDirectoryAsyncInternal, (int) AsyncOperationId.FileExistsAsync1, directoryPath, searchCondition );
		}
		/// <summary>
		/// Asynchronously determines whether a file or a directory exists in the specified directory (path).
		/// </summary>
		/// <param name="directoryPath">The path of the directory that will be checked.</param>
		/// <param name="searchCondition">Search parameters used to initiate a file search.</param>
		/// <param name="userState">A user object associated with the operation.</param>
		public Task<bool> FileExistsAsync( string directoryPath, SearchCondition searchCondition, object userState = null )
		{
			return FileExistsAsync( directoryPath, searchCondition, OnFileExistsCompleted, userState );
		}
		#endregion
		
		#region GetLastWriteTimeAsync (virtual)
		/// <summary>
		/// Asynchronously returns the date and time the specified file or directory was last written to.
		/// </summary>
		/// <param name="path">The path of the directory or file that will be checked.</param>
		/// <param name="callback">A delegate who will be called after the operation completes.</param>
		/// <param name="userState">A user object associated with the operation.</param>
		public Task<DateTime> GetLastWriteTimeAsync( string path, ExtendedAsyncCompletedEventHandler<DateTime> callback, object userState = null )
		{
			ValidatePath( path, "path" );
			// The dispatcher returns a boxed DateTime, which RunAsyncOp<DateTime> turns back into
			// the Task result.
			return AsyncHelper.RunAsyncOp<DateTime>( this, callback, userState, CreateDirectoryAsyncInternal, (int) AsyncOperationId.GetLastWriteTimeAsync, path );
		}
		/// <summary>
		/// Asynchronously returns the date and time the specified file or directory was last written to.
		/// </summary>
		/// <param name="path">The path of the directory or file that will be checked.</param>
		/// <param name="userState">A user object associated with the operation.</param>
		public Task<DateTime> GetLastWriteTimeAsync( string path, object userState = null )
		{
			return GetLastWriteTimeAsync( path, OnGetLastWriteTimeCompleted, userState );
		}
		#endregion
	}
}
