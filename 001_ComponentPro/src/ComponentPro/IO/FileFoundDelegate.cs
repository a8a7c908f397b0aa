using System.IO ;
using FileAttributes = System.IO.FileAttributes ;

namespace ComponentPro.IO
{
    /// <summary>
    /// A delegate that gets called for every file found by SearchFile.
    /// </summary>
    /// <param name="f">File information.</param>
    /// <returns>The action that tells how searching files should go on.</returns>
    public delegate SearchAction FileFoundDelegate ( FileInfoBase f ) ;
}
