/*
 * Runs a disk-cleanup page: it draws drive C's usage as a ring, scans through Scanner.ScanAsync,
 * turns each non-empty category result into a CategoryVm in _cats, and deletes the chosen items
 * with Cleaner.Clean on a worker thread. Scanning and cleaning share the _scanning and _cleaning
 * flags, so only one can run at a time, and UpdateUiState reads both flags to set the two buttons.
 * Category choices are saved to SettingsStore on every change. A finished clean adds a history
 * record, adds to the saved totals, redraws the ring and rescans.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using DradeLix.Core;

namespace DradeLix.Controls
{
    public partial class CleanControl : UserControl
    {
        /// <summary>
        /// Set as the list's ItemsSource in the constructor, so Clear and Add on it change the
        /// visible list; it is rebuilt on every scan.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<CategoryVm> _cats
            = new System.Collections.ObjectModel.ObservableCollection<CategoryVm>();
        private bool _scanning;
        private bool _cleaning;
        /// <summary>
        /// Exists only while a clean runs; a second press of the clean button cancels through it,
        /// and the clean's finally block disposes and nulls it.
        /// </summary>
        private CancellationTokenSource? _cts;

        public CleanControl()
        {
            InitializeComponent();
            CategoryList.ItemsSource = _cats;
            Loaded += OnLoaded;
            // The label shows the count only for a non-empty whitelist; OnWhitelist recomputes it
            // after its dialog closes.
            int wl = SettingsStore.Current.Whitelist.Count;
            if (wl > 0) WhitelistButton.Content = $"白名单 ({wl})";
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            UpdateDriveInfo();
            UpdateActionBar();
        }

        // ---------------- 磁盘信息环 ----------------
        private void UpdateDriveInfo()
        {
            try
            {
                // Only drive C is measured. A drive that is not ready leaves the ring and text
                // unchanged, and any exception is swallowed so that a failed read never breaks
                // loading.
                var drive = new System.IO.DriveInfo("C");
                if (!drive.IsReady) return;
                double total = drive.TotalSize;
                double free = drive.AvailableFreeSpace;
                double used = total - free;
                // Example: total 500 GB and free 125 GB give used 375 GB and a ratio of 0.75,
                // shown as 75% through the P0 format and drawn as a three-quarter arc.
                double usedRatio = total > 0 ? used / total : 0;

                DriveDetailText.Text = $"总容量 {Helpers.FormatSize((long)total)} · 已用 {usedRatio:P0}";
                DrawRing(usedRatio, free);
            }
            catch { }
        }

        /// <summary>
        /// Clears the canvas first, so repeated calls never stack shapes. The centre is (75,75),
        /// and each ellipse is placed by subtracting half its width from the centre.
        /// </summary>
        private void DrawRing(double usedRatio, double free)
        {
            RingCanvas.Children.Clear();
            double cx = 75, cy = 75;

            // 外层装饰
            var outer = new Ellipse { Width = 138, Height = 138, Fill = Brushes.White };
            Canvas.SetLeft(outer, cx - 69); Canvas.SetTop(outer, cy - 69);
            RingCanvas.Children.Add(outer);

            // 底环
            var track = new Ellipse { Width = 128, Height = 128, Stroke = (Brush)FindResource("RingTrack"), StrokeThickness = 10 };
            Canvas.SetLeft(track, cx - 64); Canvas.SetTop(track, cy - 64);
            RingCanvas.Children.Add(track);

            // A ratio at or above 0.999 is drawn as a whole ellipse, because an arc whose start
            // and end points meet would not render a full circle; at or below 0.001 no arc is
            // drawn at all.
            if (usedRatio >= 0.999)
            {
                var full = new Ellipse { Width = 128, Height = 128, Stroke = (Brush)FindResource("RingGradient"), StrokeThickness = 10 };
                Canvas.SetLeft(full, cx - 64); Canvas.SetTop(full, cy - 64);
                RingCanvas.Children.Add(full);
            }
            else if (usedRatio > 0.001)
            {
                // The angle starts at -π/2, the top of the ring, and sweeps clockwise by 2π·ratio
                // on radius 64. Example: a ratio of 0.25 gives an end angle of 0, so p2 is
                // (139,75) on the right side.
                double start = -Math.PI / 2;
                double end = start + 2 * Math.PI * usedRatio;
                var p1 = new Point(cx + 64 * Math.Cos(start), cy + 64 * Math.Sin(start));
                var p2 = new Point(cx + 64 * Math.Cos(end), cy + 64 * Math.Sin(end));
                var fig = new PathFigure { StartPoint = p1, IsClosed = false };
                // The large-arc flag is set when the ratio exceeds 0.5; otherwise ArcSegment would
                // take the shorter of the two possible arcs between p1 and p2.
                fig.Segments.Add(new ArcSegment(p2, new Size(64, 64), 0,
                    usedRatio > 0.5, SweepDirection.Clockwise, true));
                var geo = new PathGeometry();
                geo.Figures.Add(fig);
                geo.Freeze();
                var arc = new Path
                {
                    Data = geo,
                    Stroke = (Brush)FindResource("RingGradient"),
                    StrokeThickness = 10,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    Effect = new DropShadowEffect
                    {
                        BlurRadius = 7, ShadowDepth = 0, Opacity = 0.22,
                        Color = Color.FromRgb(0xEE, 0x60, 0x11)
                    }
                };
                RingCanvas.Children.Add(arc);
            }

            // The centre of the ring shows free space, while the arc shows used space.
            var (num, unit) = Helpers.SplitSize((long)free);
            RingNumberText.Text = num;
            RingUnitText.Text = unit;
        }

        // ---------------- 扫描 ----------------
        private async void OnScan(object? sender, RoutedEventArgs e)
        {
            // This is an async void handler, so this catch keeps any exception from escaping to
            // the dispatcher.
            try { await ScanCoreAsync(); }
            catch (Exception ex)
            {
                ScanSummaryText.Text = "扫描失败：" + ex.Message;
                StatusText.Text = "";
            }
        }

        private async Task ScanCoreAsync()
        {
            // Returns quietly while a scan or clean runs. The flag is set before the first await,
            // so a second click during a scan is ignored.
            if (_scanning || _cleaning) return;
            _scanning = true;
            UpdateUiState();
            InitialHint.Visibility = Visibility.Collapsed;
            EmptyHint.Visibility = Visibility.Collapsed;
            BusyProgress.Visibility = Visibility.Visible;
            BusyProgress.Value = 0;
            StatusText.Text = "正在扫描…";

            int done = 0;
            var sw = Stopwatch.StartNew();
            try
            {
                // A Progress created on the UI thread posts its callbacks back to that thread, so
                // done and the controls are only touched there. Each report counts one category;
                // for example, 3 of 12 categories gives 25.
                var progress = new Progress<string>(name =>
                {
                    done++;
                    BusyProgress.Value = done * 100.0 / Scanner.Categories.Length;
                    StatusText.Text = "正在扫描：" + name + " …";
                });
                var results = await Scanner.ScanAsync(progress);
                sw.Stop();
                // The raw results are stored here, including the empty categories that are
                // filtered out below.
                AppState.LastScan = results;

                _cats.Clear();
                foreach (var r in results)
                {
                    // Categories with neither items nor size are not shown.
                    if (r.Count == 0 && r.TotalSize == 0) continue;
                    var vm = new CategoryVm(r);
                    // A saved choice for this key overrides the view model's default; keys with no
                    // saved entry keep the default.
                    if (SettingsStore.Current.CategoryEnabled.TryGetValue(r.Def.Key, out var en))
                        vm.IsSelected = en;
                    // Any change writes the state of every visible category, not only the changed
                    // one, and saves the settings file each time.
                    vm.SelectionChanged += () =>
                    {
                        UpdateActionBar();
                        foreach (var c in _cats)
                            SettingsStore.Current.CategoryEnabled[c.Result.Def.Key] = c.IsSelected;
                        SettingsStore.Save();
                    };
                    _cats.Add(vm);
                }

                long free = results.Sum(r => r.TotalSize);
                int count = results.Sum(r => r.Count);
                ScanSummaryText.Text = $"本次扫描发现 {count} 个可清理项目，共 {Helpers.FormatSize(free)} · 用时 {sw.Elapsed.TotalSeconds:F1} 秒";
                StatFreeText.Text = Helpers.FormatSize(free);
                StatCountText.Text = count.ToString();
                StatTimeText.Text = $"{sw.Elapsed.TotalSeconds:F1} s";

                // The empty hint appears only when the scan found nothing to show.
                EmptyHint.Visibility = _cats.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                if (_cats.Count > 0) InitialHint.Visibility = Visibility.Collapsed;
                StatusText.Text = "";
            }
            catch (Exception ex)
            {
                ScanSummaryText.Text = "扫描失败：" + ex.Message;
                StatusText.Text = "";
            }
            finally
            {
                // Clearing the flag in finally restores the buttons even after a failed scan.
                _scanning = false;
                BusyProgress.Visibility = Visibility.Collapsed;
                UpdateUiState();
                UpdateActionBar();
            }
        }

        // ---------------- 清理 ----------------
        private async void OnClean(object? sender, RoutedEventArgs e)
        {
            // 清理进行中再按 = 停止
            if (_cleaning) { _cts?.Cancel(); StatusText.Text = "正在停止…"; return; }

            // Only items whose own Selected flag is set, inside selected categories, are cleaned.
            // A selected category with no selected items adds nothing, and an empty list returns
            // before any dialog appears.
            var items = _cats.Where(c => c.IsSelected)
                             .SelectMany(c => c.Result.Items).Where(i => i.Selected).ToList();
            if (items.Count == 0) return;

            long freeable = items.Sum(i => i.Size);
            // Items of 1 GiB (Cleaner.RecycleLimit) or more are counted apart from the recycle-bin
            // count, and the dialog warns that they are deleted outright. Items whose own kind is
            // RecycleBin are left out, since they are already in the bin.
            int recycle = items.Count(i => i.UseRecycleBin && i.Kind != ItemKind.RecycleBin && i.Size < Cleaner.RecycleLimit);
            // Counted regardless of UseRecycleBin or kind, so an item can be counted both here and
            // as a cache deletion.
            int bigFiles = items.Count(i => i.Size >= Cleaner.RecycleLimit);
            string extra = recycle > 0
                ? $"\n\n其中 {recycle} 项会移入回收站（可恢复），其余缓存类将直接删除（系统会自动重建）。"
                : "\n\n所选均为系统缓存，将直接删除（系统会自动重建，不影响使用）。";
            if (bigFiles > 0)
                extra += $"\n\n{bigFiles} 个超过 1 GB 的大文件将直接删除（不复制进回收站），此操作不可恢复。";

            // Any dialog result other than true, whether cancel or closing the window, returns
            // before any state changes.
            if (new ConfirmWindow("确认清理",
                    $"即将清理 {items.Count} 个项目，预计释放 {Helpers.FormatSize(freeable)} 空间。{extra}",
                    "开始清理", "取消", true) { Owner = Window.GetWindow(this) }.ShowDialog() != true)
                return;

            // The flag is set before the worker starts. UpdateUiState then turns the button into a
            // stop button, and the next press takes the cancel branch.
            _cleaning = true;
            _cts = new CancellationTokenSource();
            UpdateUiState();
            BusyProgress.Visibility = Visibility.Visible;
            BusyProgress.Value = 0;
            StatusText.Text = "正在清理…";

            try
            {
                // The token is copied to a local so that the progress callback and the closing
                // message still read it after the finally block nulls _cts.
                var ct = _cts.Token;
                var cleanProgress = new Progress<CleanProgress>(p =>
                {
                    BusyProgress.Value = p.Percent;
                    StatusText.Text = ct.IsCancellationRequested
                        ? "正在停止…" : $"正在清理… {p.Done}/{p.Total}";
                });
                // Cleaner.Clean runs on the thread pool so the UI stays responsive. When it
                // returns after a requested cancellation, the run is reported as stopped, along
                // with whatever was freed.
                var outcome = await Task.Run(() => Cleaner.Clean(items, cleanProgress, ct));
                BusyProgress.Value = 100;

                // 记录历史
                string cats = string.Join("、", _cats.Where(c => c.IsSelected).Select(c => c.Result.Def.Name));
                CleanHistory.Append(new CleanRecord
                {
                    Time = DateTime.Now,
                    Freed = outcome.Freed,
                    ItemCount = items.Count,
                    Failed = outcome.Failed,
                    PendingReboot = outcome.PendingReboot,
                    Categories = cats
                });
                // 累加统计
                SettingsStore.Current.TotalFreed += outcome.Freed;
                SettingsStore.Current.CleanCount++;
                SettingsStore.Current.LastClean = DateTime.Now;
                SettingsStore.Save();

                string msg = ct.IsCancellationRequested
                    ? "已停止清理，本次已释放 " + Helpers.FormatSize(outcome.Freed) + " 空间。"
                    : "已成功释放 " + Helpers.FormatSize(outcome.Freed) + " 磁盘空间。";
                if (outcome.PendingReboot > 0)
                    msg += $"\n\n另有 {outcome.PendingReboot} 个文件正被程序占用，已标记为重启后自动删除（约 {Helpers.FormatSize(outcome.PendingRebootBytes)}）。";
                if (outcome.Failed > 0)
                    msg += $"\n\n有 {outcome.Failed} 个项目未能清理，可能正被程序占用或需要管理员权限，可关闭相关程序后重试。";
                new ConfirmWindow(ct.IsCancellationRequested ? "已停止清理" : "清理完成", msg, "好的", "", false)
                { Owner = Window.GetWindow(this) }.ShowDialog();
            }
            catch (Exception ex)
            {
                new ConfirmWindow("清理未完成", "清理过程中出现问题：" + ex.Message + "\n\n已清理的部分不受影响，可重新扫描后重试。", "知道了", "", false)
                { Owner = Window.GetWindow(this) }.ShowDialog();
            }
            finally
            {
                // Resets the state whether the clean succeeded, failed or was stopped.
                _cleaning = false;
                _cts?.Dispose();
                _cts = null;
                BusyProgress.Visibility = Visibility.Collapsed;
                StatusText.Text = "";
                UpdateUiState();
            }

            // 重新统计空间并重新扫描
            try
            {
                // Runs even after a failed clean: the ring is redrawn and a fresh scan rebuilds
                // the list. Errors here are ignored.
                UpdateDriveInfo();
                await ScanCoreAsync();
            }
            catch { }
        }

        // ---------------- 白名单 ----------------
        private void OnWhitelist(object? sender, RoutedEventArgs e)
        {
            // The dialog is modal; the button label is read again from the settings once it
            // closes.
            new WhitelistDialog { Owner = Window.GetWindow(this) }.ShowDialog();
            WhitelistButton.Content = SettingsStore.Current.Whitelist.Count > 0
                ? $"白名单 ({SettingsStore.Current.Whitelist.Count})" : "白名单";
        }

        // ---------------- 清理历史 ----------------
        private void OnHistory(object? sender, RoutedEventArgs e)
        {
            new HistoryDialog { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        /// <summary>
        /// 自检：在 D 盘造一批临时文件后直接走真实的 Cleaner.Clean 清理流水线，
        /// 用于验证多线程清理时是否会卡死 UI 或出现永久删除失败。
        /// </summary>
        public async void RunCleanSelfTest()
        {
            // A fixed folder; any existing contents are removed first so each run starts from the
            // same 60 files.
            const string dir = @"D:\C\dradelix\_selftest_ct";
            try
            {
                if (System.IO.Directory.Exists(dir)) Helpers.SafeDeleteTree(dir);
                System.IO.Directory.CreateDirectory(dir);
                // 60 files of 4096 bytes each, so a full run should free 245,760 bytes.
                for (int i = 0; i < 60; i++)
                    System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir, $"t{i}.tmp"),
                        new byte[4096]);
            }
            catch (Exception ex) { StatusText.Text = "自检异常：" + ex.Message; return; }

            var items = new List<ScanItem>();
            // Items are built directly, without the scan or category selection, and with
            // UseRecycleBin false so they are deleted outright.
            foreach (var f in System.IO.Directory.EnumerateFiles(dir))
                items.Add(new ScanItem
                {
                    Path = f, Name = System.IO.Path.GetFileName(f),
                    Size = new System.IO.FileInfo(f).Length,
                    IsDirectory = false, UseRecycleBin = false
                });

            BusyProgress.Visibility = Visibility.Visible;
            BusyProgress.Value = 0;
            StatusText.Text = "自检：正在清理…";

            var progress = new Progress<CleanProgress>(p =>
            {
                BusyProgress.Value = p.Percent;
                StatusText.Text = $"自检清理… {p.Done}/{p.Total}";
            });
            try
            {
                var sw = Stopwatch.StartNew();
                // Passes the default token, so the self-test cannot be stopped from the clean
                // button.
                var outcome = await Task.Run(() => Cleaner.Clean(items, progress, default));
                sw.Stop();
                BusyProgress.Visibility = Visibility.Collapsed;
                StatusText.Text = $"自检完成：{items.Count} 项 / 释放 {Helpers.FormatSize(outcome.Freed)} / " +
                                  $"失败 {outcome.Failed} / 耗时 {sw.ElapsedMilliseconds}ms";
            }
            catch (Exception ex)
            {
                BusyProgress.Visibility = Visibility.Collapsed;
                StatusText.Text = "自检异常：" + ex.Message;
            }
            finally
            {
                // Removes the folder whether the clean succeeded or threw; errors here are
                // ignored.
                try { Helpers.SafeDeleteTree(dir); } catch { }
            }
        }

        // ---------------- 选择分类 ----------------
        private void OnSelectAll(object? sender, RoutedEventArgs e)
        {
            foreach (var c in _cats) c.IsSelected = true;
            // Called explicitly after the loop so the summary and buttons reflect the new
            // selection.
            UpdateActionBar();
        }
        private void OnSelectNone(object? sender, RoutedEventArgs e)
        {
            foreach (var c in _cats) c.IsSelected = false;
            UpdateActionBar();
        }

        private void UpdateActionBar()
        {
            // Uses the same filter as OnClean, so the amount shown here matches what the
            // confirmation dialog will report.
            var sel = _cats.Where(c => c.IsSelected).ToList();
            int totalItems = sel.Sum(c => c.Result.Items.Count(i => i.Selected));
            long free = sel.Sum(c => c.Result.Items.Where(i => i.Selected).Sum(i => i.Size));
            SelectedInfoText.Text = totalItems == 0
                ? "尚未选择清理项"
                : $"已选 {sel.Count} 个分类 · {totalItems} 个文件 · 可释放 {Helpers.FormatSize(free)}";
            UpdateUiState();
        }

        /// <summary>
        /// True only when at least one selected item exists inside a selected category.
        /// </summary>
        private bool HasSelection() =>
            _cats.Any(c => c.IsSelected && c.Result.Items.Any(i => i.Selected));

        /// <summary>
        /// 统一刷新按钮状态：
        /// 扫描中禁用“开始扫描”，清理中把按钮变成“停止清理”，两者不能同时操作。
        /// </summary>
        private void UpdateUiState()
        {
            ScanButton.IsEnabled = !_scanning && !_cleaning;
            ScanButton.Content = _scanning ? "扫描中…" : "开始扫描";
            // Stays enabled while cleaning so the button can act as stop; otherwise it needs no
            // scan running and a selection.
            CleanButton.IsEnabled = _cleaning || (!_scanning && HasSelection());
            CleanButton.Content = _cleaning ? "停止清理" : "立即清理";
            CleanButton.Style = (Style)FindResource(_cleaning ? "GhostButton" : "DangerButton");
        }
    }
}
