// Stand-in for the UPS Track web service (XOLTWS Track v2.0, POST /api/webservices/Track), answering
// UPSLib.UPSTrackService in test mode.
// Rule: the request's InquiryNumber is looked up in tracking.xml, where it may name a shipment or one of its
// packages (case ignored). A hit is answered with a TrackResponse (status 1 "Success") built from that shipment
// record: ship-from/ship-to addresses, weight, service, reference, pickup date and every package with its
// activities, newest first, and a signature document where the activity has one. An unknown number is answered
// with a SOAP fault whose detail is the UPS error shape (Hard, 151044, Location = the InquiryNumber sent).
using System;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace UpsServer
{
	public static partial class Server
	{
		private static readonly XNamespace Trk = "http://www.ups.com/XMLSchema/XOLTWS/Track/v2.0";

		private static void Track(HttpListenerContext context)
		{
			XElement request = ReadSoap(context);
			string number = request.Text("InquiryNumber").Trim();
			XElement data = XElement.Load(DataFile("tracking.xml"));
			XElement shipment = data.Elements("Shipment").FirstOrDefault(s =>
				SameNumber(s.Attribute("Id"), number) || s.Elements("Package").Any(p => SameNumber(p.Attribute("TrackingNumber"), number)));
			if (shipment == null)
			{
				ReplyFault(context, "151044", "No tracking information available", "/TrackRequest/InquiryNumber", number);
				return;
			}
			ReplySoap(context, new XElement(Trk + "TrackResponse",
				new XElement(CommonNs + "Response",
					new XElement(CommonNs + "ResponseStatus", new XElement(CommonNs + "Code", "1"), new XElement(CommonNs + "Description", "Success"))),
				new XElement(Trk + "Shipment",
					new XElement(Trk + "InquiryNumber", new XElement(Trk + "Code", "01"), new XElement(Trk + "Description", "ShipmentIdentificationNumber"), new XElement(Trk + "Value", (string)shipment.Attribute("Id"))),
					new XElement(Trk + "ShipperNumber", (string)shipment.Attribute("ShipperNumber")),
					TrackShipmentAddress("01", "Shipper Address", shipment.Element("ShipFrom")),
					TrackShipmentAddress("02", "ShipTo Address", shipment.Element("ShipTo")),
					TrackWeight("ShipmentWeight", shipment),
					new XElement(Trk + "Service", new XElement(Trk + "Description", (string)shipment.Attribute("Service"))),
					TrackReference(shipment),
					new XElement(Trk + "PickupDate", (string)shipment.Attribute("PickupDate")),
					shipment.Elements("Package").Select(p => new XElement(Trk + "Package",
						new XElement(Trk + "TrackingNumber", (string)p.Attribute("TrackingNumber")),
						p.Elements("Activity").Select(TrackActivity),
						p.Attribute("Message") == null ? null : new XElement(Trk + "Message", new XElement(Trk + "Code", "01"), new XElement(Trk + "Description", (string)p.Attribute("Message"))),
						TrackWeight("PackageWeight", p),
						TrackReference(p)))),
				new XElement(Trk + "Disclaimer", (string)data.Attribute("Disclaimer"))));
		}

		private static bool SameNumber(XAttribute attribute, string number)
			=> number.Length > 0 && string.Equals((string)attribute, number, StringComparison.OrdinalIgnoreCase);

		private static XElement TrackShipmentAddress(string code, string description, XElement place)
			=> place == null ? null : new XElement(Trk + "ShipmentAddress",
				new XElement(Trk + "Type", new XElement(Trk + "Code", code), new XElement(Trk + "Description", description)),
				TrackAddress(place));

		private static XElement TrackAddress(XElement place)
			=> new XElement(Trk + "Address",
				place.Elements("Line").Select(line => new XElement(Trk + "AddressLine", line.Value)),
				new XElement(Trk + "City", (string)place.Attribute("City")),
				new XElement(Trk + "StateProvinceCode", (string)place.Attribute("State")),
				new XElement(Trk + "PostalCode", (string)place.Attribute("Postal")),
				new XElement(Trk + "CountryCode", (string)place.Attribute("Country")));

		private static XElement TrackWeight(string name, XElement record)
			=> new XElement(Trk + name,
				new XElement(Trk + "UnitOfMeasurement", new XElement(Trk + "Code", (string)record.Attribute("WeightUnit"))),
				new XElement(Trk + "Weight", (string)record.Attribute("Weight")));

		private static XElement TrackReference(XElement record)
			=> record.Attribute("Reference") == null ? null : new XElement(Trk + "ReferenceNumber",
				new XElement(Trk + "Code", "01"), new XElement(Trk + "Value", (string)record.Attribute("Reference")));

		/// <summary>
		/// An activity with neither City nor Location has no location, one without a City has a location without
		/// address; one with a Signature carries it as a GIF document.
		/// </summary>
		private static XElement TrackActivity(XElement activity)
			=> new XElement(Trk + "Activity",
				activity.Attribute("City") == null && activity.Attribute("Location") == null ? null : new XElement(Trk + "ActivityLocation",
					activity.Attribute("City") == null ? null : TrackAddress(activity),
					activity.Attribute("Location") == null ? null : new XElement(Trk + "Description", (string)activity.Attribute("Location")),
					activity.Attribute("SignedForBy") == null ? null : new XElement(Trk + "SignedForByName", (string)activity.Attribute("SignedForBy"))),
				new XElement(Trk + "Status",
					new XElement(Trk + "Type", (string)activity.Attribute("Type")),
					new XElement(Trk + "Description", (string)activity.Attribute("Description")),
					new XElement(Trk + "Code", (string)activity.Attribute("Code"))),
				new XElement(Trk + "Date", (string)activity.Attribute("Date")),
				new XElement(Trk + "Time", (string)activity.Attribute("Time")),
				activity.Attribute("Signature") == null ? null : new XElement(Trk + "Document",
					new XElement(Trk + "Type", new XElement(Trk + "Code", "01"), new XElement(Trk + "Description", "Signature Image")),
					new XElement(Trk + "Content", (string)activity.Attribute("Signature")),
					new XElement(Trk + "Format", new XElement(Trk + "Code", "01"), new XElement(Trk + "Description", "GIF"))));
	}
}
