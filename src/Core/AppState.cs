/*
 * Holds two process-wide values shared between pages: whether the process runs as administrator,
 * read once, and the results of the last scan.
 */
using System.Security.Principal;

namespace DradeLix.Core;

/// <summary>进程级共享状态：是否以管理员运行、最近一次扫描结果。</summary>
public static class AppState
{
    /// <summary>
    /// Evaluated once, when the type is first used, so it reflects the token the process started
    /// with.
    /// </summary>
    public static bool IsAdmin { get; } = ReadIsAdmin();

    public static List<CategoryResult>? LastScan { get; set; }

    private static bool ReadIsAdmin()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; } // 无法读取（如非 Windows）按非管理员处理
    }
}
