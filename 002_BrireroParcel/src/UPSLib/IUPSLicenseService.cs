using System;
using System.Runtime.InteropServices;

namespace Brirero.Parcel.UPSLib
{
	/// <summary>
	/// COM interface of UPSLicenseService. It lives beside the class (not in UPSLib.COM) because
	/// UPSLicenseService.cs names it without a using, and it does not derive from IExtensionLib:
	/// the class keeps its own result state.
	/// </summary>
	[Guid("8B54A549-3875-4507-8303-CB31CBEFBAB1")]
	[ComVisible(true)]
	[InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IUPSLicenseService
	{
		bool IsTest { get; set; }
		bool HasError { get; }
		string Error { get; }
		string ResultString { get; }
		string TransactionLog { get; }

		string DeveloperUsername { get; set; }
		string DeveloperPassword { get; set; }
		string DeveloperKey { get; set; }

		string CustomerCompanyName { get; set; }
		string CustomerCompanyURL { get; set; }
		string CustomerName { get; set; }
		string CustomerEmail { get; set; }
		string CustomerTitle { get; set; }
		string CustomerPhone { get; set; }
		string CustomerFax { get; set; }
		string CustomerAddress1 { get; set; }
		string CustomerCity { get; set; }
		string CustomerStateProv { get; set; }
		string CustomerCountry { get; set; }
		string CustomerPostalCode { get; set; }
		string CustomerShipperNumber { get; set; }

		string APIToolID { get; set; }
		string APIToolVersion { get; set; }
		string SoftwareInstaller { get; set; }
		string SoftwareProviderName { get; set; }
		string SoftwareProductName { get; set; }
		string SoftwareVersion { get; set; }

		/// <summary>The agreement text RequestLicense received; empty before that.</summary>
		string LicenseAgreementText { get; }
		/// <summary>The Access License Number AcceptLicense received; empty before that.</summary>
		string AccessLicenseNumber { get; }

		void Reset();
		/// <summary>Step 1: fetches the licence agreement text.</summary>
		bool RequestLicense();
		/// <summary>Step 2: accepts the agreement of step 1 and obtains the Access License Number.</summary>
		bool AcceptLicense();
		void Dispose();
	}
}
