/*
 * Holds shared error texts as compile-time constants, which are copied into each place that uses
 * them, so a changed value takes effect only where that code is rebuilt. Most are fixed sentences;
 * only ArgumentOutOfRangeBetween needs format arguments.
 */
using System ;

/// <summary>
/// Common error messages.
/// </summary>
internal static class
CommonMessages
{
    public const string ArgumentOutOfRange = "Argument is out of range of valid values." ;
    /// <summary>
    /// Must go through string.Format with two arguments, the lower bound as {0} and the upper as
    /// {1}; given 1 and 10 it ends "from 1 to 10."
    /// </summary>
    public const string ArgumentOutOfRangeBetween = "Argument is out of range of valid values. It must be in a range from {0} to {1}." ;
    public const string ArgumentEmpty = "Argument cannot be empty." ;
    public const string ObjectDisposed = "Object was disposed." ;
    public const string TimeoutExceeded = "Timeout exceeded." ;
    public const string CompactFrameworkNotSupported = "This component does not support .NET Compact Framework. Please use assemblies compiled for .NET Compact Framework." ;
    public const string XamarinIosNotSupported = "This component does not support Xamarin iOS. Please use assemblies compiled for Xamarin iOS." ;
    public const string XamarinAndroidNotSupported = "This component does not support Xamarin Android. Please use assemblies compiled for Xamarin Android." ;
    /// <summary>
    /// Unlike the two above, these report the reverse mismatch: a mobile build used on Windows.
    /// </summary>
    public const string CompiledForXamarinIos = "This component has been compiled for Xamarin iOS. It can be used on non-Windows systems only." ;
    public const string CompiledForXamarinAndroid = "This component has been compiled for Xamarin Android. It can be used on non-Windows systems only." ;
    /// <summary>
    /// These three separate failures of one local path: access denied, path not found, and path
    /// naming a directory.
    /// </summary>
    public const string LocalPathNoAccess = "Local path is not a file path or you do not have permission to access it." ;
    public const string LocalPathNotFound = "Local path is not a file path or a part of the path doesn't exists." ;
    public const string LocalPathIsDirectory = "Local path is not a file but a directory." ;
}
