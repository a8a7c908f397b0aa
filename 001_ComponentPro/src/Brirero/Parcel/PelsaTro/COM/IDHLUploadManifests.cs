using System;
using System.Runtime.InteropServices;

namespace Brirero.Parcel.PelsaTro.COM
{

    /// <summary>
    /// This Guid differs from the download interface's and must stay fixed. Members keep their
    /// declared order because that order sets the dual interface's vtable slots.
    /// </summary>
    [
        Guid( "A745F1F3-8125-4026-80DD-938E8C97A768" ),
        ComVisible( true ),
        InterfaceType( ComInterfaceType.InterfaceIsDual )
    ]
    public interface
        IDHLUploadManifests
        : IExtensionLib
    {
        /// <summary>
        /// Members of IExtensionLib are redeclared with new because COM interop does not expose
        /// base-interface members on a derived interface. Dropping one hides it from COM callers.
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
             /// Get the log file of the upload. Returns null if the process was not started. Returns an empty string if the transfer was not completed.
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

        /// <summary>
        /// Taken together, the rules on these three properties require one of two inputs:
        /// LocalFilename, or LocalDirectory together with LocalDirectoryFilter.
        /// </summary>
        string
            /// <summary>
            /// Local directory for uploading files from. Required if <see cref="LocalDirectoryFilter"/> is set.
            /// </summary>
            LocalDirectory { get; set; }

        string
            /// <summary>
            /// Filter on the local directory for uploading files from. Required if <see cref="LocalFilename"/> is missing.
            /// </summary>
            LocalDirectoryFilter { get; set; }

        string
            /// <summary>
            /// (Optional) Local directory filename. Required if <see cref="LocalDirectory"/> is missing.
            /// </summary>
            LocalFilename { get; set; }

        string
            /// <summary>
            /// (Optional) Remote directory filename.
            /// </summary>
            RemoteFilename { get; set; }

        /// <summary>
        /// This is documented to apply only in test mode, so it is meant to be set together with
        /// IsTest.
        /// </summary>
        string
            /// <summary>
            /// THIS IS A TEST FUNCTION and only exists for TEST mode. This will override the DRAVARIO host server that connects to.
            /// </summary>
            TestHost { get; set; }

        /// <summary>
        /// FailOnAnyError and HasPasswordChanged carry no description here. The download interface
        /// documents members of the same names.
        /// </summary>
        bool
            FailOnAnyError { get; set; }

        bool
            HasPasswordChanged { get; }

        uint
            /// <summary>
            /// Result Status Code.
            /// </summary>
            ResultCode { get; }

        string
            /// <summary>
            /// List of Success Uploaded Files. Delimited by linebreaks.
            /// </summary>
            UploadedFileList { get; }

        string
            /// <summary>
            /// List of Error Uploaded Files. Delimited by linebreaks.
            /// </summary>
            ErrorFileList { get; }

        /// <summary>
        /// On this COM interface the bool return is marshalled as VARIANT_BOOL by default, while
        /// UploadAllFiles returns a plain int.
        /// </summary>
        bool
            UploadFile ( ) ;

        int
            UploadAllFiles ( ) ;
    }

}
