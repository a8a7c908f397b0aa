using System;
using System.IO;
using System.Threading;
using ComponentPro.IO;

namespace ComponentPro.Net
{
	public enum MultiPartDownloadErrorType
	{
		Write = 0,
	}

	public delegate void MultiPartDownloadErrorEventHandler(MultiPartDownloadErrorEventArgs e);

	public delegate void MultiPartDownloadCompletedEventHandler(MultiPartDownloadResult result);

	/// <summary>
	/// A part of a multi-part download has failed; set Retry to try it again.
	/// </summary>
	public class MultiPartDownloadErrorEventArgs : EventArgs
	{
		private readonly MultiPartDownloadErrorType _errorType;
		private readonly Exception _exception;
		private readonly int _part;

		internal MultiPartDownloadErrorEventArgs(MultiPartDownloadErrorType errorType, Exception exception, FileSystem fileSystem, int part)
		{
			_errorType = errorType;
			_exception = exception;
			_part = part;
		}

		public MultiPartDownloadErrorType ErrorType { get { return _errorType; } }
		public Exception Exception { get { return _exception; } }
		public int Part { get { return _part; } }
		public bool Retry { get; set; }
	}

	/// <summary>
	/// The bytes a multi-part download brought, and the error of each part (null where it worked).
	/// </summary>
	public class MultiPartDownloadResult
	{
		private readonly long _bytesTransferred;
		private readonly Exception[] _exceptions;

		internal MultiPartDownloadResult(long bytesTransferred, Exception[] exceptions)
		{
			_bytesTransferred = bytesTransferred;
			_exceptions = exceptions;
		}

		public long BytesTransferred { get { return _bytesTransferred; } }
		public Exception[] Exceptions { get { return _exceptions; } }
	}

	/// <summary>
	/// What the parts of one multi-part download share. The part that ends last makes the result,
	/// calls the completion handler and sets c_GWM.
	/// </summary>
	internal sealed class c_JUW
	{
		internal ManualResetEvent c_GWM;
		internal Sftp c_JWM;
		internal bool c_MUW;
		internal string c_HWM;
		internal MultiPartDownloadCompletedEventHandler c_CWM;
		internal MultiPartDownloadErrorEventHandler c_AWM;
		internal ProgressFileItem c_KWM;
		internal long c_LM;
		internal long c_EQB;
		internal c_KUW[] c_OPK;
		internal bool c_EWM;
		internal int c_FWM;
		internal MultiPartDownloadResult c_B1E;
		private int _started;
		private int _ended;
		private long _total;
		private bool _marked;

		// The first part to start shows the download in the session's State; the part that ends last takes it back.
		internal void c_Started()
		{
			lock (this)
				if (_started++ == 0)
					_marked = c_JWM.MarkTransferring(true, null);
		}

		internal void c_Ended(long bytes)
		{
			lock (this)
			{
				_total += bytes;
				if (++_ended + c_FWM < c_OPK.Length)
					return;
				Exception[] exceptions = new Exception[c_OPK.Length];
				for (int i = 0; i < exceptions.Length; i++)
					exceptions[i] = c_OPK[i].c_DB;
				c_B1E = new MultiPartDownloadResult(_total, exceptions);
			}
			if (_marked)
				c_JWM.MarkTransferring(false, null);
			if (c_CWM != null)
				c_CWM(c_B1E);
			c_GWM.Set();
		}
	}

	/// <summary>
	/// One part: c_LM bytes from the remote offset c_QWM into c_RWM, over the shared session.
	/// </summary>
	internal sealed class c_KUW
	{
		private readonly c_JUW _job;
		private readonly string _remotePath;
		internal long c_QWM;
		internal Stream c_RWM;
		internal long c_LM;
		internal Exception c_DB;

		internal c_KUW(c_JUW job, int index, string remotePath)
		{
			_job = job;
			_remotePath = remotePath;
		}

		internal void c_BSB()
		{
			long done = 0;
			try
			{
				_job.c_Started();
				using (Stream output = c_RWM)
				using (Stream input = _job.c_JWM.GetStreamForReading(_job.c_JWM.CreateFileInfo(_remotePath, true), c_QWM, null))
				{
					byte[] buffer = new byte[65536];
					int n;
					while (done < c_LM && (n = input.Read(buffer, 0, (int)Math.Min(buffer.Length, c_LM - done))) > 0)
					{
						output.Write(buffer, 0, n);
						done += n;
					}
				}
			}
			catch (Exception ex)
			{
				c_DB = ex;
				_job.c_EWM = true;
			}
			_job.c_Ended(done);
		}
	}
}
