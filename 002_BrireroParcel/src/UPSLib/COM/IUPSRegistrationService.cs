using System;
using System.Runtime.InteropServices;

namespace Brirero.Parcel.UPSLib.COM
{
	/// <summary>
	/// COM interface of UPSRegistrationService. The IExtensionLib members are redeclared with new
	/// so COM clients reach them through this interface.
	/// </summary>
	[Guid("110DC743-16ED-49BC-8964-8A9162F9D228")]
	[ComVisible(true)]
	[InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IUPSRegistrationService : IExtensionLib
	{
		new string ExtLibVer { get; }
		new bool HasError { get; }
		new int ErrorCount { get; }
		new bool HasAlert { get; }
		new int AlertCount { get; }
		new string ResultString { get; }
		new bool IsTest { get; set; }
		new string TransactionLog { get; }
		new string GetErrorString(int errorindex);
		new string GetAlertString(int alertindex);
		new void Reset();
		new void Dispose();

		/// <summary>Result Status Code (the ExtensionLibResultCode bits).</summary>
		new uint ResultCode { get; }
		string LastTransactionID { get; }
		string CustomerContext { get; set; }
		string AccountUsername { get; set; }
		string AccountPassword { get; set; }
		string CustomerAccountNumber { get; set; }
		string AccountAccessLicenseNumber { get; set; }
		string CertProductID { get; set; }
		string CertProductVersion { get; set; }
		string DeviceIDLibraryPath { get; set; }
		bool RequireDeviceID { get; set; }
		string DeviceID { get; set; }
		string DeveloperUsername { get; set; }
		string DeveloperPassword { get; set; }
		string CustomerCompanyName { get; set; }
		string CustomerName { get; set; }
		string CustomerEmail { get; set; }
		string CustomerTitle { get; set; }
		string CustomerPhone { get; set; }
		string CustomerPhoneExt { get; set; }
		string CustomerAddress1 { get; set; }
		string CustomerCity { get; set; }
		string CustomerStateProv { get; set; }
		string CustomerCountry { get; set; }
		string CustomerPostalCode { get; set; }
		string CustomerShipperNumber { get; set; }
		string AccountName { get; set; }
		string InvoiceNumber { get; set; }
		string InvoiceDate { get; set; }
		string InvoiceAmount { get; set; }
		string InvoiceCurrencyCode { get; set; }
		string InvoiceControlID { get; set; }
		string ResponseCode { get; }
		string Disclaimer { get; }

		/// <summary>Creates a UPS online account and links the shipper account to it.</summary>
		bool Register();
		/// <summary>Checks the status of the account named by AccountUsername.</summary>
		bool GetAccountStatus();
	}
}
