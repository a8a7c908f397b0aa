/*
 * Runs the Sftp client against an SSH server on the same machine, checking each call's result by
 * reading the server's disk directly. Each test gets a fresh instance. The constructor makes a
 * local temp folder and a uniquely named remote folder, then connects and authenticates the shared
 * client; Dispose closes the client and deletes both folders. Put writes seeded random files into
 * the remote folder and hands them to the test user. Tests name remote files either by absolute
 * RemoteDir paths or by paths starting with _name, which the server resolves against the user's
 * home, where a session starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ComponentPro;
using ComponentPro.IO;
using ComponentPro.Net;
using Xunit;

/// <summary>
/// Sftp against the test OpenSSH server (tests/sshd.sh). Each test works in its own folder under
/// the test user's home, made here as root and handed to that user.
/// </summary>
public class SftpTests : IClassFixture<SshServerFixture>, IDisposable
{
	/// <summary>
	/// Absolute home of the test user; a new session's current directory is this path, so relative
	/// paths beginning with _name land under it.
	/// </summary>
	private const string Home = "/home/" + SshServerFixture.User;
	/// <summary>
	/// Eight hex digits of a fresh GUID, so each test instance works in its own remote folder and
	/// never sees another test's files.
	/// </summary>
	private readonly string _name = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
	private readonly string _local = Path.Combine(Path.GetTempPath(), "sftptests-" + Guid.NewGuid().ToString("N"));
	private readonly Sftp _client = new Sftp();

	/// <summary>
	/// Both folders exist before connecting. The remote folder is created straight on disk by this
	/// process, so it stays owned by this process until Put runs chown. Without the
	/// HostKeyVerifying handler, Connect would throw.
	/// </summary>
	public SftpTests(SshServerFixture server)
	{
		Directory.CreateDirectory(_local);
		Directory.CreateDirectory(RemoteDir);
		_client.HostKeyVerifying += SshServerFixture.TrustHostKey;
		_client.Connect("127.0.0.1", 22);
		_client.Authenticate(SshServerFixture.User, SshServerFixture.Password);
	}

	/// <summary>
	/// The same string serves as the remote absolute path and as the local disk path, since the
	/// server shares this machine's file system.
	/// </summary>
	private string RemoteDir { get { return Home + "/" + _name; } }

	/// <summary>
	/// Writes files (relative paths) into the remote folder, as the test user's own.
	/// </summary>
	private byte[] Put(params string[] paths)
	{
		// Stays null when no paths are given, so Put() only changes ownership.
		byte[] data = null;
		foreach (string path in paths)
		{
			string full = Path.Combine(RemoteDir, path);
			Directory.CreateDirectory(Path.GetDirectoryName(full));
			// Size grows with path length, so files differ in size: a.bin (5 characters) gets
			// 100000 + 5 * 7919 = 139595 bytes.
			data = new byte[100000 + path.Length * 7919];
			// Seeding with the path's hash makes the contents repeatable within one run, so
			// calling Put again for the same path rewrites identical bytes.
			new Random(path.GetHashCode()).NextBytes(data);
			File.WriteAllBytes(full, data);
		}
		// Waits for chown to finish so the test user owns every new file and folder before the
		// client renames, deletes or writes in them. Only the last path's bytes are returned.
		Process.Start(new ProcessStartInfo("chown", "-R " + SshServerFixture.User + " " + RemoteDir) { UseShellExecute = false }).WaitForExit();
		return data;
	}

	/// <summary>
	/// The client is closed before the remote folder it used is deleted.
	/// </summary>
	public void Dispose()
	{
		_client.Dispose();
		Directory.Delete(_local, true);
		Directory.Delete(RemoteDir, true);
	}

	[Fact]
	public void ConnectRefusesAnUnverifiedHostKeyAndASecondConnect()
	{
		using (Sftp client = new Sftp())
		{
			// With no HostKeyVerifying handler attached, the key is rejected and the cause arrives
			// as the inner SecureShellException.
			SftpException e = Assert.Throws<SftpException>(() => client.Connect("127.0.0.1", 22));
			Assert.Equal(SecureShellExceptionStatus.HostKeyRejected, Assert.IsType<SecureShellException>(e.InnerException).Status);
			client.HostKeyVerifying += SshServerFixture.TrustHostKey;
			client.Connect("127.0.0.1", 22);
			// Connecting an already connected client throws instead of reconnecting, and the first
			// connection stays usable for Authenticate.
			Assert.Throws<InvalidOperationException>(() => client.Connect("127.0.0.1", 22));
			client.Authenticate(SshServerFixture.User, SshServerFixture.Password);
			Assert.True(client.IsAuthenticated);
		}
	}

	[Fact]
	public void ListingAFileLeavesNoOperationToCancel()
	{
		Put("a.bin");
		Assert.Single(_client.ListDirectory(RemoteDir + "/a.bin"));
		// Cancel returns false because the listing has already finished and nothing is running.
		Assert.False(_client.Cancel(null));
	}

	[Fact]
	public void ConnectsAuthenticatesAndChangesDirectory()
	{
		List<RemoteFileSystemState> states = new List<RemoteFileSystemState>();
		using (Sftp client = new Sftp())
		{
			client.StateChanged += delegate(object sender, RemoteFileSystemStateChangedEventArgs e) { states.Add(e.NewState); };
			client.HostKeyVerifying += SshServerFixture.TrustHostKey;
			client.Connect("127.0.0.1", 22);
			client.Authenticate(SshServerFixture.User, SshServerFixture.Password);
			Assert.Equal(Home, client.GetCurrentDirectory());
			client.SetCurrentDirectory(_name);
			Assert.Equal(RemoteDir, client.GetCurrentDirectory());
			client.Disconnect();
		}
		// Only the first four states are compared, so any raised after these are ignored.
		Assert.Equal(new[] { RemoteFileSystemState.Connecting, RemoteFileSystemState.Connected, RemoteFileSystemState.Ready, RemoteFileSystemState.Disconnected }, states.Take(4).ToArray());
	}

	[Fact]
	public void ListsADirectoryWithACondition()
	{
		// Two matches at the top, one non-match, and a match inside a subfolder that a
		// non-recursive listing must not return.
		Put("a.zip", "b.zip", "c.txt", "sub/d.zip");
		List<string> received = new List<string>();
		_client.ListItemReceived += delegate(object sender, SftpListItemReceivedEventArgs e) { received.Add(e.File.Name); };
		FileInfoCollection items = _client.ListDirectory(_name, SearchCondition.Create("*.zip"));
		// Sorted because the server's listing order is not fixed.
		Assert.Equal(new[] { "a.zip", "b.zip" }, items.Cast<SftpFileInfo>().Select(i => i.Name).OrderBy(n => n));
		// FullName is absolute even though the request used a relative path.
		Assert.Equal(RemoteDir + "/a.zip", items.Cast<SftpFileInfo>().Single(i => i.Name == "a.zip").FullName);
		Assert.Equal(new[] { "a.zip", "b.zip" }, received.OrderBy(n => n));
	}

	[Fact]
	public async Task DownloadsAndUploadsFilesByteForByte()
	{
		byte[] data = Put("data.bin");
		string local = Path.Combine(_local, "data.bin");
		// Each transfer returns the bytes moved, which must equal the whole file.
		Assert.Equal(data.Length, _client.DownloadFile(_name + "/data.bin", local));
		Assert.Equal(data, File.ReadAllBytes(local));
		Assert.Equal(data.Length, _client.UploadFile(local, _name + "/copy.bin"));
		Assert.Equal(data, File.ReadAllBytes(RemoteDir + "/copy.bin"));
		Assert.Equal(data.Length, await _client.DownloadFileAsync(_name + "/copy.bin", local + ".2", null));
		Assert.Equal(data, File.ReadAllBytes(local + ".2"));
		Assert.Equal(data.Length, await _client.UploadFileAsync(local, _name + "/copy2.bin", null));
		Assert.Equal(data, File.ReadAllBytes(RemoteDir + "/copy2.bin"));
	}

	[Fact]
	public async Task CreatesRenamesAndDeletes()
	{
		Put("old.txt");
		await _client.CreateDirectoryAsync(_name + "/made");
		Assert.True(Directory.Exists(RemoteDir + "/made"));
		// Rename moves the file into another folder as well as renaming it.
		_client.Rename(_name + "/old.txt", _name + "/made/new.txt");
		Assert.False(File.Exists(RemoteDir + "/old.txt"));
		Assert.True(File.Exists(RemoteDir + "/made/new.txt"));
		_client.DeleteFile(_name + "/made/new.txt");
		Assert.False(File.Exists(RemoteDir + "/made/new.txt"));
		_client.DeleteDirectory(_name + "/made");
		Assert.False(Directory.Exists(RemoteDir + "/made"));
	}

	[Fact]
	public void GivesItemInfo()
	{
		byte[] data = Put("sub/info.bin");
		FileInfoBase file = _client.GetItemInfo(_name + "/sub/info.bin");
		Assert.True(file.IsFile);
		Assert.Equal(data.Length, file.Length);
		// The reported time may differ from the disk time by up to a second.
		Assert.Equal(File.GetLastWriteTime(RemoteDir + "/sub/info.bin"), file.LastWriteTime, TimeSpan.FromSeconds(1));
		Assert.True(_client.GetItemInfo(_name + "/sub").IsDirectory);
		Assert.Equal(data.Length, _client.GetFileLength(_name + "/sub/info.bin"));
		Assert.True(_client.FileExists(_name + "/sub/info.bin"));
		// FileExists is false for a folder, and DirectoryExists is false for a missing path, so
		// each checks the item's kind.
		Assert.False(_client.FileExists(_name + "/sub"));
		Assert.True(_client.DirectoryExists(_name + "/sub"));
		Assert.False(_client.DirectoryExists(_name + "/none"));
	}

	[Fact]
	public async Task DownloadsADirectoryTree()
	{
		Put("tree/a.txt", "tree/x/b.txt", "tree/x/y/c.txt");
		// The source folder itself is recreated under _local, so files land in _local/tree.
		FileSystemTransferStatistics statistics = await _client.DownloadAsync(_name + "/tree", _local,
			new TransferOptions(true, true, OptionValue.Auto, null, FileOverwriteMode.Overwrite, SymlinksResolveAction.Skip));
		Assert.Equal(3, statistics.FilesProcessed);
		foreach (string path in new[] { "a.txt", "x/b.txt", "x/y/c.txt" })
			Assert.Equal(File.ReadAllBytes(RemoteDir + "/tree/" + path), File.ReadAllBytes(Path.Combine(_local, "tree", path)));
	}

	[Fact]
	public void DoesItsJobsThroughIRemoteFileSystem()
	{
		IRemoteFileSystem remote = _client;
		// data holds the bytes of tree/x/b.bin, the last path Put wrote, which is why the tree
		// check below reads that file.
		byte[] data = Put("tree/a.bin", "tree/x/b.bin");
		Assert.Equal(data.Length, remote.UploadFile(new MemoryStream(data), _name + "/up.bin"));
		Assert.Equal(data, File.ReadAllBytes(RemoteDir + "/up.bin"));
		MemoryStream output = new MemoryStream();
		// Starting at offset 10 transfers the rest: tree/x/b.bin has 100000 + 12 * 7919 = 195028
		// bytes, so 195018 arrive.
		Assert.Equal(data.Length - 10, remote.DownloadFile(_name + "/up.bin", output, 10));
		Assert.Equal(data.Skip(10), output.ToArray());
		Assert.Equal(2, remote.Download(_name + "/tree", _local).FilesProcessed);
		Assert.Equal(data, File.ReadAllBytes(Path.Combine(_local, "tree", "x", "b.bin")));
	}

	[Fact]
	public void MissingRemoteFileIsStatusTwo()
	{
		// A missing remote file surfaces as a protocol error whose code 2 is given both as a
		// number and as text.
		SftpException download = Assert.Throws<SftpException>(() => _client.DownloadFile(_name + "/missing.zip", Path.Combine(_local, "m.zip")));
		Assert.Equal(SftpExceptionStatus.ProtocolError, download.Status);
		Assert.Equal(2, download.Code);
		Assert.Equal("2", download.ProtocolCode);
		SftpException length = Assert.Throws<SftpException>(() => _client.GetFileLength(_name + "/missing.zip"));
		Assert.Equal(2, length.Code);
		SftpException cd = Assert.Throws<SftpException>(() => _client.SetCurrentDirectory(_name + "/missing"));
		Assert.Equal(2, cd.Code);
		// A failed directory change leaves the current directory at home.
		Assert.Equal(Home, _client.GetCurrentDirectory());
	}

	[Fact]
	public void WrongPasswordIsRefused()
	{
		using (Sftp client = new Sftp())
		{
			client.HostKeyVerifying += SshServerFixture.TrustHostKey;
			client.Connect("127.0.0.1", 22);
			SftpException e = Assert.Throws<SftpException>(() => client.Authenticate(SshServerFixture.User, "wrong"));
			Assert.IsType<SecureShellException>(e.InnerException);
			Assert.False(client.IsAuthenticated);
		}
	}

	[Fact]
	public void DownloadToAMissingFolderFailsAndLeavesTheSessionUsable()
	{
		Put("f.bin");
		// The local folder is missing, so the local error is thrown as is rather than as
		// SftpException, and the session still answers the next call.
		Assert.Throws<DirectoryNotFoundException>(() => _client.DownloadFile(_name + "/f.bin", Path.Combine(_local, "none", "f.bin")));
		Assert.True(_client.FileExists(_name + "/f.bin"));
	}

	[Fact]
	public void UploadOverAnExistingFileFollowsTheOverwriteMode()
	{
		// The local file holds 8 bytes and the remote f.txt gets 139595, so their sizes differ for
		// the size-based mode.
		File.WriteAllText(Path.Combine(_local, "f.txt"), "new text");
		Put("f.txt");
		byte[] old = File.ReadAllBytes(RemoteDir + "/f.txt");
		_client.Upload(Path.Combine(_local, "f.txt"), _name, new TransferOptions(null, FileOverwriteMode.Skip));
		Assert.Equal(old, File.ReadAllBytes(RemoteDir + "/f.txt"));
		_client.Upload(Path.Combine(_local, "f.txt"), _name, new TransferOptions(null, FileOverwriteMode.OverwriteFilesWithDifferentSizes));
		Assert.Equal("new text", File.ReadAllText(RemoteDir + "/f.txt"));
		// Rename keeps the existing file and writes the upload under another name, so the folder
		// then holds two files.
		_client.Upload(Path.Combine(_local, "f.txt"), _name, new TransferOptions(null, FileOverwriteMode.Rename));
		Assert.Equal(2, Directory.GetFiles(RemoteDir).Length);
		// Put rewrites the same seeded bytes, so the remote file equals old again.
		Put("f.txt");
		// A remote time one day ahead makes the remote copy newer, so OverwriteOlderFiles skips
		// it; an old time then lets the upload replace it.
		File.SetLastWriteTime(RemoteDir + "/f.txt", DateTime.Now.AddDays(1));
		_client.Upload(Path.Combine(_local, "f.txt"), _name, new TransferOptions(null, FileOverwriteMode.OverwriteOlderFiles));
		Assert.Equal(old, File.ReadAllBytes(RemoteDir + "/f.txt"));
		File.SetLastWriteTime(RemoteDir + "/f.txt", new DateTime(2000, 1, 1));
		_client.Upload(Path.Combine(_local, "f.txt"), _name, new TransferOptions(null, FileOverwriteMode.OverwriteOlderFiles));
		Assert.Equal("new text", File.ReadAllText(RemoteDir + "/f.txt"));
		Put("f.txt");
		_client.Upload(Path.Combine(_local, "f.txt"), _name, new TransferOptions(null, FileOverwriteMode.Overwrite));
		Assert.Equal("new text", File.ReadAllText(RemoteDir + "/f.txt"));
	}

	[Fact]
	public void MultiPartDownloadWritesEveryPart()
	{
		byte[] data = Put("big.bin");
		string local = Path.Combine(_local, "big.bin");
		List<RemoteFileSystemState> states = new List<RemoteFileSystemState>();
		// The handler is added after login, so only states raised by the transfer are recorded.
		_client.StateChanged += (sender, e) => states.Add(e.NewState);
		// Splits the download into 4 parts, yet the whole transfer raises one Transferring and one
		// Ready, not a pair per part.
		_client.MultiPartDownload(_name + "/big.bin", local, 4, null, null);
		Assert.Equal(data, File.ReadAllBytes(local));
		Assert.Equal(new[] { RemoteFileSystemState.Transferring, RemoteFileSystemState.Ready }, states.ToArray());
	}

	[Fact]
	public async Task AppendStreamWritesAfterTheFile()
	{
		// Written directly to disk by this process; Put() with no paths then only hands the file
		// to the test user.
		File.WriteAllText(RemoteDir + "/a.txt", "0123456789");
		Put();
		// Append mode writes after the existing 10 bytes instead of from the start.
		using (Stream stream = await _client.GetStreamAsync(_name + "/a.txt", FileMode.Append, FileAccess.Write))
			stream.Write(new byte[] { (byte)'+', (byte)'+' }, 0, 2);
		Assert.Equal("0123456789++", File.ReadAllText(RemoteDir + "/a.txt"));
	}

	[Fact]
	public void ResumeOfAMissingFileFailsAsADownloadDoes()
	{
		SftpException download = Assert.Throws<SftpException>(() => _client.DownloadFile(_name + "/missing.zip", Path.Combine(_local, "m.zip")));
		SftpException resume = Assert.Throws<SftpException>(() => _client.ResumeDownloadFile(_name + "/missing.zip", Path.Combine(_local, "m.zip")));
		Assert.Equal(download.Status, resume.Status);
		Assert.Equal(download.Code, resume.Code);
	}

	[Fact]
	public void IsBusyWhileConnectingOrTransferring()
	{
		using (Sftp client = new Sftp())
		{
			Assert.False(client.IsBusy);
			client.HostKeyVerifying += SshServerFixture.TrustHostKey;
			client.Connect("127.0.0.1", 22);
			// A client that is connected but not yet authenticated counts as busy.
			Assert.True(client.IsBusy);
			client.Authenticate(SshServerFixture.User, SshServerFixture.Password);
			Assert.False(client.IsBusy);
			Put("f.bin");
			List<bool> busy = new List<bool>();
			// Samples IsBusy inside every progress event, so each sample is taken mid-transfer.
			client.Progress += (sender, e) => busy.Add(client.IsBusy);
			client.DownloadFile(_name + "/f.bin", Path.Combine(_local, "f.bin"));
			client.UploadFile(Path.Combine(_local, "f.bin"), _name + "/g.bin");
			Assert.NotEmpty(busy);
			Assert.All(busy, Assert.True);
			Assert.False(client.IsBusy);
			client.Disconnect();
			Assert.False(client.IsBusy);
		}
	}
}
