using System;
using System.Security.Principal;
using ComponentPro.IO;

namespace ComponentPro.Net
{
	/// <summary>
	/// Represents a collection of files on the SFTP file system.
	/// </summary>
	[Serializable]
	public class SftpFileInfoCollection : FileInfoCollection<SftpFileInfo>
	{
		/// <summary>
		/// Initializes a new instance of the ComponentPro.Net.SftpFileInfoCollection class.
		/// </summary>
		public SftpFileInfoCollection()
		{
		}
	}
}// end namespace ComponentPro.Net
