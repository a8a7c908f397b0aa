using System ;
using System.IO ;
using System.Collections.Generic ;
using FileAttributes = System.IO.FileAttributes ;

namespace ComponentPro.IO
{
    /// <summary>
    /// List of file system item properties to retrieve for an item or list of items.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This enumerator describes the file properties, including: <see cref="ComponentPro.IO.FileInfoBase.Length"/>, <see cref="ComponentPro.IO.FileInfoBase.Time"/>.
    /// </para>
    /// </remarks>
    [Flags]
    public enum GetItemInfoParts
    {
        /// <summary>
        /// No operation.
        /// </summary>
        None = 0x0 ,

        /// <summary>
        /// File size value.
        /// </summary>
        Length = 0x02 ,

        /// <summary>
        /// File time value.
        /// </summary>
        Time = 0x04 ,

        /// <summary>
        /// Contains file size, times and type.
        /// </summary>
        All = 0xFF ,
    }
}
