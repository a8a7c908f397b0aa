using System;
using System.Runtime.InteropServices;

namespace Brirero.Parcel.UPSLib.COM
{
    /// <summary>
    /// COM interface of UPSLib.UPSTrackService. The IExtensionLib members are redeclared with new
    /// so COM clients reach them through this interface too.
    /// </summary>
    [
        Guid( "98030F73-FDC4-4C5D-91E5-AB1EB4A3CA92" ),
        ComVisible( true ),
        InterfaceType( ComInterfaceType.InterfaceIsDual )
    ]
    public interface
        IUPSTrackService
        : IExtensionLib
    {
        new string ExtLibVer { get; }
        new bool HasError { get; }
        new int ErrorCount { get; }
        new bool HasAlert { get; }
        new int AlertCount { get; }
        new string ResultString { get; }
        new bool IsTest { get; set; }
        new string TransactionLog { get; }
        new string GetErrorString ( int errorindex );
        new string GetAlertString ( int alertindex );
        new void Reset ( );
        new void Dispose ( );

        /// <summary>Result Status Code (the ExtensionLibResultCode flags as an unsigned integer).</summary>
        new uint ResultCode { get; }

        string CustomerContext { get; set; }
        string CertProductID { get; set; }
        string CertProductVersion { get; set; }
        /// <summary>OAuth access token sent with each request.</summary>
        string AccessToken { get; set; }
        string TrackingNumber { get; set; }
        string LogoFile { get; set; }
        bool EmbedLogo { get; set; }
        bool AutoGenerateHTML { get; set; }
        string AdditionalProductDetails { get; set; }
        string HTMLReport { get; }
        int ResponsePackageCount { get; }
        string LastTransactionID { get; }

        /// <summary>Requests the tracking results for TrackingNumber.</summary>
        bool RequestTracking ( );
        /// <summary>Shipment summary of the last results as key=value pairs joined with "§".</summary>
        string GetShipmentDetails ( );
        /// <summary>0-based index of the package with this tracking number, or -1.</summary>
        int FindPackageByTrackNum ( string TrackingNumber );
        string GetPackageDetails ( int PackageIndex );
        string GetActivityDetails ( int PackageIndex, int ActivityIndex );
        bool LastResultsToHTMLFile ( string file, bool overwrite = true );
        string TrackingToHTML ( );
    }
}
