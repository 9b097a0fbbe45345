/*
 * Runs Cleaner.Clean on real files in a fresh test folder. The first test covers outright deletion
 * of a read-only file, a plain file and a whole tree, with freed bytes measured and one progress
 * report per item. The second covers outright deletion of a 1 GiB item despite its recycle flag,
 * and a token cancelled in advance leaving files untouched.
 */
using DradeLix.Core;

namespace DradeLix.Tests;

public class CleanerTests
{
    /// <summary>
    /// Kind keeps its default, and an item is deleted outright unless useRecycleBin is set.
    /// </summary>
    private static ScanItem Item(string path, long size, bool isDirectory = false, bool useRecycleBin = false) =>
        new() { Path = path, Name = Path.GetFileName(path), Size = size, IsDirectory = isDirectory, UseRecycleBin = useRecycleBin };

    [Fact]
    public void CleanDeletesFilesAndTreesAndCountsWhatItFreed()
    {
        string dir = TestEnvironment.NewDir("clean");
        string readOnly = TestEnvironment.Write(Path.Combine(dir, "a.bin"), 100);
        File.SetAttributes(readOnly, FileAttributes.ReadOnly);
        string plain = TestEnvironment.Write(Path.Combine(dir, "b.bin"), 200);
        string tree = Path.Combine(dir, "tree");
        TestEnvironment.Write(Path.Combine(tree, "x", "y", "c.bin"), 300);
        TestEnvironment.Write(Path.Combine(tree, "d.bin"), 400);
        var items = new[]
        {
            Item(readOnly, 100), Item(plain, 200), Item(tree, 700, isDirectory: true),
            Item(Path.Combine(dir, "already-gone.bin"), 50),
        };
        var reports = new Reports<CleanProgress>();

        var result = Cleaner.Clean(items, reports);

        Assert.Empty(Directory.EnumerateFileSystemEntries(dir));
        // 100 + 200 + 300 + 400 = 1000, measured from disk; the missing 50-byte item adds nothing.
        Assert.Equal(1000, result.Freed);
        Assert.Equal(0, result.Failed);
        Assert.Empty(result.Failures);
        // Four items give four reports, including the one for the missing file.
        Assert.Equal(new[] { 1, 2, 3, 4 }, reports.Items.Select(p => p.Done));
        Assert.Equal(100, reports.Items[^1].Percent);
    }

    [Fact]
    public void CleanDeletesItemsOfOneGibibyteOutrightAndStopsWhenCancelled()
    {
        string dir = TestEnvironment.NewDir("clean-big");
        // Sparse: 1 GiB long, hardly any disk. There is no shell recycle bin here, so only an
        // outright delete removes it.
        string big = Path.Combine(dir, "big.iso");
        // SetLength makes the file report exactly 1 GiB, so its measured size equals RecycleLimit.
        using (var fs = File.Create(big)) fs.SetLength(1L << 30);
        // The Size equals RecycleLimit, so the less-than check fails and the item is deleted
        // outright instead of recycled.
        var result = Cleaner.Clean(new[] { Item(big, 1L << 30, useRecycleBin: true) });
        Assert.False(File.Exists(big));
        Assert.Equal(1L << 30, result.Freed);

        string file = TestEnvironment.Write(Path.Combine(dir, "kept.bin"), 10);
        using var cts = new CancellationTokenSource();
        // Cancelling before the call makes the loop break before the first item.
        cts.Cancel();
        var cancelled = Cleaner.Clean(new[] { Item(file, 10) }, null, cts.Token);
        Assert.True(File.Exists(file));
        Assert.Equal(0, cancelled.Freed);
    }
}
