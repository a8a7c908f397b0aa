/*
 * Starts the local OpenSSH test server through bash scripts and supplies what all the SSH tests
 * share: the test account, a factory for raw SecureShellConnection objects, and a host-key handler
 * that accepts only the fingerprint ssh-keygen reports for the server's key. SecureShellTests uses
 * SecureShellConnection directly: it negotiates, logs in by password or keyboard-interactive,
 * refuses a host key, and runs two exec channels over one connection while the server re-keys.
 * Connect returns a connection that has not yet negotiated, so every test calls Negotiate before
 * Authenticate or opening channels.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ComponentPro.Net;
using Xunit;

/// <summary>
/// Starts the test OpenSSH server (tests/sshd.sh: 127.0.0.1:22, user sftptest) once for the SSH tests.
/// </summary>
public class SshServerFixture
{
	public const string User = "sftptest";
	public const string Password = "sftptest-pw";

	public SshServerFixture()
	{
		Start("sshd.sh");
	}

	/// <summary>
	/// Runs a server start script of the tests folder.
	/// </summary>
	public static void Start(string script)
	{
		// The loop walks up parent folders from the test binaries until one holds tests/<script>;
		// that folder becomes the script's working directory.
		string dir = AppDomain.CurrentDomain.BaseDirectory;
		while (!File.Exists(Path.Combine(dir, "tests", script)))
			dir = Path.GetDirectoryName(dir);
		Process p = Process.Start(new ProcessStartInfo("bash", "tests/" + script) { WorkingDirectory = dir, UseShellExecute = false });
		// The script must exit with 0; otherwise the fixture constructor throws, and every test of
		// the class fails.
		p.WaitForExit();
		Assert.Equal(0, p.ExitCode);
	}

	public static SecureShellConnection Connect()
	{
		ISocket socket = c_N5.c_Z5(null).CreateSocket();
		// The socket and the connection both get a timeout of 20000 before the socket connects.
		socket.Timeout = 20000;
		socket.Connect("127.0.0.1", 22);
		SecureShellConnection connection = new SecureShellConnection(socket);
		connection.Timeout = 20000;
		// The handler is attached here because Negotiate checks the host key, and it throws
		// HostKeyRejected when the key is not accepted.
		connection.HostKeyVerifying += TrustHostKey;
		return connection;
	}

	/// <summary>
	/// The fingerprint OpenSSH gives for the test server's host key.
	/// </summary>
	public static readonly Lazy<string> HostKey = new Lazy<string>(delegate
	{
		// Lazy runs ssh-keygen only once, on first use, which happens after a fixture has started
		// the server and written its key.
		Process p = Process.Start(new ProcessStartInfo("ssh-keygen", "-l -E sha256 -f /tmp/brirero-sshd/host_rsa.pub")
			{ UseShellExecute = false, RedirectStandardOutput = true });
		// The fingerprint is the second space-separated field of "ssh-keygen -l" output, e.g.
		// "3072 SHA256:abc... comment (RSA)" gives "SHA256:abc...".
		return p.StandardOutput.ReadToEnd().Split(' ')[1];
	});

	/// <summary>
	/// A HostKeyVerifying handler that accepts the test server's own host key alone.
	/// </summary>
	public static void TrustHostKey(object sender, HostKeyVerifyingEventArgs e)
	{
		// Anything but an exact string match with the server's fingerprint is refused.
		e.Accept = e.Fingerprint == HostKey.Value;
	}
}

public class SecureShellTests : IClassFixture<SshServerFixture>
{
	private const string User = SshServerFixture.User;
	private const string Password = SshServerFixture.Password;

	public SecureShellTests(SshServerFixture server)
	{
	}

	[Fact]
	public void NegotiatesAndAuthenticatesWithPassword()
	{
		using (SecureShellConnection connection = SshServerFixture.Connect())
		{
			connection.Negotiate();
			Assert.StartsWith("SSH-2.0-OpenSSH", connection.ServerIdentification);
			// The fingerprint is the one OpenSSH gives for the host key.
			Assert.Equal(SshServerFixture.HostKey.Value, connection.Fingerprint);
			// Only the start is checked, so the default negotiation must choose these algorithms.
			Assert.StartsWith("diffie-hellman-group16-sha512, rsa-sha2-512, aes256-ctr/hmac-sha2-256", connection.Cipher);

			string banner = null;
			connection.Banner += delegate(object sender, BannerEventArgs e) { banner = e.Banner; };
			connection.Authenticate(User, Password, null, null, false, null, null);
			Assert.True(connection.IsAuthenticated);
			Assert.Equal(User, connection.UserName);
			Assert.Equal("Brirero test server\n", banner);
		}
	}

	[Fact]
	public void WrongPasswordFailsAsRemoteAuthenticationError()
	{
		using (SecureShellConnection connection = SshServerFixture.Connect())
		{
			connection.Negotiate();
			SecureShellException e = Assert.Throws<SecureShellException>(() => connection.Authenticate(User, "wrong", null, null, false, null, null));
			Assert.Equal(SecureShellExceptionStatus.AuthenticationFailed, e.Status);
			// ProtocolCode, the SshRemote entry and IsIrreversible tell this server refusal apart
			// from the client-side cancel below, which gives "13" and SshRemote false.
			Assert.Equal("14", e.ProtocolCode);
			Assert.True((bool)e.Data["SshRemote"]);
			Assert.False(e.IsIrreversible);
			Assert.False(connection.IsAuthenticated);
		}
	}

	[Fact]
	public void KeyboardInteractiveIsAnsweredByTheHandlerOrCancelled()
	{
		using (SecureShellConnection connection = SshServerFixture.Connect())
		{
			connection.Negotiate();
			string prompt = null;
			connection.c_JVD(User, null, null, null, false, delegate(object sender, KeyboardInteractiveAuthenticationEventArgs e)
			{
				// The handler keeps the first prompt for the check that follows and answers it
				// with the password.
				prompt = e.Prompts[0];
				e.Responses[0] = Password;
			}, null);
			Assert.Contains("assword", prompt);
			Assert.True(connection.IsAuthenticated);
		}
		using (SecureShellConnection connection = SshServerFixture.Connect())
		{
			connection.Negotiate();
			// Cancelling from this event ends the login on the client side, so SshRemote comes out
			// false.
			connection.KeyboardInteractiveAuthentication += delegate(object sender, KeyboardInteractiveAuthenticationEventArgs e) { e.Cancel = true; };
			SecureShellException e2 = Assert.Throws<SecureShellException>(() => connection.Authenticate(User, null, null, null, false, null, null));
			Assert.Equal("13", e2.ProtocolCode);
			Assert.False((bool)e2.Data["SshRemote"]);
		}
	}

	[Fact]
	public void HostKeyRefusedEndsTheNegotiation()
	{
		using (SecureShellConnection connection = SshServerFixture.Connect())
		{
			string fingerprint = null;
			connection.HostKeyVerifying += delegate(object sender, HostKeyVerifyingEventArgs e)
			{
				fingerprint = e.Fingerprint;
				e.Accept = false;
			};
			SecureShellException ex = Assert.Throws<SecureShellException>(() => connection.Negotiate());
			Assert.Equal(SecureShellExceptionStatus.HostKeyRejected, ex.Status);
			Assert.StartsWith("SHA256:", fingerprint);
			Assert.True(ex.c_W5C);
			// Once the host key has been refused, opening a session also throws.
			Assert.Throws<SecureShellException>(() => connection.OpenSession());
		}
	}

	[Fact]
	public void ExecChannelReturnsTheCommandOutputAcrossRekeys()
	{
		using (SecureShellConnection connection = SshServerFixture.Connect())
		{
			// With one algorithm of each kind fixed, the Cipher string is exact and lists the pair
			// for each direction.
			connection.Parameters = new SecureShellConfig { KeyExchangeAlgorithms = "diffie-hellman-group14-sha256",
				EncryptionAlgorithms = "aes128-ctr", MacAlgorithms = "hmac-sha1", HostKeyAlgorithms = "rsa-sha2-256" };
			connection.Negotiate();
			Assert.Equal("diffie-hellman-group14-sha256, rsa-sha2-256, aes128-ctr/hmac-sha1 out, aes128-ctr/hmac-sha1 in", connection.Cipher);
			connection.Authenticate(User, Password, null, null, false, null, null);

			// Two users of one connection; the server re-keys every megabyte (RekeyLimit 1M).
			SecureShellChannel first = connection.OpenSession();
			SecureShellChannel second = connection.OpenChannel(SecureShellChannelType.Session, 0x8000);
			first.RequestExec("echo hello; id -un");
			// This command writes 3000000 zero bytes and a newline, then echoes all input back
			// through cat, so its output is 3000000 + 1 + 100000 bytes, several times the server's
			// 1 MB re-key limit.
			second.RequestExec("head -c 3000000 /dev/zero; echo; cat");
			byte[] block = new byte[100000];
			second.Send(block, 0, block.Length);
			connection.KeepAlive();
			// A zero-length Send is accepted and leaves the channel Connected, as the next line
			// checks.
			second.Send(block, 0, 0);
			Assert.Equal(SecureShellChannelState.Connected, second.State);

			// first is read only after second has begun its large output, so the connection must
			// keep the data of the two channels apart.
			Assert.Equal("hello\n" + User + "\n", ReadAll(first));
			byte[] buffer = new byte[65536];
			long total = 0;
			// Reading stops at the exact expected count instead of waiting for end of stream,
			// because cat keeps the channel open until its input ends.
			while (total < 3000000 + 1 + block.Length)
			{
				int n = second.Receive(buffer, 0, buffer.Length);
				Assert.True(n > 0);
				total += n;
			}
			// Shutdown closes the channel from this side; after Disconnect, KeepAlive must throw.
			second.Shutdown();
			Assert.Equal(SecureShellChannelState.Closed, second.State);
			connection.Disconnect();
			Assert.Throws<SecureShellException>(() => connection.KeepAlive());
		}
	}

	private static string ReadAll(SecureShellChannel channel)
	{
		MemoryStream output = new MemoryStream();
		byte[] buffer = new byte[4096];
		int n;
		// A Receive that returns 0 marks the end of the channel's output.
		while ((n = channel.Receive(buffer, 0, buffer.Length)) > 0)
			output.Write(buffer, 0, n);
		return Encoding.UTF8.GetString(output.ToArray());
	}

	[Fact]
	public void ConnectionRefusedOnAClosedPort()
	{
		// Port 0 lets the system pick a free port; stopping the listener at once leaves that port
		// with nothing listening, so the connect is refused.
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		ISocket socket = c_N5.c_Z5(null).CreateSocket();
		SocketException e = Assert.Throws<SocketException>(() => socket.Connect("127.0.0.1", port));
		Assert.Equal(SocketError.ConnectionRefused, e.SocketErrorCode);
		Assert.Equal("The connection was refused by the remote host.", c_N5.c_JGD(e));
	}
}
