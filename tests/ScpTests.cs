/*
 * Tests SCP transfers, directory creation, logins and error reporting against the local OpenSSH
 * test server. Each test instance creates a fresh local temp folder and a randomly named remote
 * folder under the test user's home, hands the remote folder to that user with chown, and opens
 * one authenticated Scp client. Dispose closes that client before deleting both folders. Paths
 * given to the client are relative to the home folder, while assertions read the same files
 * directly through RemoteDir, since the server shares this machine's disk. Write creates test
 * files whose size depends on their path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using ComponentPro;
using ComponentPro.IO;
using ComponentPro.Net;
using Xunit;

/// <summary>
/// Scp against the test OpenSSH server (tests/sshd.sh), each job through an exec of scp -t or scp -f.
/// Each test works in its own folder under the test user's home, made here as root and handed to that user.
/// </summary>
public class ScpTests : IClassFixture<SshServerFixture>, IDisposable
{
	private const string Home = "/home/" + SshServerFixture.User;
	/// <summary>
	/// Eight hex characters from a GUID keep the remote folders of separate tests apart; the name
	/// also serves as the home-relative path passed to the client.
	/// </summary>
	private readonly string _name = "s" + Guid.NewGuid().ToString("N").Substring(0, 8);
	private readonly string _local = Path.Combine(Path.GetTempPath(), "scptests-" + Guid.NewGuid().ToString("N"));
	private readonly Scp _client = new Scp();

	public ScpTests(SshServerFixture server)
	{
		Directory.CreateDirectory(_local);
		Directory.CreateDirectory(RemoteDir);
		// The folder is created by this process, which the class summary says runs as root, so
		// ownership is handed to the test user; without this the uploads into it would be refused.
		Process.Start(new ProcessStartInfo("chown", SshServerFixture.User + " " + RemoteDir) { UseShellExecute = false }).WaitForExit();
		// Without this handler Connect refuses the host key, as
		// ConnectRefusesAnUnverifiedHostKeyThenConnectsAgain shows.
		_client.HostKeyVerifying += SshServerFixture.TrustHostKey;
		_client.Connect("127.0.0.1", 22);
		_client.Authenticate(SshServerFixture.User, SshServerFixture.Password);
	}

	private string RemoteDir { get { return Home + "/" + _name; } }

	/// <summary>
	/// Writes local files (relative paths) of different sizes.
	/// </summary>
	private byte[] Write(params string[] paths)
	{
		// Only the last file's bytes are returned, which single-file callers compare against.
		byte[] data = null;
		foreach (string path in paths)
		{
			string full = Path.Combine(_local, path);
			Directory.CreateDirectory(Path.GetDirectoryName(full));
			// Size grows with path length, e.g. "data.bin" has 8 characters and gives 70000 + 8 *
			// 7919 = 133352 bytes, so the files of one tree differ in size.
			data = new byte[70000 + path.Length * 7919];
			// Content only has to match what is returned or read back, so a hash seed that changes
			// between runs does no harm.
			new Random(path.GetHashCode()).NextBytes(data);
			File.WriteAllBytes(full, data);
		}
		return data;
	}

	public void Dispose()
	{
		// The client is closed before its folders are removed.
		_client.Dispose();
		Directory.Delete(_local, true);
		Directory.Delete(RemoteDir, true);
	}

	[Fact]
	public void UploadsAndDownloadsAFileByPath()
	{
		byte[] data = Write("data.bin");
		// UploadFile returns the number of bytes sent, so it must equal the file's length.
		Assert.Equal(data.Length, _client.UploadFile(Path.Combine(_local, "data.bin"), _name + "/copy.bin"));
		Assert.Equal(data, File.ReadAllBytes(RemoteDir + "/copy.bin"));
		Assert.Equal(data.Length, _client.DownloadFile(_name + "/copy.bin", Path.Combine(_local, "back.bin")));
		Assert.Equal(data, File.ReadAllBytes(Path.Combine(_local, "back.bin")));
	}

	[Fact]
	public void UploadsAndDownloadsAStream()
	{
		byte[] data = new byte[300000];
		new Random(7).NextBytes(data);
		Assert.Equal(data.Length, _client.UploadFile(new MemoryStream(data), _name + "/s.bin"));
		Assert.Equal(data, File.ReadAllBytes(RemoteDir + "/s.bin"));
		MemoryStream back = new MemoryStream();
		Assert.Equal(data.Length, _client.DownloadFile(_name + "/s.bin", back));
		Assert.Equal(data, back.ToArray());
	}

	[Fact]
	public void ADownloadRetriedAfterAReconnectWritesTheStreamOnce()
	{
		byte[] data = new byte[300000];
		new Random(9).NextBytes(data);
		File.WriteAllBytes(RemoteDir + "/r.bin", data);
		bool dropped = false;
		// One reconnection is allowed and every error is marked as needing it, so the IOException
		// thrown from Progress leads to exactly one retry.
		_client.ReconnectionMaxRetries = 1;
		_client.ReconnectionErrorChecking += (sender, e) => e.ReconnectionRequired = OptionValue.Yes;
		_client.Progress += delegate(object sender, FileSystemProgressEventArgs e)
		{
			// Only the first event with data throws, so the retry can finish; the stream must then
			// hold the file once, not a partial first attempt followed by the full second one.
			if (!dropped && e.BytesTransferred > 0)
			{
				dropped = true;
				throw new IOException("The connection dropped.");
			}
		};
		MemoryStream back = new MemoryStream();
		_client.DownloadFile(_name + "/r.bin", back);
		Assert.True(dropped);
		Assert.Equal(data, back.ToArray());
	}

	[Fact]
	public async Task UploadsAndDownloadsAFileAsynchronously()
	{
		byte[] data = Write("a.bin");
		Assert.Equal(data.Length, await _client.UploadFileAsync(Path.Combine(_local, "a.bin"), _name + "/a.bin"));
		Assert.Equal(data.Length, await _client.DownloadFileAsync(_name + "/a.bin", Path.Combine(_local, "a2.bin")));
		Assert.Equal(data, File.ReadAllBytes(Path.Combine(_local, "a2.bin")));
	}

	[Fact]
	public void UploadsAndDownloadsADirectoryTreeBusyMeanwhile()
	{
		Write("tree/a.txt", "tree/x/b.txt", "tree/x/y/c.txt");
		List<bool> busy = new List<bool>();
		// Each progress event records IsBusy at that moment; every entry must be true, and the
		// client must be idle once both calls return.
		_client.Progress += (sender, e) => busy.Add(_client.IsBusy);
		_client.Upload(Path.Combine(_local, "tree"), _name);
		// The event count is saved after the upload so that growth during the download proves the
		// download raised events of its own.
		int uploadEvents = busy.Count;
		FileSystemTransferStatistics download = _client.Download(_name + "/tree", Path.Combine(_local, "back"));
		Assert.NotEqual(0, uploadEvents);
		Assert.NotEqual(uploadEvents, busy.Count);
		Assert.All(busy, Assert.True);
		Assert.False(_client.IsBusy);
		long bytes = 0;
		foreach (string path in new[] { "a.txt", "x/b.txt", "x/y/c.txt" })
		{
			byte[] data = File.ReadAllBytes(Path.Combine(_local, "tree", path));
			bytes += data.Length;
			Assert.Equal(data, File.ReadAllBytes(RemoteDir + "/tree/" + path));
			Assert.Equal(data, File.ReadAllBytes(Path.Combine(_local, "back", "tree", path)));
		}
		// The download's TotalBytesTransferred must equal the sum of the three file sizes.
		Assert.Equal(bytes, download.TotalBytesTransferred);
	}

	[Fact]
	public async Task CreatesADirectory()
	{
		await _client.CreateDirectoryAsync(_name + "/made");
		Assert.True(Directory.Exists(RemoteDir + "/made"));
	}

	[Fact]
	public void AuthenticatesKeyboardInteractiveAndReusesTheConnection()
	{
		File.WriteAllText(RemoteDir + "/f.txt", "text");
		using (Scp client = new Scp())
		using (Scp second = new Scp())
		{
			client.HostKeyVerifying += SshServerFixture.TrustHostKey;
			client.Connect("127.0.0.1", 22);
			// A wrong old password gives Failure instead of an exception and leaves the connection
			// ready for the login that follows.
			Assert.Equal(SecureShellChangePasswordResult.Failure, client.ChangePassword(SshServerFixture.User, "wrong", "new-pw"));
			client.Authenticate(SshServerFixture.User, delegate(object sender, KeyboardInteractiveAuthenticationEventArgs e)
			{
				// Every prompt the server sends is answered with the password.
				for (int i = 0; i < e.Prompts.Length; i++)
					e.Responses[i] = SshServerFixture.Password;
			});
			client.KeepAlive();
			// second opens no connection of its own but uses client's authenticated one, so the
			// download returns the 4 bytes of "text".
			second.ReuseConnection(client);
			Assert.Equal(4, second.DownloadFile(_name + "/f.txt", Path.Combine(_local, "f.txt")));
			client.Disconnect();
			Assert.Equal(RemoteFileSystemState.Disconnected, client.State);
		}
	}

	[Fact]
	public void ConnectRefusesAnUnverifiedHostKeyThenConnectsAgain()
	{
		using (Scp client = new Scp())
		{
			// With no HostKeyVerifying handler Connect throws, yet the same client can connect
			// once a handler has been added.
			Assert.Throws<ScpException>(() => client.Connect("127.0.0.1", 22));
			client.HostKeyVerifying += SshServerFixture.TrustHostKey;
			client.Connect("127.0.0.1", 22);
			Assert.False(client.IsAuthenticated);
			// Connecting a client that is already connected is an InvalidOperationException rather
			// than an SCP error.
			Assert.Throws<InvalidOperationException>(() => client.Connect("127.0.0.1", 22));
			client.Authenticate(SshServerFixture.User, SshServerFixture.Password);
			Assert.True(client.IsAuthenticated);
		}
	}

	[Fact]
	public void MissingRemoteFileIsTheServersError()
	{
		ScpException e = Assert.Throws<ScpException>(() => _client.DownloadFile(_name + "/missing.bin", Path.Combine(_local, "m.bin")));
		// The server's own error text is carried in the message under ProtocolError, for a single
		// file and for a folder download alike.
		Assert.Equal(ScpExceptionStatus.ProtocolError, e.Status);
		Assert.Contains("No such file or directory", e.Message);
		Assert.Throws<ScpException>(() => _client.Download(_name + "/missing", _local));
	}

	[Fact]
	public void FolderTheUserMayNotWriteIsRefusedAndTheSessionGoesOn()
	{
		// This folder is made by the test process and not handed over, so the test user may not
		// write to it, as the "Permission denied" check relies on.
		Directory.CreateDirectory(RemoteDir + "/ro");
		Write("f.bin");
		ScpException e = Assert.Throws<ScpException>(() => _client.UploadFile(Path.Combine(_local, "f.bin"), _name + "/ro/f.bin"));
		Assert.Contains("Permission denied", e.Message);
		// GetAwaiter().GetResult() rethrows the ScpException itself rather than an
		// AggregateException.
		Assert.Throws<ScpException>(() => _client.CreateDirectoryAsync(_name + "/ro/d").GetAwaiter().GetResult());
		// Both refusals leave the session usable: a later upload into the writable folder returns
		// the full size.
		Assert.Equal(new FileInfo(Path.Combine(_local, "f.bin")).Length, _client.UploadFile(Path.Combine(_local, "f.bin"), _name + "/f.bin"));
	}

	[Fact]
	public void ListingIsNotSupported()
	{
		// SCP offers no listing, so ListDirectory throws FileSystemNotSupportedException.
		Assert.Throws<FileSystemNotSupportedException>(() => _client.ListDirectory());
	}
}
