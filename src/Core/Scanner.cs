/*
 * Builds, for each cleaning category, a list of items that could be removed and their sizes,
 * without deleting anything. ScanAsync starts one thread-pool task per entry in Categories. Each
 * task calls ScanCategory, which picks a scan method by the category's Key; those methods turn
 * existing paths into ScanItem records through MakeItem, DirItem, FileItem or EntriesOf. ScanAsync
 * then copies the category's UseRecycleBin flag onto every item, drops whitelisted paths and
 * reports the category name. The result keeps the order of Categories, whatever order the scans
 * finish in.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;

namespace DradeLix.Core;

/// <summary>
/// 九狸C盘清理工具 — 扫描引擎：列出各类可清理项目及其体积。
/// </summary>
public static class Scanner
{
    /// <summary>大文件分析的阈值：100 MB。</summary>
    public const long BigFileThreshold = 100L * 1024 * 1024;

    /// <summary>大文件列表最多显示的项目数（按体积排序后取前 300）。</summary>
    private const int MaxDisplayItems = 300;

    /// <summary>全部清理分类定义。</summary>
    public static readonly CategoryDef[] Categories =
    {
        new() { Key = "temp",    Name = "系统临时文件",        Description = "系统与软件运行产生的临时文件，可安全清理", UseRecycleBin = false },
        new() { Key = "recycle", Name = "回收站",              Description = "已删除但仍占用磁盘空间的文件，清空后不可恢复" },
        new() { Key = "browser", Name = "浏览器缓存",          Description = "Chrome / Edge / Firefox 的缓存文件，清理后首次打开网页略慢", UseRecycleBin = false },
        new() { Key = "update",  Name = "Windows 更新缓存",    Description = "已下载的系统更新安装包，后续需要时可重新下载", UseRecycleBin = false },
        new() { Key = "thumb",   Name = "缩略图缓存",          Description = "资源管理器生成的图片缩略图，清理后会自动重建", UseRecycleBin = false },
        new() { Key = "dump",    Name = "崩溃转储与错误报告",  Description = "系统和应用程序的崩溃日志、错误报告", UseRecycleBin = false },
        new() { Key = "logs",    Name = "系统日志",            Description = "Windows 日志与 CBS 组件日志，可能影响部分故障诊断", UseRecycleBin = false },
        new() { Key = "gpu",     Name = "显卡着色器缓存",      Description = "DirectX / NVIDIA / AMD / Intel 的着色器缓存，游戏会自动重建", UseRecycleBin = false },
        new() { Key = "im",      Name = "微信 / QQ 缓存",      Description = "聊天软件的缓存目录，不影响聊天记录，建议确认后清理", Risk = RiskLevel.Warning, DefaultSelected = false, UseRecycleBin = false },
        new() { Key = "bigfile", Name = "大文件分析",          Description = "个人目录中大于 100 MB 的文件，请手动勾选需要清理的内容", Risk = RiskLevel.Warning, DefaultSelected = false, UseRecycleBin = true },
    };

    /// <summary>
    /// 在线程池上异步扫描全部分类；支持进度回调（每完成一个分类报告一次名称）。
    /// </summary>
    public static async Task<List<CategoryResult>> ScanAsync(IProgress<string>? progress = null)
    {
        // Select is lazy, so the tasks are created when Task.WhenAll enumerates them, and then
        // every category scans at the same time. Because of ConfigureAwait(false), the code after
        // the await, including progress.Report, runs on pool threads. Names are reported in the
        // order categories finish, not in the order of Categories.
        var tasks = Categories.Select(async def =>
        {
            var raw = await Task.Run(() => ScanCategory(def)).ConfigureAwait(false);
            var items = new List<ScanItem>(raw.Count);
            foreach (var item in raw)
            {
                // The category's flag overwrites whatever the scan method set on the item. For
                // example, large-file items get true and temp entries get false.
                item.UseRecycleBin = def.UseRecycleBin;
                // The whitelist is checked only after scanning, so a whitelisted path is still
                // sized but never reaches the result. Only the item's own path is passed to the
                // check.
                if (!SettingsStore.IsWhitelisted(item.Path)) items.Add(item);
            }
            progress?.Report(def.Name);
            return new CategoryResult { Def = def, Items = items };
        });
        // WhenAll returns results in the order of its input tasks, so result i belongs to
        // Categories[i].
        return (await Task.WhenAll(tasks).ConfigureAwait(false)).ToList();
    }

    // ==================================================================
    // 路径辅助
    // ==================================================================
    private static string Win => Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    private static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static string UserProfile => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    // ==================================================================
    // 各类扫描实现
    // ==================================================================
    private static List<ScanItem> ScanCategory(CategoryDef def)
    {
        // An exception that escapes a scan method turns that whole category into an empty list.
        // This keeps one failing category from faulting ScanAsync, but any items gathered before
        // the throw are lost.
        try
        {
            // Dispatch is by the Key string. A category whose key has no case here scans as empty
            // instead of failing.
            return def.Key switch
            {
                "temp" => ScanTemp(),
                "recycle" => ScanRecycleBin(),
                "browser" => ScanBrowser(),
                "update" => ScanUpdate(),
                "thumb" => ScanThumbnails(),
                "dump" => ScanDumps(),
                "logs" => ScanLogs(),
                "gpu" => ScanGpu(),
                "im" => ScanIm(),
                "bigfile" => ScanBigFiles(),
                _ => new List<ScanItem>()
            };
        }
        catch
        {
            return new List<ScanItem>();
        }
    }

    /// <summary>
    /// Handles a path that may be a directory or a file, checking for a directory first. It returns
    /// null when the path is neither, for example when an entry vanishes between enumeration and
    /// this call, or when reading its size throws.
    /// </summary>
    private static ScanItem? MakeItem(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                var di = new DirectoryInfo(path);
                return new ScanItem { Path = path, Name = di.Name, IsDirectory = true, Size = Helpers.DirSize(path) };
            }
            if (File.Exists(path))
            {
                var fi = new FileInfo(path);
                return new ScanItem { Path = path, Name = fi.Name, IsDirectory = false, Size = fi.Length };
            }
        }
        catch { }
        return null;
    }

    /// <summary>返回单个目录项。</summary>
    private static ScanItem? DirItem(string path, string? name = null)
    {
        // Unlike MakeItem, this method lets exceptions from DirectoryInfo or DirSize propagate.
        // The callers' try blocks catch them, or ScanCategory does.
        if (!Directory.Exists(path)) return null;
        return new ScanItem { Path = path, Name = name ?? new DirectoryInfo(path).Name, IsDirectory = true, Size = Helpers.DirSize(path) };
    }

    /// <summary>返回单个文件项。</summary>
    private static ScanItem? FileItem(string path, string? name = null)
    {
        // A missing file gives null, which AddIfNotNull skips, so callers can pass fixed paths
        // without checking that they exist.
        if (!File.Exists(path)) return null;
        var fi = new FileInfo(path);
        return new ScanItem { Path = path, Name = name ?? fi.Name, IsDirectory = false, Size = fi.Length };
    }

    /// <summary>枚举目录下的所有子项并生成清单（部分清理，不删除根目录本身）。</summary>
    private static List<ScanItem> EntriesOf(string dir)
    {
        // Lists only direct children, each as its own item, so the folder itself is never an item.
        // A missing or unreadable folder yields an empty list. If enumeration throws partway
        // through, the children already added are kept.
        var list = new List<ScanItem>();
        try
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(dir))
            {
                var item = MakeItem(entry);
                if (item != null) list.Add(item);
            }
        }
        catch { }
        return list;
    }

    /// <summary>系统临时文件：用户 Temp、系统 Temp、Prefetch。</summary>
    private static List<ScanItem> ScanTemp()
    {
        var list = new List<ScanItem>();
        // GetTempPath usually resolves to the same folder as LocalAppData\Temp, often in its short
        // form (C:\Users\ADMINI~1\...), so it is compared in its long form; the second is scanned
        // only where it is another folder, so no entry is listed twice.
        string userTemp = Path.GetFullPath(Path.GetTempPath()).TrimEnd('\\', '/');
        // GetLongPathName returns 0 on failure, and 1024 or more when the buffer is too small.
        // Only 1 to 1023 means success, so in every other case the path stays as GetTempPath gave
        // it.
        var longTemp = new System.Text.StringBuilder(1024);
        if (OperatingSystem.IsWindows() && Native.GetLongPathName(userTemp, longTemp, 1024) is > 0 and < 1024)
            userTemp = longTemp.ToString();
        string localTemp = Path.GetFullPath(Path.Combine(LocalAppData, "Temp")).TrimEnd('\\', '/');
        list.AddRange(EntriesOf(Path.GetTempPath()));
        // Both sides have trailing separators trimmed before the case-insensitive compare, because
        // GetTempPath ends in a backslash and the combined path does not. Without the trim, equal
        // folders would compare unequal and be listed twice.
        if (!userTemp.Equals(localTemp, StringComparison.OrdinalIgnoreCase))
            list.AddRange(EntriesOf(Path.Combine(LocalAppData, "Temp")));
        // The Windows Temp and Prefetch folders are always listed by their children, so the
        // folders themselves stay in place.
        list.AddRange(EntriesOf(Path.Combine(Win, "Temp")));
        list.AddRange(EntriesOf(Path.Combine(Win, "Prefetch")));
        return list;
    }

    /// <summary>回收站各盘符大小。</summary>
    private static List<ScanItem> ScanRecycleBin()
    {
        var list = new List<ScanItem>();
        foreach (var d in DriveInfo.GetDrives())
        {
            // Only fixed drives that report ready are queried. Removable, network and not-ready
            // drives never get a recycle-bin item.
            if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
            var info = new Native.SHQUERYRBINFO();
            // cbSize must hold the marshalled size of the struct before the call, because
            // SHQueryRecycleBin reads it to validate the structure it fills.
            info.cbSize = Marshal.SizeOf<Native.SHQUERYRBINFO>();
            try
            {
                // A return of zero is S_OK. A bin of size 0 adds no item. Path is the drive root,
                // such as C:\, and DriveLetter is the same value without the backslash, such as
                // C:. Kind marks the item as a recycle bin rather than an ordinary folder.
                if (Native.SHQueryRecycleBin(d.Name, ref info) == 0 && info.i64Size > 0)
                {
                    var drive = d.Name.TrimEnd('\\');
                    list.Add(new ScanItem
                    {
                        Path = d.Name,
                        Name = "回收站 · " + drive,
                        Kind = ItemKind.RecycleBin,
                        DriveLetter = drive,
                        IsDirectory = true,
                        Size = info.i64Size
                    });
                }
            }
            catch { }
        }
        return list;
    }

    /// <summary>Chromium 内核缓存清理子目录（缓存类、可安全清理）。</summary>
    private static readonly string[] ChromiumCacheDirs =
        { "Cache", "Code Cache", "GPUCache", "GrShaderCache", "ShaderCache", "GraphiteDawnCache" };

    /// <summary>浏览器缓存：Chrome / Edge / Firefox 缓存目录。</summary>
    private static List<ScanItem> ScanBrowser()
    {
        var list = new List<ScanItem>();
        var localApps = LocalAppData;

        // Each root holds one subfolder per profile. Every profile is probed for each name in
        // ChromiumCacheDirs, and each cache folder found becomes one whole-directory item named
        // browser · profile · subfolder.
        var chromiumRoots = new (string Name, string Root)[]
        {
            ("Chrome",        Path.Combine(localApps, "Google", "Chrome", "User Data")),
            ("Chrome Beta",   Path.Combine(localApps, "Google", "Chrome Beta", "User Data")),
            ("Chrome SxS",    Path.Combine(localApps, "Google", "Chrome SxS", "User Data")),
            ("Edge",          Path.Combine(localApps, "Microsoft", "Edge", "User Data")),
            ("Edge Beta",     Path.Combine(localApps, "Microsoft", "Edge Beta", "User Data")),
            ("Edge Dev",      Path.Combine(localApps, "Microsoft", "Edge Dev", "User Data")),
            ("Edge Canary",   Path.Combine(localApps, "Microsoft", "Edge Canary", "User Data")),
        };

        foreach (var (name, root) in chromiumRoots)
        {
            if (!Directory.Exists(root)) continue;
            // There is one try block per root. An access error while enumerating a root's profiles
            // ends that root only; items already added are kept and the loop moves on to the next
            // root.
            try
            {
                foreach (var profile in Directory.EnumerateDirectories(root))
                {
                    var profileName = new DirectoryInfo(profile).Name;
                    // Hidden dot-folders and two named non-profile folders are skipped. Any other
                    // subfolder is treated as a profile and simply yields nothing if it has none
                    // of the cache subfolders.
                    if (profileName.StartsWith('.') || profileName == "Crashpad" || profileName == "component_crx_cache")
                        continue;

                    foreach (var cacheSub in ChromiumCacheDirs)
                    {
                        var path = Path.Combine(profile, cacheSub);
                        if (Directory.Exists(path))
                        {
                            list.Add(new ScanItem
                            {
                                Path = path,
                                Name = $"{name} · {profileName} · {cacheSub}",
                                IsDirectory = true,
                                Size = Helpers.DirSize(path)
                            });
                        }
                    }
                }
            }
            catch { }
        }

        // Firefox: 每个 profile 的 cache2 / shader-cache 等子目录
        var ffRoot = Path.Combine(localApps, "Mozilla", "Firefox", "Profiles");
        // Uses the same probing per profile as above, but with a fixed list of four subfolder
        // names. A single try block covers the whole profiles root, so one failure stops the rest
        // of the profiles.
        if (Directory.Exists(ffRoot))
        {
            try
            {
                foreach (var profile in Directory.EnumerateDirectories(ffRoot))
                {
                    var profileName = new DirectoryInfo(profile).Name;
                    foreach (var sub in new[] { "cache2", "shader-cache", "startupCache", "jumpListCache" })
                    {
                        var path = Path.Combine(profile, sub);
                        if (Directory.Exists(path))
                        {
                            list.Add(new ScanItem
                            {
                                Path = path,
                                Name = $"Firefox · {profileName} · {sub}",
                                IsDirectory = true,
                                Size = Helpers.DirSize(path)
                            });
                        }
                    }
                }
            }
            catch { }
        }

        return list;
    }

    /// <summary>Windows 更新相关缓存。</summary>
    private static List<ScanItem> ScanUpdate()
    {
        var list = new List<ScanItem>();
        // Each update folder becomes a single whole-directory item, unlike the temp folders, which
        // are listed child by child. A folder that is absent adds nothing.
        list.AddIfNotNull(DirItem(Path.Combine(Win, "SoftwareDistribution", "Download"), "Windows 更新下载缓存"));
        list.AddIfNotNull(DirItem(Path.Combine(Win, "SoftwareDistribution", "DeliveryOptimization"), "传递优化缓存 (Delivery Optimization)"));
        return list;
    }

    /// <summary>缩略图与图标缓存文件。</summary>
    private static List<ScanItem> ScanThumbnails()
    {
        var list = new List<ScanItem>();
        var explorer = Path.Combine(LocalAppData, "Microsoft", "Windows", "Explorer");
        if (!Directory.Exists(explorer)) return list;
        try
        {
            foreach (var file in Directory.EnumerateFiles(explorer))
            {
                var fname = Path.GetFileName(file);
                // Only files whose names start with one of the two prefixes are listed, matched
                // case-insensitively. Every other file in the folder is ignored.
                if (fname.StartsWith("thumbcache_", StringComparison.OrdinalIgnoreCase) ||
                    fname.StartsWith("iconcache_", StringComparison.OrdinalIgnoreCase))
                {
                    var item = FileItem(file);
                    if (item != null) list.Add(item);
                }
            }
        }
        catch { }
        return list;
    }

    /// <summary>崩溃转储与错误报告。</summary>
    private static List<ScanItem> ScanDumps()
    {
        var list = new List<ScanItem>();
        list.AddRange(EntriesOf(Path.Combine(LocalAppData, "CrashDumps")));
        list.AddRange(EntriesOf(Path.Combine(Win, "Minidump")));
        // The single memory dump file in the Windows folder is listed when it exists.
        list.AddIfNotNull(FileItem(Path.Combine(Win, "MEMORY.DMP")));

        var werSys = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Windows", "WER");
        var werUser = Path.Combine(LocalAppData, "Microsoft", "Windows", "WER");
        // Each of the four subfolder names is looked up under both the machine-wide root and the
        // per-user root, which gives up to eight items.
        foreach (var sub in new[] { "ReportQueue", "ReportArchive", "Temp", "DumpDir" })
        {
            list.AddIfNotNull(DirItem(Path.Combine(werSys, sub), "系统错误报告 · " + sub));
            list.AddIfNotNull(DirItem(Path.Combine(werUser, sub), "用户错误报告 · " + sub));
        }
        return list;
    }

    /// <summary>系统日志目录。</summary>
    private static List<ScanItem> ScanLogs()
    {
        var list = new List<ScanItem>();
        var root = Path.Combine(Win, "Logs");
        // Each immediate subfolder of the logs root becomes one item. Loose files directly in the
        // root are not listed.
        if (!Directory.Exists(root)) return list;
        try
        {
            foreach (var dir in Directory.EnumerateDirectories(root))
            {
                var item = DirItem(dir);
                if (item != null) list.Add(item);
            }
        }
        catch { }
        return list;
    }

    /// <summary>显卡着色器缓存：DirectX / NVIDIA / AMD / Intel。</summary>
    private static List<ScanItem> ScanGpu()
    {
        var list = new List<ScanItem>();
        // Checks seven fixed locations. Each one that exists adds one directory item.
        list.AddIfNotNull(DirItem(Path.Combine(LocalAppData, "D3DSCache")));
        list.AddIfNotNull(DirItem(Path.Combine(LocalAppData, "NVIDIA", "DXCache")));
        list.AddIfNotNull(DirItem(Path.Combine(LocalAppData, "NVIDIA", "GLCache")));
        list.AddIfNotNull(DirItem(Path.Combine(LocalAppData, "NVIDIA", "ComputeCache")));
        list.AddIfNotNull(DirItem(Path.Combine(LocalAppData, "AMD", "DxCache")));
        list.AddIfNotNull(DirItem(Path.Combine(LocalAppData, "AMD", "GLCache")));
        list.AddIfNotNull(DirItem(Path.Combine(LocalAppData, "Intel", "ShaderCache")));
        return list;
    }

    /// <summary>微信 / QQ / 企业微信缓存目录。</summary>
    private static List<ScanItem> ScanIm()
    {
        var list = new List<ScanItem>();
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        // 微信：Documents\WeChat Files\<账号>\{Cache,Temp,FileStorage\Temp}
        var wechat = Path.Combine(docs, "WeChat Files");
        // Every subfolder of the account root is treated as an account. Up to three cache folders
        // per account are listed, each as a whole directory. One try block covers all accounts, so
        // an enumeration error stops the remaining accounts.
        if (Directory.Exists(wechat))
        {
            try
            {
                foreach (var acct in Directory.EnumerateDirectories(wechat))
                {
                    var acctName = new DirectoryInfo(acct).Name;
                    list.AddIfNotNull(DirItem(Path.Combine(acct, "Cache"), "微信 · " + acctName + " · Cache"));
                    list.AddIfNotNull(DirItem(Path.Combine(acct, "Temp"), "微信 · " + acctName + " · Temp"));
                    list.AddIfNotNull(DirItem(Path.Combine(acct, "FileStorage", "Temp"), "微信 · " + acctName + " · FileStorage\\Temp"));
                }
            }
            catch { }
        }

        // 企业微信
        var work = Path.Combine(docs, "WXWork");
        // Same pattern as above, with two cache folders per account.
        if (Directory.Exists(work))
        {
            try
            {
                foreach (var acct in Directory.EnumerateDirectories(work))
                {
                    var acctName = new DirectoryInfo(acct).Name;
                    list.AddIfNotNull(DirItem(Path.Combine(acct, "Cache"), "企业微信 · " + acctName + " · Cache"));
                    list.AddIfNotNull(DirItem(Path.Combine(acct, "Temp"), "企业微信 · " + acctName + " · Temp"));
                }
            }
            catch { }
        }

        // QQ: Documents\Tencent Files\<QQ号>\{Cache,Temp}
        var qq = Path.Combine(docs, "Tencent Files");
        // Same pattern again, with two cache folders per account.
        if (Directory.Exists(qq))
        {
            try
            {
                foreach (var acct in Directory.EnumerateDirectories(qq))
                {
                    var acctName = new DirectoryInfo(acct).Name;
                    list.AddIfNotNull(DirItem(Path.Combine(acct, "Cache"), "QQ · " + acctName + " · Cache"));
                    list.AddIfNotNull(DirItem(Path.Combine(acct, "Temp"), "QQ · " + acctName + " · Temp"));
                }
            }
            catch { }
        }

        return list;
    }

    /// <summary>
    /// 大文件分析：遍历个人常用目录（深度 ≤ 3），体积 ≥ 100 MB 即列出。
    /// 使用多线程遍历，并按体积排序取前 300。
    /// </summary>
    private static List<ScanItem> ScanBigFiles()
    {
        var roots = new List<string>();
        // Roots are deduplicated by exact string comparison, so a known folder that resolves to
        // the same path twice is walked only once. Empty paths, which GetFolderPath returns for
        // unconfigured folders, and missing folders are dropped.
        void AddRoot(string? p)
        {
            if (string.IsNullOrEmpty(p) || !Directory.Exists(p)) return;
            if (!roots.Contains(p)) roots.Add(p);
        }
        AddRoot(Path.Combine(UserProfile, "Downloads"));
        AddRoot(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        AddRoot(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        AddRoot(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));
        AddRoot(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
        AddRoot(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));

        var bag = new ConcurrentBag<ScanItem>();
        // Roots are walked in parallel, so matches go into a ConcurrentBag, whose order is
        // arbitrary. The final sort puts the largest files first.
        System.Threading.Tasks.Parallel.ForEach(roots, root =>
        {
            foreach (var f in Helpers.EnumerateFilesBounded(root, 3))
            {
                // Each file is read on its own. A file that vanishes or denies access is skipped
                // without stopping the walk of its root.
                try
                {
                    var fi = new FileInfo(f);
                    // Because the check is >=, a file of exactly 104,857,600 bytes qualifies.
                    if (fi.Length >= BigFileThreshold)
                        bag.Add(new ScanItem { Path = f, Name = fi.Name, IsDirectory = false, Size = fi.Length });
                }
                catch { }
            }
        });

        // Sorts by size, largest first, and then keeps the first 300. With 500 matching files,
        // only the 300 largest are returned and the other 200 are dropped without notice.
        return bag.OrderByDescending(i => i.Size).Take(MaxDisplayItems).ToList();
    }
}

/// <summary>
/// Lets scan methods append the optional result of DirItem or FileItem in one call, without a null
/// check at every call site.
/// </summary>
internal static class ScanItemListExtensions
{
    public static void AddIfNotNull(this List<ScanItem> list, ScanItem? item)
    {
        if (item != null) list.Add(item);
    }
}
