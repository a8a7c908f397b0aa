/*
 * Runs DownloadManifests jobs in test mode against a local SSH server and checks the downloaded
 * files, the result codes, the error and file lists, and the transaction log. xUnit builds a new
 * instance for each test, so every test gets its own remote folder and its own temporary local
 * folder. The constructor creates both folders and Dispose deletes them. Put fills the remote
 * folder and sets ownership and permissions, and Job returns a job that is already valid and
 * points at both folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Brirero.DLib.LogLib;
using Brirero.Parcel.PelsaTro;
using ComponentPro.Diagnostics;
using Xunit;

/// <summary>
/// PelsaTro.DownloadManifests in test mode against the local OpenSSH server (tests/sshd.sh). Each
/// test lists its own folder under the test user's home, given as RemoteDirectory.
/// </summary>
// One collection with ProxyTests, which writes the proxy settings these classes read from the registry.
[Collection("Manifests")]
public class DownloadManifestsTests : IClassFixture<SshServerFixture>, IDisposable
{
	private readonly string _remote = "/home/" + SshServerFixture.User + "/dm" + Guid.NewGuid().ToString("N").Substring(0, 8);
	private readonly string _local = Path.Combine(Path.GetTempPath(), "dmtests-" + Guid.NewGuid().ToString("N"));

	public DownloadManifestsTests(SshServerFixture server)
	{
		Directory.CreateDirectory(_local);
		Directory.CreateDirectory(_remote);
	}

	public void Dispose()
	{
		Directory.Delete(_local, true);
		Directory.Delete(_remote, true);
	}

	/// <summary>
	/// Writes the files into the remote folder as the test user's own; the names in unreadable get mode 000.
	/// </summary>
	private void Put(string[] names, params string[] unreadable)
	{
		// Each file holds 1000 plus the name's length in bytes, byte i being (i * 7) mod 256;
		// "a.zip" gets 1005 bytes. The fixed content lets a byte-for-byte comparison prove a
		// download.
		foreach (string name in names)
			File.WriteAllBytes(Path.Combine(_remote, name), Enumerable.Range(0, 1000 + name.Length).Select(i => (byte)(i * 7)).ToArray());
		// The files are written by the test process, so they are handed to the SSH user; chmod 000
		// then makes the listed names unreadable for that user.
		Process.Start(new ProcessStartInfo("chown", "-R " + SshServerFixture.User + " " + _remote) { UseShellExecute = false }).WaitForExit();
		foreach (string name in unreadable)
			Process.Start(new ProcessStartInfo("chmod", "000 " + Path.Combine(_remote, name)) { UseShellExecute = false }).WaitForExit();
	}

	private DownloadManifests Job()
	{
		return new DownloadManifests { IsTest = true, TestHost = "127.0.0.1", AccountUsername = SshServerFixture.User, AccountPassword = SshServerFixture.Password, LocalDirectory = _local, RemoteDirectory = _remote };
	}

	private static string[] Names(string list)
	{
		// A job reports its file lists as '|'-separated text; empty entries are dropped and the
		// names sorted, so "" gives an empty array and the download order does not matter.
		return list.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).OrderBy(n => n).ToArray();
	}

	[Fact]
	public void DownloadsTheZipsOfTheRemoteFolder()
	{
		Put(new[] { "a.zip", "b.zip", "notes.txt" });
		using (DownloadManifests job = Job())
		{
			// notes.txt is left out because the default filter is "*.zip".
			Assert.Equal(2, job.DownloadAllFiles());
			Assert.Equal(new[] { "a.zip", "b.zip" }, Names(job.DownloadedFileList));
			Assert.Equal("", job.ErrorFileList);
			Assert.Equal(ExtensionLibResultCode.Success, job.ResultCode);
		}
		Assert.Equal(new[] { "a.zip", "b.zip" }, Directory.GetFiles(_local).Select(Path.GetFileName).OrderBy(n => n).ToArray());
		Assert.Equal(File.ReadAllBytes(Path.Combine(_remote, "b.zip")), File.ReadAllBytes(Path.Combine(_local, "b.zip")));
	}

	[Fact]
	public void ParameterChecksRefuseBeforeConnecting()
	{
		// Each case breaks one parameter of an otherwise valid job; a password of a single space
		// counts as empty.
		var cases = new (Action<DownloadManifests> set, string message)[]
		{
			(j => j.LocalDirectory = "", "Local directory cannot be empty."),
			(j => j.LocalDirectory = Path.Combine(_local, "missing"), "Local directory is missing or invalid."),
			(j => j.AccountUsername = "", "Username cannot be empty."),
			(j => j.AccountPassword = " ", "Password cannot be empty."),
		};
		foreach (var c in cases)
		{
			using (DownloadManifests job = Job())
			{
				c.set(job);
				Assert.Equal(-1, job.DownloadAllFiles());
				Assert.Equal(ExtensionLibResultCode.Error | ExtensionLibResultCode.InvalidData, job.ResultCode);
				Assert.Contains(c.message, job.GetErrorString(0));
				// The absence of "Connecting" in the log shows the job refused before opening a
				// connection.
				Assert.DoesNotContain("Connecting", job.TransactionLog);
			}
		}
	}

	[Fact]
	public void WrongPasswordFailsAtAuthentication()
	{
		using (DownloadManifests job = Job())
		{
			job.AccountPassword = "wrong-pw";
			Assert.Equal(-1, job.DownloadAllFiles());
			Assert.Equal(ExtensionLibResultCode.Error | ExtensionLibResultCode.RemoteService, job.ResultCode);
			Assert.Equal(1, job.ErrorCount);
			Assert.Contains("at step AUTH", job.GetErrorString(0));
		}
	}

	[Fact]
	public void FilterRefusesShortOrDotlessValues()
	{
		using (DownloadManifests job = Job())
		{
			Assert.Throws<Exception>(() => job.RemoteDirectoryFilter = "*.");
			Assert.Throws<Exception>(() => job.RemoteDirectoryFilter = "manifest*");
			Assert.Equal("*.zip", job.RemoteDirectoryFilter);
		}
	}

	[Fact]
	public void FailOnAnyErrorStopsAtTheFirstFailedFile()
	{
		// ok.zip stays readable; x.zip and y.zip get mode 000, so each of them fails on its own.
		Put(new[] { "ok.zip", "x.zip", "y.zip" }, "x.zip", "y.zip");
		using (DownloadManifests job = Job())
		{
			// Without it, a failed file is listed and the others still come.
			Assert.Equal(1, job.DownloadAllFiles());
			Assert.Equal(new[] { "ok.zip" }, Names(job.DownloadedFileList));
			Assert.Equal(new[] { "x.zip", "y.zip" }, Names(job.ErrorFileList));
			// Alert marks a run that finished with some files failed.
			Assert.Equal(ExtensionLibResultCode.Alert, job.ResultCode);
			Assert.Equal(2, job.ErrorCount);

			// The same job runs again. It now stops at the first failure, and which files come
			// before it depends on listing order, so only the count of downloaded names is
			// checked. ErrorCount drops from 2 to 1, so the counts start again on each run.
			job.FailOnAnyError = true;
			int count = job.DownloadAllFiles();
			Assert.Single(Names(job.ErrorFileList));
			Assert.Equal(count, Names(job.DownloadedFileList).Length);
			Assert.Equal(ExtensionLibResultCode.Error, job.ResultCode);
			Assert.Equal(1, job.ErrorCount);
		}
	}

	/// <summary>
	/// An SFTP server on Unix cannot list a name that leaves the local folder: names never hold "/"
	/// and the listing drops "." and "..". So the rule is tried where DownloadAllFiles applies it.
	/// </summary>
	[Fact]
	public void RemoteNamesResolvingOutsideTheLocalFolderAreRefused()
	{
		// IsWithinDirectory is private and static, so it is reached through reflection as
		// (directory, path).
		MethodInfo within = typeof(DownloadManifests).GetMethod("IsWithinDirectory", BindingFlags.NonPublic | BindingFlags.Static);
		Func<string, bool> inside = name => (bool)within.Invoke(null, new object[] { _local, _local + Path.DirectorySeparatorChar + name });
		Assert.True(inside("a.zip"));
		Assert.False(inside("../a.zip"));
		// "_local2/a.zip" begins with the same text as _local but lies in another folder, so the
		// check is more than a plain string prefix test.
		Assert.False((bool)within.Invoke(null, new object[] { _local, _local + "2" + Path.DirectorySeparatorChar + "a.zip" }));
	}

	[Fact]
	public void DebugLoggingCarriesTheLibraryTraceToLogger()
	{
		// Logger keeps its level in the private static TraceSwitch _Level. It is raised to Verbose
		// here, and the finally block restores Warning, removes any LoggerSFTPSink left on
		// XTrace.Default and resets that level, so later tests start from the default tracing.
		TraceSwitch level = (TraceSwitch)typeof(Logger).GetField("_Level", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
		List<string> lines = new List<string>();
		TraceListener capture = new CaptureListener(lines);
		Trace.Listeners.Add(capture);
		level.Level = TraceLevel.Verbose;
		try
		{
			using (DownloadManifests job = Job())
				Assert.Equal(0, job.DownloadAllFiles());
		}
		finally
		{
			level.Level = TraceLevel.Warning;
			Trace.Listeners.Remove(capture);
			XTrace.Default.Listeners.RemoveAll(l => l is LoggerSFTPSink);
			XTrace.Default.Level = ComponentPro.Diagnostics.TraceEventType.Information;
		}
		// The listener may add lines from other threads, so the list is read under the same lock
		// it is written under.
		lock (lines)
			Assert.Contains(lines, l => l.Contains("SFTP Lib Debug - Source: Sftp") && l.Contains("Connecting to 127.0.0.1:22"));
	}

	private class CaptureListener : TraceListener
	{
		private readonly List<string> _lines;
		public CaptureListener(List<string> lines) { _lines = lines; }
		/// <summary>
		/// Only whole lines go through WriteLine; partial Write calls are dropped.
		/// </summary>
		public override void Write(string message) { }
		public override void WriteLine(string message) { lock (_lines) _lines.Add(message); }
	}
}
