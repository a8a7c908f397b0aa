using Brirero.Parcel.UPSLib.OAuth;
using System;
using System.Runtime.InteropServices;

namespace Brirero.Parcel.UPSLib.COM
{
    /// <summary>
    /// COM interface of UPSLib.UPSOAuthProvider: sign in to UPS through the browser, get and refresh
    /// the OAuth token.
    /// </summary>
    [
        Guid( "D1212495-BC85-4AC8-A9FE-4A4C21A0DD71" ),
        ComVisible( true ),
        InterfaceType( ComInterfaceType.InterfaceIsDual )
    ]
    public interface
        IUPSOAuthProvider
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

        /// <summary>
        /// Result Status Code.
        /// </summary>
        new uint ResultCode { get; }

        /// <summary>
        /// Transaction identifier of the last request (the state of the sign-in).
        /// </summary>
        string LastTransactionID { get; }

        bool Initialized { get; }

        string ResponseCode { get; }

        string AdditionalProductDetails { get; set; }

        /// <summary>
        /// True once the sign-in has returned an authorization code.
        /// </summary>
        bool HasAuthCode { get; }

        /// <summary>
        /// The last status message of the sign-in and token requests.
        /// </summary>
        string LastStatusMsg { get; }

        string AuthCode { get; }

        UPSOAuthToken AccessToken { get; }

        UPSOAuthRefreshToken RefreshToken { get; }

        /// <summary>
        /// Signs in through the default browser and waits for the authorization code.
        /// </summary>
        bool UPSOLTAuthorizeClient ( );

        /// <summary>
        /// Trades the authorization code for the access and refresh tokens.
        /// </summary>
        bool UPSOLTGenerateToken ( );

        /// <summary>
        /// Gets a new access token with the refresh token.
        /// </summary>
        bool UPSOLTRefreshToken ( );

        /// <summary>
        /// CODE, STATUS, ISSUEDATE, ISSUETIME, EXPIREDATE or EXPIRETIME of the access token.
        /// </summary>
        string GetTokenDetail ( string field );

        /// <summary>
        /// The fields of GetTokenDetail, and COUNT, of the refresh token.
        /// </summary>
        string GetRefreshDetail ( string field );

        /// <summary>
        /// Sets CODE or STATUS of the access token.
        /// </summary>
        bool SetTokenDetail ( string field, string data );

        /// <summary>
        /// Sets CODE or STATUS of the refresh token.
        /// </summary>
        bool SetRefreshDetail ( string field, string data );
    }
}
