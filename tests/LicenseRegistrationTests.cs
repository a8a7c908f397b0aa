/*
 * Tests UPSLicenseService and UPSRegistrationService in test mode against the UPS test server
 * shared through the "UPS" collection. NewLicense and NewRegistration build fresh services with
 * fixed developer credentials, and registration varies the user, shipper number and e-mail to draw
 * different server answers. License tests cover a refused request and the AcceptLicense that
 * depends on it. Registration tests cover success followed by a status lookup, missing fields, an
 * unusable e-mail, a status outside the accepted codes and a required device ID that cannot be
 * obtained.
 */
using Brirero.Parcel.UPSLib;
using Xunit;

[Collection("UPS")]
public class LicenseRegistrationTests
{
	private static UPSLicenseService NewLicense()
		=> new UPSLicenseService { IsTest = true, DeveloperUsername = "dev", DeveloperPassword = "devpw", DeveloperKey = "DEVKEY1" };

	private static UPSRegistrationService NewRegistration(string user, string shipper, string email = "ann@example.com")
		=> new UPSRegistrationService {
			IsTest = true, DeveloperUsername = "dev", DeveloperPassword = "devpw", AccountAccessLicenseNumber = "LIC1",
			AccountUsername = user, AccountPassword = "pw", CustomerName = "Ann Lee", CustomerCompanyName = "Lee Ltd",
			CustomerEmail = email, AccountName = "Lee Main", CustomerShipperNumber = shipper
		};

	[Fact]
	public void RequestLicense_ReportsTheLicenceServersRefusal()
	{
		var lic = NewLicense();
		Assert.False(lic.RequestLicense());
		Assert.True(lic.HasError);
		// The refusal is carried in Error, while the developer key is logged as UPS error data.
		Assert.Contains("250003: No access licence is granted: AccessLicenseAgreementRequest refused", lic.Error);
		Assert.Contains("UPS Error Data Value: DEVKEY1", lic.TransactionLog);
		Assert.Equal("Failed to obtain License Agreement from UPS.", lic.ResultString);
		// A refused request leaves LicenseAgreementText empty rather than null.
		Assert.Equal("", lic.LicenseAgreementText);
	}

	[Fact]
	public void AcceptLicense_AfterTheRefusalIsAnErrorWithoutLicenceNumber()
	{
		var lic = NewLicense();
		lic.RequestLicense();
		// AcceptLicense needs a successful RequestLicense first, so after the refusal it fails and
		// AccessLicenseNumber stays empty.
		Assert.False(lic.AcceptLicense());
		Assert.True(lic.HasError);
		Assert.Contains("You must successfully call RequestLicense()", lic.Error);
		Assert.Equal("", lic.AccessLicenseNumber);
	}

	[Fact]
	public void Register_ThenGetAccountStatus()
	{
		var reg = NewRegistration("annlee", "A1B2C3");
		Assert.True(reg.Register());
		// A device ID that cannot be obtained is only an alert here, so Register still succeeds;
		// RequireDeviceID turns it into an error.
		Assert.Contains("Failed to obtain Device ID", reg.GetAlertString(0));
		Assert.Contains("Code=010 Description=Account A1B2C3 is linked to user annlee.", reg.TransactionLog);
		Assert.True(reg.GetAccountStatus());
		Assert.Equal(ExtensionLibResultCode.Success, reg.ResultCode);
		Assert.Equal("1", reg.ResponseCode);
		Assert.Contains("Code=040 Description=Account A1B2C3 of user annlee is active.", reg.TransactionLog);
		// Disclaimer carries the user, shipper number, account name, customer name, company and
		// e-mail given at construction.
		Assert.Equal("User annlee, account A1B2C3 (Lee Main) of Ann Lee, Lee Ltd: notices go to ann@example.com.", reg.Disclaimer);
	}

	[Fact]
	public void MissingRequiredFieldsAreRefusedAsWebServiceErrors()
	{
		// An empty user name is refused by the service as missing, so ResultCode combines Error
		// and WebService.
		var reg = NewRegistration("", "A1B2C3");
		Assert.False(reg.Register());
		Assert.Equal(ExtensionLibResultCode.Error | ExtensionLibResultCode.WebService, reg.ResultCode);
		Assert.Contains("Code: 250001, Message: \"Missing required element: Username.\"", reg.GetErrorString(0));

		reg = NewRegistration("nopass", "A1B2C3");
		// Clearing the password after construction checks the same kind of refusal on
		// GetAccountStatus, which carries code 250002.
		reg.AccountPassword = "";
		Assert.False(reg.GetAccountStatus());
		Assert.Contains("Code: 250002", reg.GetErrorString(0));
	}

	[Fact]
	public void InvalidEmailAddressIsNotSent()
	{
		var reg = NewRegistration("bademail", "A1B2C3", "not-an-address");
		// An unusable address does not fail registration; the disclaimer then ends with no e-mail
		// notices.
		Assert.True(reg.Register());
		Assert.EndsWith(": no e-mail notices.", reg.Disclaimer);
	}

	[Fact]
	public void AccountStatusOutsideTheAcceptedCodesFails()
	{
		var reg = NewRegistration("suspended", "A1B2C9");
		// A status outside the accepted codes is a plain Error, not WebService: the first error is
		// the server's code 020 and the second the library's summary.
		Assert.False(reg.Register());
		Assert.Equal(ExtensionLibResultCode.Error, reg.ResultCode);
		Assert.Contains("Code: 020, Message: \"Account A1B2C9 is suspended.\"", reg.GetErrorString(0));
		Assert.Contains("One or more Account Status codes", reg.GetErrorString(1));
	}

	[Fact]
	public void RequiredDeviceIdThatCannotBeHadStopsRegistration()
	{
		var reg = NewRegistration("needsdevice", "A1B2C3");
		reg.RequireDeviceID = true;
		Assert.False(reg.Register());
		Assert.Contains("Failed to obtain Device ID", reg.GetErrorString(0));
		// ResponseCode stays empty, so registration stops before any response is recorded.
		Assert.Equal("", reg.ResponseCode);
	}
}
