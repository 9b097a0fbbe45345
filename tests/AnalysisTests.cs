/*
 * Checks duplicate finding and space analysis on small files written to a fresh test folder. The
 * first test expects files with equal contents to be grouped, with files of different contents and
 * empty files left out, and the older copy marked kept and left unchecked. The second expects
 * sizes to include files below the depth limit, and the treemap tiles to fill the canvas exactly.
 */
using DradeLix.Core;

namespace DradeLix.Tests;

public class AnalysisTests
{
    [Fact]
    public async Task DuplicatesGroupEqualFilesAndKeepTheOldest()
    {
        string dir = TestEnvironment.NewDir("dup");
        File.WriteAllText(Path.Combine(dir, "old.txt"), "same");
        // Backdating makes old.txt the oldest, so it must come first in the group and be the kept
        // copy.
        File.SetLastWriteTime(Path.Combine(dir, "old.txt"), DateTime.Now.AddDays(-1));
        Directory.CreateDirectory(Path.Combine(dir, "s1"));
        File.WriteAllText(Path.Combine(dir, "s1", "new.txt"), "same");
        File.WriteAllText(Path.Combine(dir, "other.txt"), "diff");
        // The two empty files are equal in content, yet Assert.Single below expects no group for
        // them.
        File.WriteAllText(Path.Combine(dir, "empty1.txt"), "");
        File.WriteAllText(Path.Combine(dir, "empty2.txt"), "");

        var groups = await DuplicateFinder.ScanAsync(new[] { dir });

        var group = Assert.Single(groups);
        Assert.Equal(new[] { "old.txt", "new.txt" }, group.Files.Select(f => f.Name));
        Assert.True(group.Files[0].IsKeep);
        Assert.False(group.Files[0].Selected);
        Assert.True(group.Files[1].Selected);
    }

    [Fact]
    public async Task SizesCountAllBelowTheDepthLimitAndTilesCoverTheCanvas()
    {
        string root = TestEnvironment.NewDir("space");
        TestEnvironment.Write(Path.Combine(root, "top.bin"), 10);
        TestEnvironment.Write(Path.Combine(root, "a", "b", "c", "d", "deep.bin"), 1000);
        TestEnvironment.Write(Path.Combine(root, "a", "b", "c", "mid.bin"), 100);
        TestEnvironment.Write(Path.Combine(root, "e", "e.bin"), 500);

        // With depth 2 the root totals 10 + 1000 + 100 + 500 = 1610; a and b each hold 1100 even
        // though the levels below b are not built as children.
        var tree = await SpaceAnalyzer.AnalyzeAsync(root, 2);

        Assert.Equal(1610, tree.Size);
        var a = tree.Children.Single(c => c.Name == "a");
        Assert.Equal(1100, a.Size);
        var b = Assert.Single(a.Children);
        Assert.Empty(b.Children);
        Assert.Equal(1100, b.Size);

        var tiles = TreemapLayout.Layout(tree, 800, 400);
        // Three tiles are expected, matching the three root entries: top.bin, a and e.
        Assert.Equal(3, tiles.Count);
        // The total tile area must equal 800 × 400 = 320000, to 3 decimal places.
        Assert.Equal(800 * 400, tiles.Sum(t => t.W * t.H), 3);
    }
}
