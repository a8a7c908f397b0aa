/*
 * Declares the COM face of a freight rating service. It carries the inherited status members,
 * credential and product settings, ship-from, ship-to and payer address blocks, billing option
 * fields, a commodity list, and read-only rate results. Because the slots follow declaration
 * order, inserting or reordering members changes the layout for already compiled clients that use
 * the same Guid. New members belong at the end.
 */
using System;
using System.Runtime.InteropServices;

namespace Brirero.Parcel.UPSLib.COM
{

    /// <summary>
    /// COM interface of UPSFreightRateService (UPS Ground Freight Pricing rates). A dual interface
    /// takes its vtable slots from the order members are declared in.
    /// </summary>
    [
        Guid( "24E32F58-19DC-4BE3-A5D9-3397C3636BB2" ),
        ComVisible( true ),
        InterfaceType( ComInterfaceType.InterfaceIsDual )
    ]
    public interface
        IUPSFreightRateService
        : IExtensionLib
    {
        /// <summary>
        /// The members of IExtensionLib, redeclared so COM clients can call them here.
        /// </summary>
        new string ExtLibVer { get; }
        /// <summary>
        /// These use new, so an implementing class must satisfy both these and IExtensionLib's.
        /// Public members with the same signature cover both. ResultCode, typed uint here, needs
        /// its own implementation.
        /// </summary>
        new bool HasError { get; }
        new int ErrorCount { get; }
        new bool HasAlert { get; }
        new int AlertCount { get; }
        new string ResultString { get; }
        new bool IsTest { get; set; }
        new string TransactionLog { get; }
        new string GetErrorString ( int errorindex );
        new string GetAlertString ( int alertindex );
        new void Reset ( ) ;
        new void Dispose ( ) ;

        /// <summary>
        /// Result Status Code, exported to COM as an unsigned 32-bit integer.
        /// </summary>
        new uint ResultCode { get; }

        /// <summary>
        /// Read-only: a COM client can read it but not set it.
        /// </summary>
        string LastTransactionID { get; }
        string CustomerContext { get; set; }
        string AccountUsername { get; set; }
        string AccountPassword { get; set; }
        string AccountAccessLicenseNumber { get; set; }
        string CustomerAccountNumber { get; set; }
        string AccessToken { get; set; }
        string CertProductID { get; set; }
        string CertProductVersion { get; set; }

        /// <summary>
        /// The ship-from and ship-to blocks have the same eleven fields. The payer block below
        /// drops phone and email and adds PayerShipperNumber.
        /// </summary>
        string ShipFromName { get; set; }
        string ShipFromAttention { get; set; }
        string ShipFromAddress1 { get; set; }
        string ShipFromAddress2 { get; set; }
        string ShipFromAddress3 { get; set; }
        string ShipFromCity { get; set; }
        string ShipFromStateProv { get; set; }
        string ShipFromCountry { get; set; }
        string ShipFromPostalCode { get; set; }
        string ShipFromPhone { get; set; }
        string ShipFromEmail { get; set; }

        string ShipToName { get; set; }
        string ShipToAttention { get; set; }
        string ShipToAddress1 { get; set; }
        string ShipToAddress2 { get; set; }
        string ShipToAddress3 { get; set; }
        string ShipToCity { get; set; }
        string ShipToStateProv { get; set; }
        string ShipToCountry { get; set; }
        string ShipToPostalCode { get; set; }
        string ShipToPhone { get; set; }
        string ShipToEmail { get; set; }

        /// <summary>
        /// The billing option is given as a code and a description pair.
        /// </summary>
        string BillingOptionCode { get; set; }
        string BillingOptionDescription { get; set; }

        string PayerName { get; set; }
        string PayerAttention { get; set; }
        string PayerAddress1 { get; set; }
        string PayerAddress2 { get; set; }
        string PayerAddress3 { get; set; }
        string PayerCity { get; set; }
        string PayerStateProv { get; set; }
        string PayerCountry { get; set; }
        string PayerPostalCode { get; set; }
        string PayerShipperNumber { get; set; }

        /// <summary>
        /// Read-only. Through this interface, only AddCommodity and ClearCommodities can change the
        /// list behind it.
        /// </summary>
        int CommodityCount { get; }
        /// <summary>
        /// AlternateRateCode pairs with this flag.
        /// </summary>
        bool UseAlternateRate { get; set; }
        string AlternateRateCode { get; set; }
        /// <summary>
        /// Outputs only; none of them has a setter.
        /// </summary>
        string ResponseCode { get; }
        string RateValue { get; }
        string TotalShipmentCharge { get; }

        /// <summary>
        /// All twelve values are passed as strings, so numbers arrive as text. The parameter names
        /// also go into the type library, so named-argument COM callers depend on them.
        /// </summary>
        bool AddCommodity ( string NumberOfPieces, string Description, string FreightClass,
            string DimUOM, string DimLength, string DimWidth, string DimHeight,
            string PackagingTypeCode, string PackagingTypeDesc,
            string WeightCode, string WeightCodeDesc, string WeightValue ) ;
        void ClearCommodities ( ) ;
        /// <summary>
        /// Returns bool. The error and alert members inherited above give COM clients access to any
        /// listed details.
        /// </summary>
        bool RateGFP ( ) ;
    }

}
