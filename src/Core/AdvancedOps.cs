/*
 * Backs the advanced page with two system operations. The first sums shadow-copy storage across
 * the rows of a WMI query. The second starts a tool elevated through the shell, hidden, and blocks
 * until the tool exits.
 */
using System.Diagnostics;
using System.Management;

namespace DradeLix.Core;

/// <summary>高级清理页的系统操作：还原点占用查询、以管理员身份运行系统工具。</summary>
public static class AdvancedOps
{
    /// <summary>系统还原点 / 卷影副本占用（WMI Win32_ShadowStorage 各行之和）：(已用, 上限)。</summary>
    public static (long Used, long Max) GetShadowStorageUsed()
    {
        long used = 0, max = 0;
        using var searcher = new ManagementObjectSearcher("SELECT UsedSpace, MaxSpace FROM Win32_ShadowStorage");
        using var rows = searcher.Get();
        // Each row is disposed once its two columns are read; with no rows returned, both sums
        // stay 0.
        foreach (ManagementBaseObject row in rows)
        {
            using (row)
            {
                used += Convert.ToInt64(row["UsedSpace"]);
                max += Convert.ToInt64(row["MaxSpace"]);
            }
        }
        return (used, max);
    }

    /// <summary>以管理员身份（UAC）隐藏运行并等待结束，返回退出码；无法启动（含拒绝 UAC）时返回 -1。</summary>
    public static int RunElevated(string fileName, string arguments)
    {
        try
        {
            // The "runas" verb only takes effect with UseShellExecute set, and it raises the UAC
            // prompt; declining it throws, and the catch turns that into -1.
            using var p = Process.Start(new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            if (p == null) return -1;
            // Blocks the calling thread until the tool ends, so callers should not call this on
            // the UI thread.
            p.WaitForExit();
            return p.ExitCode;
        }
        catch { return -1; }
    }
}
