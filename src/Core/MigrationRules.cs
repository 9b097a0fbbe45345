/*
 * Decides whether a source folder may be moved to another drive and how risky that is. Check
 * applies its rules in a fixed order and returns at the first hit. Path-only rules come first:
 * they block drive roots, folders reported as junctions, protected system names anywhere in the
 * path, top-level system folders and the profile's own data folders. Then, unless checkTarget is
 * false, Check tests the target drive and the destination folder. When those target checks run, a
 * path that passes them all is Allowed only if it lies two or more levels under the user profile;
 * otherwise it gets Caution.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DradeLix.Core;

/// <summary>迁移安全规则：系统目录绝对禁止迁移</summary>
public sealed class MigrationCheck
{
    public MigrationRisk Risk { get; init; }
    public string Reason { get; init; } = "";
    /// <summary>
    /// Derived from Risk; a Caution result does not count as Blocked.
    /// </summary>
    public bool Blocked => Risk == MigrationRisk.Blocked;
}

public static class MigrationRules
{
    // 系统关键目录：在路径任何层级都禁止迁移
    private static readonly HashSet<string> AlwaysBlockedDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        "Windows", "WinSxS", "System32", "SysWOW64", "Boot", "EFI",
        "Program Files", "Program Files (x86)", "ProgramData",
        "PerfLogs", "Recovery", "$Recycle.Bin", "System Volume Information", "MSOCache", "Config.Msi"
    };

    private static readonly HashSet<string> RootOnlyBlockedDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        "Users", "Documents and Settings", "Intel", "AMD"
    };

    // 用户目录下的关键项：允许迁移其子目录（如 Downloads、Documents\SnapWorks）
    // 但不允许迁移这些本体
    private static readonly HashSet<string> ProfileBlockedDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        "AppData", "Application Data", "Local Settings", "NTUSER.DAT", "ntuser.dat", "NTUSER.DAT.LOG1"
    };

    /// <summary>判断一个源目录是否可迁移</summary>
    public static MigrationCheck Check(string sourceDir, string targetRoot, bool checkTarget = true)
    {
        if (string.IsNullOrWhiteSpace(sourceDir))
            return new MigrationCheck { Risk = MigrationRisk.Blocked, Reason = "目录路径为空" };

        // Resolves relative paths and drops trailing separators so the comparisons below see one
        // form. For example, "D:\" becomes "D:", which equals its trimmed root and is rejected as
        // a whole drive.
        var full = Path.GetFullPath(sourceDir).TrimEnd('\\', '/');
        var root = Path.GetPathRoot(full) ?? "";

        // 不能迁移盘根
        if (full.Equals(root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            return new MigrationCheck { Risk = MigrationRisk.Blocked, Reason = "不能迁移整个磁盘" };

        // 已经是目录联接——再迁移会把数据锁在源盘上
        if (Migrator.IsJunction(full))
            return new MigrationCheck { Risk = MigrationRisk.Blocked, Reason = "该目录已经是目录联接（迁移过的目录），不能重复迁移" };

        // 拆分路径各段，逐段检查是否命中系统关键目录
        var parts = full.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // Any segment counts, on any drive: D:\Games\Windows\Saves is blocked because one segment
        // is Windows. The drive segment, such as C:, is compared too but matches no entry.
        foreach (var p in parts)
        {
            if (AlwaysBlockedDirs.Contains(p))
                return new MigrationCheck { Risk = MigrationRisk.Blocked, Reason = $"「{p}」是 Windows 系统关键目录，迁移会导致系统无法正常工作" };
        }

        // 盘根的 Users 本体（不是 Users\XXX）也禁止
        if (parts.Length == 2 && RootOnlyBlockedDirs.Contains(parts[1]))
            return new MigrationCheck { Risk = MigrationRisk.Blocked, Reason = $"「{parts[1]}」是 Windows 系统目录，不能整体迁移" };

        // 不能直接迁移整个 %USERPROFILE%（C:\Users\XXX 本体）
        string userProfile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrEmpty(userProfile) &&
            full.Equals(userProfile.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            return new MigrationCheck { Risk = MigrationRisk.Blocked, Reason = "不能迁移整个用户主目录，会导致系统与软件无法正常工作" };

        // 若在用户目录下，检查具体子结构
        if (!string.IsNullOrEmpty(userProfile) && full.StartsWith(userProfile.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
        {
            var rel = full[(userProfile.TrimEnd('\\').Length + 1)..];
            var segs = rel.Split('\\', StringSplitOptions.RemoveEmptyEntries);

            // 第一段就是 AppData / Local Settings / Application Data => 禁止
            if (segs.Length >= 1)
            {
                bool isAppData = segs[0].Equals("AppData", StringComparison.OrdinalIgnoreCase);
                // AppData and AppData\Local are blocked here, and AppData\Local\Microsoft by the
                // next rule, while AppData\Local\Vendor passes.
                if (isAppData && segs.Length <= 2)
                    return new MigrationCheck { Risk = MigrationRisk.Blocked, Reason = "AppData 及其 Local/Roaming 层是 Windows 用户数据枢纽，请迁移其下的具体软件目录" };
                if (isAppData && segs.Length >= 3 && segs[2].Equals("Microsoft", StringComparison.OrdinalIgnoreCase))
                    return new MigrationCheck { Risk = MigrationRisk.Blocked, Reason = "Windows 应用数据目录，迁移会导致系统功能异常" };
                if (!isAppData && segs.Length >= 1 && ProfileBlockedDirs.Contains(segs[0]))
                    return new MigrationCheck { Risk = MigrationRisk.Blocked, Reason = $"「{segs[0]}」是 Windows 用户数据关键目录，迁移会导致系统与软件异常" };
            }
        }

        // 纯体积模式：只关心"这条路径能不能迁"，不需要目标盘参数
        if (!checkTarget)
            return new MigrationCheck { Risk = MigrationRisk.Allowed };

        // 下面只在确实需要计算具体目标路径时才继续校验目标盘
        if (string.IsNullOrWhiteSpace(targetRoot))
            return new MigrationCheck { Risk = MigrationRisk.Blocked, Reason = "未选择目标位置" };

        // 目标盘必须存在且可写
        string targetDrive = Path.GetPathRoot(targetRoot) ?? "";
        // The target's drive root must exist; a target without a root, such as a bare relative
        // name, yields an empty root and is rejected.
        if (string.IsNullOrEmpty(targetDrive) || !Directory.Exists(targetDrive))
            return new MigrationCheck { Risk = MigrationRisk.Blocked, Reason = "目标盘不存在或不可写" };

        try
        {
            var info = new DriveInfo(targetDrive);
            // A drive that is not ready or reports no free space is rejected, and so is any
            // exception from DriveInfo.
            if (!info.IsReady || info.AvailableFreeSpace <= 0)
                return new MigrationCheck { Risk = MigrationRisk.Blocked, Reason = "目标盘不可用或空间不足" };
        }
        catch { return new MigrationCheck { Risk = MigrationRisk.Blocked, Reason = "目标盘不可用" }; }

        // 不允许迁移到源目录所在的同一个盘（那样没意义）
        string sourceDrive = Path.GetPathRoot(full)!.ToUpperInvariant();
        string targetDriveUpper = targetDrive.ToUpperInvariant();
        // Roots are upper-cased, so c:\ and C:\ count as the same drive.
        if (sourceDrive == targetDriveUpper)
            return new MigrationCheck { Risk = MigrationRisk.Blocked, Reason = "目标盘与源目录所在盘相同，无需迁移" };

        // 目标文件夹仿照源结构：targetRoot\文件夹名
        string folderName = new DirectoryInfo(full).Name;
        string targetPath = Path.Combine(targetRoot, folderName);
        if (Directory.Exists(targetPath))
            return new MigrationCheck { Risk = MigrationRisk.Blocked, Reason = $"目标位置已存在同名目录：{targetPath}" };

        // 用户目录下两层及以上的子目录可迁；个人文件夹本体与其他路径给出谨慎提示
        if (!string.IsNullOrEmpty(userProfile) && full.StartsWith(userProfile.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
        {
            var rel = full[(userProfile.TrimEnd('\\').Length + 1)..];
            var segs = rel.Split('\\', StringSplitOptions.RemoveEmptyEntries);
            // Two or more segments below the profile, such as Downloads\Videos, are Allowed; a
            // single segment, such as Downloads, gets Caution.
            return segs.Length >= 2
                ? new MigrationCheck { Risk = MigrationRisk.Allowed }
                : new MigrationCheck { Risk = MigrationRisk.Caution, Reason = "这是系统级个人文件夹，迁移后部分软件可能找不到默认位置，建议仅迁移占用大的子目录" };
        }
        // Any path outside the profile that passed every rule ends with Caution rather than
        // Allowed.
        return new MigrationCheck { Risk = MigrationRisk.Caution, Reason = "请确认该目录为数据目录而非软件安装/系统目录，迁移后原位置将变为目录联接" };
    }
}

/// <summary>
/// Plain outcome data; only NewPath may be null.
/// </summary>
public sealed class MigrateResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = "";
    public long MovedSize { get; init; }
    public string? NewPath { get; init; }
}
