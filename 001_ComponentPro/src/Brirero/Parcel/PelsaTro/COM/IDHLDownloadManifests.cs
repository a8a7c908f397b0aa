using System;
using System.Runtime.InteropServices;

namespace Brirero.Parcel.PelsaTro.COM
{

    /// <summary>
    /// The Guid is what registered COM clients bind to, so it must stay fixed. A dual interface
    /// takes its vtable slots from the order members are declared in, so reordering or inserting
    /// members breaks early-bound callers.
    /// </summary>
    [
        Guid( "DF3E4F93-BAB2-461D-A02F-A768EF619F86" ),
        ComVisible( true ),
        InterfaceType( ComInterfaceType.InterfaceIsDual )
    ]
    public interface
        IDHLDownloadManifests
        : IExtensionLib
    {
        /// <summary>
        /// COM interop does not carry the members of IExtensionLib over to this interface. Each one
        /// is redeclared with new so COM clients can call it here, and removing a redeclaration
        /// hides that member from them.
        /// </summary>
        new string
            /// <summary>
            /// The version of the ExtendedLibrary.
            /// </summary>
            ExtLibVer { get; }

        new bool
            /// <summary>
            /// A Boolean value indicating if the library has error.
            /// </summary>
            /// <seealso cref="GetErrorString">GetErrorString Method</seealso>
            HasError { get; }

        new int
            /// <summary>
            /// Indicate the number of errors.
            /// </summary>
            /// <seealso cref="GetErrorString">GetErrorString Method</seealso>
            ErrorCount { get; }

        new bool
            /// <summary>
            /// A Boolean value indicating if the library has alert.
            /// </summary>
            /// <seealso cref="GetAlertString">GetAlertString Method</seealso>
            HasAlert { get; }

        new int
            /// <summary>
            /// Indicate the number of alerts.
            /// </summary>
            /// <seealso cref="GetAlertString">GetAlertString Method</seealso>
            AlertCount { get; }

        new string
            /// <summary>
            /// A string with the important return values and other transaction information.
            /// </summary>
            ResultString { get; }

        new bool
            /// <summary>
            /// Enabled test mode if true.
            /// </summary>
            IsTest { get; set; }

        new string
             /// <summary>
             /// Get the log file of the download. Returns null if the process was not started. Returns an empty string if the transfer was not completed.
             /// </summary>
            TransactionLog { get; }

        new string
             /// <summary>
             /// Get the error detail string from the API error message queue.
             /// </summary>
             /// <param name="errorindex">The error index. Must be greater or equal to 0, and less than <see cref="ErrorCount" />.</param>
             /// <returns>The error details</returns>
            GetErrorString ( int errorindex );

        new string
             /// <summary>
             /// Get the alert detail string from the API alert message queue.
             /// </summary>
             /// <param name="alertindex">The alert index. Must be greater or equal to 0, and less than <see cref="AlertCount"/>.</param>
             /// <returns>The alert details</returns>
            GetAlertString ( int alertindex );

        /// <summary>
        /// Reset and Dispose are redeclared for the same reason as the members above, so COM
        /// clients can reach them through this interface.
        /// </summary>
        new void Reset ( ) ;
        new void Dispose ( ) ;

        string
            /// <summary>
            /// DRAVARIO Account Username.
            /// </summary>
            AccountUsername { get; set; }

        string
            /// <summary>
            /// DRAVARIO Customer Password.
            /// </summary>
            AccountPassword { get; set; }

        string
            /// <summary>
            /// DRAVARIO Shipment Manifest Customer Context Code.
            /// </summary>
            CustomerContext { get; set; }

        string
            /// <summary>
            /// Directory for downloading the files to. This parameter is required.
            /// </summary>
            LocalDirectory { get; set; }

        string
            /// <summary>
            /// (Optional) DRAVARIO Directory. If you do not not provide this parameter, we will use the valued associated to the CustomerContext code.
            /// </summary>
            RemoteDirectory { get; set; }

        string
            /// <summary>
            /// (Optional) Regular expression match on the filenames.
            /// </summary>
            RemoteDirectoryFilter { get; set; }

        /// <summary>
        /// This is documented to apply only in test mode, so it is meant to be set together with
        /// IsTest.
        /// </summary>
        string
            /// <summary>
            /// THIS IS A TEST FUNCTION and only exists for TEST mode. This will override the DRAVARIO host server that connects to.
            /// </summary>
            TestHost { get; set; }

        bool
            /// <summary>
            /// If True, download operation will not resume.
            /// </summary>
            FailOnAnyError { get; set; }

        bool
            /// <summary>
            /// Has Password Changed since last time the operation.
            /// </summary>
            HasPasswordChanged { get; }

        /// <summary>
        /// This is exported to COM as an unsigned 32-bit integer. Callers in languages without
        /// unsigned types may have to read it through a wider signed type.
        /// </summary>
        uint
            /// <summary>
            /// Result Status Code.
            /// </summary>
            ResultCode { get; }

        string
            /// <summary>
            /// List of Success Downloaded Files. Delimited by "|".
            /// </summary>
            DownloadedFileList { get; }

        string
            /// <summary>
            /// List of Error Downloaded Files. Delimited by "|".
            /// </summary>
            ErrorFileList { get; }

        int
            /// <summary>
            /// Default Method to download all available manifests.
            /// </summary>
            /// <returns></returns>
            DownloadAllFiles ( ) ;
    }

}
