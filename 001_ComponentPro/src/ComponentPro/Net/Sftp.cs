namespace ComponentPro.Net
{
	using System;
	using System.IO;
	using System.Net.Sockets;
	using System.Text;
	using System.Threading;
	using System.Security;
	using System.ComponentModel;
	using System.Drawing.Design;
	using System.Security.Cryptography;

	using ComponentPro;
	using ComponentPro.IO;
	using ComponentPro.Diagnostics;


	/// <summary>
	/// Provides secure file system access over an SSH channel.
	/// </summary>
	[ToolboxItem(true), System.Drawing.ToolboxBitmapAttribute(typeof(Sftp), "Sftp.bmp"), Description("Sftp provides secure file system access over an SSH channel.")]
	public partial class Sftp : FileSystem, IRemoteFileSystem, ISecureShellClient
	{
		/// <summary>
		/// This value is the reconnection failure delay in milliseconds. It must stay equal to the
		/// DefaultValue(5000) on ReconnectionFailureDelay, or the designer will serialize the
		/// property when it should not.
		/// </summary>
		private int c_UVM = 5000;
		private FileSystemFeatures c_XVM = FileSystemFeatures.ReconnectAfterCancel
				| FileSystemFeatures.ListDirectory
				| FileSystemFeatures.CopyFileFromAnotherFileSystem
				| FileSystemFeatures.CopyFileToAnotherFileSystem
				| FileSystemFeatures.ResolveSymlink
				| FileSystemFeatures.ResumeCopyFrom
				| FileSystemFeatures.ResumeCopyTo
				| FileSystemFeatures.RequirePathNormalization
				| FileSystemFeatures.MultipleOperationOnSingleInstance;

		internal const string c_YTA = "Sftp";

		/// <summary>
		/// The default SFTP port.
		/// </summary>
		public const int DefaultPort = 22;

		private RemoteFileSystemState c_B1;
		private int c_KFD;
		private string c_MFD;
		private string c_JFD;
		private bool c_CYM;
		private SecureShellChannel c_JTD;
		private c_UUW c_V2W;
		private bool c_S7E;
		private bool c_VZW;
		private string c_RUW;
		private int? c_ZAL;
		private ISocketFactory c_D0D;
		private c_R1W c_BFL;
		private uint c_W2W;
		private int? c_BBL;
		private int c_E6M;
		private int c_F6M;
		private bool c_XZW;
		private SftpServerBrand c_ZZW;
		private RemoteServerOs c_Q0M;
		private SecureShellConnection c_BRD;
		private ISocket c_YZW;
		private ISocket c_YJD;
		private FileTransferType c_X2W;
		private SftpConfig c_M7E;
		private bool c_V5M;
		private object[] c_UWM;
		private object[] c_VWM;
		private object c_OD = new object();
		/// <summary>
		/// This value is 60000 ms, one minute, used by this instance.
		/// </summary>
		private int c_MKD = 60000;

		public Sftp()
		{
			c_KCF();
			TraceListenerManager = XTrace.Default;
		}

		public Sftp(System.ComponentModel.IContainer container)
		{
			// The container is checked before initialization, so a null argument leaves no
			// half-built component.
			if (container == null)
				throw new ArgumentNullException("container");
			c_KCF();
			TraceListenerManager = XTrace.Default;
			// Adding to the container comes last, so the container only ever receives a fully
			// initialized instance.
			container.Add(this);
		}

		public void SetSocketFactory(ISocketFactory factory)
		{
			// The socket factory is swapped under the instance lock so that a connect running at
			// the same time sees either the old factory or the new one, never a torn state.
			lock (c_OD)
				c_D0D = factory;
		}
		public override string ToString()
		{
			return String.Format("Sftp: {0}, Thread Id: {1}", UniqueId, ThreadId);
		}

		private Encoding c_UEC = c_Q6.c_F7;

		/// <summary>
		/// Occurs when an asynchronous KeepAliveAsync operation completes.
		/// </summary>
		[Browsable(false), EditorBrowsable(EditorBrowsableState.Never), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Description("Occurs when an asynchronous KeepAliveAsync operation completes.")]
		public event AsyncCompletedEventHandler KeepAliveCompleted;

		[Browsable(false), EditorBrowsable(EditorBrowsableState.Never), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		protected virtual void OnKeepAliveCompleted(object sender, AsyncCompletedEventArgs e)
		{
			// The delegate is copied to a local before the null check, so a handler removed on
			// another thread between the check and the call cannot cause a NullReferenceException.
			// The other On...Completed methods use the same pattern.
			AsyncCompletedEventHandler onKeepAliveCompleted = KeepAliveCompleted;
			if (onKeepAliveCompleted != null)
				onKeepAliveCompleted(sender, e);
		}

		/// <summary>
		/// Asynchronously sends a keep-alive signal to the server.
		/// </summary>
		public System.Threading.Tasks.Task KeepAliveAsync(AsyncCompletedEventHandler callback, object userState = null)
		{
			return c_A.c_HA(this, callback, userState, c_P, 14, new object[0]);
		}

		/// <summary>
		/// Asynchronously sends a keep-alive signal to the server.
		/// </summary>
		public System.Threading.Tasks.Task KeepAliveAsync(object userState = null)
		{
			// Without an explicit callback, completion is routed through the virtual On... method,
			// so subclasses and event subscribers both see the result.
			return KeepAliveAsync(OnKeepAliveCompleted, userState);
		}

		/// <summary>
		/// Occurs when an asynchronous GetServerTimeDifference operation completes.
		/// </summary>
		[Browsable(false), EditorBrowsable(EditorBrowsableState.Never), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Description("Occurs when an asynchronous GetServerTimeDifference operation completes.")]
		public event ExtendedAsyncCompletedEventHandler<TimeSpan> GetServerTimeDifferenceCompleted;

		[Browsable(false), EditorBrowsable(EditorBrowsableState.Never), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		protected virtual void OnGetServerTimeDifferenceCompleted(object sender, ExtendedAsyncCompletedEventArgs<TimeSpan> e)
		{
			ExtendedAsyncCompletedEventHandler<TimeSpan> onGetServerTimeDifferenceCompleted = GetServerTimeDifferenceCompleted;
			if (onGetServerTimeDifferenceCompleted != null)
				onGetServerTimeDifferenceCompleted(sender, e);
		}

		/// <summary>
		/// Asynchronously gets the time difference between the server and the local machine.
		/// </summary>
		public System.Threading.Tasks.Task<TimeSpan> GetServerTimeDifferenceAsync(ExtendedAsyncCompletedEventHandler<TimeSpan> callback, object userToken = null)
		{
			return c_A.c_HA<TimeSpan>(this, callback, userToken, c_P, 4, new object[0]);
		}

		/// <summary>
		/// Asynchronously gets the time difference between the server and the local machine.
		/// </summary>
		public System.Threading.Tasks.Task<TimeSpan> GetServerTimeDifferenceAsync(object userToken = null)
		{
			return GetServerTimeDifferenceAsync(OnGetServerTimeDifferenceCompleted, userToken);
		}

		/// <summary>
		/// Occurs when an asynchronous GetDownloadStreamAsync operation completes.
		/// </summary>
		[Browsable(false), EditorBrowsable(EditorBrowsableState.Never), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Description("Occurs when an asynchronous GetDownloadStreamAsync operation completes.")]
		public event ExtendedAsyncCompletedEventHandler<Stream> GetDownloadStreamCompleted;

		[Browsable(false), EditorBrowsable(EditorBrowsableState.Never), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		protected virtual void OnGetDownloadStreamCompleted(object sender, ExtendedAsyncCompletedEventArgs<Stream> e)
		{
			ExtendedAsyncCompletedEventHandler<Stream> onGetDownloadStreamCompleted = GetDownloadStreamCompleted;
			if (onGetDownloadStreamCompleted != null)
				onGetDownloadStreamCompleted(sender, e);
		}

		/// <summary>
		/// Asynchronously opens a stream for reading a remote file from the specified position.
		/// </summary>
		public System.Threading.Tasks.Task<Stream> GetDownloadStreamAsync(string remotePath, SeekOrigin origin, long offset, ExtendedAsyncCompletedEventHandler<Stream> callback, object userState = null)
		{
			ValidatePath(remotePath, "remotePath");
			// The origin and offset pair is checked before the operation is queued, so a bad
			// offset fails on the calling thread instead of surfacing through the completion
			// event. The upload overload does not make this check.
			c_SX.c_AY(origin, offset, "offset");
			// The integer selects which operation the shared async dispatcher runs, and the array
			// holds that operation's arguments in order. Both must match what c_P expects for that
			// code.
			return c_A.c_HA<Stream>(this, callback, userState, c_P, 13, new object[] { remotePath, origin, offset });
		}

		/// <summary>
		/// Asynchronously opens a stream for reading a remote file from the specified position.
		/// </summary>
		public System.Threading.Tasks.Task<Stream> GetDownloadStreamAsync(string remotePath, SeekOrigin origin, long offset, object userState = null)
		{
			return GetDownloadStreamAsync(remotePath, origin, offset, OnGetDownloadStreamCompleted, userState);
		}

		/// <summary>
		/// Asynchronously opens a stream for reading a remote file from its beginning.
		/// </summary>
		public System.Threading.Tasks.Task<Stream> GetDownloadStreamAsync(string remotePath, ExtendedAsyncCompletedEventHandler<Stream> callback, object userState = null)
		{
			return GetDownloadStreamAsync(remotePath, SeekOrigin.Begin, 0L, callback, userState);
		}

		/// <summary>
		/// Asynchronously opens a stream for reading a remote file from its beginning.
		/// </summary>
		public System.Threading.Tasks.Task<Stream> GetDownloadStreamAsync(string remotePath, object userState = null)
		{
			return GetDownloadStreamAsync(remotePath, OnGetDownloadStreamCompleted, userState);
		}

		/// <summary>
		/// Occurs when an asynchronous GetUploadStreamAsync operation completes.
		/// </summary>
		[Browsable(false), EditorBrowsable(EditorBrowsableState.Never), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Description("Occurs when an asynchronous GetUploadStreamAsync operation completes.")]
		public event ExtendedAsyncCompletedEventHandler<Stream> GetUploadStreamCompleted;

		[Browsable(false), EditorBrowsable(EditorBrowsableState.Never), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		protected virtual void OnGetUploadStreamCompleted(object sender, ExtendedAsyncCompletedEventArgs<Stream> e)
		{
			ExtendedAsyncCompletedEventHandler<Stream> onGetUploadStreamCompleted = GetUploadStreamCompleted;
			if (onGetUploadStreamCompleted != null)
				onGetUploadStreamCompleted(sender, e);
		}

		/// <summary>
		/// Asynchronously opens a stream for writing a remote file from the specified position.
		/// </summary>
		public System.Threading.Tasks.Task<Stream> GetUploadStreamAsync(string remotePath, SeekOrigin origin, long offset, ExtendedAsyncCompletedEventHandler<Stream> callback, object userState = null)
		{
			ValidatePath(remotePath, "remotePath");
			// The operation code and argument order follow the same contract as the download
			// stream call, with a different code.
			return c_A.c_HA<Stream>(this, callback, userState, c_P, 12, new object[] { remotePath, origin, offset });
		}

		/// <summary>
		/// Asynchronously opens a stream for writing a remote file from the specified position.
		/// </summary>
		public System.Threading.Tasks.Task<Stream> GetUploadStreamAsync(string remotePath, SeekOrigin origin, long offset, object userState = null)
		{
			return GetUploadStreamAsync(remotePath, origin, offset, OnGetUploadStreamCompleted, userState);
		}

		/// <summary>
		/// Asynchronously opens a stream for writing a remote file from its beginning.
		/// </summary>
		public System.Threading.Tasks.Task<Stream> GetUploadStreamAsync(string remotePath, ExtendedAsyncCompletedEventHandler<Stream> callback, object userState = null)
		{
			return GetUploadStreamAsync(remotePath, SeekOrigin.Begin, 0L, callback, userState);
		}

		/// <summary>
		/// Asynchronously opens a stream for writing a remote file from its beginning.
		/// </summary>
		public System.Threading.Tasks.Task<Stream> GetUploadStreamAsync(string remotePath, object userState = null)
		{
			return GetUploadStreamAsync(remotePath, OnGetUploadStreamCompleted, userState);
		}

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool IsBusy { get { return c_B1 != RemoteFileSystemState.Ready && c_B1 != default(RemoteFileSystemState) && c_B1 != RemoteFileSystemState.Disposed; } }
		public Exception GetConnectionState(out bool connected, out int nativeErrorCode)
		{
			// Both out values are set before any early return, so every exit path leaves them
			// defined.
			connected = false;
			nativeErrorCode = 0;
			// A disposed instance returns the exception rather than throwing it, so this method
			// can be polled safely from any state.
			if (c_B1 == RemoteFileSystemState.Disposed)
				return new ObjectDisposedException(c_YTA);
			// When the component was never connected, no probe is made and null is returned with
			// connected left false, so callers cannot tell "never connected" from "healthy" by the
			// return value alone.
			if (!c_S7E)
				return null;
			// A null result from this probe is treated as proof that the socket is alive; any
			// SocketException means the connection is reported as not connected.
			SocketException exception = c_G7E(null);
			if (exception == null)
			{
				connected = true;
				return null;
			}
			nativeErrorCode = exception.NativeErrorCode;
			// Native error 10054 is the Winsock code for a connection reset by the peer, so only
			// that case is reported as ConnectionClosed; any other socket error becomes
			// SocketError, and the raw code is still returned in nativeErrorCode.
			SftpExceptionStatus status = exception.NativeErrorCode == 10054 ?
				SftpExceptionStatus.ConnectionClosed : SftpExceptionStatus.SocketError;

			return new SftpException(exception, status);
		}

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool IsConnected { get { return c_S7E; } }

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool IsAuthenticated { get { return c_BFL != null; } }

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int ServerPort { get { return c_KFD; } }

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string UserName { get { return c_MFD; } }

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string ServerName { get { return c_JFD; } }

		/// <summary>
		/// Occurs when an asynchronous ListRawNameAsync operation completes.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false), EditorBrowsable(EditorBrowsableState.Never), Description("Occurs when an asynchronous ListRawNameAsync operation completes.")]
		public event ExtendedAsyncCompletedEventHandler<string[]> ListRawNameCompleted;

		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		protected virtual void OnListRawNameCompleted(object sender, ExtendedAsyncCompletedEventArgs<string[]> e)
		{
			ExtendedAsyncCompletedEventHandler<string[]> onListRawNameCompleted = ListRawNameCompleted;
			if (onListRawNameCompleted != null)
				onListRawNameCompleted(sender, e);
		}

		/// <summary>
		/// Returns the names (raw name including extension) of the files in the specified remote directory according to an optional search condition.
		/// </summary>
		public System.Threading.Tasks.Task<string[]> ListRawNameAsync(string path, SearchCondition searchCondition, ExtendedAsyncCompletedEventHandler<string[]> callback, object userState = null)
		{
			// A null path and a null search condition are passed straight through; the
			// parameterless overloads rely on this to mean the current directory with no filter.
			return c_A.c_HA<string[]>(this, callback, userState, c_P, 0, new object[] { path, searchCondition });
		}

		/// <summary>
		/// Returns the names (raw name including extension) of the files in the specified remote directory according to an optional search condition.
		/// </summary>
		public System.Threading.Tasks.Task<string[]> ListRawNameAsync(string path, SearchCondition searchCondition, object userState = null)
		{
			return ListRawNameAsync(path, searchCondition, OnListRawNameCompleted, userState);
		}

		/// <summary>
		/// Returns the names (raw name including extension) of the files in the current directory.
		/// </summary>
		public System.Threading.Tasks.Task<string[]> ListRawNameAsync(ExtendedAsyncCompletedEventHandler<string[]> callback, object userState = null)
		{
			return ListRawNameAsync((string) null, null, callback, userState);
		}

		/// <summary>
		/// Returns the names (raw name including extension) of the files in the current directory.
		/// </summary>
		public System.Threading.Tasks.Task<string[]> ListRawNameAsync(object userState = null)
		{
			return ListRawNameAsync(OnListRawNameCompleted, userState);
		}

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public SearchCondition[] AsciiFileSearchConditions
		{
			get { return c_SVM; }
			set { c_SVM = value; }
		}
		SearchCondition[] c_SVM = null;

		[DefaultValue(0), Category("Reconnection"), Description("Specifies the maximum number of retries for reconnection. Set to 0 to disable this feature.")]
		public int ReconnectionMaxRetries
		{
			get { return c_TVM; }
			set
			{
				// Retries are limited to 0..100, where 0 turns reconnection off, as the
				// Description says.
				if (value < 0 || value > 100)
					throw new ArgumentOutOfRangeException("value", "Argument is out of range of valid values.");

				c_TVM = value;
			}
		}
		private int c_TVM;

		[DefaultValue(5000), Category("Reconnection"), Description("Specifies the delay in milliseconds between failed login attempts for reconnection.")]
		public int ReconnectionFailureDelay
		{
			get { return c_UVM; }
			set
			{
				if (value < 0 || value > int.MaxValue)
					throw new ArgumentOutOfRangeException("value", "Argument is out of range of valid values.");

				c_UVM = value;
			}
		}

		internal void c_WVM()
		{
			// Environment.TickCount wraps about every 24.9 days and can go negative, so any
			// elapsed time measured from this mark must be a wrapping subtraction, not a compare
			// of raw values.
			c_VVM = Environment.TickCount;
		}
		private int c_VVM;

		[DefaultValue(true), Category("Behavior"), Description("Indicates whether to normalize path before any file or directory operation.")]
		public bool PathNormalization
		{
			// Path normalization is stored as a bit in the feature flags rather than in its own
			// field, so toggling it changes the features this file system advertises. The flag
			// starts set, which matches the DefaultValue(true) attribute.
			get { return (c_XVM & FileSystemFeatures.RequirePathNormalization) != 0; }
			set
			{
				// Only the RequirePathNormalization bit is touched; the other feature bits keep
				// their values.
				if (value)
					c_XVM |= FileSystemFeatures.RequirePathNormalization;
				else
					c_XVM &= ~FileSystemFeatures.RequirePathNormalization;
			}
		}

		/// <summary>
		/// Gets or sets an object associated with the component's trace source. This property cannot be set at design time.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public override object TraceSource
		{
			get { return base.TraceSource; }
			set
			{
				base.TraceSource = value;
				// The connection object keeps its own copy of the trace source, so it is pushed
				// down here too; a connection created later does not get it from this setter.
				if (c_BRD != null)
					c_BRD.c_L7C = value;
			}
		}

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public new XTrace TraceListenerManager
		{
			get { return base.TraceListenerManager; }
			set
			{
				base.TraceListenerManager = value;
				// The same applies to the listener manager: it is mirrored onto the live
				// connection only when one exists at the time of the set.
				if (c_BRD != null)
					c_BRD.c_AKD = value;
			}
		}

		internal void c_A7C(ComponentPro.Diagnostics.TraceEventType eventType, c_KZ category, string message)
		{
			// Tracing is skipped when no listener manager is set. When no trace source is set, the
			// component itself is passed as the source.
			if (TraceListenerManager != null)
				TraceListenerManager.WriteLine(TraceSource ?? this, eventType, category.ToString(), message);
		}
		internal void c_A7C(ComponentPro.Diagnostics.TraceEventType eventType, c_KZ category, string format, params object[] args)
		{
			if (TraceListenerManager != null)
				TraceListenerManager.WriteLine(TraceSource ?? this, eventType, category.ToString(), format, args);
		}
		internal void c_A7C(ComponentPro.Diagnostics.TraceEventType eventType, c_KZ category, string message, byte[] buffer, int offset, int count)
		{
			if (TraceListenerManager != null)
				TraceListenerManager.WriteLine(TraceSource ?? this, eventType, category.ToString(), message, buffer, offset, count);
		}

		/// <summary>
		/// Downloads a portion or the whole content of a remote file to the local file system using multi-part download. The method will block until the file transfer process has finished.
		/// </summary>
		public MultiPartDownloadResult MultiPartDownload(string remotePath, string localPath, int parts, MultiPartDownloadErrorEventHandler errorHandler, MultiPartDownloadCompletedEventHandler downloadCompletedEventHandler)
		{
			// Whole file: remote and local offsets of 0 and a length of -1. The first bool is
			// false and the call waits for completion, matching the blocking behaviour described
			// in the summary.
			return MultiPartDownload(remotePath, localPath, 0L, 0L, -1L, parts, false, true, errorHandler, downloadCompletedEventHandler);
		}

		/// <summary>
		/// Downloads a portion or the whole content of a remote file to the local file system using multi-part download. The method will block until the file transfer process has finished.
		/// </summary>
		public MultiPartDownloadResult MultiPartDownload(string remotePath, string localPath, long remoteOffset, long localOffset, long length, int parts, MultiPartDownloadErrorEventHandler errorHandler, MultiPartDownloadCompletedEventHandler downloadCompletedEventHandler)
		{
			return MultiPartDownload(remotePath, localPath, remoteOffset, localOffset, length, parts, false, true, errorHandler, downloadCompletedEventHandler);
		}

		/// <summary>
		/// Downloads a portion or the whole content of a remote file to the local file system using multi-part download.
		/// </summary>
		public MultiPartDownloadResult MultiPartDownload(string remotePath, string localPath, long remoteOffset, long localOffset, long length, int parts, bool waitForCompletion, MultiPartDownloadErrorEventHandler errorHandler, MultiPartDownloadCompletedEventHandler downloadCompletedEventHandler)
		{
			// The first bool is always false from these public overloads; only waitForCompletion
			// is left to the caller.
			return MultiPartDownload(remotePath, localPath, remoteOffset, localOffset, length, parts, false, waitForCompletion, errorHandler, downloadCompletedEventHandler);
		}
	}
}
