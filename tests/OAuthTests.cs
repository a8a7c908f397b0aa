using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Brirero.Parcel.UPSLib;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// UPSLib.UPSOAuthProvider through the UPS stand-in and the browser stand-in (stubs/browser/browser.exe, registered
/// as the default browser as stubs/browser/register.cs does). The callback port 26080 is fixed, so these run in the
/// UPS collection, one at a time.
/// </summary>
[Collection("UPS")]
public class OAuthTests
{
	private const string Callback = "http://localhost:26080/upsolt";

	/// <summary>
	/// Creates the provider (which reads the default browser) with the browser stand-in given these extra arguments,
	/// then leaves the plain stand-in registered.
	/// </summary>
	private static UPSOAuthProvider Provider(string browserArguments = "")
	{
		string browser = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/browser/browser.exe"));
		RegistryKey command = Registry.ClassesRoot.CreateSubKey(@"BrowserStandIn.HTTP\shell\open\command");
		command.SetValue(null, browser + " " + browserArguments + "\"%1\"");
		Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice").SetValue("Progid", "BrowserStandIn.HTTP");
		var provider = new UPSOAuthProvider { IsTest = true };
		command.SetValue(null, browser + " \"%1\"");
		return provider;
	}

	[Fact]
	public void SignInThenTokenThenRefresh()
	{
		using (UPSOAuthProvider p = Provider())
		{
			Assert.True(p.UPSOLTAuthorizeClient());
			Assert.Equal("Process completed successfully.", p.LastStatusMsg);
			Assert.NotEmpty(p.AuthCode);

			Assert.True(p.UPSOLTGenerateToken());
			string token = p.GetTokenDetail("CODE");
			Assert.NotEmpty(token);
			Assert.Equal("approved", p.GetTokenDetail("STATUS"));
			Assert.InRange(p.AccessToken.ExpiryDate, DateTime.Now.AddHours(3.9), DateTime.Now.AddHours(4));
			Assert.Equal("0", p.GetRefreshDetail("COUNT"));

			Assert.True(p.UPSOLTRefreshToken());
			Assert.NotEqual(token, p.GetTokenDetail("CODE"));
			Assert.Equal("1", p.GetRefreshDetail("COUNT"));
			Assert.Equal(ExtensionLibResultCode.Success, p.ResultCode);

			// Refused requests fail though the earlier token is still held: the code is used up
			// (after the 60-second wait), and a refresh token UPS never issued.
			Assert.False(p.UPSOLTGenerateToken());
			Assert.True(p.SetRefreshDetail("CODE", "NEVERISSUED"));
			Assert.False(p.UPSOLTRefreshToken());
			Assert.True(p.AccessToken.HasData);
		}
	}

	[Fact]
	public async Task CallbackWithAnotherStateIsIgnored()
	{
		// This browser stops at the sign-in page, so the test itself calls back, first with another request's state.
		using (UPSOAuthProvider p = Provider("--max-redirs 0 "))
		using (var client = new HttpClient())
		{
			var waiting = new ManualResetEventSlim();
			p.OnStatusUpdated += message => { if (message == "Waiting for UPS authorization...") waiting.Set(); };
			Task<bool> signIn = Task.Run(() => p.UPSOLTAuthorizeClient());
			Assert.True(waiting.Wait(30000));

			string page = await client.GetStringAsync(Callback + "?code=FOREIGN&state=0000000000");
			Assert.Contains("closeDoc()", page);
			Assert.Contains(".modal", page);
			await Task.Delay(2500);
			Assert.False(p.HasAuthCode);

			await client.GetStringAsync(Callback + "?code=MINE&state=" + p.LastTransactionID);
			Assert.True(await signIn);
			Assert.Equal("MINE", p.AuthCode);
		}
	}

	[Fact]
	public void AuthorizeErrorJsonIsReported()
	{
		int port = UpsServerFixture.FreePort();
		var ups = new HttpListener();
		ups.Prefixes.Add("http://127.0.0.1:" + port + "/");
		ups.Start();
		ups.GetContextAsync().ContinueWith(t =>
		{
			byte[] body = Encoding.UTF8.GetBytes("{\"response\":{\"errors\":[{\"code\":\"10401\",\"message\":\"ClientId is Invalid\"}]}}");
			t.Result.Response.StatusCode = 401;
			t.Result.Response.ContentType = "application/json";
			t.Result.Response.OutputStream.Write(body, 0, body.Length);
			t.Result.Response.Close();
		});
		string standIn = Environment.GetEnvironmentVariable("UPS_TEST_HOST");
		Environment.SetEnvironmentVariable("UPS_TEST_HOST", "http://127.0.0.1:" + port);
		try
		{
			using (UPSOAuthProvider p = Provider())
			{
				Assert.False(p.UPSOLTAuthorizeClient());
				Assert.Equal("URL Request failed. Aborting...", p.LastStatusMsg);
				Assert.Equal(1, p.ErrorCount);
				Assert.Contains("10401", p.GetErrorString(0));
				Assert.Contains("ClientId is Invalid", p.GetErrorString(0));
				Assert.False(p.HasAuthCode);
			}
		}
		finally
		{
			Environment.SetEnvironmentVariable("UPS_TEST_HOST", standIn);
			ups.Close();
		}
	}

	[Fact]
	public void RefreshWithoutAnIssuedToken()
	{
		using (UPSOAuthProvider p = Provider())
		{
			// No refresh token at all: the code's own NullReferenceException, through the task's Wait.
			AggregateException none = Assert.Throws<AggregateException>(() => p.UPSOLTRefreshToken());
			Assert.IsType<NullReferenceException>(none.InnerException);

			// A refresh token UPS never issued is refused, and the refusal is recorded.
			Assert.True(p.SetRefreshDetail("CODE", "NEVERISSUED"));
			Assert.False(p.UPSOLTRefreshToken());
			Assert.Contains("Invalid Refresh Token", p.GetErrorString(0));
			Assert.Equal(ExtensionLibResultCode.InternalException, p.ResultCode);
			Assert.Null(p.AccessToken);
		}
	}

	[Fact]
	public void DetailFieldNames()
	{
		using (var p = new UPSOAuthProvider())
		{
			Assert.Equal("", p.GetTokenDetail("CODE"));
			Assert.True(p.SetTokenDetail("code", "T1"));
			Assert.True(p.SetTokenDetail("Status", "approved"));
			Assert.False(p.SetTokenDetail("ISSUEDATE", "20260101"));
			Assert.Equal("T1", p.GetTokenDetail("Code"));
			Assert.Equal("approved", p.GetTokenDetail("status"));
			Assert.Equal("00010101", p.GetTokenDetail("EXPIREDATE"));
			Assert.Equal("00:00:00", p.GetTokenDetail("ISSUETIME"));
			Assert.Equal("", p.GetTokenDetail("COUNT"));

			Assert.True(p.SetRefreshDetail("CODE", "R1"));
			Assert.Equal("R1", p.GetRefreshDetail("code"));
			Assert.Equal("0", p.GetRefreshDetail("count"));
			Assert.Equal("", p.GetRefreshDetail("NAME"));
		}
	}
}
