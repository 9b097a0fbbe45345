/*
 * Runs twelve independent checks of the app's features in order, each in its own try block, so an
 * exception becomes a FAIL entry instead of stopping the run. At the end every recorded Result is
 * formatted as a PASS or FAIL line, followed by a pass-count summary. Checks that touch files work
 * in a scratch directory that is wiped before the first check and after the last. Checks that
 * borrow the user's whitelist or clean history put the user's data back afterwards. Each line goes
 * to the optional log callback as it is formatted, and the joined text is returned.
 */
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace DradeLix.Core;

/// <summary>
/// 自检：逐项验证应用各功能点是否可用，便于功能巡检。
/// </summary>
public static class SelfTest
{
    /// <summary>
    /// One check outcome: a display name, a pass flag and the detail string shown after the dash.
    /// </summary>
    private sealed record Result(string Name, bool Ok, string Detail);

    /// <summary>
    /// Shared by Run and Add; Run clears it first, so the list only ever holds the current run's
    /// results.
    /// </summary>
    private static readonly List<Result> Results = new();

    public static string Run(Action<string>? log = null)
    {
        Results.Clear();
        // Fixed scratch root for checks 3, 6, 7, 9 and 10. Errors while resetting it are ignored
        // and show up later as failures of the checks that need it.
        string sandbox = Path.Combine(@"D:\C\dradelix", "_selftest");
        try
        {
            if (Directory.Exists(sandbox)) Helpers.SafeDeleteTree(sandbox);
            Directory.CreateDirectory(sandbox);
        }
        catch { }

        // 1. 设置持久化
        try
        {
            var s = SettingsStore.Current;
            s.Whitelist.Add(@"Z:\__probe__\*");
            SettingsStore.Save();
            // Reads the settings file straight from disk under the local application data folder
            // rather than through SettingsStore, so a pass shows the probe entry really reached
            // settings.json.
            string text = File.ReadAllText(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DradeLix", "settings.json"));
            var back = JsonSerializer.Deserialize<AppSettings>(text);
            bool ok = back is not null && back.Whitelist.Any(w => w.Contains("__probe__"));
            // The probe entry is removed and saved again whether or not the round trip matched.
            s.Whitelist.RemoveAll(w => w.Contains("__probe__"));
            SettingsStore.Save();
            Add("设置持久化（写入→读回）", ok, ok ? "settings.json 往返一致" : "读回内容不匹配");
        }
        catch (Exception ex) { Add("设置持久化", false, ex.Message); }

        // 2. 白名单匹配
        // Checks 2 and 3 swap in their own whitelists and then put the user's own list back.
        var userWhitelist = SettingsStore.Current.Whitelist;
        try
        {
            SettingsStore.Current.Whitelist = new List<string>
            {
                @"D:\Work\*", @"*\重要资料", @"C:\Temp\ExactFolder"
            };
            // The check expects a and b to match the trailing wildcard at one and two levels deep.
            // It expects c to match the leading wildcard on another drive, d to match a file under
            // the plain folder entry, and e to confirm that an unrelated path is not matched.
            bool a = SettingsStore.IsWhitelisted(@"D:\Work\a.txt");
            bool b = SettingsStore.IsWhitelisted(@"D:\Work\sub\b.txt");
            bool c = SettingsStore.IsWhitelisted(@"E:\x\重要资料");
            bool d = SettingsStore.IsWhitelisted(@"C:\Temp\ExactFolder\f.dat");
            bool e = !SettingsStore.IsWhitelisted(@"D:\Other\c.txt");
            bool ok = a && b && c && d && e;
            SettingsStore.Current.Whitelist = userWhitelist;
            SettingsStore.Save();
            Add("白名单通配符匹配", ok,
                $"工作区={a} 子目录={b} 通配={c} 精确前缀={d} 未命中放行={e}");
        }
        catch (Exception ex) { Add("白名单通配符匹配", false, ex.Message); }

        // 3. 扫描时白名单过滤
        try
        {
            string probe = Path.Combine(sandbox, "wl");
            Directory.CreateDirectory(Path.Combine(probe, "keep"));
            File.WriteAllText(Path.Combine(probe, "keep", "a.tmp"), "x");
            File.WriteAllText(Path.Combine(probe, "b.tmp"), "y");
            // Both files must be found first, one in keep and one at the top. The entry built from
            // the keep folder plus "*" is then expected to drop only keep\a.tmp, giving 2 found
            // and 1 kept.
            var found = Helpers.EnumerateFilesBounded(probe, 3).ToList();
            SettingsStore.Current.Whitelist = new List<string> { Path.Combine(probe, "keep") + "*" };
            var kept = found.Where(p => !SettingsStore.IsWhitelisted(p)).ToList();
            SettingsStore.Current.Whitelist = userWhitelist;
            SettingsStore.Save();
            bool ok = found.Count == 2 && kept.Count == 1;
            Add("扫描时白名单过滤", ok, $"原始 {found.Count} 个 → 过滤后 {kept.Count} 个");
        }
        catch (Exception ex) { Add("扫描时白名单过滤", false, ex.Message); }

        // 4. 清理历史
        try
        {
            // The user's records are read first and appended again, oldest first, after the check.
            var userHistory = CleanHistory.Load();
            CleanHistory.Clear();
            CleanHistory.Append(new CleanRecord { Time = DateTime.Now, Freed = 1048576, ItemCount = 10, Categories = "测试" });
            CleanHistory.Append(new CleanRecord { Time = DateTime.Now, Freed = 2048, ItemCount = 2, Categories = "测试2" });
            var recs = CleanHistory.Load();
            // Two records appended in order must read back as two, with the later "测试2" record at
            // index 0, that is, newest first.
            bool ok = recs.Count == 2 && recs[0].Categories == "测试2";
            CleanHistory.Clear();
            foreach (var r in Enumerable.Reverse(userHistory)) CleanHistory.Append(r);
            Add("清理历史记录", ok, ok ? $"写入 2 条，读回 {recs.Count} 条，倒序正确" : $"读回 {recs.Count} 条");
        }
        catch (Exception ex) { Add("清理历史记录", false, ex.Message); }

        // 5. 扫描引擎（真实跑一遍 10 类，验证不抛异常）
        try
        {
            // Running the async scan inside Task.Run and blocking on it means its awaits never
            // need to resume on the calling thread, which is blocked here.
            var cats = Task.Run(() => Scanner.ScanAsync(null)).GetAwaiter().GetResult();
            long total = cats.Sum(c => c.TotalSize);
            int withData = cats.Count(c => c.Count > 0 || c.TotalSize > 0);
            // Passes when exactly ten categories come back; the count of categories with content
            // and the total size only go into the detail text.
            Add("扫描引擎（10 分类）", cats.Count == 10 && total >= 0,
                $"{cats.Count} 类中 {withData} 类有内容，合计 {Helpers.FormatSize(total)}");
        }
        catch (Exception ex) { Add("扫描引擎（10 分类）", false, ex.Message); }

        // 6. 重复文件查找（构造一对内容完全相同但文件名不同的文件）
        try
        {
            string dupDir = Path.Combine(sandbox, "dup");
            Directory.CreateDirectory(Path.Combine(dupDir, "s1"));
            File.WriteAllText(Path.Combine(dupDir, "a.txt"), "same-content-12345");
            // Gives the two identical copies distinct write times. The check then expects one
            // group of two, whose first file is marked to keep and second file selected, with
            // c.txt left out.
            Thread.Sleep(20);
            File.WriteAllText(Path.Combine(dupDir, "s1", "b.txt"), "same-content-12345");
            File.WriteAllText(Path.Combine(dupDir, "c.txt"), "different");
            var groups = Task.Run(() =>
                DuplicateFinder.ScanAsync(new[] { dupDir })).GetAwaiter().GetResult();
            bool ok = groups.Count == 1 && groups[0].Count == 2
                      && groups[0].Files[0].IsKeep && groups[0].Files[1].Selected;
            Add("重复文件查找", ok,
                ok ? "1 组 2 个重复，保留项与待删项标记正确"
                   : $"分组 {groups.Count}，组内 {groups.FirstOrDefault()?.Count ?? 0}");
        }
        catch (Exception ex) { Add("重复文件查找", false, ex.Message); }

        // 7. 空间占用分析 + Treemap
        try
        {
            // At this point the sandbox holds the folders written by checks 3 and 6, analysed to
            // depth 2.
            var root = Task.Run(() => SpaceAnalyzer.AnalyzeAsync(sandbox, 2)).GetAwaiter().GetResult();
            var tiles = TreemapLayout.Layout(root, 800, 400);
            double area = tiles.Sum(t => t.W * t.H);
            // The tiles should cover the whole 800 by 400 canvas, so their areas should sum to
            // 320000; a gap under 1000 is accepted for rounding.
            bool ok = tiles.Count > 0 && Math.Abs(area - 800 * 400) < 1000;
            Add("Treemap 布局算法", ok, $"{tiles.Count} 块，总面积 {area:F0}/320000");
        }
        catch (Exception ex) { Add("Treemap 布局算法", false, ex.Message); }

        // 8. 路径迁移安全规则
        try
        {
            string safeDir = Path.Combine(sandbox, "dst");
            Directory.CreateDirectory(safeDir);
            var cases = new[]
            {
                (@"C:\Windows",                              MigrationRisk.Blocked),
                (@"C:\Program Files",                        MigrationRisk.Blocked),
                (@"C:\Users",                                MigrationRisk.Blocked),
                (@"C:\Users\Administrator\AppData\Local",    MigrationRisk.Blocked),
                (@"C:\Users\Administrator\Downloads",        MigrationRisk.Caution),
                (@"C:\Users\Administrator\AppData\Local\Tencent", MigrationRisk.Allowed),
            };
            int pass = 0;
            var bad = new List<string>();
            foreach (var (src, expect) in cases)
            {
                var c = MigrationRules.Check(src, safeDir, true);
                // Only Blocked is compared exactly. A case expecting Caution or Allowed passes
                // whenever Check does not block it, so the Downloads row passes even if the
                // reported risk differs. Failing rows are listed as source→risk.
                bool match = expect == MigrationRisk.Blocked ? c.Blocked : !c.Blocked;
                if (match) pass++;
                else bad.Add($"{src}→{c.Risk}");
            }
            Add("迁移安全规则矩阵", pass == cases.Length,
                $"{pass}/{cases.Length} 通过" + (bad.Count > 0 ? "，异常：" + string.Join("; ", bad) : ""));
        }
        catch (Exception ex) { Add("迁移安全规则矩阵", false, ex.Message); }

        // 9. 真实清理（直接删除）：构造可清理目录
        try
        {
            string target = Path.Combine(sandbox, "clean");
            Directory.CreateDirectory(target);
            // Twenty 512-byte files, 10240 bytes in all, each marked for direct deletion rather
            // than the recycle bin.
            for (int i = 0; i < 20; i++)
                File.WriteAllBytes(Path.Combine(target, $"f{i}.tmp"), new byte[512]);
            var items = Directory.EnumerateFiles(target)
                .Select(f => new ScanItem { Path = f, Name = Path.GetFileName(f), Size = new FileInfo(f).Length, IsDirectory = false, UseRecycleBin = false })
                .ToList();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var outcome = Cleaner.Clean(items);
            sw.Stop();
            int left = Directory.EnumerateFiles(target).Count();
            // Passes only if no item failed, the folder is empty afterwards and some bytes were
            // reported freed.
            bool ok = outcome.Failed == 0 && left == 0 && outcome.Freed > 0;
            Add("清理（直接删除）", ok,
                $"{items.Count} 个文件，释放 {Helpers.FormatSize(outcome.Freed)}，失败 {outcome.Failed}，剩余 {left}，耗时 {sw.ElapsedMilliseconds}ms");
        }
        catch (Exception ex) { Add("清理（直接删除）", false, ex.Message); }

        // 10. 真实清理（移入回收站）
        try
        {
            string file = Path.Combine(sandbox, "recycle_probe.bin");
            File.WriteAllBytes(file, new byte[1024]);
            var outcome = Cleaner.RecyclePath(file);
            // Success means the probe file is gone from its path and no failure was counted; any
            // failure reasons are appended to the detail.
            bool ok = !File.Exists(file) && outcome.Failed == 0;
            Add("清理（回收站）", ok, ok ? "文件已移入回收站"
                : $"失败 {outcome.Failed}，文件仍存在={File.Exists(file)}"
                  + (outcome.Failures.Count > 0 ? "，原因项：" + string.Join("; ", outcome.Failures) : ""));
        }
        catch (Exception ex) { Add("清理（回收站）", false, ex.Message); }

        // 11. 更新缓存服务检测
        try
        {
            // Whether the service is running is only reported. The pass depends on recognising a
            // Download cache path and on not matching a plain Windows Temp file.
            bool running = UpdateCacheOps.IsRunning("wuauserv");
            bool pathOk = UpdateCacheOps.IsUpdateCachePath(
                @"C:\Windows\SoftwareDistribution\Download\a.cab");
            bool noFalse = !UpdateCacheOps.IsUpdateCachePath(@"C:\Windows\Temp\a.tmp");
            Add("更新缓存服务检测", pathOk && noFalse,
                $"wuauserv 运行中={running}，路径识别={pathOk}，误判排除={noFalse}");
        }
        catch (Exception ex) { Add("更新缓存服务检测", false, ex.Message); }

        // 12. 驱动器信息
        try
        {
            var dr = new DriveInfo("C");
            Add("磁盘信息读取", dr.IsReady && dr.TotalSize > 0,
                $"C 盘 总 {Helpers.FormatSize(dr.TotalSize)} / 可用 {Helpers.FormatSize(dr.AvailableFreeSpace)}");
        }
        catch (Exception ex) { Add("磁盘信息读取", false, ex.Message); }

        try { Helpers.SafeDeleteTree(sandbox); } catch { }

        var output = new List<string>();
        foreach (var r in Results)
        {
            string line = $"[{(r.Ok ? "PASS" : "FAIL")}] {r.Name} — {r.Detail}";
            output.Add(line);
            log?.Invoke(line);
        }
        // For example, 11 of 12 passing yields "结果：11/12 通过" followed by the anomaly marker.
        int passed = Results.Count(r => r.Ok);
        string summary = $"结果：{passed}/{Results.Count} 通过" + (passed == Results.Count ? " ✔ 全部功能正常" : " ✘ 存在异常项");
        output.Add(summary);
        log?.Invoke(summary);
        return string.Join(Environment.NewLine, output);
    }

    private static void Add(string name, bool ok, string detail) => Results.Add(new Result(name, ok, detail));
}
