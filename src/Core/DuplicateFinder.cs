/*
 * Finds files with identical content under a set of root folders and packages them as groups for a
 * selection view. ScanAsync does the work on a worker thread. It lists non-empty files up to a
 * fixed depth and keeps only sizes shared by two or more files. It then hashes the first 4 KB to
 * split each size group, and hashes whole files only where the heads match. Files that agree on
 * size and full hash become a DuplicateGroup: the oldest copy is marked to keep and the other
 * copies start selected. Groups come back ordered by reclaimable space, largest first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace DradeLix.Core;

/// <summary>重复文件组里的一个副本（视图模型）</summary>
public sealed class DuplicateFile : INotifyPropertyChanged
{
    private bool _selected;

    public string Path { get; init; } = "";
    public string Name { get; init; } = "";
    public string SizeText { get; init; } = "";
    public string LastWriteText { get; init; } = "";
    public DateTime LastWrite { get; init; }
    public long FileSize { get; init; }

    /// <summary>所在目录</summary>
    public string Dir => System.IO.Path.GetDirectoryName(Path) ?? "";

    /// <summary>是否为该组推荐保留副本（最旧的一份）</summary>
    public bool IsKeep { get; set; }

    /// <summary>
    /// Computed from IsKeep on each read, so the view shows the keep marker only on the kept copy.
    /// </summary>
    public System.Windows.Visibility KeepVisibility =>
        IsKeep ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    /// <summary>是否选中待删除</summary>
    public bool Selected
    {
        get => _selected;
        // PropertyChanged fires only when the value actually changes, so assigning the same value
        // again does not refresh bound views.
        set { if (_selected != value) { _selected = value; OnPropertyChanged(); } }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

/// <summary>一组内容相同的重复文件</summary>
public sealed class DuplicateGroup
{
    public string Hash { get; init; } = "";
    public long FileSize { get; init; }
    public List<DuplicateFile> Files { get; } = new();

    /// <summary>可回收空间 = 单文件大小 × (组内文件数 - 1)（保留一个，其余可删）</summary>
    public long Wasted => FileSize * Math.Max(0, Count - 1);

    public int Count => Files.Count;
    public string WastedText => Helpers.FormatSize(Wasted);
    public string FileSizeText => Helpers.FormatSize(FileSize);
}

/// <summary>重复文件扫描（MD5 哈希比对，只返回重复组）</summary>
public static class DuplicateFinder
{
    private const int HeadSize = 4096; // 先用头 4KB 快速预筛

    /// <param name="roots">扫描根目录</param>
    /// <param name="progress">进度 (已处理, 总文件, 当前文件名)</param>
    /// <param name="ct">取消令牌</param>
    public static async Task<List<DuplicateGroup>> ScanAsync(
        IReadOnlyList<string> roots,
        IProgress<(int done, int total, string name)>? progress = null,
        System.Threading.CancellationToken ct = default)
    {
        return await Task.Run(() =>
        {
            var files = new List<FileInfo>();
            foreach (var root in roots)
            {
                ct.ThrowIfCancellationRequested();
                if (!Directory.Exists(root)) continue;
                // Depth 6 covers the root and at most five nested folder levels beneath it.
                foreach (var f in Helpers.EnumerateFilesBounded(root, 6))
                {
                    // Cancellation here only leaves the current root's listing; if another root
                    // follows, the check at the top of the outer loop throws.
                    if (ct.IsCancellationRequested) break;
                    try
                    {
                        var fi = new FileInfo(f);
                        if (fi.Length == 0) continue; // 空文件跳过
                        files.Add(fi);
                    }
                    catch { }
                }
            }

            // 先按大小分组，相同大小的才进入哈希计算
            var sizeGroups = files.GroupBy(fi => fi.Length)
                                  .Where(g => g.Count() >= 2)
                                  .Select(g => g.ToList())
                                  .ToList();
            files = null!; // 释放
            // total counts only files in shared-size groups, since only those are hashed and
            // reported. For example, sizes 100, 100 and 200 give one group and a total of 2.
            int total = sizeGroups.Sum(g => g.Count);
            if (total == 0) return new List<DuplicateGroup>();

            int done = 0;
            object reportLock = new();
            long lastReportTicks = 0;
            // 收集 (文件, 内容哈希)
            var hashMap = new List<(FileInfo fi, string hash)>(total);
            object mapLock = new();

            // Parallelism follows the core count but stays between 2 and 8: one core still gets 2
            // workers, and sixteen cores get 8.
            var opts = new System.Threading.Tasks.ParallelOptions
            {
                MaxDegreeOfParallelism = System.Math.Clamp(System.Environment.ProcessorCount, 2, 8),
                CancellationToken = ct
            };

            // Called once for each file in the size groups, whether the file was hashed, left
            // alone as a singleton or failed to open, so done reaches total on a run that is not
            // cancelled. A report goes out on the last file, on every 50th file, or when 120 ms
            // have passed since the last report. The lock keeps the timestamp read and update
            // together across workers.
            void Report(string name)
            {
                int d = System.Threading.Interlocked.Increment(ref done);
                bool shouldReport;
                long now = System.Environment.TickCount64;
                lock (reportLock)
                {
                    shouldReport = d == total || (d % 50 == 0) || (now - lastReportTicks) >= 120;
                    if (shouldReport) lastReportTicks = now;
                }
                if (shouldReport)
                    progress?.Report((d, total, name));
            }

            // Each size group is handled by one worker, so headBuckets needs no lock; only hashMap
            // is shared across workers, and mapLock guards it.
            System.Threading.Tasks.Parallel.ForEach(sizeGroups, opts, group =>
            {
                // 阶段 A：组内按头 4KB 哈希分桶
                var headBuckets = new Dictionary<string, (string headHash, List<FileInfo> fis)>();
                foreach (var fi in group)
                {
                    if (ct.IsCancellationRequested) return;
                    string headHash;
                    // A file whose head cannot be read is counted for progress and left out of
                    // every later stage.
                    try { headHash = HeadHash(fi.FullName); }
                    catch { Report(fi.Name); continue; }
                    if (!headBuckets.TryGetValue(headHash, out var entry))
                    {
                        entry = (headHash, new List<FileInfo>());
                        headBuckets[headHash] = entry;
                    }
                    entry.fis.Add(fi);
                }

                foreach (var (headHash, fis) in headBuckets.Values)
                {
                    if (ct.IsCancellationRequested) return;
                    // A head hash seen only once within its size group cannot have a duplicate, so
                    // its file skips the full read.
                    if (fis.Count < 2)
                    {
                        foreach (var fi in fis) Report(fi.Name);
                        continue;
                    }
                    // 阶段 B：组内文件大小相同，再读全量 MD5 精确
                    foreach (var fi in fis)
                    {
                        if (ct.IsCancellationRequested) return;
                        string? hash = null;
                        try
                        {
                            // 小文件头 4KB 已覆盖全文件，复用哈希省 I/O
                            hash = fi.Length <= HeadSize ? headHash : ComputeHash(fi.FullName);
                        }
                        catch { }
                        // A failed full read leaves hash null, so the file is reported but never
                        // grouped.
                        if (hash != null)
                        {
                            lock (mapLock) hashMap.Add((fi, hash));
                        }
                        Report(fi.Name);
                    }
                }
            });

            // If cancellation is observed here, the partial hashes are discarded and an empty list
            // is returned.
            if (ct.IsCancellationRequested) return new List<DuplicateGroup>();

            // 阶段 C：按 (大小 + 哈希) 再分组，>=2 个算重复组
            var dupMap = new Dictionary<(long size, string hash), List<FileInfo>>();
            // The grouping key is both size and hash, so equal hashes from files of different
            // sizes never merge into one group.
            foreach (var grp in hashMap.GroupBy(x => (x.fi.Length, x.hash)))
            {
                if (grp.Count() >= 2)
                    dupMap[grp.Key] = grp.Select(x => x.fi).ToList();
            }

            var result = new List<DuplicateGroup>();
            foreach (var kv in dupMap)
            {
                var group = new DuplicateGroup
                {
                    FileSize = kv.Key.size,
                    Hash = kv.Key.hash
                };
                foreach (var fi in kv.Value)
                {
                    group.Files.Add(new DuplicateFile
                    {
                        Path = fi.FullName,
                        Name = fi.Name,
                        LastWrite = fi.LastWriteTime,
                        LastWriteText = fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm"),
                        FileSize = fi.Length,
                        SizeText = Helpers.FormatSize(fi.Length)
                    });
                }
                result.Add(group);
            }

            // 组内按修改时间排序（最旧在前），首个标记为"推荐保留"
            foreach (var g in result)
            {
                var sorted = g.Files.OrderBy(f => f.LastWrite).ToList();
                g.Files.Clear();
                bool first = true;
                foreach (var f in sorted)
                {
                    // Every copy except the oldest starts selected for deletion, so accepting the
                    // defaults leaves exactly one copy per group.
                    f.Selected = !first; // 默认不选第一个（保留），其余选中
                    first = false;
                    g.Files.Add(f);
                }
                if (g.Files.Count > 0) g.Files[0].IsKeep = true;
            }

            // Largest reclaimable space comes first, where Wasted is size × (count − 1). Three 10
            // MB copies rank at 20 MB, above four 5 MB copies at 15 MB.
            return result.Where(g => g.Count >= 2)
                         .OrderByDescending(g => g.Wasted)
                         .ToList();
        }, ct);
    }

    private static string HeadHash(string path)
    {
        // FileShare.ReadWrite lets the read go ahead while other processes hold the file open for
        // writing.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, HeadSize);
        var buffer = new byte[HeadSize];
        int total = 0;
        // Read may return fewer bytes than requested, so the loop keeps filling the buffer until 4
        // KB are in or the stream ends. Only the bytes actually read are hashed, so a 1000-byte
        // file hashes exactly its 1000 bytes.
        while (total < HeadSize)
        {
            int n = fs.Read(buffer, total, HeadSize - total);
            if (n <= 0) break;
            total += n;
        }
        if (total == 0) return "";
        var hash = MD5.HashData(buffer.AsSpan(0, total));
        return Convert.ToHexString(hash);
    }

    private static string ComputeHash(string path)
    {
        // Streams the whole file through MD5 with a 1 MiB buffer instead of loading it into
        // memory.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, bufferSize: 1 << 20);
        var hash = MD5.HashData(fs);
        return Convert.ToHexString(hash);
    }
}
