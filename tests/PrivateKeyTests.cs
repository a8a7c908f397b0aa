using System.IO;
using System.Linq;
using System.Net;
using ComponentPro.Net;
using Xunit;

/// <summary>
/// The test server with the client keys of tests/sshkeys.sh: all are in sftptest's authorized_keys
/// but stranger.pem.
/// </summary>
public class PrivateKeyFixture : SshServerFixture
{
	/// <summary>
	/// File names are appended to this folder as plain strings, so it must keep its trailing slash.
	/// </summary>
	public const string Keys = "/tmp/brirero-sshd/keys/";

	public PrivateKeyFixture()
	{
		Start("sshkeys.sh");
	}
}

/// <summary>
/// Public-key logins with SecureShellPrivateKey against the test OpenSSH server.
/// </summary>
public class PrivateKeyTests : IClassFixture<PrivateKeyFixture>
{
	private const string User = SshServerFixture.User;
	private const string Keys = PrivateKeyFixture.Keys;

	/// <summary>
	/// The argument is unused; asking for it through IClassFixture makes xUnit build the fixture
	/// first, which starts the server before any test runs.
	/// </summary>
	public PrivateKeyTests(PrivateKeyFixture server)
	{
	}

	[Theory]
	[InlineData("putty3.ppk", "")]
	[InlineData("putty3-pass.ppk", "secret-ppk")]
	[InlineData("putty2-pass.ppk", "secret-ppk")]
	[InlineData("pem", "")]
	[InlineData("pem-pass", "secret-pem")]
	[InlineData("pkcs8-pass", "secret-p8")]
	public void LogsInWithAKeyFileAndLists(string file, string passphrase)
	{
		using (Sftp client = new Sftp())
		{
			// The handler must be attached before Connect, since a client with no handler refuses
			// the host key and Connect throws.
			client.HostKeyVerifying += SshServerFixture.TrustHostKey;
			client.Connect("127.0.0.1", 22);
			// The third argument is the passphrase; the unencrypted files take an empty string.
			client.Authenticate(User, Keys + file, passphrase);
			Assert.True(client.IsAuthenticated);
			Assert.NotNull(client.ListDirectory());
		}
	}

	[Theory]
	[InlineData("pem-pass", "wrong", SecureShellExceptionStatus.AuthenticationFailed)]
	[InlineData("pkcs8-pass", "wrong", SecureShellExceptionStatus.AuthenticationFailed)]
	[InlineData("putty3-pass.ppk", "wrong", SecureShellExceptionStatus.AuthenticationFailed)]
	[InlineData("putty3-pass.ppk", "", SecureShellExceptionStatus.AuthenticationFailed)]
	[InlineData("pem.pub", "", SecureShellExceptionStatus.OperationFailed)]
	public void AWrongPassphraseOrAnUnknownFormatThrowsTheLibrarysError(string file, string passphrase, SecureShellExceptionStatus status)
	{
		// The key is only loaded here, so these cases test parsing and decryption alone; a .pub
		// file is not a private key and gives OperationFailed rather than AuthenticationFailed.
		SecureShellException e = Assert.Throws<SecureShellException>(() => new SecureShellPrivateKey(Keys + file, passphrase));
		Assert.Equal(status, e.Status);
	}

	[Fact]
	public void AKeyTheServerDoesNotAcceptIsRefused()
	{
		using (Sftp client = new Sftp())
		{
			client.HostKeyVerifying += SshServerFixture.TrustHostKey;
			client.Connect("127.0.0.1", 22);
			// stranger.pem parses fine but is not authorized, so the server's refusal comes as an
			// SftpException whose inner exception carries the SSH status.
			SftpException e = Assert.Throws<SftpException>(() => client.Authenticate(User, Keys + "stranger.pem", ""));
			Assert.Equal(SecureShellExceptionStatus.AuthenticationFailed, ((SecureShellException)e.InnerException).Status);
			Assert.False(client.IsAuthenticated);
		}
	}

	[Fact]
	public void AsyncLoginWithAPasswordAndNoKeyFileReadsNoKey()
	{
		using (Sftp client = new Sftp())
		{
			client.HostKeyVerifying += SshServerFixture.TrustHostKey;
			client.Connect("127.0.0.1", 22);
			// With a null key path and a null passphrase, the password is the only method offered;
			// Wait blocks until the task ends and rethrows any failure wrapped in an
			// AggregateException.
			client.AuthenticateAsync(User, SshServerFixture.Password, (string)null, null).Wait();
			Assert.True(client.IsAuthenticated);
		}
	}

	/// <summary>
	/// With a password and a key, the key goes first unless PasswordAuthenticationFirst is set, and
	/// a refused key falls back to the password; the server's log tells which method logged in.
	/// </summary>
	[Theory]
	[InlineData(false, "pem", "publickey")]
	[InlineData(true, "pem", "password")]
	[InlineData(false, "stranger.pem", "password")]
	public void PasswordAndKeyLoginTakesTheMethodsInTheConfiguredOrder(bool passwordFirst, string file, string method)
	{
		using (Sftp client = new Sftp())
		{
			client.Config.PasswordAuthenticationFirst = passwordFirst;
			client.HostKeyVerifying += SshServerFixture.TrustHostKey;
			client.Connect("127.0.0.1", 22);
			client.Authenticate(User, SshServerFixture.Password, Keys + file, "");
			// The client's local port picks this session out of all the logins in the shared sshd
			// log.
			int port = ((IPEndPoint)client.Connection.Socket.LocalEndPoint).Port;
			string accepted = File.ReadAllLines("/tmp/brirero-sshd/sshd.log").Last(line => line.EndsWith(" port " + port + " ssh2") || line.Contains(" port " + port + " ssh2:"));
			Assert.StartsWith("Accepted " + method + " for " + User, accepted);
		}
	}
}
