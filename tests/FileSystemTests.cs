/*
 * Builds a fresh temporary tree for each test: src holds a.txt, b.txt, skip.log and sub/c.txt, and
 * dst is empty. disk is the source file system and other is the destination. CopyTree copies src
 * into dst with a mask and an overwrite mode and blocks on the task. Each test checks the
 * statistics and resulting files of one kind of operation: copying, listing, deleting, renaming,
 * one-way sync, range copies, overwrite modes, masks, cancellation, tracing and missing paths.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ComponentPro;
using ComponentPro.Diagnostics;
using ComponentPro.IO;
using Xunit;

// Two local folders driven through DiskFileSystem, the local side of every Sftp/Scp transfer.
public class FileSystemTests : IDisposable
{
	readonly string root = Path.Combine(Path.GetTempPath(), "fstest-" + Guid.NewGuid().ToString("N"));
	readonly string src, dst;
	/// <summary>
	/// Source and destination are separate instances, so events such as TransferConfirm can be
	/// handled on one side only.
	/// </summary>
	readonly DiskFileSystem disk = new DiskFileSystem(), other = new DiskFileSystem();

	public FileSystemTests()
	{
		src = Path.Combine(root, "src");
		dst = Path.Combine(root, "dst");
		Write("src/a.txt", "alpha");
		Write("src/b.txt", "bravo");
		Write("src/skip.log", "log");
		Write("src/sub/c.txt", "charlie");
		Directory.CreateDirectory(dst);
	}

	public void Dispose() { Directory.Delete(root, true); }

	void Write(string rel, string text)
	{
		string path = Path.Combine(root, rel);
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		File.WriteAllText(path, text);
	}

	string Read(string rel) { return File.ReadAllText(Path.Combine(root, rel)); }

	FileSystemTransferStatistics CopyTree(FileOverwriteMode mode, string masks = "*.txt")
	{
		// With the trailing separator, the contents of src land directly in dst (sub/c.txt becomes
		// dst/sub/c.txt), not in dst/src.
		return disk.CopyToAsync(src + Path.DirectorySeparatorChar, other, dst, new TransferOptions(SearchCondition.Create(masks), mode)).Result;
	}

	[Fact]
	public void CopiesTreeWithCondition()
	{
		FileSystemTransferStatistics stats = CopyTree(FileOverwriteMode.Overwrite);
		Assert.Equal(3, stats.FilesProcessed);
		// 17 = 5 ("alpha") + 5 ("bravo") + 7 ("charlie"); skip.log fails the "*.txt" mask.
		Assert.Equal(17, stats.TotalBytesTransferred);
		Assert.Equal("charlie", Read("dst/sub/c.txt"));
		Assert.False(File.Exists(Path.Combine(dst, "skip.log")));
	}

	[Fact]
	public void ListsWithCondition()
	{
		string[] names = disk.ListDirectory(src, SearchCondition.Create("*.txt")).Cast<FileInfoBase>().Select(f => f.Name).ToArray();
		// The listing is not recursive: c.txt under sub is absent, and the folder sub fails the
		// mask.
		Assert.Equal(new[] { "a.txt", "b.txt" }, names);
	}

	[Fact]
	public void DeletesWithCondition()
	{
		FileSystemTransferStatistics stats = disk.Delete(src, true, SearchCondition.Create("*.txt"));
		Assert.Equal(3, stats.FilesProcessed);
		// Only skip.log is left, so the folder sub, emptied of c.txt, is removed as well.
		Assert.Equal(new[] { "skip.log" }, Directory.GetFileSystemEntries(src).Select(Path.GetFileName).ToArray());
	}

	[Fact]
	public void Renames()
	{
		// The relative names given to Rename resolve against the current directory set here.
		disk.SetCurrentDirectory(src);
		disk.Rename("a.txt", "z.txt");
		Assert.Equal("alpha", Read("src/z.txt"));
		Assert.False(disk.FileExists("a.txt"));
	}

	[Fact]
	public async Task SynchronisesOneWay()
	{
		// The "*" mask copies skip.log too. Then b.txt changes, new.txt is added and dst gains
		// extra.txt, which AllowDeletion lets the sync remove.
		CopyTree(FileOverwriteMode.Overwrite, "*");
		Write("src/b.txt", "bravo changed");
		Write("src/new.txt", "new");
		Write("dst/extra.txt", "extra");
		await disk.SyncDirectoriesAsync(src, other, dst, new QuickSyncOptions { AllowDeletion = true });
		Assert.Equal("bravo changed", Read("dst/b.txt"));
		Assert.Equal("new", Read("dst/new.txt"));
		Assert.False(File.Exists(Path.Combine(dst, "extra.txt")));
	}

	[Fact]
	public async Task CopiesByteRangeToStream()
	{
		MemoryStream output = new MemoryStream();
		// Three bytes from offset 1 of "alpha" are "lph".
		Assert.Equal(3L, await disk.CopyToAsync(Path.Combine(src, "a.txt"), 3, output, 1, 0));
		Assert.Equal("lph", System.Text.Encoding.ASCII.GetString(output.ToArray()));
	}

	[Theory]
	[InlineData(FileOverwriteMode.Skip, "al", null, 12)]
	[InlineData(FileOverwriteMode.Overwrite, "alpha", null, 17)]
	[InlineData(FileOverwriteMode.OverwriteFilesWithDifferentSizes, "alpha", null, 17)]
	[InlineData(FileOverwriteMode.OverwriteNewerFiles, "al", null, 12)]
	[InlineData(FileOverwriteMode.ResumeFileTransfer, "alpha", null, 15)]
	[InlineData(FileOverwriteMode.Rename, "al", "alpha", 17)]
	[InlineData(FileOverwriteMode.Confirm, "alpha", null, 17)]
	public void AppliesOverwriteMode(FileOverwriteMode mode, string existing, string? renamed, long bytes)
	{
		// The existing a.txt holds 2 bytes and is dated a day back. Full copies move 17 bytes,
		// skipping a.txt leaves 12, and resuming appends only "pha" to "al" for 15. Rename keeps
		// "al" and writes "alpha" to "a (1).txt".
		Write("dst/a.txt", "al");
		File.SetLastWriteTime(Path.Combine(dst, "a.txt"), DateTime.Now.AddDays(-1));
		// Confirm asks the destination side, and this handler always answers Overwrite.
		other.TransferConfirm += (s, e) => e.NextAction = FileOverwriteMode.Overwrite;
		Assert.Equal(bytes, CopyTree(mode).TotalBytesTransferred);
		Assert.Equal(existing, Read("dst/a.txt"));
		Assert.Equal(renamed, File.Exists(Path.Combine(dst, "a (1).txt")) ? Read("dst/a (1).txt") : null);
	}

	[Fact]
	public void SearchConditionMasks()
	{
		// Masks are split on ";" with spaces trimmed, compared without case, and must match the
		// whole name; "?" stands for one character.
		SearchCondition condition = SearchCondition.Create("*.TXT; b?.log");
		Func<string, bool> matches = name => condition.Matches(disk.CreateFileInfo(Path.Combine(root, name), true), root, false);
		Assert.True(matches("a.txt"));
		Assert.True(matches("b1.log"));
		Assert.False(matches("b12.log"));
		Assert.False(matches("a.txt.bak"));
		Assert.True(condition.Matches(disk.CreateFileInfo(src, false), root, true));
		Assert.Throws<ArgumentException>(() => SearchCondition.Create(" "));
		Assert.Throws<ArgumentException>(() => SearchCondition.Create("dir/*.txt"));
	}

	[Fact]
	public void CancelStopsCopy()
	{
		// 4 << 20 is 4,194,304 bytes, large enough to be cancelled mid-copy.
		Write("src/big.bin", new string('x', 4 << 20));
		object token = new object();
		// An interval of 0 raises Progress without waiting, so the first Copying event cancels the
		// copy part way through the file.
		disk.ProgressInterval = 0;
		disk.Progress += (s, e) => { if (e.State == TransferState.Copying) disk.Cancel(token); };
		AsyncCompletedEventArgs completed = null;
		Task<long> task = disk.CopyToAsync(Path.Combine(src, "big.bin"), other, Path.Combine(dst, "big.bin"), (s, e) => completed = e, token);
		// Waiting on a cancelled task throws AggregateException. The completion callback still
		// reports Cancelled, and a partial file is left shorter than the source.
		Assert.Throws<AggregateException>(() => task.Wait());
		Assert.True(task.IsCanceled);
		Assert.True(completed.Cancelled);
		Assert.True(new FileInfo(Path.Combine(dst, "big.bin")).Length < 4 << 20);
	}

	class Sink : UltimateTextWriterTraceListener
	{
		public readonly System.Collections.Generic.List<string> Lines = new System.Collections.Generic.List<string>();
		public override void TraceData(object source, TraceEventType eventType, string category, string message) { lock (Lines) Lines.Add(message); }
	}

	[Fact]
	public void TracesToListeners()
	{
		Sink sink = new Sink();
		XTrace.Default.Listeners.Add(sink);
		try { CopyTree(FileOverwriteMode.Overwrite); }
		finally { XTrace.Default.Listeners.Remove(sink); }
		// The trace must include a "Copying '...'" line naming c.txt from the sub folder.
		Assert.Contains(sink.Lines, line => line.StartsWith("Copying '") && line.Contains("c.txt"));
	}

	[Fact]
	public void MissingSourceFails()
	{
		// The async copy reports the missing source as a FileSystemException inside the
		// AggregateException, while the synchronous Delete throws it directly.
		AggregateException x = Assert.Throws<AggregateException>(() => disk.CopyToAsync(Path.Combine(root, "missing"), other, dst, new TransferOptions(null, FileOverwriteMode.Overwrite)).Wait());
		FileSystemException error = Assert.IsType<FileSystemException>(x.InnerException);
		Assert.Equal(FileSystemExceptionStatus.FileOrDirectoryNotFound, error.Status);
		Assert.Throws<FileSystemException>(() => disk.Delete(Path.Combine(root, "missing")));
	}
}
