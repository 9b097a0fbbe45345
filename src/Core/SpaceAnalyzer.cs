/*
 * Builds a folder-size tree on a worker thread. Build walks directories depth-first, summing each
 * directory's own files and recursing into non-link subdirectories until the depth limit, where it
 * takes the whole remaining size from Helpers.DirSize instead. Compute then totals sizes bottom-up
 * and sorts children largest first. A per-directory callback checks for cancellation and reports
 * progress.
 */
using System.IO;

namespace DradeLix.Core;

/// <summary>
/// 文件夹大小节点：树形结构，每个节点代表一个目录（Size 含所有子目录）。
/// </summary>
public sealed class FolderNode
{
    public string Path { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>
    /// Filled by Compute, or by Build at the depth limit; it is zero before that.
    /// </summary>
    public long Size { get; set; }
    public long FilesSize { get; set; }              // 本目录直接包含的文件总大小
    public bool HasChildren => Children.Count > 0;
    public string SizeText => Helpers.FormatSize(Size);
    public string FilesSizeText => FilesSize > 0 ? Helpers.FormatSize(FilesSize) : "";
    public List<FolderNode> Children { get; } = new();
}

/// <summary>
/// 空间占用分析：递归统计目录树大小，生成可视化用的树形数据。
/// 限制扫描深度以保证前端交互流畅。
/// </summary>
public static class SpaceAnalyzer
{
    /// <summary>
    /// 递归统计目录大小并构建树，maxDepth 控制类树图层级（越深越慢）。
    /// 跳过重解析点，避免符号链接/目录联接成环。
    /// </summary>
    public static async Task<FolderNode> AnalyzeAsync(string rootPath, int maxDepth = 3,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        return await Task.Run(() =>
        {
            int scannedCount = 0;
            progress?.Report("正在准备…");
            var node = Build(rootPath, 0, maxDepth,
                () =>
                {
                    ct.ThrowIfCancellationRequested();
                    int n = ++scannedCount;
                    // Progress text is sent on every 40th directory visited, such as the 40th and
                    // the 80th.
                    if (n % 40 == 0) progress?.Report($"正在统计… 已扫描 {scannedCount} 个目录");
                },
                ct);
            Compute(node);
            return node;
        }, ct);
    }

    // —— 私有工具 ——————————————————————————————

    private static FolderNode Build(string dir, int depth, int maxDepth,
        Action onDir, CancellationToken ct)
    {
        // Called before anything else, so cancellation is checked once per directory, including
        // the root.
        onDir();
        var node = new FolderNode { Path = dir, Name = NameOf(dir) };
        try
        {
            foreach (var f in Directory.EnumerateFiles(dir))
            {
                // A file that cannot be read is skipped and adds nothing to FilesSize.
                try { node.FilesSize += new FileInfo(f).Length; } catch { }
            }
        }
        catch { }

        // At the depth limit a node gets no children, but its Size still counts everything below
        // it (links skipped).
        if (depth >= maxDepth)
        {
            node.Size = Helpers.DirSize(dir);
            return node; // 触达最大深度，直接返回不再下探
        }

        try
        {
            foreach (var sub in Directory.EnumerateDirectories(dir))
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    // 跳过重解析点（目录联接/符号链接/挂载点），防环与越界
                    var info = new DirectoryInfo(sub);
                    if ((info.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    // An error on one subdirectory only skips that branch, while cancellation is
                    // rethrown so it escapes every level.
                    node.Children.Add(Build(sub, depth + 1, maxDepth, onDir, ct));
                }
                catch (OperationCanceledException) { throw; }
                catch { }
            }
        }
        catch (OperationCanceledException) { throw; }
        catch { }

        return node;
    }

    /// <summary>自底向上汇总目录总大小（目录自身文件占用 + 所有子目录）。</summary>
    private static long Compute(FolderNode node)
    {
        // A node cut off at the depth limit already holds the size of all below it.
        if (!node.HasChildren && node.Size > 0) return node.Size;
        // For example, a leaf inside the depth limit has no children and a Size of zero, so it
        // falls through to here and gets just its FilesSize.
        long total = node.FilesSize;
        foreach (var c in node.Children) total += Compute(c);
        // 子目录按大小降序排列（此时各子目录的 Size 已算出）
        node.Children.Sort((a, b) => b.Size.CompareTo(a.Size));
        node.Size = total;
        return total;
    }

    /// <summary>从路径提取末级名称（根盘符返回完整路径）。</summary>
    private static string NameOf(string path)
    {
        // Short paths such as "C:\" are returned whole; otherwise a trailing backslash is trimmed
        // first, so "D:\Work\" gives "Work".
        if (path.Length <= 3) return path;
        var n = System.IO.Path.GetFileName(path.TrimEnd('\\'));
        return n is { Length: > 0 } ? n : path;
    }
}
