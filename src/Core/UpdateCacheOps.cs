/*
 * Helps clean the Windows Update caches by stopping the wuauserv and bits services in-process
 * through the service control manager and restarting them later. IsUpdateCachePath tells callers
 * which paths need this. StopServices stops each running service, waits for it, and returns only
 * the names confirmed stopped, which callers pass back to StartServices. Every native helper opens
 * a manager handle and then a service handle, and closes both in finally; a failed open or call
 * yields false rather than an exception.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace DradeLix.Core;

/// <summary>
/// Windows 更新缓存清理辅助：停止/重启 wuauserv 与 bits 服务（进程内 P/Invoke）。
/// </summary>
public static class UpdateCacheOps
{
    // 判定路径是否属于 Windows 更新缓存区
    public static bool IsUpdateCachePath(string path)
    {
        // The folder names need a backslash on both sides, so a path must lie inside such a
        // folder; a path ending at the folder name itself does not match.
        return path.Contains("\\SoftwareDistribution\\", StringComparison.OrdinalIgnoreCase)
            || path.Contains("\\DeliveryOptimization\\", StringComparison.OrdinalIgnoreCase);
    }

    // 查询服务是否在运行
    // Any state but stopped counts, so a service still stopping (it holds its files) is running.
    public static bool IsRunning(string serviceName)
    {
        IntPtr hSCM = IntPtr.Zero, hSvc = IntPtr.Zero;
        try
        {
            hSCM = OpenSCManager(null, null, SC_MANAGER_CONNECT);
            // If the manager or the service cannot be opened, the service reports as not running,
            // so StopServices skips it.
            if (hSCM == IntPtr.Zero) return false;
            hSvc = OpenService(hSCM, serviceName, SERVICE_QUERY_STATUS);
            if (hSvc == IntPtr.Zero) return false;
            var status = new SERVICE_STATUS();
            if (!QueryServiceStatus(hSvc, ref status)) return false;
            return status.dwCurrentState != SERVICE_STOPPED;
        }
        catch { return false; }
        finally
        {
            if (hSvc != IntPtr.Zero) CloseServiceHandle(hSvc);
            if (hSCM != IntPtr.Zero) CloseServiceHandle(hSCM);
        }
    }

    // 停止所有正在运行的目标服务，等待最多 STOP_TIMEOUT_MS 毫秒确认停止。
    // 返回实际被停止的服务名列表（用于后续 Start）。
    public static List<string> StopServices()
    {
        var stopped = new List<string>();
        foreach (string name in Services)
        {
            if (!IsRunning(name)) continue;
            // A refused stop request skips the wait and keeps the name out of the result.
            if (!StopService(name)) continue;

            // 轮询等待：最多 STOP_TIMEOUT_MS 毫秒
            var sw = Stopwatch.StartNew();
            // Polls every 200 ms for up to 8000 ms, about 40 checks in all.
            while (sw.ElapsedMilliseconds < STOP_TIMEOUT_MS && IsRunning(name))
                Thread.Sleep(200);

            // Checked once more because the loop can end on the timeout; a service still stopping
            // is not recorded and so is never restarted.
            if (!IsRunning(name))
                stopped.Add(name);
        }
        return stopped;
    }

    // 重启之前被停止的服务
    public static void StartServices(IEnumerable<string> services)
    {
        foreach (string name in services)
        {
            // Each name is started independently, so a failure for one does not stop the rest.
            try { StartServiceByName(name); } catch { /* 忽略重启失败 */ }
        }
    }

    // 进程内停止服务：ControlService(STOP)，需要管理员权限。
    private static bool StopService(string name)
    {
        IntPtr hSCM = IntPtr.Zero, hSvc = IntPtr.Zero;
        try
        {
            hSCM = OpenSCManager(null, null, SC_MANAGER_CONNECT);
            if (hSCM == IntPtr.Zero) return false;
            hSvc = OpenService(hSCM, name, SERVICE_STOP | SERVICE_QUERY_STATUS);
            if (hSvc == IntPtr.Zero) return false;
            var status = new SERVICE_STATUS();
            // ControlService only sends the stop request; StopServices polls IsRunning to see the
            // service actually stop.
            return ControlService(hSvc, SERVICE_CONTROL_STOP, ref status);
        }
        catch { return false; }
        finally
        {
            if (hSvc != IntPtr.Zero) CloseServiceHandle(hSvc);
            if (hSCM != IntPtr.Zero) CloseServiceHandle(hSCM);
        }
    }

    // 进程内启动服务：StartService(0,NULL)，需要管理员权限。
    private static bool StartServiceByName(string name)
    {
        IntPtr hSCM = IntPtr.Zero, hSvc = IntPtr.Zero;
        try
        {
            hSCM = OpenSCManager(null, null, SC_MANAGER_CONNECT);
            if (hSCM == IntPtr.Zero) return false;
            hSvc = OpenService(hSCM, name, SERVICE_START | SERVICE_QUERY_STATUS);
            if (hSvc == IntPtr.Zero) return false;
            // A zero count with a null argument vector starts the service with no extra arguments.
            return StartService(hSvc, 0, IntPtr.Zero);
        }
        catch { return false; }
        finally
        {
            if (hSvc != IntPtr.Zero) CloseServiceHandle(hSvc);
            if (hSCM != IntPtr.Zero) CloseServiceHandle(hSCM);
        }
    }

    // ---------- advapi32 P/Invoke ----------

    [DllImport("advapi32.dll", EntryPoint = "OpenSCManager", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint access);

    [DllImport("advapi32.dll", EntryPoint = "OpenService", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenService(IntPtr hSCManager, string serviceName, uint access);

    [DllImport("advapi32.dll", EntryPoint = "ControlService", SetLastError = true)]
    private static extern bool ControlService(IntPtr hService, uint control, ref SERVICE_STATUS status);

    [DllImport("advapi32.dll", EntryPoint = "StartService", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool StartService(IntPtr hService, uint argc, IntPtr argv);

    [DllImport("advapi32.dll", EntryPoint = "QueryServiceStatus", SetLastError = true)]
    private static extern bool QueryServiceStatus(IntPtr hService, ref SERVICE_STATUS status);

    [DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle")]
    private static extern bool CloseServiceHandle(IntPtr hService);

    /// <summary>
    /// Seven sequential uints matching the native status record that ControlService and
    /// QueryServiceStatus fill in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SERVICE_STATUS
    {
        public uint dwServiceType, dwCurrentState, dwControlsAccepted, dwWin32ExitCode,
                    dwServiceSpecificExitCode, dwCheckPoint, dwWaitHint;
    }

    private const uint SC_MANAGER_CONNECT = 0x0001;
    private const uint SERVICE_QUERY_STATUS = 0x0004;
    private const uint SERVICE_STOP = 0x0020;
    private const uint SERVICE_START = 0x0010;
    private const uint SERVICE_CONTROL_STOP = 0x0001;
    private const uint SERVICE_STOPPED = 0x0001;
    private const uint SERVICE_RUNNING = 0x0004;
    /// <summary>
    /// Wait limit per service in StopServices.
    /// </summary>
    private const long STOP_TIMEOUT_MS = 8000;

    /// <summary>
    /// Stop order: wuauserv is handled before bits.
    /// </summary>
    private static readonly string[] Services = { "wuauserv", "bits" };
}
