/*
 * Runs the scanner over files planted under the test environment's local app data and home
 * folders. It checks that each file lands exactly once in the expected category, with its measured
 * size and its category's recycle flag, and that a whitelisted file is skipped. Other tests check
 * whitelist matching and its round trip through the saved settings file, and the clean history's
 * newest-first order, its 200-record cap and its tolerance of a corrupt line. Shared settings and
 * history are reset in finally blocks or at the end of each test, so one test does not leak into
 * another.
 */
using System.Text.Json;
using DradeLix.Core;

namespace DradeLix.Tests;

public class ScanTests
{
    private static string Local(params string[] parts) =>
        Path.Combine(new[] { TestEnvironment.LocalAppData }.Concat(parts).ToArray());

    [Fact]
    public async Task ScanListsEachEntryOnceInItsCategory()
    {
        string tempFile = TestEnvironment.Write(Local("Temp", "a.tmp"), 100);
        // The "sub" folder is expected as one 50-byte directory item, not as its file.
        string tempDir = Path.GetDirectoryName(TestEnvironment.Write(Local("Temp", "sub", "b.tmp"), 50))!;
        string kept = TestEnvironment.Write(Local("Temp", "keep.tmp"), 7);
        string dump = TestEnvironment.Write(Local("CrashDumps", "app.dmp"), 30);
        // The shader cache is likewise expected as its directory.
        string shaders = Path.GetDirectoryName(TestEnvironment.Write(Local("D3DSCache", "s.bin"), 40))!;
        string thumbs = TestEnvironment.Write(Local("Microsoft", "Windows", "Explorer", "thumbcache_32.db"), 20);
        // A sparse file at the big-file threshold, in the one category that recycles.
        string big = Path.Combine(TestEnvironment.Home, "Downloads", "big.iso");
        Directory.CreateDirectory(Path.GetDirectoryName(big)!);
        // A size of exactly BigFileThreshold must still count as a big file.
        using (var fs = File.Create(big)) fs.SetLength(Scanner.BigFileThreshold);

        var reports = new Reports<string>();
        // Whitelisting keep.tmp must drop it, even though it sits in the scanned temp folder.
        SettingsStore.Current.Whitelist = new List<string> { kept };
        List<CategoryResult> results;
        try { results = await Scanner.ScanAsync(reports); }
        finally { SettingsStore.Current.Whitelist.Clear(); File.Delete(big); }

        // Results follow the order of Categories, one per category, with one progress report per
        // category.
        Assert.Equal(Scanner.Categories.Select(c => c.Key), results.Select(r => r.Def.Key));
        Assert.Equal(Scanner.Categories.Length, reports.Items.Count);
        var found = results.SelectMany(r => r.Items.Select(i => (r.Def, Item: i))).ToList();
        foreach (var (key, path, size) in new[]
        {
            ("temp", tempFile, 100L), ("temp", tempDir, 50L), ("dump", dump, 30L),
            ("gpu", shaders, 40L), ("thumb", thumbs, 20L), ("bigfile", big, Scanner.BigFileThreshold),
        })
        {
            // TrimEnd('/') lets a directory path reported with a trailing slash match the planted
            // path.
            var hit = Assert.Single(found, f => f.Item.Path.TrimEnd('/') == path);
            Assert.Equal(key, hit.Def.Key);
            Assert.Equal(size, hit.Item.Size);
            // The item's flag must equal its category's, as stamped by the scanner.
            Assert.Equal(hit.Def.UseRecycleBin, hit.Item.UseRecycleBin);
        }
        Assert.DoesNotContain(found, f => f.Item.Path == kept);
    }

    [Fact]
    public void WhitelistCoversItsPathsAndIsSaved()
    {
        SettingsStore.Current.Whitelist = new List<string> { @"D:\Work\*", @"*\重要资料", @"C:\Temp\ExactFolder" };
        try
        {
            Assert.True(SettingsStore.IsWhitelisted(@"D:\Work\a.txt"));
            Assert.True(SettingsStore.IsWhitelisted(@"d:\work\sub\b.txt"));
            // A leading star matches any drive and any folders before 重要资料.
            Assert.True(SettingsStore.IsWhitelisted(@"E:\x\重要资料"));
            Assert.True(SettingsStore.IsWhitelisted(@"C:\Temp\ExactFolder"));
            Assert.True(SettingsStore.IsWhitelisted(@"c:\temp\exactfolder\f.dat"));
            // A sibling that only shares the prefix does not match: in "C:\Temp\ExactFolderX" no
            // separator follows the entry, and "D:\Workshop" lacks the "\" the pattern requires
            // after Work.
            Assert.False(SettingsStore.IsWhitelisted(@"C:\Temp\ExactFolderX"));
            Assert.False(SettingsStore.IsWhitelisted(@"D:\Workshop\a.txt"));
            Assert.False(SettingsStore.IsWhitelisted(@"D:\Other\c.txt"));

            SettingsStore.Save();
            // Reads the file straight from disk to show that Save wrote what Current holds.
            var back = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(Local("DradeLix", "settings.json")));
            Assert.Equal(SettingsStore.Current.Whitelist, back!.Whitelist);
        }
        finally
        {
            SettingsStore.Current.Whitelist.Clear();
            // Saving the cleared list leaves an empty whitelist on disk for later tests.
            SettingsStore.Save();
        }
    }

    [Fact]
    public void HistoryLoadsNewestFirstKeepsTwoHundredAndSkipsABadLine()
    {
        CleanHistory.Clear();
        CleanHistory.Append(new CleanRecord { ItemCount = 1 });
        // A corrupt line between two appends must be skipped by Load.
        File.AppendAllText(Local("DradeLix", "clean_history.jsonl"), "{not json" + Environment.NewLine);
        CleanHistory.Append(new CleanRecord { ItemCount = 2 });
        Assert.Equal(new[] { 2, 1 }, CleanHistory.Load().Select(r => r.ItemCount));

        // Appending 3 to 205 brings the log to 205 records; Load keeps the newest 200, from 205
        // down to 6.
        for (int i = 3; i <= 205; i++) CleanHistory.Append(new CleanRecord { ItemCount = i });
        var all = CleanHistory.Load();
        CleanHistory.Clear();
        Assert.Equal(200, all.Count);
        Assert.Equal(205, all[0].ItemCount);
        Assert.Equal(6, all[^1].ItemCount);
    }
}
