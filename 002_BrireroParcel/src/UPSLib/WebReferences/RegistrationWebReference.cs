// SOAP client proxy of the UPS Registration web service, in the shape wsdl.exe gives it, with only
// the types and members UPSRegistrationService uses.
using System;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace Brirero.Parcel.UPSLib.RegistrationWebReference
{
	/// <summary>
	/// Holds the namespaces of the Registration, Common and UPSS schemas. Each type's XmlType
	/// points at one of them, and a mismatch leaves the matching property null on read.
	/// </summary>
	internal static class Ns
	{
		public const string Registration = "http://www.ups.com/XMLSchema/XOLTWS/Registration/v1.0";
		public const string Common = "http://www.ups.com/XMLSchema/XOLTWS/Common/v1.0";
		public const string UPSS = "http://www.ups.com/XMLSchema/XOLTWS/UPSS/v1.0";
	}

	[WebServiceBinding(Name = "RegisterMgrAcct_Binding", Namespace = "http://www.ups.com/WSDL/XOLTWS/Registration/v1.0")]
	public partial class RegisterMgrAcctService : SoapHttpClientProtocol
	{
		/// <summary>
		/// Both operations below name this property in their SoapHeader attribute, so whatever it
		/// holds is sent with either call.
		/// </summary>
		public UPSSecurity UPSSecurityValue { get; set; }

		[SoapHeader("UPSSecurityValue")]
		[SoapDocumentMethod("http://onlinetools.ups.com/webservices/RegistrationBinding/v1.0", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
		[return: XmlElement("RegisterResponse", Namespace = Ns.Registration)]
		public RegisterResponse ProcessRegister([XmlElement(Namespace = Ns.Registration)] RegisterRequest RegisterRequest)
		{
			// Invoke serializes the single bare request as the body. Element 0 of its result is
			// the RegisterResponse.
			return (RegisterResponse)Invoke("ProcessRegister", new object[] { RegisterRequest })[0];
		}

		[SoapHeader("UPSSecurityValue")]
		[SoapDocumentMethod("http://onlinetools.ups.com/webservices/RegistrationBinding/v1.0", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
		[return: XmlElement("ManageAccountResponse", Namespace = Ns.Registration)]
		public ManageAccountResponse ProcessManageAccount([XmlElement(Namespace = Ns.Registration)] ManageAccountRequest ManageAccountRequest)
		{
			// Same shape as ProcessRegister, for the manage-account operation.
			return (ManageAccountResponse)Invoke("ProcessManageAccount", new object[] { ManageAccountRequest })[0];
		}
	}

	[XmlType(AnonymousType = true, Namespace = Ns.UPSS)]
	[XmlRoot(Namespace = Ns.UPSS, IsNullable = false)]
	public partial class UPSSecurity : SoapHeader
	{
		/// <summary>
		/// The header can carry both a username token and an access license token. Each is a
		/// separate element inside UPSSecurity.
		/// </summary>
		public UPSSecurityUsernameToken UsernameToken { get; set; }
		public UPSSecurityServiceAccessToken ServiceAccessToken { get; set; }
	}

	[XmlType(AnonymousType = true, Namespace = Ns.UPSS)]
	public partial class UPSSecurityUsernameToken
	{
		public string Username { get; set; }
		public string Password { get; set; }
	}

	[XmlType(AnonymousType = true, Namespace = Ns.UPSS)]
	public partial class UPSSecurityServiceAccessToken
	{
		public string AccessLicenseNumber { get; set; }
	}

	[XmlType(Namespace = Ns.Common)]
	public partial class RequestType
	{
		/// <summary>
		/// The array is flattened into repeated RequestOption elements, with no wrapper element.
		/// </summary>
		[XmlElement("RequestOption")]
		public string[] RequestOption { get; set; }
		public TransactionReferenceType TransactionReference { get; set; }
	}

	[XmlType(Namespace = Ns.Common)]
	public partial class TransactionReferenceType
	{
		public string CustomerContext { get; set; }
	}

	[XmlType(Namespace = Ns.Common)]
	public partial class ResponseType
	{
		public CodeDescriptionType ResponseStatus { get; set; }
		[XmlElement("Alert")]
		public CodeDescriptionType[] Alert { get; set; }
	}

	[XmlType(Namespace = Ns.Common)]
	public partial class CodeDescriptionType
	{
		public string Code { get; set; }
		public string Description { get; set; }
	}

	[XmlType(Namespace = Ns.Registration)]
	public partial class RegCodeDescriptionType
	{
		/// <summary>
		/// RegCodeDescriptionType has the same shape as CodeDescriptionType but lives in the
		/// Registration namespace. ShipperAccountStatus elements bind only to this one.
		/// </summary>
		public string Code { get; set; }
		public string Description { get; set; }
	}

	[XmlType(Namespace = Ns.Registration)]
	public partial class AddressType
	{
		/// <summary>
		/// Each address line becomes its own AddressLine element.
		/// </summary>
		[XmlElement("AddressLine")]
		public string[] AddressLine { get; set; }
		public string City { get; set; }
		public string StateProvinceCode { get; set; }
		public string PostalCode { get; set; }
		public string CountryCode { get; set; }
	}

	[XmlType(Namespace = Ns.Registration)]
	public partial class InvoiceInfoType
	{
		public string InvoiceNumber { get; set; }
		/// <summary>
		/// Date and amount are plain strings, so their format is entirely up to the caller.
		/// </summary>
		public string InvoiceDate { get; set; }
		public string CurrencyCode { get; set; }
		public string InvoiceAmount { get; set; }
		public string ControlID { get; set; }
	}

	[XmlType(Namespace = Ns.Registration)]
	public partial class ShipperAccountType
	{
		public string AccountName { get; set; }
		public string AccountNumber { get; set; }
		public string PostalCode { get; set; }
		public string CountryCode { get; set; }
		/// <summary>
		/// Nested inside ShipperAccount. A null here omits the InvoiceInfo element.
		/// </summary>
		public InvoiceInfoType InvoiceInfo { get; set; }
	}

	[XmlType(AnonymousType = true, Namespace = Ns.Registration)]
	public partial class RegisterRequest
	{
		[XmlElement(Namespace = Ns.Common)]
		public RequestType Request { get; set; }
		/// <summary>
		/// The body carries its own Username and Password, apart from the UsernameToken in the
		/// UPSSecurity header.
		/// </summary>
		public string Username { get; set; }
		public string Password { get; set; }
		public string CompanyName { get; set; }
		public string CustomerName { get; set; }
		public string Title { get; set; }
		public AddressType Address { get; set; }
		public string PhoneNumber { get; set; }
		public string PhoneExtension { get; set; }
		public string EmailAddress { get; set; }
		public string NotificationCode { get; set; }
		public ShipperAccountType ShipperAccount { get; set; }
		/// <summary>
		/// XmlSerializer omits a null string element. Any non-null value, even an empty one, writes
		/// the SuggestUsernameIndicator element.
		/// </summary>
		public string SuggestUsernameIndicator { get; set; }
		public string DeviceIdentity { get; set; }
		public string EndUserIPAddress { get; set; }
	}

	[XmlType(AnonymousType = true, Namespace = Ns.Registration)]
	public partial class RegisterResponse
	{
		[XmlElement(Namespace = Ns.Common)]
		public ResponseType Response { get; set; }
		/// <summary>
		/// Repeated status entries are read in document order. The array is null when none arrive.
		/// </summary>
		[XmlElement("ShipperAccountStatus")]
		public RegCodeDescriptionType[] ShipperAccountStatus { get; set; }
		[XmlElement("Disclaimer")]
		public string[] Disclaimer { get; set; }
	}

	[XmlType(AnonymousType = true, Namespace = Ns.Registration)]
	public partial class ManageAccountRequest
	{
		[XmlElement(Namespace = Ns.Common)]
		public RequestType Request { get; set; }
		/// <summary>
		/// A string like the other fields. Null leaves the element out of the request.
		/// </summary>
		public string AccountStatusCheckRequired { get; set; }
	}

	[XmlType(AnonymousType = true, Namespace = Ns.Registration)]
	public partial class ManageAccountResponse
	{
		[XmlElement(Namespace = Ns.Common)]
		public ResponseType Response { get; set; }
		/// <summary>
		/// Uses the same status and disclaimer shape as RegisterResponse.
		/// </summary>
		[XmlElement("ShipperAccountStatus")]
		public RegCodeDescriptionType[] ShipperAccountStatus { get; set; }
		[XmlElement("Disclaimer")]
		public string[] Disclaimer { get; set; }
	}
}
