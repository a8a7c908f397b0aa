/*
 * Drives UploadManifests SFTP uploads to the local OpenSSH test server, reading and writing the
 * test user's home directly to set up failures and check results. Each test instance has a random
 * tag prefix and its own temporary local folder. Put creates tagged local files and pre-existing
 * copies in the home for uploads meant to fail, Job builds a test-mode job on the local folder,
 * and Names strips the tag from the job's file lists and sorts them. Dispose deletes the local
 * folder and every tagged file in the home, so tests leave nothing behind whatever their order.
 */
using System;
using System.IO;
using System.Linq;
using Brirero.Parcel.PelsaTro;
using Xunit;

/// <summary>
/// PelsaTro.UploadManifests in test mode against the local OpenSSH server (tests/sshd.sh). Files go
/// to the test user's home; each test names them with its own prefix and removes them after.
/// </summary>
// One collection with ProxyTests, which writes the proxy settings these classes read from the registry.
[Collection("Manifests")]
public class UploadManifestsTests : IClassFixture<SshServerFixture>, IDisposable
{
	private const string Home = "/home/" + SshServerFixture.User;
	/// <summary>
	/// The eight-character tag keeps this instance's files apart from other tests' in the shared
	/// home; Names and Dispose both rely on it.
	/// </summary>
	private readonly string _tag = "um" + Guid.NewGuid().ToString("N").Substring(0, 8) + "-";
	private readonly string _local = Path.Combine(Path.GetTempPath(), "umtests-" + Guid.NewGuid().ToString("N"));

	public UploadManifestsTests(SshServerFixture server)
	{
		Directory.CreateDirectory(_local);
	}

	public void Dispose()
	{
		Directory.Delete(_local, true);
		foreach (string file in Directory.GetFiles(Home, _tag + "*"))
			File.Delete(file);
	}

	/// <summary>
	/// Writes the local files; the names in locked also stand in the home as root's read-only files, so their upload is refused.
	/// </summary>
	private void Put(string[] names, params string[] locked)
	{
		foreach (string name in names)
			File.WriteAllBytes(Path.Combine(_local, _tag + name), Enumerable.Range(0, 1000 + name.Length).Select(i => (byte)(i * 7)).ToArray());
		foreach (string name in locked)
			File.WriteAllText(Path.Combine(Home, _tag + name), "root's");
	}

	private UploadManifests Job()
	{
		return new UploadManifests { IsTest = true, TestHost = "127.0.0.1", AccountUsername = SshServerFixture.User, AccountPassword = SshServerFixture.Password, LocalDirectory = _local };
	}

	private string[] Names(string list)
	{
		// For example, two lines "<tag>b.txt" and "<tag>a.txt" give {"a.txt", "b.txt"}; empty
		// entries from a trailing newline are dropped.
		return list.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Select(n => n.Substring(_tag.Length)).OrderBy(n => n).ToArray();
	}

	[Fact]
	public void UploadFileUploadsUnderTheRemoteNameOrItsOwn()
	{
		Put(new[] { "a.txt" });
		using (UploadManifests job = Job())
		{
			job.LocalFilename = _tag + "a.txt";
			job.RemoteFilename = _tag + "renamed.txt";
			// UploadedFileList records the local name, not the remote name the file was stored
			// under.
			Assert.True(job.UploadFile());
			Assert.Equal(new[] { "a.txt" }, Names(job.UploadedFileList));
			Assert.Equal(ExtensionLibResultCode.Success, job.ResultCode);

			job.RemoteFilename = "";
			// With RemoteFilename empty the file keeps its own name, so afterwards the home holds
			// both renamed.txt and a.txt.
			Assert.True(job.UploadFile());
		}
		Assert.Equal(File.ReadAllBytes(Path.Combine(_local, _tag + "a.txt")), File.ReadAllBytes(Path.Combine(Home, _tag + "renamed.txt")));
		Assert.True(File.Exists(Path.Combine(Home, _tag + "a.txt")));
	}

	[Fact]
	public void UploadAllFilesUploadsTheMatchingFiles()
	{
		Put(new[] { "a.txt", "b.txt", "c.csv" });
		using (UploadManifests job = Job())
		{
			job.LocalDirectoryFilter = _tag + "*.txt";
			// The filter matches a.txt and b.txt but not c.csv, and UploadAllFiles returns the
			// number uploaded.
			Assert.Equal(2, job.UploadAllFiles());
			Assert.Equal(new[] { "a.txt", "b.txt" }, Names(job.UploadedFileList));
			Assert.Equal("", job.ErrorFileList);
			Assert.Equal(ExtensionLibResultCode.Success, job.ResultCode);
		}
		Assert.Equal(new[] { "a.txt", "b.txt" }, Directory.GetFiles(Home, _tag + "*").Select(f => Path.GetFileName(f).Substring(_tag.Length)).OrderBy(n => n).ToArray());
	}

	[Fact]
	public void ParameterRulesRefuseBeforeConnecting()
	{
		// Each case breaks one parameter rule, says whether UploadAllFiles or UploadFile is
		// called, and gives the expected first error; the empty action leaves both filter and
		// filename unset.
		var cases = new (Action<UploadManifests> set, bool all, string message)[]
		{
			(j => { j.LocalDirectory = ""; j.LocalDirectoryFilter = "*.txt"; }, true, "Local directory is required when a local directory filter is set."),
			(j => { }, true, "Local directory filter is required when the local filename is missing."),
			(j => { j.LocalDirectory = Path.Combine(_local, "missing"); j.LocalFilename = "a.txt"; }, false, "Local directory is missing or invalid."),
			(j => j.LocalDirectoryFilter = "*.txt", false, "Local filename cannot be empty."),
			(j => j.LocalFilename = "missing.txt", false, "Local file is missing or invalid."),
			(j => j.LocalFilename = "a.txt", true, "Local directory filter cannot be empty."),
			(j => { j.LocalDirectoryFilter = "*.txt"; j.AccountPassword = " "; }, true, "Password cannot be empty."),
		};
		foreach (var c in cases)
		{
			using (UploadManifests job = Job())
			{
				c.set(job);
				// UploadAllFiles signals a refused call with -1, UploadFile with false.
				Assert.True(c.all ? job.UploadAllFiles() == -1 : !job.UploadFile());
				Assert.Equal(ExtensionLibResultCode.Error | ExtensionLibResultCode.InvalidData, job.ResultCode);
				Assert.Contains(c.message, job.GetErrorString(0));
				// Every case must fail as InvalidData before any connection is logged.
				Assert.DoesNotContain("Connecting", job.TransactionLog);
			}
		}
	}

	[Fact]
	public void FailOnAnyErrorStopsAtTheFirstFailedFile()
	{
		// ok.txt can be uploaded; x.txt and y.txt collide with files already in the home.
		Put(new[] { "ok.txt", "x.txt", "y.txt" }, "x.txt", "y.txt");
		using (UploadManifests job = Job())
		{
			job.LocalDirectoryFilter = _tag + "*.txt";
			// Without it, a failed file is listed and the others still go.
			Assert.Equal(1, job.UploadAllFiles());
			Assert.Equal(new[] { "ok.txt" }, Names(job.UploadedFileList));
			Assert.Equal(new[] { "x.txt", "y.txt" }, Names(job.ErrorFileList));
			// A partial failure gives Alert, with one error per failed file.
			Assert.Equal(ExtensionLibResultCode.Alert, job.ResultCode);
			Assert.Equal(2, job.ErrorCount);

			job.FailOnAnyError = true;
			// With FailOnAnyError the run stops at its first failure, so one file is listed as
			// failed, and the return equals the uploaded list's length, which depends on the order
			// files are tried; stopping early makes the result Error instead of Alert.
			int count = job.UploadAllFiles();
			Assert.Single(Names(job.ErrorFileList));
			Assert.Equal(count, Names(job.UploadedFileList).Length);
			Assert.Equal(ExtensionLibResultCode.Error, job.ResultCode);
			Assert.Equal(1, job.ErrorCount);
		}
	}
}
