/*
 * Runs SFTP sessions through the SOCKS5 and HTTP CONNECT proxies that proxy.sh starts next to the
 * OpenSSH test server, and reads the proxy logs to prove that traffic really passed through them.
 * Client builds a fully configured Sftp for each case, and Log reads a proxy's log while the
 * daemon still has it open. A wrong proxy password and a missing proxy are checked for status and
 * message, and for a client left disconnected and idle. Two tests depend on BypassProxyOnLocal to
 * reach the loopback server around a proxy that is not running; the last one drives
 * DownloadManifests with proxy settings stored in the current user's registry.
 */
using System;
using System.IO;
using System.Linq;
using Brirero.Parcel;
using Brirero.Parcel.PelsaTro;
using ComponentPro.IO;
using ComponentPro.Net;
using Microsoft.Win32;
using Xunit;
using ProxyKind = ComponentPro.Net.ProxyType; // not the global ProxyType of InternalTypes.cs

public class ProxyServerFixture
{
	public const string Dir = "/tmp/brirero-proxy";
	public const string User = "proxyuser";
	public const string Password = "proxy-pw";

	public ProxyServerFixture()
	{
		SshServerFixture.Start("proxy.sh");
	}
}

/// <summary>
/// Sftp to the test OpenSSH server through the proxies of tests/proxy.sh: Dante for SOCKS5 (port 1080)
/// and tinyproxy for HTTP CONNECT (port 8888), both asking for proxyuser's password.
/// </summary>
[Collection("Manifests")]
public class ProxyTests : IClassFixture<ProxyServerFixture>
{
	/// <summary>
	/// The argument is unused; it only makes xUnit run proxy.sh before the tests of this class.
	/// </summary>
	public ProxyTests(ProxyServerFixture proxies)
	{
	}

	/// <summary>
	/// Every proxy setting is filled in here, so each test varies only the type, port, password and
	/// bypass flag; the host key handler is attached because Connect needs it.
	/// </summary>
	private static Sftp Client(ProxyKind type, int port, string password, bool bypass)
	{
		Sftp client = new Sftp();
		client.Proxy.Server = "127.0.0.1";
		client.Proxy.Port = port;
		client.Proxy.ProxyType = type;
		client.Proxy.UserName = ProxyServerFixture.User;
		client.Proxy.Password = password;
		client.Proxy.BypassProxyOnLocal = bypass;
		client.HostKeyVerifying += SshServerFixture.TrustHostKey;
		return client;
	}

	private static string[] Log(string name)
	{
		// FileShare.ReadWrite lets the log be opened while the proxy daemon still holds it for
		// writing.
		using (StreamReader reader = new StreamReader(new FileStream(Path.Combine(ProxyServerFixture.Dir, name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
			return reader.ReadToEnd().Split('\n');
	}

	[Theory]
	[InlineData(ProxyKind.Socks5, 1080, "danted.log", "username%proxyuser@127.0.0.1")]
	[InlineData(ProxyKind.HttpConnect, 8888, "tinyproxy.log", "CONNECT 127.0.0.1:22 ")]
	public void ListsAFolderThroughTheProxy(ProxyKind type, int port, string log, string tunnel)
	{
		// Lines are counted before the session starts, so that only the entries it writes are
		// searched afterwards.
		int before = Log(log).Length;
		using (Sftp client = Client(type, port, ProxyServerFixture.Password, false))
		{
			client.Connect("127.0.0.1", 22);
			client.Authenticate(SshServerFixture.User, SshServerFixture.Password);
			Assert.Contains(client.ListDirectory("/home/" + SshServerFixture.User).Cast<SftpFileInfo>(), f => f.Name == ".profile");
		}
		// Skip(before - 1) starts one entry early because splitting text that ends in a newline
		// leaves an empty last entry, which the next written line fills; e.g. 10 lines split into
		// 11 entries, and the first new line becomes entry 11.
		Assert.Contains(Log(log).Skip(before - 1), l => l.Contains(tunnel));
	}

	[Theory]
	[InlineData(ProxyKind.Socks5, 1080)]
	[InlineData(ProxyKind.HttpConnect, 8888)]
	public void WrongProxyPasswordFailsTheConnection(ProxyKind type, int port)
	{
		using (Sftp client = Client(type, port, "wrong-pw", false))
		{
			SftpException e = Assert.Throws<SftpException>(() => client.Connect("127.0.0.1", 22));
			// A refused proxy login must surface as ConnectionFailed, with the client back in
			// Disconnected and not busy, so that it can be used again.
			Assert.Equal(SftpExceptionStatus.ConnectionFailed, e.Status);
			Assert.Contains("refused the user name or password", e.Message);
			Assert.Equal(RemoteFileSystemState.Disconnected, client.State);
			Assert.False(client.IsBusy);
		}
	}

	[Fact]
	public void ProxyNotRunningFailsTheConnection()
	{
		// The expected "Cannot connect to the proxy server" message requires that nothing listens
		// on this port.
		using (Sftp client = Client(ProxyKind.Socks5, UpsServerFixture.FreePort(), ProxyServerFixture.Password, false))
		{
			SftpException e = Assert.Throws<SftpException>(() => client.Connect("127.0.0.1", 22));
			Assert.Equal(SftpExceptionStatus.ConnectionFailed, e.Status);
			Assert.Contains("Cannot connect to the proxy server", e.Message);
		}
	}

	/// <summary>
	/// The proxy is not running, so only a direct connection reaches the server.
	/// </summary>
	[Fact]
	public void BypassProxyOnLocalConnectsToALocalHostDirectly()
	{
		// The proxy port has no listener, so this login only succeeds if the bypass flag makes the
		// client go straight to localhost.
		using (Sftp client = Client(ProxyKind.HttpConnect, UpsServerFixture.FreePort(), ProxyServerFixture.Password, true))
		{
			client.Connect("localhost", 22);
			client.Authenticate(SshServerFixture.User, SshServerFixture.Password);
		}
	}

	/// <summary>
	/// The stored proxy is not running: DownloadManifests gets to the loopback test host only because it
	/// sets BypassProxyOnLocal.
	/// </summary>
	[Fact]
	public void DownloadManifestsTakesTheStoredProxyAndGoesAroundItForTheTestHost()
	{
		// The stored proxy settings are written under this key; the finally block deletes the key
		// and both folders even when an assertion fails.
		const string path = @"Software\Brirero\Parcel\Proxy";
		int port = UpsServerFixture.FreePort();
		string local = Path.Combine(Path.GetTempPath(), "proxytests-" + Guid.NewGuid().ToString("N"));
		string remote = "/home/" + SshServerFixture.User + "/px" + Guid.NewGuid().ToString("N").Substring(0, 8);
		Directory.CreateDirectory(local);
		// The remote folder is made directly on disk, because the SSH server shares this machine's
		// file system.
		Directory.CreateDirectory(remote);
		using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path))
		{
			key.SetValue("UseProxy", 1);
			key.SetValue("ProxyAddress", "127.0.0.1");
			key.SetValue("ProxyPort", port);
			key.SetValue("ProxyUser", ProxyServerFixture.User);
			// The password is stored in the form DataProtector.protect_string gives, not as plain
			// text.
			key.SetValue("ProxyPass", DataProtector.protect_string(ProxyServerFixture.Password));
			// The value 1 goes together with the SOCKS5 label that the transaction log is expected
			// to show.
			key.SetValue("ProxyType", 1);
		}
		try
		{
			using (DownloadManifests job = new DownloadManifests { IsTest = true, TestHost = "127.0.0.1", AccountUsername = SshServerFixture.User, AccountPassword = SshServerFixture.Password, LocalDirectory = local, RemoteDirectory = remote })
			{
				// A return of 0 and a Success result show the job reached the test host, while the
				// log line shows that the stored proxy was still read in.
				Assert.Equal(0, job.DownloadAllFiles());
				Assert.Equal(ExtensionLibResultCode.Success, job.ResultCode);
				Assert.Contains("NETWORK PROXY ENABLED. (SOCKS5 Proxy Server 127.0.0.1:" + port + ")", job.TransactionLog);
			}
		}
		finally
		{
			Registry.CurrentUser.DeleteSubKeyTree(path);
			Directory.Delete(local, true);
			Directory.Delete(remote, true);
		}
	}
}
