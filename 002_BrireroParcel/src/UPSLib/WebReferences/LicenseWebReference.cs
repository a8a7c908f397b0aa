// SOAP client proxy of the UPS License web service, in the shape wsdl.exe gives it, with only the
// types and members UPSLicenseService uses.
using System;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace Brirero.Parcel.UPSLib.LicenseWebReference
{
	/// <summary>
	/// Holds the XML namespaces of the License, Common and UPSS schemas. The request and response
	/// types below take theirs from here, and a wrong value leaves their elements unbound.
	/// </summary>
	internal static class Ns
	{
		public const string License = "http://www.ups.com/XMLSchema/XOLTWS/License/v1.0";
		public const string Common = "http://www.ups.com/XMLSchema/XOLTWS/Common/v1.0";
		public const string UPSS = "http://www.ups.com/XMLSchema/XOLTWS/UPSS/v1.0";
	}

	[WebServiceBinding(Name = "License_Binding", Namespace = "http://www.ups.com/WSDL/XOLTWS/License/v1.0")]
	public partial class LicenseService : SoapHttpClientProtocol
	{
		/// <summary>
		/// Referenced by name from the SoapHeader attributes of both operations below, so it is
		/// sent with each of them.
		/// </summary>
		public UPSSecurity UPSSecurityValue { get; set; }

		[SoapHeader("UPSSecurityValue")]
		[SoapDocumentMethod("http://onlinetools.ups.com/webservices/LicenseBinding/v1.0", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
		[return: XmlElement("AccessLicenseAgreementResponse", Namespace = Ns.License)]
		public AccessLicenseAgreementResponse AccessLicenseAgreement([XmlElement(Namespace = Ns.License)] AccessLicenseAgreementRequest AccessLicenseAgreementRequest)
		{
			// The request object becomes the whole SOAP body in the bare literal style. Invoke's
			// result element 0 is the deserialized AccessLicenseAgreementResponse.
			return (AccessLicenseAgreementResponse)Invoke("AccessLicenseAgreement", new object[] { AccessLicenseAgreementRequest })[0];
		}

		[SoapHeader("UPSSecurityValue")]
		[SoapDocumentMethod("http://onlinetools.ups.com/webservices/LicenseBinding/v1.0", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
		[return: XmlElement("AccessLicenseResponse", Namespace = Ns.License)]
		public AccessLicenseResponse AccessLicense([XmlElement(Namespace = Ns.License)] AccessLicenseRequest AccessLicenseRequest)
		{
			// Same path as above: one bare request in, element 0 of the result cast to
			// AccessLicenseResponse.
			return (AccessLicenseResponse)Invoke("AccessLicense", new object[] { AccessLicenseRequest })[0];
		}
	}

	[XmlType(AnonymousType = true, Namespace = Ns.UPSS)]
	[XmlRoot(Namespace = Ns.UPSS, IsNullable = false)]
	public partial class UPSSecurity : SoapHeader
	{
		/// <summary>
		/// This header carries only a username token, while the FreightRate and Registration
		/// headers also have a ServiceAccessToken holding an AccessLicenseNumber.
		/// </summary>
		public UPSSecurityUsernameToken UsernameToken { get; set; }
	}

	[XmlType(AnonymousType = true, Namespace = Ns.UPSS)]
	public partial class UPSSecurityUsernameToken
	{
		public string Username { get; set; }
		public string Password { get; set; }
	}

	[XmlType(Namespace = Ns.Common)]
	public partial class RequestType
	{
		/// <summary>
		/// Each option is written as its own RequestOption element. A null array writes none.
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

	[XmlType(Namespace = Ns.License)]
	public partial class UPSAPIType
	{
		public string ToolID { get; set; }
		public string ToolVersion { get; set; }
	}

	[XmlType(AnonymousType = true, Namespace = Ns.License)]
	public partial class AccessLicenseAgreementRequest
	{
		[XmlElement(Namespace = Ns.Common)]
		public RequestType Request { get; set; }
		/// <summary>
		/// Each UPSAPIType entry is written as a separate UPSAPI element with ToolID and
		/// ToolVersion inside.
		/// </summary>
		[XmlElement("UPSAPI")]
		public UPSAPIType[] UPSAPI { get; set; }
		public string DeveloperLicenseNumber { get; set; }
		public AgreeRequestLicenseProfileType AccessLicenseProfile { get; set; }
	}

	[XmlType(Namespace = Ns.License)]
	public partial class AgreeRequestLicenseProfileType
	{
		public string CountryCode { get; set; }
		public string LanguageCode { get; set; }
	}

	[XmlType(AnonymousType = true, Namespace = Ns.License)]
	public partial class AccessLicenseAgreementResponse
	{
		public string AccessLicenseText { get; set; }
	}

	[XmlType(AnonymousType = true, Namespace = Ns.License)]
	public partial class AccessLicenseRequest
	{
		[XmlElement(Namespace = Ns.Common)]
		public RequestType Request { get; set; }
		public string CompanyName { get; set; }
		/// <summary>
		/// Typed as object, but XmlSerializer only knows LicenseRequestAddressType for it and
		/// writes it as an Address element. Any other runtime type makes serialization fail, and a
		/// null writes no Address.
		/// </summary>
		[XmlElement("Address", typeof(LicenseRequestAddressType))]
		public object Item { get; set; }
		public LicenseRequestContactType PrimaryContact { get; set; }
		public string CompanyURL { get; set; }
		public string ShipperNumber { get; set; }
		public string DeveloperLicenseNumber { get; set; }
		public LicenseRequestProfileType AccessLicenseProfile { get; set; }
		public LicenseRequestClientSoftwareProfileType ClientSoftwareProfile { get; set; }
		[XmlElement("UPSAPI")]
		public UPSAPIType[] UPSAPI { get; set; }
	}

	[XmlType(Namespace = Ns.License)]
	public partial class LicenseRequestAddressType
	{
		public string AddressLine1 { get; set; }
		public string City { get; set; }
		public string StateProvinceCode { get; set; }
		public string PostalCode { get; set; }
		public string CountryCode { get; set; }
	}

	[XmlType(Namespace = Ns.License)]
	public partial class LicenseRequestContactType
	{
		public string Name { get; set; }
		public string Title { get; set; }
		public string EMailAddress { get; set; }
		public string PhoneNumber { get; set; }
		public string FaxNumber { get; set; }
	}

	[XmlType(Namespace = Ns.License)]
	public partial class LicenseRequestProfileType
	{
		public string CountryCode { get; set; }
		public string LanguageCode { get; set; }
		/// <summary>
		/// Has the same name and string type as AccessLicenseAgreementResponse.AccessLicenseText,
		/// so the received agreement text can be passed in unchanged.
		/// </summary>
		public string AccessLicenseText { get; set; }
	}

	[XmlType(Namespace = Ns.License)]
	public partial class LicenseRequestClientSoftwareProfileType
	{
		public string SoftwareInstaller { get; set; }
		public string SoftwareProductName { get; set; }
		public string SoftwareProvider { get; set; }
		public string SoftwareVersionNumber { get; set; }
	}

	[XmlType(AnonymousType = true, Namespace = Ns.License)]
	public partial class AccessLicenseResponse
	{
		/// <summary>
		/// The only value read from this response. It has the same name as the AccessLicenseNumber
		/// that the other proxies put into their ServiceAccessToken header.
		/// </summary>
		public string AccessLicenseNumber { get; set; }
	}
}
