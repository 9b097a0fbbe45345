/*
 * Moves a directory to another drive and leaves a junction at the old path, so existing references
 * still resolve. Migrate runs fixed steps in order, reporting each through progress: copy, compare
 * file count and total size, rename the original aside, create the junction with cmd's mklink, and
 * finally delete the set-aside original. An exception in any step restores the original from its
 * aside name and deletes the copy, so failures come back as a message instead of throwing.
 */
using System.Diagnostics;
using System.IO;

namespace DradeLix.Core;

/// <summary>
/// 目录迁移：复制到其他盘 → 校验 → 移除原目录 → 在原位置建立目录联接指向新位置。
/// 任一步失败都恢复原目录并删除不完整的副本。
/// </summary>
public static class Migrator
{
    /// <summary>是否为目录联接（或其他重解析点）。</summary>
    public static bool IsJunction(string path) => Helpers.IsReparsePoint(path);

    public static MigrateResult Migrate(string sourceDir, string targetRoot, IProgress<string>? progress)
    {
        // Trimming trailing separators lets GetFileName yield the folder name: "C:\Data\" becomes
        // "C:\Data", and with target root "D:\" the target is "D:\Data".
        string source = sourceDir.TrimEnd('\\', '/');
        string target = Path.Combine(targetRoot, Path.GetFileName(source));
        // Returning here, before the try block, keeps the failure cleanup from deleting a folder
        // that was already at the target.
        if (Directory.Exists(target) || File.Exists(target))
            return new MigrateResult { Message = $"目标位置已存在同名目录：{target}" };

        // The original is first renamed aside on its own drive, so it can be put back whole
        // where the junction can't be made.
        string aside = source + ".migrating";
        try
        {
            progress?.Report("正在复制文件…");
            CopyTree(source, target);

            progress?.Report("正在校验副本…");
            var (files, bytes) = Tally(source);
            // The comparison covers only the file count and total bytes, not file contents.
            if (Tally(target) != (files, bytes))
                throw new IOException("副本与原目录的文件数或大小不一致");

            progress?.Report("正在移除原目录…");
            // The aside name sits in the same parent folder, so the original stays whole on its
            // own drive until the junction exists.
            Directory.Move(source, aside);

            progress?.Report("正在创建目录联接…");
            if (!MakeJunction(source, target))
                throw new IOException("创建目录联接失败");

            string message = "迁移完成";
            // Failing to delete the aside copy still counts as success, since the junction already
            // points at the copy; the message names the leftover.
            try { Helpers.SafeDeleteTree(aside); }
            catch { message += $"，原目录有文件未能删除：{aside}"; }
            return new MigrateResult { Success = true, NewPath = target, MovedSize = bytes, Message = message };
        }
        catch (Exception ex)
        {
            try
            {
                // Moves back only when the original name is free and the aside copy exists, so a
                // failure before the rename leaves the source as it was.
                if (!Directory.Exists(source) && Directory.Exists(aside)) Directory.Move(aside, source);
                // Removes whatever copy was made; errors during the restore are swallowed so the
                // original failure message is returned.
                Helpers.SafeDeleteTree(target);
            }
            catch { }
            return new MigrateResult { Message = "迁移失败：" + ex.Message };
        }
    }

    /// <summary>复制整个目录树；其中的链接不跟随。</summary>
    private static void CopyTree(string from, string to)
    {
        // File.Copy without overwrite throws if a file already exists at the destination;
        // subdirectories that are reparse points are not entered.
        Directory.CreateDirectory(to);
        foreach (var f in Directory.EnumerateFiles(from))
            File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
        foreach (var d in Directory.EnumerateDirectories(from))
            if (!Helpers.IsReparsePoint(d)) CopyTree(d, Path.Combine(to, Path.GetFileName(d)));
    }

    private static (int Files, long Bytes) Tally(string dir)
    {
        // Counts and sums files with no cap on their number, giving the (files, bytes) pair that
        // Migrate compares for source and copy.
        var files = Helpers.EnumerateFilesBounded(dir, int.MaxValue).ToList();
        return (files.Count, files.Sum(f => new FileInfo(f).Length));
    }

    /// <summary>mklink /J 建立目录联接（无需管理员权限）。</summary>
    private static bool MakeJunction(string link, string target)
    {
        // mklink is built into cmd, so it runs through cmd.exe /c; both paths are quoted to allow
        // spaces.
        using var p = Process.Start(new ProcessStartInfo("cmd.exe", $"/c mklink /J \"{link}\" \"{target}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        });
        if (p == null) return false;
        p.WaitForExit();
        // Exit code 0 alone is not trusted: the link must also be seen as a reparse point.
        return p.ExitCode == 0 && IsJunction(link);
    }
}
