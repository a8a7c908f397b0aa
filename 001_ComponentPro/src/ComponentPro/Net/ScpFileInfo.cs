using System;
using ComponentPro.IO;
using FileAttributes = System.IO.FileAttributes;
using System.Security.Principal;
using System.ComponentModel;

namespace ComponentPro.Net
{
	/// <summary>
	/// ScpFileInfo is the implementation of FileInfoBase for Scp.
	/// </summary>
	/// 
	public class ScpFileInfo : FileInfoBase
	{
		/// <summary>
		/// Every path operation below reads this file system's DirectorySeparators, so it must be
		/// set before UpdateFullName runs.
		/// </summary>
		FileSystem fileSystem;	// the file system that this file info instance belongs to

		private string fullName;
		/// <summary>
		/// Index of the separator just before the last name segment, or -1 when the path has none.
		/// Name depends on it.
		/// </summary>
		private int lastPathSeparator;

		private readonly FileAttributes attributes;

		internal long length;
		private readonly DateTime lastWriteTime;

		// construct with common information
		//
		public ScpFileInfo(FileSystem fileSystem, string path,
			FileAttributes attrs, long size, DateTime lastWriteTime)
		{
			this.fileSystem = fileSystem;
			// UpdateFullName reads fileSystem.DirectorySeparators, so it must come after
			// fileSystem is assigned.
			UpdateFullName(path);
			this.attributes = attrs;
			this.length = size;
			this.lastWriteTime = lastWriteTime;
		}

		/// <summary>
		/// Returns the file name.
		/// </summary>
		// returns the item name
		//
		public override string ToString()
		{
			return Name;
		}

		// item name
		//
		public override string Name
		{
			get
			{
				if (lastPathSeparator == -1)
					return fullName;
				else
					// use fullName to preserve case, lastPathSeparator to avoid
					// additional function call.
					return fullName.Substring(lastPathSeparator + 1);
			}
		}

		// symlink path
		//
		public override string SymlinkPath
		{
			get
			{
				return null;
			}
		}

		// complete path specification
		//
		public override string FullName
		{
			get
			{
				return fullName;
			}
		}

		// update full name
		//
		public override void UpdateFullName(string newFullName)
		{
			this.fullName = newFullName;
			// For a path ending in a separator, the index moves back to the previous separator.
			// For example, "/a/b/" gives 4, which steps back to 2, so Name returns "b/".
			lastPathSeparator =
				fullName.LastIndexOfAny(fileSystem.DirectorySeparators);

			// Ends with a directory separator?
			//
			if (lastPathSeparator == fullName.Length - 1)
			{
				// String ends with '/';  shift to the last directory separator.
				//
				--lastPathSeparator;
				while (lastPathSeparator >= 0
					&& !FileSystemPath.IsDirectorySeparator
					(fullName[lastPathSeparator],
						fileSystem.DirectorySeparators))
					--lastPathSeparator;

				return;
			}
		}

		// date created
		//
		public override DateTime CreationTime
		{
			get
			{
				// Only the modification time is stored for an SCP entry. Creation and access times
				// always report DateTime.MinValue.
				return DateTime.MinValue;
			}
		}

		// date accessed
		//
		public override DateTime LastAccessTime
		{
			get
			{
				return DateTime.MinValue;
			}
		}

		// date modified
		//
		public override DateTime LastWriteTime
		{
			get
			{
				return lastWriteTime;
			}
		}

		// Attributes
		//
		public override FileAttributes Attributes
		{
			get
			{
				return attributes;
			}
		}

		// Length
		//
		public override long Length
		{
			get
			{
				return length;
			}
		}

		// IsFile
		//
		public override bool IsFile
		{
			get
			{
				// Only the Directory attribute decides the type. IsSymlink is always false, so no
				// entry is ever seen as a link.
				return (attributes & FileAttributes.Directory) == 0;
			}
		}

		// IsDirectory
		//
		public override bool IsDirectory
		{
			get
			{
				return (attributes & FileAttributes.Directory) != 0;
			}
		}

		// IsSymlink
		//
		public override bool IsSymlink
		{
			get
			{
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Gets the file system that this item belongs to.
		/// </summary>
		public override FileSystem FileSystem
		{
			get
			{
				return fileSystem;
			}
			protected internal set
			{
				// The cast to Scp throws InvalidCastException when given any other FileSystem
				// type.
				fileSystem = (Scp)value;
			}
		}

		// clone properties from another FileInfoBase instance
		//
		protected internal override void ApplyPropertiesFromSync(FileInfoBase source, AsyncOperation asyncOp)
		{
		}

		// refresh
		//
		protected internal override bool RefreshSync(AsyncOperation asyncOp)
		{
			return false;
		}

		// compare with another ScpFileInfo instance
		//
		public override bool IsSameAs(FileInfoBase info)
		{
			ScpFileInfo f = info as ScpFileInfo;
			// Equality is an ordinal, case-sensitive match on the full path. The owning file
			// system is not compared.
			return
				f != null
				&& f.fullName == this.fullName;
		}

		// open for read
		//
		public override System.IO.Stream OpenRead(System.IO.FileShare share)
		{
			throw new FileSystemNotSupportedException("OpenRead");
		}

		// open for write
		//
		public override System.IO.Stream OpenWrite(
			bool overwrite, System.IO.FileShare share)
		{
			throw new FileSystemNotSupportedException("OpenWrite");
		}
	}// end class ScpFileInfo
}// end namespace ComponentPro.Net
