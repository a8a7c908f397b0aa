using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ComponentPro;
using ComponentPro.IO;

namespace ComponentPro
{
	/// <summary>
	/// Carries the result of an asynchronous operation to its completion handler.
	/// </summary>
	public class ExtendedAsyncCompletedEventArgs<TResult> : AsyncCompletedEventArgs
	{
		private readonly TResult result;

		public ExtendedAsyncCompletedEventArgs( TResult result, Exception error, bool cancelled, object userState )
			: base( error, cancelled, userState )
		{
			this.result = result;
		}

		/// <summary>
		/// Gets the result; throws the operation's error when it failed or was canceled.
		/// </summary>
		public TResult Result
		{
			get
			{
				RaiseExceptionIfNecessary();
				return result;
			}
		}
	}
}

namespace ComponentPro.Async
{
}

namespace ComponentPro.IO
{
	/// <summary>
	/// Marks a file system; the common contract is the FileSystem class itself.
	/// </summary>
	public interface IFileSystem
	{
	}

	/// <summary>
	/// Operation ids of the FileSystem dispatcher. The numbered ones are passed as literals by callers.
	/// </summary>
	internal enum AsyncOperationId
	{
		None = -1,
		ParseOpenDirectoryAsync = 0,
		CreateDirectoryAsync = 1,
		RenameAsync = 3,
		SetLastWriteTimeAsync = 4,
		GetLastWriteTimeAsync = 5,
		SetCurrentDirectoryAsync = 6,
		GetCurrentDirectoryAsync = 7,
		DeleteFileAsync = 8,
		DeleteDirectoryAsync = 9,
		MultiFileOperationAsync = 10,
		DirectoryExistsAsync = 11,
		FileExistsAsync = 12,
		FileExistsAsync1 = 13,
		GetFileLengthAsync = 14,
		GetItemInfoAsync = 15,
		ListDirectoryAsync = 16,
		ListDirectoryNameAsync = 17,
		SearchFileAsync = 18,
		CalculateTotalSizeAsync = 19,
		GetFileChecksumAsync = 21,
		ParseOpenPipedIOAsync = 22,
		ParseOpenUploadAsync = 23,
		ParseOpenDownloadAsync = 24,
		CopyLocalAsync = 25,
		ParseOpenUploadAsync1 = 26,
		ParseOpenDownloadAsync1 = 27,
		ParseOpenUploadAsync2 = 28,
		ParseOpenUploadAsync3 = 29,
		ParseOpenUploadAsync4 = 30,
		SyncDirectoriesAsync = 31,
	}

	/// <summary>
	/// Readable name of c_A.c_HA.
	/// </summary>
	internal static class AsyncHelper
	{
		internal static Task<T> RunAsyncOp<T>( c_C caller, ExtendedAsyncCompletedEventHandler<T> callback, object userState, c_D method, int methodId, params object[] args )
		{
			return c_A.c_HA<T>( caller, callback, userState, method, methodId, args );
		}

		internal static Task RunAsyncOp( c_C caller, AsyncCompletedEventHandler callback, object userState, c_D method, int methodId, params object[] args )
		{
			return c_A.c_HA( caller, callback, userState, method, methodId, args );
		}
	}
}

/// <summary>
/// Starts asynchronous operations and raises events.
/// </summary>
internal static class c_A
{
	/// <summary>
	/// Runs method(caller, op, methodId, args) on a worker thread, then hands the result to the callback
	/// (on the caller's context when InvokeFromCurrentThreads is set) and completes the task.
	/// </summary>
	internal static Task<T> c_HA<T>( c_C caller, ExtendedAsyncCompletedEventHandler<T> callback, object userState, c_D method, int methodId, params object[] args )
	{
		AsyncOperation asyncOp = AsyncOperationManager.CreateOperation( userState );
		TaskCompletionSource<T> tcs = new TaskCompletionSource<T>( userState );
		FileSystem fileSystem = caller as FileSystem;
		// Registered before queuing, so Cancel(userState) finds the operation at once.
		c_XVK state = fileSystem != null ? fileSystem.c_AWK( asyncOp ) : null;
		ThreadPool.QueueUserWorkItem( delegate
		{
			T result = default( T );
			Exception error = null;
			bool cancelled = false;
			try
			{
				object r = method( caller, asyncOp, methodId, args );
				if( r != null )
					result = (T) r;
			}
			catch( FileSystemOperationCanceledException )
			{
				cancelled = true;
			}
			catch( Exception x )
			{
				error = x;
			}
			finally
			{
				if( fileSystem != null )
					fileSystem.c_CWK( state );
			}
			ExtendedAsyncCompletedEventArgs<T> e = new ExtendedAsyncCompletedEventArgs<T>( result, error, cancelled, userState );
			SendOrPostCallback complete = delegate
			{
				try
				{
					if( callback != null )
						callback( caller, e );
				}
				finally
				{
					if( cancelled )
						tcs.TrySetCanceled();
					else if( error != null )
						tcs.TrySetException( error );
					else
						tcs.TrySetResult( result );
				}
			};
			if( caller != null && caller.InvokeFromCurrentThreads )
				asyncOp.PostOperationCompleted( complete, null );
			else
			{
				complete( null );
				asyncOp.OperationCompleted();
			}
		} );
		return tcs.Task;
	}

	internal static Task c_HA( c_C caller, AsyncCompletedEventHandler callback, object userState, c_D method, int methodId, params object[] args )
	{
		ExtendedAsyncCompletedEventHandler<object> handler = null;
		if( callback != null )
			handler = delegate( object sender, ExtendedAsyncCompletedEventArgs<object> e ) { callback( sender, e ); };
		return c_HA<object>( caller, handler, userState, method, methodId, args );
	}

	/// <summary>
	/// Raises an event if it has handlers.
	/// </summary>
	internal static void c_B<TArgs>( EventHandler<TArgs> handler, object sender, TArgs e ) where TArgs : EventArgs
	{
		if( handler != null )
			handler( sender, e );
	}
}

/// <summary>
/// Argument range checks.
/// </summary>
internal static class c_SX
{
	/// <summary>
	/// offset must be 0 or more; length 0 or more, or -1 for "to the end".
	/// </summary>
	internal static void c_XX( long offset, string offsetName, long length, string lengthName )
	{
		if( offset < 0 )
			throw new ArgumentOutOfRangeException( offsetName, CommonMessages.ArgumentOutOfRange );
		if( length < -1 )
			throw new ArgumentOutOfRangeException( lengthName, CommonMessages.ArgumentOutOfRange );
	}

	internal static void c_AY( SeekOrigin origin, long offset, string name )
	{
		if( origin == SeekOrigin.Begin && offset < 0 || origin < SeekOrigin.Begin || origin > SeekOrigin.End )
			throw new ArgumentOutOfRangeException( name, CommonMessages.ArgumentOutOfRange );
	}
}

/// <summary>
/// Local files.
/// </summary>
internal static class c_JF
{
	/// <summary>
	/// Opens the local file for writing; what it held is replaced.
	/// </summary>
	internal static Stream c_OF( string path )
	{
		return new FileStream( path, FileMode.Create, FileAccess.Write, FileShare.Read );
	}
}

/// <summary>
/// Name-keyed map; a later entry with the same key replaces the earlier one.
/// </summary>
internal class c_YC<K, V> : Dictionary<K, V>
{
	internal void c_WD( K key, V value ) { this[ key ] = value; }
	internal bool c_GE( K key, out V value ) { return TryGetValue( key, out value ); }
	internal bool c_ZD( K key ) { return ContainsKey( key ); }
}

internal class c_KJM
{
}

internal enum OperationCancelState
{
	None,
	Canceled,
}

/// <summary>
/// State of one running operation on a file system: its user state, whether it was canceled,
/// and the answer given to an overwrite confirmation for all the remaining files.
/// </summary>
internal class RemoteFileSystemOperationState
{
	internal readonly AsyncOperation c_M;
	internal volatile OperationCancelState CancelState;
	internal FileOverwriteMode? c_AllAnswer;

	internal RemoteFileSystemOperationState( AsyncOperation asyncOp )
	{
		c_M = asyncOp;
	}

	internal object UserState { get { return c_M != null ? c_M.UserSuppliedState : null; } }
}

/// <summary>
/// The operation state under its other name.
/// </summary>
internal class c_XVK : RemoteFileSystemOperationState
{
	internal c_XVK( AsyncOperation asyncOp ) : base( asyncOp )
	{
	}
}

/// <summary>
/// Statistics of one transfer loop handed to FileSystem.FinishTransfer / c_H6K.
/// </summary>
internal class c_XXK
{
}

internal class FileServicesStatistics : c_XXK
{
}

/// <summary>
/// One item operation: delete the file at c_Path.
/// </summary>
internal struct c_P2K
{
	internal readonly string c_Path;
	internal readonly AsyncOperation c_M;
	internal readonly FileSystem c_FS;
	internal readonly ProgressFileItem c_Item;

	internal c_P2K( string path, bool throwOnError, AsyncOperation asyncOp, FileSystem fileSystem, ProgressFileItem item )
	{
		c_Path = path; c_M = asyncOp; c_FS = fileSystem; c_Item = item;
	}
}

/// <summary>
/// One item operation: create the directory at c_Path.
/// </summary>
internal struct c_P3K
{
	internal struct c_Q3K
	{
	}

	internal readonly string c_Path;
	internal readonly AsyncOperation c_M;
	internal readonly FileSystem c_FS;
	internal readonly ProgressFileItem c_Item;

	internal c_P3K( string path, bool throwOnError, AsyncOperation asyncOp, FileSystem fileSystem, ProgressFileItem item, c_Q3K options )
	{
		c_Path = path; c_M = asyncOp; c_FS = fileSystem; c_Item = item;
	}
}
