/*
 * Starts the WPF application: it installs handlers that log unhandled exceptions and keep the
 * dispatcher alive, then reads command-line switches into static properties that other code can
 * read after startup. If a test switch is present, it runs one core operation without the normal
 * UI path. The operations are scanning, recycling, duplicate search, migration, treemap layout,
 * cleaning, migration rule checks or the self test. Each test writes its results to a fixed log
 * file and shuts down with exit code 0. Only when no test switch matches does control reach the
 * base OnStartup.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics;

namespace DradeLix;

/// <summary>
/// 应用入口：包含常规 UI 启动、自动路由(--page / --analyze) 与 headless 测试。
/// </summary>
public partial class App : Application
{
    /// <summary>自动路由：启动后直接跳到第 N 页(用于截图核验)。</summary>
    public static int StartupPage { get; private set; } = -1;

    /// <summary>空间分析自动路由：启动后自动扫描该目录(用于核验)。</summary>
    public static string? AutoAnalyzePath { get; private set; }

    /// <summary>自动选中磁盘列表第 N 项(用于核验）。</summary>
    public static int AutoSelectIndex { get; private set; } = -1;

    /// <summary>空间分析中钻入第 N 个磁盘块(用于核验）。</summary>
    public static int AutoDrillIndex { get; private set; } = -1;

    /// <summary>自动打开一个模态对话框 (用于验证居中/显示)。</summary>
    public static string? AutoDialog { get; private set; }

    /// <summary>
    /// Every test mode writes here. Most modes open it with WriteAllText, which truncates it, so
    /// only the latest run remains; the self test only appends to it.
    /// </summary>
    private const string TestLogPath = @"D:\C\dradelix\_scan_test.txt";

    /// <summary>The scan test's progress callbacks run on pool threads at once; each append takes this lock.</summary>
    private static readonly object TestLogLock = new();

    /// <summary>
    /// Attaching to the parent's console lets Console.WriteLine output from this GUI process appear
    /// in the terminal that launched it.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int dwProcessId);

    private const int ATTACH_PARENT_PROCESS = -1;

    protected override void OnStartup(StartupEventArgs e)
    {
        // These locals are captured by the dispatcher handler below and persist across its calls;
        // MinValue makes the first exception always show a dialog.
        DateTime lastDialog = DateTime.MinValue;
        string? lastMessage = null;

        // 兜底：任何未捕获异常都写日志 + 弹窗，绝不闪退（去掉软件闪退隐患）。
        // 同一条异常 60 秒内只弹一次，避免循环刷屏。
        DispatcherUnhandledException += (_, args) =>
        {
            try
            {
                WriteCrashLog(args.Exception);
                string msg = args.Exception.Message;
                // A dialog appears when 60 seconds have passed or the message differs. For
                // example, message A at 0s is shown, A again at 30s is suppressed, and B at 35s is
                // shown because it differs.
                if ((DateTime.Now - lastDialog).TotalSeconds >= 60.0 || msg != lastMessage)
                {
                    lastDialog = DateTime.Now;
                    lastMessage = msg;
                    MessageBox.Show(
                        "操作过程中出现异常，程序已捕获并继续运行。\n\n" + msg
                        + "\n\n如反复出现，可重启程序后重试。",
                        "九狸C盘清理工具", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch { /* 兜底本身也要吞掉 */ }
            // This is set outside the try, so the exception is still marked handled even when
            // logging or the dialog itself throws.
            args.Handled = true;
        };
        // This handler can only log: in .NET an AppDomain unhandled exception still ends the
        // process.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex) WriteCrashLog(ex);
        };
        // SetObserved stops a faulted, unawaited task's exception from being escalated; it is
        // logged instead.
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        { WriteCrashLog(args.Exception); args.SetObserved(); };

        // The loop stops one short of the end so Args[i + 1] always exists; a switch given as the
        // last argument is ignored. A repeated switch takes its last value, and an unparsable
        // number leaves the -1 default.
        for (int i = 0; i < e.Args.Length - 1; i++)
        {
            if (e.Args[i] == "--page" && int.TryParse(e.Args[i + 1], out int p))
                StartupPage = p;
            // The path is kept only if the directory exists at startup.
            if (e.Args[i] == "--analyze" && Directory.Exists(e.Args[i + 1]))
                AutoAnalyzePath = e.Args[i + 1];
            if (e.Args[i] == "--select" && int.TryParse(e.Args[i + 1], out int s))
                AutoSelectIndex = s;
            if (e.Args[i] == "--drill" && int.TryParse(e.Args[i + 1], out int d))
                AutoDrillIndex = d;
            // The following argument is taken verbatim, even if it is another switch.
            if (e.Args[i] == "--dialog") AutoDialog = e.Args[i + 1];
        }

        // This is matched anywhere in the arguments, unlike most later tests, which need an exact
        // count with the switch first. Because it is checked first, it wins over them.
        if (e.Args.Contains("--scan-test"))
        {
            AttachConsole(ATTACH_PARENT_PROCESS);
            File.WriteAllText(TestLogPath, "test-mode entered" + Environment.NewLine);
            try
            {
                // Running on a pool thread means the awaits have no UI synchronization context to
                // resume on, so blocking the UI thread with GetResult does not wait on itself.
                Task.Run(async () => await RunScanTestAsync()).GetAwaiter().GetResult();
                File.AppendAllText(TestLogPath, "scan-test completed" + Environment.NewLine);
            }
            catch (Exception ex) { File.AppendAllText(TestLogPath, "EXCEPTION: " + ex + Environment.NewLine); }
            // Returning right after Shutdown skips base.OnStartup and every later mode.
            Shutdown(0);
            return;
        }

        // Requires exactly two arguments: the switch and the path to recycle.
        if (e.Args.Length == 2 && e.Args[0] == "--recycle-test")
        {
            AttachConsole(ATTACH_PARENT_PROCESS);
            File.WriteAllText(TestLogPath, "recycle-test entered" + Environment.NewLine);
            try
            {
                var target = e.Args[1];
                var r = Core.Cleaner.RecyclePath(target);
                File.AppendAllText(TestLogPath,
                    $"recycle: freed={r.Freed} failed={r.Failed}" + Environment.NewLine);
                foreach (var f in r.Failures)
                    File.AppendAllText(TestLogPath, "  fail: " + f + Environment.NewLine);
                // Records whether the target survives as either a directory or a file after
                // recycling.
                bool still = Directory.Exists(target) || File.Exists(target);
                File.AppendAllText(TestLogPath, "still_exists=" + still + Environment.NewLine);
            }
            catch (Exception ex) { File.AppendAllText(TestLogPath, "EXCEPTION: " + ex + Environment.NewLine); }
            Shutdown(0);
            return;
        }

        if (e.Args.Length == 2 && e.Args[0] == "--dup-test")
        {
            AttachConsole(ATTACH_PARENT_PROCESS);
            File.WriteAllText(TestLogPath, "dup-test entered" + Environment.NewLine);
            try
            {
                // The single path is wrapped in an array because ScanAsync takes a set of roots.
                var groups = Task.Run(async () =>
                    await Core.DuplicateFinder.ScanAsync(new[] { e.Args[1] })).GetAwaiter().GetResult();
                File.AppendAllText(TestLogPath, $"groups={groups.Count}" + Environment.NewLine);
                foreach (var g in groups)
                {
                    File.AppendAllText(TestLogPath,
                        $"  group size={g.FileSize} count={g.Count} wasted={g.WastedText} keep={g.Files[0].Path}" + Environment.NewLine);
                    foreach (var f in g.Files)
                        File.AppendAllText(TestLogPath,
                            $"    {(f.IsKeep ? "[KEEP]" : "[SEL]")} {f.Path} sel={f.Selected}" + Environment.NewLine);
                }
            }
            catch (Exception ex) { File.AppendAllText(TestLogPath, "EXCEPTION: " + ex + Environment.NewLine); }
            Shutdown(0);
            return;
        }

        if (e.Args.Length == 3 && e.Args[0] == "--migrate-test")
        {
            AttachConsole(ATTACH_PARENT_PROCESS);
            File.WriteAllText(TestLogPath, "migrate-test entered" + Environment.NewLine);
            try
            {
                var progress = new Progress<string>(s => File.AppendAllText(TestLogPath, "  step: " + s + Environment.NewLine));
                var r = Core.Migrator.Migrate(e.Args[1], e.Args[2], progress);
                File.AppendAllText(TestLogPath,
                    $"success={r.Success} msg={r.Message} moved={r.MovedSize} newPath={r.NewPath}" + Environment.NewLine);
                // After migration, this reports whether the source path is now a junction and
                // which file names are still visible through it.
                File.AppendAllText(TestLogPath,
                    $"src_is_junction={Core.Migrator.IsJunction(e.Args[1])} src_readable={Directory.Exists(e.Args[1])}" + Environment.NewLine);
                var sf = Directory.Exists(e.Args[1]) ? string.Join(",", Directory.EnumerateFiles(e.Args[1]).Select(Path.GetFileName)) : "(none)";
                File.AppendAllText(TestLogPath, "src_files=" + sf + Environment.NewLine);
            }
            catch (Exception ex) { File.AppendAllText(TestLogPath, "EXCEPTION: " + ex + Environment.NewLine); }
            Shutdown(0);
            return;
        }

        if (e.Args.Length == 2 && e.Args[0] == "--treemap-test")
        {
            AttachConsole(ATTACH_PARENT_PROCESS);
            File.WriteAllText(TestLogPath, "treemap-test entered" + Environment.NewLine);
            try
            {
                // Task.Run unwraps the returned task, so GetResult yields the analyzed tree. The 2
                // passed here and to Layout is the depth.
                var tree = Task.Run(() =>
                    Core.SpaceAnalyzer.AnalyzeAsync(e.Args[1], 2)).GetAwaiter().GetResult();
                // 800 × 400 gives 320000, the figure the summed rectangle area is printed against
                // for comparison.
                var layout = Core.TreemapLayout.Layout(tree, 800, 400, 2);
                double totalArea = layout.Sum(r => r.W * r.H);
                File.AppendAllText(TestLogPath,
                    $"root={tree.Path} size={tree.SizeText} rects={layout.Count} area={totalArea:F0}/320000 children={tree.Children.Count}" + Environment.NewLine);
                // Only the first eight rectangles are written, to keep the log short.
                foreach (var r in layout.Take(8))
                    File.AppendAllText(TestLogPath,
                        $"  rect {r.Label} {r.SizeText} at ({r.X:F0},{r.Y:F0}) {r.W:F0}x{r.H:F0} depth={r.Depth}" + Environment.NewLine);
            }
            catch (Exception ex) { File.AppendAllText(TestLogPath, "EXCEPTION: " + ex + Environment.NewLine); }
            Shutdown(0);
            return;
        }

        if (e.Args.Length == 2 && e.Args[0] == "--clean-test")
        {
            AttachConsole(ATTACH_PARENT_PROCESS);
            File.WriteAllText(TestLogPath, "clean-test entered" + Environment.NewLine);
            try
            {
                string dir = e.Args[1];
                // 构造一组测试扫描项(该目录下所有文件)。
                var items = new List<Core.ScanItem>();
                // Each file under the directory, found recursively, becomes its own item with
                // UseRecycleBin off. A missing directory leaves the list empty.
                if (Directory.Exists(dir))
                    foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                    {
                        var fi = new FileInfo(f);
                        items.Add(new Core.ScanItem { Path = f, Name = fi.Name, Size = fi.Length,
                            IsDirectory = false, UseRecycleBin = false });
                    }

                // The stopwatch brackets only the Clean call, so enumeration time is excluded.
                var sw = Stopwatch.StartNew();
                int reports = 0;
                var progress = new Progress<Core.CleanProgress>(_ => { reports++; });
                var result = Core.Cleaner.Clean(items, progress);
                sw.Stop();

                // Counts the files left afterwards; 0 if the directory itself is gone.
                int after = Directory.Exists(dir) ? Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Count() : 0;
                File.AppendAllText(TestLogPath,
                    $"items={items.Count} freed={Core.Helpers.FormatSize(result.Freed)} failed={result.Failed} " +
                    $"elapsed={sw.Elapsed.TotalMilliseconds:F0}ms remaining={after} progressReports={reports}" + Environment.NewLine);
            }
            catch (Exception ex) { File.AppendAllText(TestLogPath, "EXCEPTION: " + ex + Environment.NewLine); }
            Shutdown(0);
            return;
        }

        // The second argument must be present but is not read; sources and destination are fixed
        // below.
        if (e.Args.Length == 2 && e.Args[0] == "--rule-test")
        {
            AttachConsole(ATTACH_PARENT_PROCESS);
            File.WriteAllText(TestLogPath, "rule-test" + Environment.NewLine);
            try
            {
                // The destination is created first so every rule check runs against an existing
                // directory.
                string dst = @"D:\C\dradelix\_selftest\dst";
                Directory.CreateDirectory(dst);
                string[] sources = new[] {
                    @"C:\Windows",
                    @"C:\Windows\System32",
                    @"C:\Program Files",
                    @"C:\ProgramData",
                    @"C:\Users",
                    @"C:\Users\Administrator",
                    @"C:\Users\Administrator\Downloads",
                    @"C:\Users\Administrator\Documents",
                    @"C:\Users\Administrator\AppData",
                    @"C:\Users\Administrator\AppData\Local",
                    @"C:\Users\Administrator\AppData\Local\Microsoft",
                    @"C:\Users\Administrator\AppData\Local\Tencent\WeChat",
                    @"C:\Users\Administrator\AppData\Roaming\Tencent",
                    @"C:\Users\Administrator\AppData\Local\Temp\velmero_x",
                    @"D:\SomeData",
                };
                foreach (var src in sources)
                {
                    var rc = Core.MigrationRules.Check(src, dst, true);
                    File.AppendAllText(TestLogPath,
                        $"{rc.Risk.ToString().PadRight(8)} | {src} | {rc.Reason}" + Environment.NewLine);
                }
            }
            catch (Exception ex) { File.AppendAllText(TestLogPath, "EXCEPTION: " + ex + Environment.NewLine); }
            Shutdown(0);
            return;
        }

        // Like the scan test, this is matched anywhere in the arguments. Each report line goes to
        // both the console and the log.
        if (e.Args.Contains("--selftest"))
        {
            AttachConsole(ATTACH_PARENT_PROCESS);
            try
            {
                var report = Core.SelfTest.Run(line =>
                {
                    Console.WriteLine(line);
                    File.AppendAllText(TestLogPath, line + Environment.NewLine);
                });
                // The full report goes to its own file; on failure, that file holds the exception
                // text instead.
                File.WriteAllText(@"D:\C\dradelix\_selftest_report.txt", report);
            }
            catch (Exception ex)
            {
                File.WriteAllText(@"D:\C\dradelix\_selftest_report.txt",
                    "EXCEPTION: " + ex);
            }
            Shutdown(0);
            return;
        }

        // Reached only when no test mode matched, so normal startup continues.
        base.OnStartup(e);
    }

    // 崩溃日志：记录未处理异常，配合兜底处理器使用。
    private static void WriteCrashLog(Exception ex)
    {
        try
        {
            // Entries go to error.log under the user's local application data. CreateDirectory is
            // a no-op when the folder already exists, and each entry is timestamped and followed
            // by a blank line.
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DradeLix");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "error.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}{Environment.NewLine}{Environment.NewLine}");
        }
        catch { /* 日志失败绝不影响主流程 */ }
    }

    private static async Task RunScanTestAsync()
    {
        var sw = Stopwatch.StartNew();
        // The progress callback writes one line per finished item under the shared lock. Because
        // the Progress is created with no UI context, these writes can overlap with each other.
        var results = await Core.Scanner.ScanAsync(
            new Progress<string>(n => { lock (TestLogLock) { Console.WriteLine("  [done] " + n); File.AppendAllText(TestLogPath, "  [done] " + n + Environment.NewLine); } }));
        sw.Stop();

        // The total is a long because the summed sizes across all results can exceed the int
        // range.
        long total = 0; int items = 0;
        foreach (var r in results)
        {
            // Builds a fixed-width row: name padded to 14, formatted size right-aligned in 10,
            // count in 6.
            string line =
                r.Def.Name.PadRight(14) + " " +
                Core.Helpers.FormatSize(r.TotalSize).PadLeft(10) + " " +
                r.Count.ToString().PadLeft(6) + " items";
            Console.WriteLine(line);
            lock (TestLogLock) File.AppendAllText(TestLogPath, line + Environment.NewLine);
            total += r.TotalSize;
            items += r.Count;
        }
        // Summarizes the total size, item count and elapsed seconds to one decimal after all
        // results are written.
        string summary = $"TOTAL {Core.Helpers.FormatSize(total)} / {items} items / {sw.Elapsed.TotalSeconds:F1}s";
        Console.WriteLine(summary);
        lock (TestLogLock) File.AppendAllText(TestLogPath, summary + Environment.NewLine);
    }
}
