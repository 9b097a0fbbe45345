/*
 * Keeps a log of cleaning runs as one JSON object per line in a file under the local application
 * data folder. Append writes a record and then rewrites the file down to its newest 200 lines.
 * Load reads each line back, skipping blank or unparsable ones, and returns them newest first.
 * Clear deletes the file. All three swallow I/O errors, so a missing or locked log never reaches
 * the caller.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DradeLix.Core;

/// <summary>一条清理记录</summary>
public sealed class CleanRecord
{
    public DateTime Time { get; set; }
    public long Freed { get; set; }             // 释放字节数
    public int ItemCount { get; set; }
    public int Failed { get; set; }
    public int PendingReboot { get; set; }      // 标记为重启后删除的文件数
    public string Categories { get; set; } = "";

    /// <summary>清理记录列表中的一行。</summary>
    public override string ToString() =>
        $"{Time:yyyy-MM-dd HH:mm}  释放 {Helpers.FormatSize(Freed)}  {ItemCount} 项  {Categories}";
}

/// <summary>清理历史日志（%LOCALAPPDATA%\DradeLix\clean_history.jsonl，仅保留最近 200 条）</summary>
public static class CleanHistory
{
    private const int MaxRecords = 200;
    private static readonly string Dir = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "DradeLix");
    private static readonly string LogPath = Path.Combine(Dir, "clean_history.jsonl");

    public static void Append(CleanRecord record)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // Each record is a single serialized line followed by a newline, so Load can split the
            // file by lines.
            File.AppendAllText(LogPath, JsonSerializer.Serialize(record) + System.Environment.NewLine);
            // 超长时裁剪
            var lines = File.ReadAllLines(LogPath);
            // Trimming keeps the last MaxRecords lines: with 203 lines, Skip(3) drops the three
            // oldest.
            if (lines.Length > MaxRecords)
                File.WriteAllLines(LogPath, lines.Skip(lines.Length - MaxRecords));
        }
        catch { }
    }

    public static List<CleanRecord> Load()
    {
        var result = new List<CleanRecord>();
        try
        {
            if (!File.Exists(LogPath)) return result;
            foreach (var line in File.ReadAllLines(LogPath))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    // A line that fails to parse is skipped on its own, so the remaining records
                    // still load.
                    var rec = JsonSerializer.Deserialize<CleanRecord>(line);
                    if (rec != null) result.Add(rec);
                }
                catch { }
            }
        }
        catch { }
        result.Reverse(); // 最近的在前
        return result;
    }

    public static void Clear()
    {
        try { if (File.Exists(LogPath)) File.Delete(LogPath); } catch { }
    }
}
