/*
 * Tests UPSFreightRateService ground-freight rating against the UPS test server shared through the
 * "UPS" collection. Service builds a test-mode job with fixed postal codes and payer number, Add
 * queues commodities, and RateGFP sends them. The tests check the returned rate and total, the
 * alternate-rate switch, and three failures: no commodities, caught before any connection; empty
 * credentials, reported by the service; and a response without an after-discount rate.
 */
using Brirero.Parcel.UPSLib;
using Xunit;

/// <summary>UPSFreightRateService against the stand-in (stubs/UpsServer/FreightRate.cs states its rate rule).</summary>
[Collection("UPS")]
public class FreightRateTests
{
	private static UPSFreightRateService Service(bool credentials = true)
	{
		var service = new UPSFreightRateService { IsTest = true, ShipFromPostalCode = "30301", ShipToPostalCode = "75201", PayerShipperNumber = "A1B2C3" };
		// With credentials false the three account fields stay unset, which is how
		// EmptyCredentialsGiveTheServiceFault gets the service's refusal.
		if (credentials)
		{
			service.AccountUsername = "shipper";
			service.AccountPassword = "secret";
			service.AccountAccessLicenseNumber = "5C8B1E2F4A6D9E03";
		}
		return service;
	}

	private static void Add(UPSFreightRateService service, string freightClass, string weight)
	{
		// Only class and weight vary per call; the 40x40x40-inch pallet in pounds is fixed, and
		// AddCommodity must report success.
		Assert.True(service.AddCommodity("1", "Parts", freightClass, "IN", "40", "40", "40", "PLT", "Pallet", "LBS", "Pounds", weight));
	}

	[Fact]
	public void RatesTheCommoditiesByWeightAndClass()
	{
		using (var service = Service())
		{
			Add(service, "70", "500");
			Add(service, "100", "120");
			// Passing the first error string as the assertion message shows why a rating failed.
			Assert.True(service.RateGFP(), service.GetErrorString(0));
			Assert.Equal("1", service.ResponseCode);
			Assert.Equal("329.00", service.RateValue);
			Assert.Equal("361.90", service.TotalShipmentCharge);
		}
	}

	[Fact]
	public void AlternateRateOverridesTheStandardRate()
	{
		using (var service = Service())
		{
			service.UseAlternateRate = true;
			Add(service, "70", "500");
			Assert.True(service.RateGFP(), service.GetErrorString(0));
			Assert.Equal("210.00", service.RateValue);
			Assert.Equal("269.50", service.TotalShipmentCharge);
		}
	}

	[Fact]
	public void FailsWithoutCommoditiesBeforeAnyRequest()
	{
		using (var service = Service())
		{
			Assert.False(service.RateGFP());
			Assert.Equal(ExtensionLibResultCode.Error, service.ResultCode);
			Assert.Contains("Commodities is null", service.GetErrorString(0));
			// The absence of "Connecting" in the log shows the commodity check runs before any
			// request.
			Assert.DoesNotContain("Connecting", service.TransactionLog);
		}
	}

	[Fact]
	public void EmptyCredentialsGiveTheServiceFault()
	{
		using (var service = Service(credentials: false))
		{
			Add(service, "70", "500");
			Assert.False(service.RateGFP());
			// A fault returned by the service sets both flags, Error and WebService.
			Assert.Equal(ExtensionLibResultCode.Error | ExtensionLibResultCode.WebService, service.ResultCode);
			Assert.Contains("250002", service.GetErrorString(0));
		}
	}

	[Fact]
	public void FailsWhenTheResponseHasNoAfterDiscountRate()
	{
		using (var service = Service())
		{
			Add(service, "70", "500");
			// The class "none" gives a response lacking AFTR_DSCNT; ResponseCode is still 1, yet
			// RateGFP fails with a plain Error.
			Add(service, "none", "50");
			Assert.False(service.RateGFP());
			Assert.Equal("1", service.ResponseCode);
			Assert.Equal(ExtensionLibResultCode.Error, service.ResultCode);
			Assert.Contains("AFTR_DSCNT", service.GetErrorString(0));
		}
	}
}
