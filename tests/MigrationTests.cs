/*
 * Tests Migrator, migration rules and the migration log on throwaway trees. NewTree builds a
 * source folder c\Data holding 30 bytes in two files, plus an empty target root d beside it. The
 * migration tests check the moved copy, the junction, the reported steps and that the source's
 * parent holds nothing else. The failure cases check that the source stays a plain folder with no
 * aside copy left behind. Other tests check which paths MigrationRules blocks, and that the log
 * reads newest first past a corrupt line.
 */
using DradeLix.Core;

namespace DradeLix.Tests;

public class MigrationTests
{
    private static (string Source, string TargetRoot) NewTree()
    {
        string root = TestEnvironment.NewDir("migrate");
        string source = Path.Combine(root, "c", "Data");
        TestEnvironment.Write(Path.Combine(source, "a.bin"), 10);
        TestEnvironment.Write(Path.Combine(source, "sub", "b.bin"), 20);
        string target = Path.Combine(root, "d");
        Directory.CreateDirectory(target);
        return (source, target);
    }

    private static void AssertUntouched(string source)
    {
        Assert.False(Migrator.IsJunction(source));
        Assert.Equal(20, new FileInfo(Path.Combine(source, "sub", "b.bin")).Length);
        // A single directory in the parent shows no ".migrating" folder was left beside the
        // source.
        Assert.Single(Directory.GetDirectories(Path.GetDirectoryName(source)!));
    }

    [Fact]
    public void MigrateMovesTheFolderAndLeavesAJunction()
    {
        var (source, targetRoot) = NewTree();
        var steps = new Reports<string>();

        var result = Migrator.Migrate(source, targetRoot, steps);

        Assert.True(result.Success, result.Message);
        string moved = Path.Combine(targetRoot, "Data");
        Assert.Equal(moved, result.NewPath);
        // 10 + 20 = 30 bytes.
        Assert.Equal(30, result.MovedSize);
        Assert.Equal(20, new FileInfo(Path.Combine(moved, "sub", "b.bin")).Length);
        Assert.True(Migrator.IsJunction(source));
        // Reading through the old path shows that the junction resolves to the copy.
        Assert.Equal(10, File.ReadAllBytes(Path.Combine(source, "a.bin")).Length);
        Assert.Equal(new[] { "正在复制文件…", "正在校验副本…", "正在移除原目录…", "正在创建目录联接…" }, steps.Items);
        // Only the junction remains in c; the set-aside original has been deleted.
        Assert.Single(Directory.GetFileSystemEntries(Path.GetDirectoryName(source)!));
    }

    [Fact]
    public void MigrateFailsWithoutTouchingAnything()
    {
        // The new place already exists.
        var (source, targetRoot) = NewTree();
        // A folder named Data already in the target root makes Migrate return before copying
        // anything.
        string existing = TestEnvironment.Write(Path.Combine(targetRoot, "Data", "mine.txt"), 3);
        var result = Migrator.Migrate(source, targetRoot, null);
        Assert.False(result.Success);
        AssertUntouched(source);
        // The existing folder still holds only its own file.
        Assert.Equal(new[] { existing }, Directory.GetFileSystemEntries(Path.GetDirectoryName(existing)!));

        // The junction can't be made: the original is put back and the copy removed.
        (source, targetRoot) = NewTree();
        string path = Environment.GetEnvironmentVariable("PATH")!;
        // Clearing PATH is expected to keep the junction from being made, which drives Migrate
        // into its restore step after the copy and rename; PATH is restored in finally.
        Environment.SetEnvironmentVariable("PATH", "");
        try { result = Migrator.Migrate(source, targetRoot, null); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        Assert.False(result.Success);
        AssertUntouched(source);
        // The restore step has deleted the copy.
        Assert.Empty(Directory.GetFileSystemEntries(targetRoot));
    }

    [Fact]
    public void RulesBlockSystemFoldersAndJunctions()
    {
        // The expectations show "Program Files" blocked even under D:\Tools, while "Users" is
        // blocked at C:\Users but not under D:\Backup.
        Assert.True(MigrationRules.Check(@"C:\Windows", "", false).Blocked);
        Assert.True(MigrationRules.Check(@"D:\Tools\Program Files\x", "", false).Blocked);
        Assert.True(MigrationRules.Check(@"C:\Users", "", false).Blocked);
        Assert.False(MigrationRules.Check(@"D:\Backup\Users", "", false).Blocked);
        Assert.False(MigrationRules.Check(@"D:\Data\Projects", "", false).Blocked);

        string dir = TestEnvironment.NewDir("rules");
        string link = Path.Combine(dir, "link");
        Directory.CreateSymbolicLink(link, TestEnvironment.NewDir("rules-target"));
        // A directory symbolic link must be blocked as well.
        Assert.True(MigrationRules.Check(link, "", false).Blocked);
    }

    [Fact]
    public void MigrateLogLoadsNewestFirstAndSkipsABadLine()
    {
        string log = Path.Combine(TestEnvironment.LocalAppData, "DradeLix", "migrations.jsonl");
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        // Deleting the log first gives it a known starting state.
        File.Delete(log);
        MigrateLog.Append(@"C:\a", @"D:\a", 1, true);
        File.AppendAllText(log, "{not json" + Environment.NewLine);
        MigrateLog.Append(@"C:\b", @"D:\b", 2, false, "失败");

        // The bad line is skipped, and the newer record comes first.
        Assert.Equal(new[] { @"C:\b", @"C:\a" }, MigrateLog.Load().Select(r => r.Source));
    }
}
