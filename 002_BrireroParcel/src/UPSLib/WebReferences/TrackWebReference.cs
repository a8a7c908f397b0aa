/*
 * A SOAP client for the UPS Track v2.0 service, with the XML types of its request and response.
 * ProcessTrack sends a TrackRequest as the whole body and casts the first Invoke result to
 * TrackResponse. Unlike the other proxies, this one declares no SOAP header. A second partial part
 * instead overrides GetWebRequest, so each HTTP request the proxy creates gets a bearer
 * Authorization header when Token is set. The response nests shipments, then packages, then
 * activities, with every value kept as a string.
 */
using System;
using System.Net;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

// Client proxy of the UPS Track web service (XOLTWS Track v2.0), in the shape wsdl.exe generates,
// holding only the types and members that UPSTrackService uses.
namespace Brirero.Parcel.UPSLib.TrackWebReference
{
    /// <summary>
    /// Only the Track and Common namespaces are needed, because no UPSS security header is
    /// declared.
    /// </summary>
    internal static class TrackNamespaces
    {
        public const string Track = "http://www.ups.com/XMLSchema/XOLTWS/Track/v2.0";
        public const string Common = "http://www.ups.com/XMLSchema/XOLTWS/Common/v1.0";
    }

    [WebServiceBinding(Name = "TrackBinding", Namespace = "http://www.ups.com/WSDL/XOLTWS/Track/v2.0")]
    public partial class TrackService : SoapHttpClientProtocol
    {
        /// <summary>
        /// No SoapHeader attribute is present here, so authentication rides only on the HTTP header
        /// added in GetWebRequest.
        /// </summary>
        [SoapDocumentMethod("http://onlinetools.ups.com/webservices/TrackBinding/v2.0", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("TrackResponse", Namespace = TrackNamespaces.Track)]
        public TrackResponse ProcessTrack([XmlElement(Namespace = TrackNamespaces.Track)] TrackRequest TrackRequest)
        {
            // With a bare literal binding, element 0 of the result is the deserialized
            // TrackResponse body.
            object[] results = this.Invoke("ProcessTrack", new object[] { TrackRequest });
            return (TrackResponse)results[0];
        }
    }

    /// <summary>
    /// Not generated: the service takes an OAuth access token, sent as an HTTP bearer header.
    /// </summary>
    public partial class TrackService
    {
        /// <summary>
        /// Token is read each time a request is created, so a new value applies from the next call
        /// on.
        /// </summary>
        public string Token { get; set; }

        protected override WebRequest GetWebRequest(Uri uri)
        {
            // The base implementation builds the request for the given Uri. The header is added
            // afterwards, so it is not replaced.
            WebRequest request = base.GetWebRequest(uri);
            // A null Token sends no Authorization header. An empty string still sends the text
            // Bearer followed by a space.
            if (this.Token != null)
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + this.Token;
            return request;
        }
    }

    [XmlType(AnonymousType = true, Namespace = TrackNamespaces.Track)]
    [XmlRoot(Namespace = TrackNamespaces.Track, IsNullable = false)]
    public class TrackRequest
    {
        [XmlElement(Namespace = TrackNamespaces.Common)]
        public RequestType Request { get; set; }
        public string InquiryNumber { get; set; }
    }

    [XmlType(Namespace = TrackNamespaces.Common)]
    public class RequestType
    {
        [XmlElement("RequestOption")]
        public string[] RequestOption { get; set; }
        public TransactionReferenceType TransactionReference { get; set; }
    }

    [XmlType(Namespace = TrackNamespaces.Common)]
    public class TransactionReferenceType
    {
        public string CustomerContext { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = TrackNamespaces.Track)]
    [XmlRoot(Namespace = TrackNamespaces.Track, IsNullable = false)]
    public class TrackResponse
    {
        [XmlElement(Namespace = TrackNamespaces.Common)]
        public ResponseType Response { get; set; }
        [XmlElement("Shipment")]
        public ShipmentType[] Shipment { get; set; }
        public string Disclaimer { get; set; }
    }

    [XmlType(Namespace = TrackNamespaces.Common)]
    public class ResponseType
    {
        public CodeDescriptionType ResponseStatus { get; set; }
        [XmlElement("Alert")]
        public CodeDescriptionType[] Alert { get; set; }
    }

    [XmlType(Namespace = TrackNamespaces.Common)]
    public class CodeDescriptionType
    {
        public string Code { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Shares the XML type name CodeDescriptionType with the Common class, but in the Track
    /// namespace. The C# name differs only because two classes cannot share a name in one
    /// namespace.
    /// </summary>
    [XmlType(TypeName = "CodeDescriptionType", Namespace = TrackNamespaces.Track)]
    public class CodeDescriptionType1
    {
        public string Code { get; set; }
        public string Description { get; set; }
    }

    [XmlType(Namespace = TrackNamespaces.Track)]
    public class ShipmentType
    {
        /// <summary>
        /// The inquiry number arrives wrapped, and its text is in Value.
        /// </summary>
        public CodeDescriptionValueType InquiryNumber { get; set; }
        public string ShipperNumber { get; set; }
        /// <summary>
        /// Each address of the shipment appears as a separate ShipmentAddress element, with its
        /// kind given in Type.
        /// </summary>
        [XmlElement("ShipmentAddress")]
        public ShipmentAddressType[] ShipmentAddress { get; set; }
        public WeightType ShipmentWeight { get; set; }
        public CodeDescriptionType1 Service { get; set; }
        [XmlElement("ReferenceNumber")]
        public ReferenceNumberType[] ReferenceNumber { get; set; }
        /// <summary>
        /// PickupDate is kept as the text UPS sends, and nothing here parses it.
        /// </summary>
        public string PickupDate { get; set; }
        [XmlElement("Package")]
        public PackageType[] Package { get; set; }
    }

    [XmlType(Namespace = TrackNamespaces.Track)]
    public class CodeDescriptionValueType
    {
        public string Value { get; set; }
    }

    [XmlType(Namespace = TrackNamespaces.Track)]
    public class ShipmentAddressType
    {
        public CodeDescriptionType1 Type { get; set; }
        public AddressType Address { get; set; }
    }

    [XmlType(Namespace = TrackNamespaces.Track)]
    public class AddressType
    {
        [XmlElement("AddressLine")]
        public string[] AddressLine { get; set; }
        public string City { get; set; }
        public string StateProvinceCode { get; set; }
        public string PostalCode { get; set; }
        public string CountryCode { get; set; }
    }

    [XmlType(Namespace = TrackNamespaces.Track)]
    public class WeightType
    {
        public CodeDescriptionType1 UnitOfMeasurement { get; set; }
        /// <summary>
        /// The weight is text, with its unit in the sibling UnitOfMeasurement.
        /// </summary>
        public string Weight { get; set; }
    }

    [XmlType(Namespace = TrackNamespaces.Track)]
    public class ReferenceNumberType
    {
        public string Value { get; set; }
    }

    [XmlType(Namespace = TrackNamespaces.Track)]
    public class PackageType
    {
        public string TrackingNumber { get; set; }
        /// <summary>
        /// Activities are kept in the order the response lists them. The array is null when there
        /// are none.
        /// </summary>
        [XmlElement("Activity")]
        public ActivityType[] Activity { get; set; }
        [XmlElement("Message")]
        public CodeDescriptionType1[] Message { get; set; }
        public WeightType PackageWeight { get; set; }
        [XmlElement("ReferenceNumber")]
        public ReferenceNumberType[] ReferenceNumber { get; set; }
    }

    [XmlType(Namespace = TrackNamespaces.Track)]
    public class ActivityType
    {
        public ActivityLocationType ActivityLocation { get; set; }
        public StatusType Status { get; set; }
        /// <summary>
        /// Date and Time are separate strings, and combining them into one moment is left to the
        /// reader.
        /// </summary>
        public string Date { get; set; }
        public string Time { get; set; }
        [XmlElement("Document")]
        public DocumentType[] Document { get; set; }
    }

    [XmlType(Namespace = TrackNamespaces.Track)]
    public class ActivityLocationType
    {
        public AddressType Address { get; set; }
        public string Description { get; set; }
        public string SignedForByName { get; set; }
    }

    [XmlType(Namespace = TrackNamespaces.Track)]
    public class StatusType
    {
        public string Type { get; set; }
        public string Description { get; set; }
        public string Code { get; set; }
    }

    [XmlType(Namespace = TrackNamespaces.Track)]
    public class DocumentType
    {
        public CodeDescriptionType1 Type { get; set; }
        /// <summary>
        /// The document content is kept as the received string, and its Format tells how to read
        /// it.
        /// </summary>
        public string Content { get; set; }
        public CodeDescriptionType1 Format { get; set; }
    }
}
