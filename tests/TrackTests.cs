/*
 * Checks UPSTrackService results after one RequestTracking call per tracking number, run in test
 * mode against a local service that answers with fixed shipment data. Each test reads back the
 * result code flags, numbered error strings, package counts, key=value details joined by '§', and
 * the HTML report. The shared collection attribute keeps these tests from running in parallel with
 * others in the same collection.
 */
using System;
using Brirero.Parcel.UPSLib;
using Xunit;

/// <summary>UPSLib.UPSTrackService against the UPS stand-in (stubs/UpsServer/Track.cs, tracking.xml).</summary>
[Collection("UPS")]
public class TrackTests
{
	/// <summary>
	/// Every test goes through this helper: it sets test mode and the number, requests once, and
	/// leaves disposal to the caller.
	/// </summary>
	private static UPSTrackService Track(string trackingNumber)
	{
		var track = new UPSTrackService { IsTest = true, TrackingNumber = trackingNumber };
		track.RequestTracking();
		return track;
	}

	[Fact]
	public void RequestTracking_ReadsTheShipmentAndBuildsTheReport()
	{
		using (UPSTrackService track = Track("1Z12345E0205271688"))
		{
			Assert.Equal(ExtensionLibResultCode.Success, track.ResultCode);
			Assert.Equal(1, track.ResponsePackageCount);
			// Detail strings join key=value pairs with '§', so wrapping the pair in '§' matches it
			// only as a whole entry.
			Assert.Contains("§ShipmentID=1Z12345E0205271688§", track.GetShipmentDetails());
			Assert.Contains("Package 1 of 1 (1Z12345E0205271688)", track.HTMLReport);
			Assert.Contains("function toggleDetails(n)", track.HTMLReport);
			Assert.Contains(".hide {", track.TrackingToHTML());
		}
	}

	[Fact]
	public void RequestTracking_WithoutTrackingNumber_FailsWithItsOwnError()
	{
		using (UPSTrackService track = Track(""))
		{
			// An empty number fails with Error and InvalidData combined as flags, and no HTML is
			// produced.
			Assert.Equal(ExtensionLibResultCode.Error | ExtensionLibResultCode.InvalidData, track.ResultCode);
			Assert.Contains("Tracking Number is required.", track.GetErrorString(0));
			Assert.Equal(string.Empty, track.TrackingToHTML());
		}
	}

	[Fact]
	public void RequestTracking_UnknownNumber_TurnsTheSoapFaultIntoErrors()
	{
		using (UPSTrackService track = Track("1Z99999X0000000000"))
		{
			// The server's fault becomes two numbered errors with Error and WebService combined,
			// and the package count is -1 because no response was read.
			Assert.Equal(ExtensionLibResultCode.Error | ExtensionLibResultCode.WebService, track.ResultCode);
			Assert.Equal(2, track.ErrorCount);
			// Each error string lists Severity, Code, Message, Detail, Source and Element in that
			// order.
			Assert.Equal("Severity: \"Error\", Code: 151044, Message: \"No tracking information available\", Detail: \"\"/TrackRequest/InquiryNumber\" = \"1Z99999X0000000000\"\", Source: Track::Hard, Element: err:Location", track.GetErrorString(0));
			Assert.Contains("Severity: \"Critical\"", track.GetErrorString(1));
			Assert.Equal(-1, track.ResponsePackageCount);
		}
	}

	[Fact]
	public void Details_AreKeyValuePairsOfTheLastResponse()
	{
		using (UPSTrackService track = Track("1Z12345E0205271688"))
		{
			Assert.Equal("ShipFromAddressLineCount=1§ShipFromAddress1=55 GLENLAKE PKWY NE§ShipFromCity=ATLANTA§ShipFromStateProvinceCode=GA§ShipFromPostalCode=30328§ShipFromCountryCode=US"
				+ "§ShipToAddressLineCount=2§ShipToAddress1=12380 MORRIS RD§ShipToAddress2=SUITE 200§ShipToCity=TIMONIUM§ShipToStateProvinceCode=MD§ShipToPostalCode=21093§ShipToCountryCode=US"
				+ "§ShipperNumber=12345E§ShipmentID=1Z12345E0205271688§ShipmentWeight=5.0§ShipmentWeightUOM=LBS§Reference=PO-1001§Service=UPS GROUND", track.GetShipmentDetails());

			// Delivered: the delivery comes from the first "D" activity, DeliveredTo from the ship-to address.
			Assert.Equal("PackageWeightValue=5.0§PackageWeightUOM=LBS§ServiceDescription=UPS GROUND§PickupDate=20261130§ActivityCount=4"
				+ "§LastActivityStatusCode=KB§LastActivityStatusDesc=DELIVERED§LastActivityStatusType=D"
				+ "§DeliveryDate=" + new DateTime(2026, 12, 3).ToShortDateString() + "§DeliveryTime=" + new DateTime(2026, 12, 3, 14, 30, 5).ToShortTimeString()
				+ "§DeliveredTo=12380 MORRIS RD§SignedForByName=JONES§LocationDescription=FRONT DOOR", track.GetPackageDetails(0));

			// An activity without a location has no address keys.
			Assert.Equal("ActivityStatusType=M§ActivityStatusCode=MP§ActivityStatusDesc=ORDER PROCESSED: READY FOR UPS"
				+ "§ActivityDate=" + new DateTime(2026, 11, 30).ToShortDateString() + "§ActivityTime=" + new DateTime(2026, 11, 30, 10, 12, 0).ToShortTimeString(), track.GetActivityDetails(0, 3));

			// ActivityCount is 4, so valid indexes run from 0 to 3, and index 3 is the earliest,
			// order-processed entry. An out-of-range index returns empty and puts its message at
			// error index 0, as package index 1 does when only one package exists.
			Assert.Equal(string.Empty, track.GetActivityDetails(0, 4));
			Assert.Contains("ActivityIndex is out of bounds", track.GetErrorString(0));
			Assert.Equal(string.Empty, track.GetPackageDetails(1));
			Assert.Contains("PackageIndex is out of bounds", track.GetErrorString(0));
		}

		using (UPSTrackService track = Track("1Z12345E6605272243"))
		{
			// A package number finds its whole shipment; the package is found again ignoring case.
			Assert.Equal(2, track.ResponsePackageCount);
			// Surrounding spaces and lower case still find index 1, while a number from another
			// shipment gives -1.
			Assert.Equal(1, track.FindPackageByTrackNum(" 1z12345e6605272243 "));
			Assert.Equal(-1, track.FindPackageByTrackNum("1Z12345E0205271688"));
			Assert.Equal("PackageWeightValue=10.4§PackageWeightUOM=LBS§ServiceDescription=UPS 2ND DAY AIR§PickupDate=20261201§ActivityCount=2"
				+ "§LastActivityStatusCode=RS§LastActivityStatusDesc=THE RECEIVER'S ADDRESS IS INCOMPLETE§LastActivityStatusType=X", track.GetPackageDetails(1));
		}

		using (UPSTrackService track = Track("1Z12345E1305277940"))
		{
			// A location without an address, and a package without activities.
			Assert.Equal(ExtensionLibResultCode.Success, track.ResultCode);
			// A location with no address still prints its comma-separated fields, left empty.
			Assert.Contains("TORONTO GATEWAY<br>, , </td>", track.HTMLReport);
			// A package with no activities shows None as its latest activity.
			Assert.Contains("Package 2 of 2 (1Z12345E1305277959)</label></span><span style=\"float:right;\">Latest Activity: <span style=\"font-weight:normal;\">None<", track.HTMLReport);
			Assert.Equal("ActivityStatusType=I§ActivityStatusCode=DP§ActivityStatusDesc=DEPARTURE SCAN"
				+ "§ActivityDate=" + new DateTime(2026, 12, 4).ToShortDateString() + "§ActivityTime=" + new DateTime(2026, 12, 4, 22, 0, 0).ToShortTimeString(), track.GetActivityDetails(0, 2));
			// Package 1 has no activities, so index 0 is already out of bounds.
			Assert.Equal(string.Empty, track.GetActivityDetails(1, 0));
			Assert.Contains("ActivityIndex is out of bounds", track.GetErrorString(0));
		}
	}
}
