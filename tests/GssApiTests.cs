using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ComponentPro.IO;
using ComponentPro.Net;
using Xunit;

/// <summary>
/// Starts the test OpenSSH server and the Kerberos realm of tests/kdc.sh (BRIRERO.TEST: the user
/// sftptest with the password sftptest-krb5, the host service of localhost).
/// </summary>
public class KerberosFixture : SshServerFixture
{
	public new const string Password = "sftptest-krb5";

	public KerberosFixture()
	{
		Start("kdc.sh");
	}
}

/// <summary>
/// Sftp logins by "gssapi-with-mic" (Kerberos 5) against the test OpenSSH server. Each test names its
/// own ticket cache in KRB5CCNAME, which the system's GSS-API library reads.
/// </summary>
public class GssApiTests : IClassFixture<KerberosFixture>, IDisposable
{
	private readonly string _cache = Path.Combine(Path.GetTempPath(), "gssapitests-" + Guid.NewGuid().ToString("N"));
	private readonly Sftp _client = new Sftp();

	public GssApiTests(KerberosFixture server)
	{
		Environment.SetEnvironmentVariable("KRB5CCNAME", "FILE:" + _cache);
	}

	public void Dispose()
	{
		_client.Dispose();
		File.Delete(_cache);
	}

	private static SecureShellGssApiCredentials Credentials(string password, string targetName)
	{
		return new SecureShellGssApiCredentials { UserName = SshServerFixture.User, Password = password, TargetName = targetName };
	}

	[Fact]
	public void LogsInWithUserAndPasswordAndListsAFolder()
	{
		_client.HostKeyVerifying += SshServerFixture.TrustHostKey;
		_client.Connect("127.0.0.1", 22);
		_client.Authenticate(Credentials(KerberosFixture.Password, "localhost"));
		Assert.Equal(SshServerFixture.User, _client.UserName);
		Assert.Contains(".bashrc", _client.ListDirectory("/home/" + SshServerFixture.User).Cast<SftpFileInfo>().Select(f => f.Name));
		Assert.False(File.Exists(_cache));
	}

	[Fact]
	public void ScpLogsInAndIsReady()
	{
		using (Scp client = new Scp())
		{
			client.HostKeyVerifying += SshServerFixture.TrustHostKey;
			client.Connect("127.0.0.1", 22);
			client.Authenticate(Credentials(KerberosFixture.Password, "localhost"));
			Assert.Equal(RemoteFileSystemState.Ready, client.State);
			Assert.False(client.IsBusy);
		}
	}

	[Fact]
	public void LogsInWithTheTicketOfKinitAsItsPrincipal()
	{
		ProcessStartInfo kinit = new ProcessStartInfo("kinit", SshServerFixture.User) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
		kinit.EnvironmentVariables["KRB5CCNAME"] = "FILE:" + _cache;
		using (Process p = Process.Start(kinit))
		{
			p.StandardInput.WriteLine(KerberosFixture.Password);
			p.WaitForExit();
			Assert.Equal(0, p.ExitCode);
		}
		// Neither user nor password: the user is the principal's; TargetName falls back to ServerName.
		_client.HostKeyVerifying += SshServerFixture.TrustHostKey;
		_client.Connect("localhost", 22);
		_client.Authenticate(new SecureShellGssApiCredentials());
		Assert.Equal(SshServerFixture.User, _client.UserName);
		Assert.Equal("/home/" + SshServerFixture.User, _client.GetCurrentDirectory());
	}

	[Fact]
	public void FailuresOfKerberosAreErrorsOfTheLibrary()
	{
		// MIT's library names no reason for a refused password, only that there are no credentials.
		Assert.Contains("credentials were unavailable", Fails(Credentials("wrong", "localhost")));
		Assert.Contains("not found in Kerberos database", Fails(Credentials(KerberosFixture.Password, "nosuchhost")));
		Assert.Contains("No Kerberos credentials available", Fails(new SecureShellGssApiCredentials { TargetName = "localhost" }));
	}

	private string Fails(SecureShellGssApiCredentials credentials)
	{
		using (Sftp client = new Sftp())
		{
			client.HostKeyVerifying += SshServerFixture.TrustHostKey;
			client.Connect("127.0.0.1", 22);
			SftpException e = Assert.Throws<SftpException>(() => client.Authenticate(credentials));
			SecureShellException inner = Assert.IsType<SecureShellException>(e.InnerException);
			Assert.Equal(SecureShellExceptionStatus.AuthenticationFailed, inner.Status);
			Assert.False(client.IsAuthenticated);
			return e.Message;
		}
	}
}
