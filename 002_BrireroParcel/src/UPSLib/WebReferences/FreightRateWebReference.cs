/*
 * A SOAP client for the UPS FreightRate service, together with the XML-serializable types of its
 * request and response. ProcessFreightRate hands one FreightRateRequest to
 * SoapHttpClientProtocol.Invoke. Because the binding is literal and bare, that object itself
 * becomes the body element, and the UPSSecurity object in UPSSecurityValue goes out as a SOAP
 * header on the same call. Each type's XmlType namespace comes from the Xmlns constants.
 * XmlSerializer matches elements by name and namespace together, so these attributes decide
 * whether an element is read into a property or skipped.
 */
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

// Client proxy for the UPS FreightRate SOAP service (wsdl.exe "Web Reference" style), with only the
// types and members UPSFreightRateService uses.
namespace Brirero.Parcel.UPSLib.FreightRateWebReference
{
    /// <summary>
    /// Holds three XML namespace names. An element whose namespace differs from the one its
    /// property expects is not bound, and that property stays null.
    /// </summary>
    internal static class Xmlns
    {
        public const string FreightRate = "http://www.ups.com/XMLSchema/XOLTWS/FreightRate/v1.0";
        public const string Common = "http://www.ups.com/XMLSchema/XOLTWS/Common/v1.0";
        public const string UPSS = "http://www.ups.com/XMLSchema/XOLTWS/UPSS/v1.0";
    }

    [WebServiceBinding(Name = "FreightRateBinding", Namespace = "http://www.ups.com/WSDL/XOLTWS/FreightRate/v1.0")]
    public partial class FreightRateService : SoapHttpClientProtocol
    {
        /// <summary>
        /// The SoapHeader attribute below refers to this field by its name as a string, so renaming
        /// the field means changing that string too.
        /// </summary>
        public UPSSecurity UPSSecurityValue;

        /// <summary>
        /// This attribute attaches the UPSSecurityValue member as a header on this operation.
        /// </summary>
        [SoapHeader("UPSSecurityValue")]
        [SoapDocumentMethod("http://onlinetools.ups.com/webservices/FreightRateBinding/v1.0", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("FreightRateResponse", Namespace = Xmlns.FreightRate)]
        public FreightRateResponse ProcessFreightRate([XmlElement(Namespace = Xmlns.FreightRate)] FreightRateRequest FreightRateRequest)
        {
            // Invoke returns the deserialized out values as an array. With a single bare return
            // value, element 0 is the whole response body element, cast back to
            // FreightRateResponse.
            object[] results = this.Invoke("ProcessFreightRate", new object[] { FreightRateRequest });
            return (FreightRateResponse)results[0];
        }
    }

    [XmlType(AnonymousType = true, Namespace = Xmlns.UPSS)]
    [XmlRoot(Namespace = Xmlns.UPSS, IsNullable = false)]
    public partial class UPSSecurity : SoapHeader
    {
        public UPSSecurityUsernameToken UsernameToken { get; set; }
        public UPSSecurityServiceAccessToken ServiceAccessToken { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = Xmlns.UPSS)]
    public partial class UPSSecurityUsernameToken
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = Xmlns.UPSS)]
    public partial class UPSSecurityServiceAccessToken
    {
        public string AccessLicenseNumber { get; set; }
    }

    [XmlType(Namespace = Xmlns.Common)]
    public partial class RequestType
    {
        /// <summary>
        /// A named XmlElement on an array writes each item as its own RequestOption element, with
        /// no wrapping element. A null array writes none.
        /// </summary>
        [XmlElement("RequestOption")]
        public string[] RequestOption { get; set; }
        public TransactionReferenceType TransactionReference { get; set; }
    }

    [XmlType(Namespace = Xmlns.Common)]
    public partial class TransactionReferenceType
    {
        public string CustomerContext { get; set; }
    }

    [XmlType(Namespace = Xmlns.Common)]
    public partial class ResponseType
    {
        public CodeDescriptionType ResponseStatus { get; set; }
        [XmlElement("Alert")]
        public CodeDescriptionType[] Alert { get; set; }
    }

    [XmlType(Namespace = Xmlns.Common)]
    public partial class CodeDescriptionType
    {
        public string Code { get; set; }
        public string Description { get; set; }
    }

    [XmlType(Namespace = Xmlns.FreightRate)]
    public partial class FreightRateRequest
    {
        /// <summary>
        /// Only Request uses the Common namespace. The sibling properties fall back to the
        /// FreightRate namespace of their class.
        /// </summary>
        [XmlElement(Namespace = Xmlns.Common)]
        public RequestType Request { get; set; }
        public ShipFromType ShipFrom { get; set; }
        public ShipToType ShipTo { get; set; }
        public PaymentInformationType PaymentInformation { get; set; }
        public RateCodeDescriptionType Service { get; set; }
        /// <summary>
        /// Serialized under the element name HandlingUnitTwo, taken from the property name.
        /// </summary>
        public HandlingUnitType HandlingUnitTwo { get; set; }
        /// <summary>
        /// Each commodity becomes a separate Commodity element, in array order.
        /// </summary>
        [XmlElement("Commodity")]
        public CommodityType[] Commodity { get; set; }
        public RateCodeDescriptionType AlternateRateOptions { get; set; }
    }

    [XmlType(Namespace = Xmlns.FreightRate)]
    public partial class ShipFromType
    {
        public string Name { get; set; }
        public string AttentionName { get; set; }
        public AddressType Address { get; set; }
    }

    [XmlType(Namespace = Xmlns.FreightRate)]
    public partial class ShipToType
    {
        public string Name { get; set; }
        public string AttentionName { get; set; }
        public AddressType Address { get; set; }
    }

    [XmlType(Namespace = Xmlns.FreightRate)]
    public partial class AddressType
    {
        /// <summary>
        /// AddressLine repeats once per array item. For example, two lines give two AddressLine
        /// elements.
        /// </summary>
        [XmlElement("AddressLine")]
        public string[] AddressLine { get; set; }
        public string City { get; set; }
        public string StateProvinceCode { get; set; }
        public string PostalCode { get; set; }
        public string CountryCode { get; set; }
    }

    [XmlType(Namespace = Xmlns.FreightRate)]
    public partial class PaymentInformationType
    {
        public PayerType Payer { get; set; }
        public RateCodeDescriptionType ShipmentBillingOption { get; set; }
    }

    [XmlType(Namespace = Xmlns.FreightRate)]
    public partial class PayerType
    {
        public string Name { get; set; }
        public string AttentionName { get; set; }
        public string ShipperNumber { get; set; }
        public AddressType Address { get; set; }
    }

    [XmlType(Namespace = Xmlns.FreightRate)]
    public partial class RateCodeDescriptionType
    {
        public string Code { get; set; }
        public string Description { get; set; }
    }

    [XmlType(Namespace = Xmlns.FreightRate)]
    public partial class CommodityType
    {
        public string Description { get; set; }
        public WeightType Weight { get; set; }
        /// <summary>
        /// Counts, weights and freight class travel as text. The serializer checks no number
        /// format, so the caller formats them.
        /// </summary>
        public string NumberOfPieces { get; set; }
        public RateCodeDescriptionType PackagingType { get; set; }
        public string FreightClass { get; set; }
    }

    [XmlType(Namespace = Xmlns.FreightRate)]
    public partial class WeightType
    {
        public UnitOfMeasurementType UnitOfMeasurement { get; set; }
        public string Value { get; set; }
    }

    [XmlType(Namespace = Xmlns.FreightRate)]
    public partial class UnitOfMeasurementType
    {
        public string Code { get; set; }
        public string Description { get; set; }
    }

    [XmlType(Namespace = Xmlns.FreightRate)]
    public partial class HandlingUnitType
    {
        public string Quantity { get; set; }
        public RateCodeDescriptionType Type { get; set; }
    }

    [XmlType(Namespace = Xmlns.FreightRate)]
    public partial class FreightRateResponse
    {
        [XmlElement(Namespace = Xmlns.Common)]
        public ResponseType Response { get; set; }
        /// <summary>
        /// Rate elements are collected in document order. The array stays null when the response
        /// has none.
        /// </summary>
        [XmlElement("Rate")]
        public RateType[] Rate { get; set; }
        public TotalShipmentChargeType TotalShipmentCharge { get; set; }
        /// <summary>
        /// Each alternate rate entry carries its own Rate list, kept apart from the main Rate array
        /// above.
        /// </summary>
        [XmlElement("AlternateRatesResponse")]
        public AlternateRatesResponseType[] AlternateRatesResponse { get; set; }
    }

    [XmlType(Namespace = Xmlns.FreightRate)]
    public partial class RateType
    {
        public RateCodeDescriptionType Type { get; set; }
        public FactorType Factor { get; set; }
    }

    [XmlType(Namespace = Xmlns.FreightRate)]
    public partial class FactorType
    {
        public string Value { get; set; }
        public UnitOfMeasurementType UnitOfMeasurement { get; set; }
    }

    [XmlType(Namespace = Xmlns.FreightRate)]
    public partial class TotalShipmentChargeType
    {
        public string CurrencyCode { get; set; }
        /// <summary>
        /// MonetaryValue is a string as received. Turning it into a number, together with
        /// CurrencyCode, is left to the reader.
        /// </summary>
        public string MonetaryValue { get; set; }
    }

    [XmlType(Namespace = Xmlns.FreightRate)]
    public partial class AlternateRatesResponseType
    {
        public RateCodeDescriptionType AlternateRateType { get; set; }
        [XmlElement("Rate")]
        public RateType[] Rate { get; set; }
    }
}
