/*
 * Keeps user settings in a JSON file under local application data. Current is loaded once, when
 * the type is first used, and is the single shared instance. Callers change it in place and call
 * Save to write all of it back. IsWhitelisted reads Current.Whitelist on every call, so edits take
 * effect without a reload.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DradeLix.Core;

/// <summary>用户设置（%LOCALAPPDATA%\DradeLix\settings.json）</summary>
public sealed class AppSettings
{
    public List<string> Whitelist { get; set; } = new();
    public Dictionary<string, bool> CategoryEnabled { get; set; } = new();
    public long TotalFreed { get; set; }
    public int CleanCount { get; set; }
    public DateTime? LastClean { get; set; }
}

/// <summary>设置的读取、保存与白名单匹配。</summary>
public static class SettingsStore
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DradeLix", "settings.json");

    /// <summary>Loaded once; a missing or unreadable file gives the defaults.</summary>
    public static AppSettings Current { get; } = Load();

    private static AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new AppSettings();
        }
        catch { }
        return new AppSettings();
    }

    public static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            // Serializes the whole of Current, so edits made by any caller are written along with
            // this one.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(Current, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* 保存失败不影响主流程 */ }
    }

    /// <summary>
    /// 白名单匹配（不区分大小写）：「*」代表任意字符（含分隔符）；不含「*」的条目覆盖该路径及其下所有内容。
    /// </summary>
    public static bool IsWhitelisted(string path)
    {
        foreach (var entry in Current.Whitelist)
        {
            if (string.IsNullOrWhiteSpace(entry)) continue;
            if (entry.Contains('*'))
            {
                // The escaped star is replaced after escaping: "D:\Work\*" becomes ^D:\\Work\\.*$,
                // which matches "d:\work\sub\b.txt" case-insensitively, and Singleline lets .*
                // span newlines too.
                string pattern = "^" + Regex.Escape(entry).Replace(@"\*", ".*") + "$";
                if (Regex.IsMatch(path, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline)) return true;
                continue;
            }
            // "C:\Temp\" and "C:\Temp" behave the same; "C:\" trims to "C:", which still covers
            // "C:\x" because the next character is a separator.
            string dir = entry.TrimEnd('\\', '/');
            // A plain entry covers itself and what lies below it, not a sibling that only shares
            // its prefix (C:\Temp\ExactFolder does not cover C:\Temp\ExactFolderX).
            if (path.StartsWith(dir, StringComparison.OrdinalIgnoreCase)
                && (path.Length == dir.Length || path[dir.Length] is '\\' or '/'))
                return true;
        }
        return false;
    }
}
