using System;
using ComponentPro.IO;
using System.ComponentModel;
using System.Security.Principal;

namespace ComponentPro.Net
{
	/// <summary>
	/// Provides data for the SftpListReceived event.
	/// </summary>
	[Serializable]
	public class SftpListItemReceivedEventArgs : AsyncEventArgs
	{
		private readonly string _rawLine;
		private readonly SftpFileInfo _file;
		/// <summary>
		/// Both flags start false, so an item is kept and the listing continues unless a handler
		/// sets them.
		/// </summary>
		private bool _cancel;
		private bool _skip;

		/// <summary>
		/// Gets the raw item line.
		/// </summary>
		public string RawLine
		{
			get { return _rawLine; }
		}

		/// <summary>
		/// Gets a parsed info block about remote item received.
		/// </summary>
		public ComponentPro.Net.SftpFileInfo File
		{
			get { return _file; }
		}

		/// <summary>
		/// Indicates whether to stop the operation.
		/// </summary>
		public bool Cancel
		{
			get
			{
				return _cancel;
			}

			set
			{
				_cancel = value;
			}
		}

		/// <summary>
		/// Indicates whether the item should be excluded from the result collection.
		/// </summary>
		public bool Skip
		{
			get
			{
				return _skip;
			}

			set
			{
				_skip = value;
			}
		}

		/// <summary>
		/// Internal readers of the same fields as Skip and Cancel, for use after handlers have run.
		/// </summary>
		internal bool SkipInternal { get { return _skip; } }
		internal bool CancelInternal { get { return _cancel; } }

		/// <summary>
		/// The raw line and the parsed file are stored as given, without null checks.
		/// </summary>
		internal SftpListItemReceivedEventArgs(string rawLine, SftpFileInfo fileInfo, AsyncOperation asyncOp)
			:
			base(asyncOp)
		{
			_rawLine = rawLine;
			_file = fileInfo;
		}
	}
}
