/*
 * Deletes scanned items and reports what that freed. Clean walks the items in order, stopping
 * update services first when any item lies in their cache and restarting them in a finally block.
 * Each item goes through CleanItem, which empties a recycle bin, recycles through the shell or
 * deletes outright, and then measures what remains. Freed bytes are size before minus size after
 * rather than the scanned Size, and everything accumulates in one shared CleanResult. A file still
 * left is marked for deletion at reboot; any other leftover is recorded as a failure.
 */
using System.IO;

namespace DradeLix.Core;

/// <summary>清理进度：已处理 / 总数。</summary>
public sealed class CleanProgress
{
    public int Done { get; init; }
    public int Total { get; init; }
    /// <summary>
    /// With Done 3 and Total 4 this gives 300 / 4 = 75; an empty run (Total 0) reports 100 instead
    /// of dividing by zero.
    /// </summary>
    public int Percent => Total > 0 ? Done * 100 / Total : 100;
}

/// <summary>一次清理（或移入回收站）的结果。</summary>
public sealed class CleanResult
{
    public long Freed { get; set; }                 // 实际释放字节数
    public int Failed { get; set; }
    public int PendingReboot { get; set; }          // 被占用、已标记为重启后删除的文件数
    public long PendingRebootBytes { get; set; }
    /// <summary>每行一个失败项：路径与原因。</summary>
    public List<string> Failures { get; } = new();
}

/// <summary>
/// 清理执行：清空回收站、移入回收站（可恢复）或直接删除；被占用的文件标记为重启后删除。
/// </summary>
public static class Cleaner
{
    /// <summary>Items of 1 GiB or more are deleted outright even where UseRecycleBin is set.</summary>
    public const long RecycleLimit = 1L << 30;

    public static CleanResult Clean(IReadOnlyList<ScanItem> items,
        IProgress<CleanProgress>? progress = null, CancellationToken ct = default)
    {
        // One result accumulates over all items; CleanItem and Fail add to it in place.
        var result = new CleanResult();
        // The update services hold files in their cache: they are stopped around the clean, and
        // only those stopped here are started again, also when cleaning fails.
        var stopped = items.Any(i => UpdateCacheOps.IsUpdateCachePath(i.Path))
            ? UpdateCacheOps.StopServices() : null;
        try
        {
            for (int i = 0; i < items.Count; i++)
            {
                // A cancelled run returns what it has done so far.
                if (ct.IsCancellationRequested) break;
                CleanItem(items[i], result);
                // Reports after each item, so Done runs from 1 to Count; items that no longer
                // exist still produce a report.
                progress?.Report(new CleanProgress { Done = i + 1, Total = items.Count });
            }
        }
        finally
        {
            if (stopped != null) UpdateCacheOps.StartServices(stopped);
        }
        return result;
    }

    /// <summary>把一个文件或整个目录移入回收站；Failed 为仍留在原处的文件数。</summary>
    public static CleanResult RecyclePath(string path)
    {
        var result = new CleanResult();
        // Freed is measured, not assumed: with 500 bytes before and 200 still in place after a
        // partial recycle, Freed is 300.
        long before = SizeOf(path);
        string? error = null;
        // The exception message is kept only for the failure text; success is judged by what
        // remains on disk.
        try { ShellRecycle(path); } catch (Exception ex) { error = ex.Message; }
        result.Freed = before - SizeOf(path);
        // For a directory that still exists, Failed counts every file left under it rather than 1
        // for the path; a path fully recycled counts 0.
        result.Failed = Directory.Exists(path) ? Helpers.EnumerateFilesBounded(path, int.MaxValue).Count()
            : File.Exists(path) ? 1 : 0;
        if (result.Failed > 0) result.Failures.Add($"{path}：{error ?? "部分文件未能移入回收站"}");
        return result;
    }

    private static void CleanItem(ScanItem item, CleanResult result)
    {
        string path = item.Path;
        if (item.Kind == ItemKind.RecycleBin)
        {
            try
            {
                // Recycle-bin items carry the drive in Path; on S_OK (0) the Size recorded at scan
                // time is credited instead of a measurement.
                int hr = Native.SHEmptyRecycleBin(IntPtr.Zero, path,
                    Native.SHERB_NOCONFIRMATION | Native.SHERB_NOPROGRESSUI | Native.SHERB_NOSOUND);
                if (hr == 0) result.Freed += item.Size;
                else Fail(result, path, $"清空回收站失败（0x{hr:X8}）");
            }
            catch (Exception ex) { Fail(result, path, ex.Message); }
            return;
        }

        // Read before deleting, since the path may be gone afterwards; it later decides whether
        // reboot deletion is tried.
        bool isDir = Directory.Exists(path);
        // 已不存在的项目：不释放，也不算失败
        if (!isDir && !File.Exists(path)) return;

        long before = SizeOf(path);
        string? error = null;
        try
        {
            // Items not flagged for recycling, and items of RecycleLimit bytes or more, fall
            // through to outright deletion.
            if (item.UseRecycleBin && item.Size < RecycleLimit) ShellRecycle(path);
            else if (isDir) Helpers.SafeDeleteTree(path);
            else DeleteFile(path);
        }
        catch (Exception ex) { error = ex.Message; }

        // Only bytes really removed count: a directory left partly in place frees the difference.
        long after = SizeOf(path);
        result.Freed += before - after;
        // The path is fully gone: nothing more is recorded, even when an exception was caught on
        // the way.
        if (!Directory.Exists(path) && !File.Exists(path)) return;

        // 文件被占用：标记为重启后删除
        if (!isDir && DeleteOnReboot(path))
        {
            // Only a file still present is queued; its remaining bytes go to PendingRebootBytes,
            // not Freed. A directory left in place goes to Fail instead.
            result.PendingReboot++;
            result.PendingRebootBytes += after;
            return;
        }
        // Prefers the caught exception's message; without one, the generic reason is recorded.
        Fail(result, path, error ?? "未能完全删除");
    }

    private static void Fail(CleanResult result, string path, string reason)
    {
        result.Failed++;
        result.Failures.Add($"{path}：{reason}");
    }

    /// <summary>
    /// A missing path measures 0, so before − after equals the full size once the path is removed.
    /// </summary>
    private static long SizeOf(string path) =>
        Directory.Exists(path) ? Helpers.DirSize(path) : File.Exists(path) ? new FileInfo(path).Length : 0;

    private static void DeleteFile(string path)
    {
        // File.Delete refuses read-only files, so only that flag is cleared first and the other
        // attributes are kept.
        var attrs = File.GetAttributes(path);
        if ((attrs & FileAttributes.ReadOnly) != 0)
            File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
        File.Delete(path);
    }

    /// <summary>经由 Shell 移入回收站：不确认、不显示进度与错误界面。</summary>
    private static void ShellRecycle(string path)
    {
        // FOF_ALLOWUNDO sends the path to the recycle bin instead of deleting it; the other three
        // flags suppress dialogs.
        var op = new Native.SHFILEOPSTRUCT
        {
            wFunc = Native.FO_DELETE,
            pFrom = path + "\0",
            fFlags = Native.FOF_ALLOWUNDO | Native.FOF_NOCONFIRMATION | Native.FOF_SILENT | Native.FOF_NOERRORUI,
        };
        int rc = Native.SHFileOperation(ref op);
        // A nonzero return code and a user or shell abort are both turned into an IOException for
        // the caller's catch.
        if (rc != 0 || op.fAnyOperationsAborted != 0)
            throw new IOException($"移入回收站失败（代码 {rc}）");
    }

    private static bool DeleteOnReboot(string path)
    {
        // A null destination with MOVEFILE_DELAY_UNTIL_REBOOT asks the system to delete the file
        // at the next boot; a refusal or exception yields false.
        try { return Native.MoveFileEx(path, null, Native.MOVEFILE_DELAY_UNTIL_REBOOT); }
        catch { return false; }
    }
}
