/*
 * Records folder migrations as JSON lines in a file under the local application data folder so
 * they can be listed later. Append stamps each entry with the local time and writes one line,
 * ignoring any failure. Load returns the parsed entries newest first. Records are only appended
 * here; nothing in this code shortens the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace DradeLix.Core;

/// <summary>一条迁移记录（支持撤销）</summary>
public sealed class MigrateRecord
{
    public string Source { get; set; } = "";    // 原目录
    public string Target { get; set; } = "";    // 新位置
    public long Size { get; set; }              // 迁移大小（字节）
    public DateTime Time { get; set; }          // 迁移时间
    public bool Success { get; set; }
    public string Note { get; set; } = "";

    public string TimeText => Time.ToString("yyyy-MM-dd HH:mm");
    /// <summary>
    /// A size of zero or less shows a dash instead of "0 B".
    /// </summary>
    public string SizeText => Size > 0 ? Helpers.FormatSize(Size) : "—";
    public string StatusText => Success ? "成功" : "失败";
}

/// <summary>迁移日志：%LOCALAPPDATA%\DradeLix\migrations.jsonl，用于撤销</summary>
public static class MigrateLog
{
    private static readonly string LogPath = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "DradeLix", "migrations.jsonl");

    public static void Append(string source, string target, long size, bool success, string note = "")
    {
        try
        {
            var rec = new MigrateRecord
            {
                Time = DateTime.Now,
                Source = source,
                Target = target,
                Size = size,
                Success = success,
                Note = note
            };
            // The folder is created on every append, so the first write also works when the folder
            // does not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            // One serialized record per line lets Load parse each line independently.
            File.AppendAllText(LogPath, JsonSerializer.Serialize(rec) + System.Environment.NewLine);
        }
        catch { }
    }

    public static List<MigrateRecord> Load()
    {
        var list = new List<MigrateRecord>();
        try
        {
            if (!File.Exists(LogPath)) return list;
            foreach (var line in File.ReadAllLines(LogPath))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                // A malformed line is skipped on its own, so the newer records still load.
                try
                {
                    var rec = JsonSerializer.Deserialize<MigrateRecord>(line);
                    if (rec != null) list.Add(rec);
                }
                catch { }
            }
        }
        catch { }
        // Reversing the file order puts the most recent migration first.
        list.Reverse();
        return list;
    }
}
