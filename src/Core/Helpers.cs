/*
 * Shared file-system and formatting helpers. Two methods render byte counts with binary units.
 * DirSize and EnumerateFilesBounded walk folder trees without following reparse points and skip
 * anything they cannot read. SafeDeleteTree removes a tree but deletes links in place rather than
 * their targets.
 */
using System.Collections.Generic;
using System.IO;

namespace DradeLix.Core;

/// <summary>通用辅助工具</summary>
public static class Helpers
{
    /// <summary>
    /// Each step up divides by 1024; the list ends at TB, so larger values stay in TB.
    /// </summary>
    private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

    /// <summary>判断是否为重解析点（目录联接 / 符号链接）</summary>
    public static bool IsReparsePoint(string path)
    {
        // Any error, such as a path that no longer exists, reports false.
        try
        {
            var attrs = File.GetAttributes(path);
            return (attrs & FileAttributes.ReparsePoint) != 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// 安全递归删除目录：跳过重解析点（junction），以免穿透符号链接
    /// 从系统其他位置删掉本不属于该目录的文件。替代 Directory.Delete(path, true) 的默认行为。
    /// </summary>
    public static void SafeDeleteTree(string dir)
    {
        if (!Directory.Exists(dir)) return;
        if (IsReparsePoint(dir))
        {
            Directory.Delete(dir, false); // 只删链接本身，不穿透
            return;
        }
        // Subfolder failures are swallowed so the rest of the tree is still attempted; a link
        // subfolder is removed as a single entry and its target is left untouched.
        foreach (var sub in Directory.EnumerateDirectories(dir))
        {
            if (IsReparsePoint(sub))
            {
                try { Directory.Delete(sub, false); } catch { }
                continue;
            }
            try { SafeDeleteTree(sub); } catch { }
        }
        foreach (var f in Directory.EnumerateFiles(dir))
        {
            try
            {
                var attrs = File.GetAttributes(f);
                // Read-only files are unflagged first because File.Delete refuses them.
                if ((attrs & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(f, attrs & ~FileAttributes.ReadOnly);
                File.Delete(f);
            }
            catch { }
        }
        // This delete is not wrapped. If any entry survived, this non-recursive delete throws and
        // the caller sees it; for nested calls, the loop above swallows that exception.
        Directory.Delete(dir, false);
    }

    /// <summary>
    /// 按字节格式化文件大小（带单位）
    /// </summary>
    public static string FormatSize(long bytes)
    {
        // For example, 1536 gives "1.5 KB", and 2 PB ends as "2048 TB" because the loop stops at
        // the last unit.
        if (bytes < 1024) return bytes + " B";
        double value = bytes;
        int idx = 0;
        while (value >= 1024 && idx < Units.Length - 1)
        {
            value /= 1024;
            idx++;
        }
        return value.ToString("0.##") + " " + Units[idx];
    }

    /// <summary>
    /// 把字节数拆成「数值」和「单位」两段（用于 UI 大数字 + 小单位）
    /// 例：1259430320 → ("1.17", "GB")；100 → ("100", "B")
    /// 这样界面能用两个 Run 渲染「大数字 + 小单位」的总分对比效果
    /// </summary>
    public static (string Value, string Unit) SplitSize(long bytes)
    {
        // Same scaling as FormatSize, returned in two parts: 1536 gives ("1.5", "KB").
        if (bytes < 1024) return (bytes.ToString(), "B");
        double value = bytes;
        int idx = 0;
        while (value >= 1024 && idx < Units.Length - 1)
        {
            value /= 1024;
            idx++;
        }
        return (value.ToString("0.##"), Units[idx]);
    }

    /// <summary>
    /// 计算目录下所有文件总大小（忽略无权限/不存在项）
    /// </summary>
    public static long DirSize(string dir)
    {
        long total = 0;
        // Uses an explicit stack, so the depth of the tree adds no call-stack frames.
        var stack = new Stack<string>();
        stack.Push(dir);
        while (stack.Count > 0)
        {
            var cur = stack.Pop();
            // If listing a folder's files fails partway, the outer catch also skips that folder's
            // subfolders.
            try
            {
                foreach (var f in Directory.EnumerateFiles(cur))
                {
                    try { total += new FileInfo(f).Length; } catch { }
                }
                foreach (var d in Directory.EnumerateDirectories(cur))
                {
                    try
                    {
                        var attrs = new DirectoryInfo(d).Attributes;
                        if ((attrs & FileAttributes.ReparsePoint) != 0) continue; // 跳过符号链接/目录联接，避免重复计算或循环
                        stack.Push(d);
                    }
                    catch { }
                }
            }
            catch { /* 无权限/不存在则跳过 */ }
        }
        return total;
    }

    /// <summary>
    /// 递归枚举文件（有深度上限，跳过符号链接/无权限路径，常用于扫大文件/重复文件）
    /// </summary>
    public static IEnumerable<string> EnumerateFilesBounded(string root, int maxDepth)
    {
        // Breadth-first by level: each pass yields one level's files and gathers its subfolders
        // for the next pass. So maxDepth 1 yields only the root's files, and 0 yields nothing.
        var queue = new List<string> { root };
        int depth = 0;
        while (depth < maxDepth && queue.Count > 0)
        {
            var next = new List<string>();
            foreach (var dir in queue)
            {
                IEnumerable<string> subs;
                try { subs = Directory.EnumerateFiles(dir); }
                catch { continue; }
                foreach (var f in subs)
                    yield return f;

                IEnumerable<string> subDirs;
                try { subDirs = Directory.EnumerateDirectories(dir); }
                catch { continue; }
                foreach (var sub in subDirs)
                {
                    try
                    {
                        var attrs = new DirectoryInfo(sub).Attributes;
                        if ((attrs & FileAttributes.ReparsePoint) != 0) continue; // 跳过符号链接
                        next.Add(sub);
                    }
                    catch { }
                }
            }
            queue = next;
            depth++;
        }
    }
}
