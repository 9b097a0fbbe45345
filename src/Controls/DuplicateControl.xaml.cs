/*
 * Drives the duplicate-file page. The user picks folders by checkbox, and ScanCoreAsync runs
 * DuplicateFinder.ScanAsync over them and wraps each returned group in a GroupVm. OnClean sends
 * every selected file, including ones not rendered in the list, to Cleaner.Clean on a worker
 * thread and then starts a fresh scan. The _scanning and _cleaning flags keep the two operations
 * apart and feed UpdateUiState, and each operation owns a CancellationTokenSource wired to Busy's
 * CancelRequested. Selection changes from every group flow into UpdateSummary, which
 * SetAllSelection holds back through _bulkUpdating until one final recount.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DradeLix.Core;

namespace DradeLix.Controls
{
    public partial class DuplicateControl : UserControl
    {
        private bool _scanning;
        private bool _cleaning;
        private CancellationTokenSource _cleanCts;
        private CancellationTokenSource _scanCts;
        /// <summary>
        /// A plain List raises no change notifications, so after each fill it is reassigned to
        /// GroupList.ItemsSource, with a null in between, to make the view rebuild.
        /// </summary>
        private readonly List<GroupVm> _groups = new List<GroupVm>();
        /// <summary>
        /// While true, UpdateSummary and UpdateUiState return at once, so a bulk toggle does not
        /// walk every file once per changed file.
        /// </summary>
        private bool _bulkUpdating;

        public DuplicateControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Maps each checked box to a user folder and drops folders that do not exist and repeats,
        /// so an empty result means nothing usable was chosen.
        /// </summary>
        private List<string> SelectedRoots()
        {
            var roots = new List<string>();
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (ChkDownloads.IsChecked == true) Add(Path.Combine(home, "Downloads"));
            if (ChkDesktop.IsChecked == true) Add(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            if (ChkDocuments.IsChecked == true) Add(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
            if (ChkPictures.IsChecked == true) Add(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
            if (ChkVideos.IsChecked == true) Add(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));
            if (ChkMusic.IsChecked == true) Add(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
            return roots;

            void Add(string path)
            {
                if (Directory.Exists(path) && !roots.Contains(path)) roots.Add(path);
            }
        }

        private async void OnScan(object sender, RoutedEventArgs e)
        {
            // Ignored while a scan or clean is in progress.
            if (_scanning || _cleaning) return;
            var roots = SelectedRoots();
            if (roots.Count == 0)
            {
                StatusText.Text = "请至少选择一个扫描范围";
                return;
            }
            await ScanCoreAsync(roots);
        }

        /// <summary>扫描核心，供 UI 扫描与自测共用</summary>
        private async Task ScanCoreAsync(List<string> roots)
        {
            // The flag is set before the first await, so a second request arriving meanwhile is
            // rejected.
            _scanning = true;
            UpdateUiState();
            BusyProgress.Visibility = Visibility.Collapsed;
            Busy.ResetCancelButton();
            Busy.Show("正在查找重复文件", "正在读取文件列表…", true, true);
            // Subscribed here and removed in finally, so the Busy cancel button reaches only this
            // scan's token.
            Busy.CancelRequested += OnScanCancel;

            _scanCts = new CancellationTokenSource();
            // Cleared before scanning, so a cancelled or failed scan leaves the page empty rather
            // than showing stale groups.
            GroupList.ItemsSource = null;
            _groups.Clear();
            try
            {
                var sw = Stopwatch.StartNew();
                var token = _scanCts.Token;
                // Progress<T> created on the UI thread posts reports back to that thread, so the
                // callback can update Busy directly.
                var progress = new Progress<(int done, int total, string name)>(p =>
                {
                    Busy.UpdateDetail("正在比对文件内容 " + p.done + "/" + p.total + " · " + p.name);
                });
                var groups = await DuplicateFinder.ScanAsync(roots, progress, token);
                sw.Stop();

                GroupList.ItemsSource = null;
                _groups.Clear();
                foreach (var g in groups)
                {
                    var vm = new GroupVm(g);
                    // Every group reports into UpdateSummary, which recounts across all groups
                    // rather than just the one that changed.
                    vm.SelectionChanged += UpdateSummary;
                    _groups.Add(vm);
                }
                GroupList.ItemsSource = _groups;
                EmptyHint.Visibility = _groups.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                StatusText.Text = _groups.Count == 0
                    ? "扫描完成，未发现重复文件（用时 " + sw.Elapsed.TotalSeconds.ToString("F1") + " 秒）"
                    : "扫描完成，发现 " + groups.Count + " 组重复 · 用时 " + sw.Elapsed.TotalSeconds.ToString("F1") + " 秒";
                UpdateSummary();
            }
            catch (OperationCanceledException)
            {
                StatusText.Text = "已取消扫描";
            }
            catch (Exception ex)
            {
                StatusText.Text = "扫描失败：" + ex.Message;
            }
            finally
            {
                Busy.CancelRequested -= OnScanCancel;
                // Disposed and nulled so that a later OnScanCancel finds nothing to cancel.
                _scanCts?.Dispose();
                _scanCts = null;
                _scanning = false;
                Busy.Hide();
                UpdateUiState();
            }
        }

        private void OnScanCancel()
        {
            _scanCts?.Cancel();
        }

        /// <summary>自测：执行一次扫描（可选扫描后立即全不选）</summary>
        public async void RunScanSelfTest(string dir, bool thenSelectNone = false)
        {
            // Scans exactly one given folder, skipping the checkboxes and the existence check in
            // SelectedRoots. With thenSelectNone, the timing covers only SetAllSelection,
            // including its closing recount.
            if (_scanning || _cleaning) return;
            await ScanCoreAsync(new List<string> { dir });
            if (thenSelectNone)
            {
                var sw = Stopwatch.StartNew();
                SetAllSelection(false);
                sw.Stop();
                StatusText.Text = StatusText.Text + " · 全不选耗时 " + sw.ElapsedMilliseconds + "ms";
            }
        }

        private async void OnClean(object sender, RoutedEventArgs e)
        {
            if (_cleaning) return;
            // Reads AllFiles rather than the rendered Files, so files past each group's display
            // limit are cleaned too.
            var selectedFiles = _groups.SelectMany(g => g.AllFiles).Where(f => f.Selected).ToList();
            if (selectedFiles.Count == 0) return;

            // Sums the per-file sizes for the confirmation text; for example, three selected 2 MB
            // files give 6 MB.
            long totalSize = selectedFiles.Sum(f => f.FileSize);
            var confirm = new ConfirmWindow("清理重复文件",
                "即将把 " + selectedFiles.Count + " 个重复文件移入回收站，预计释放 "
                + Helpers.FormatSize(totalSize) + " 空间。\n\n每组中修改时间最早的文件将被保留，文件会先进入回收站，如有需要仍可恢复。",
                "开始清理", "取消", true)
            {
                Owner = Window.GetWindow(this)
            };
            // Anything but an explicit OK, including closing the window, abandons the clean.
            if (confirm.ShowDialog() != true) return;

            _cleaning = true;
            UpdateUiState();
            Busy.ResetCancelButton();
            Busy.Show("正在清理重复文件", "共 " + selectedFiles.Count + " 个文件", true, false);
            Busy.SetProgress(0);
            _cleanCts = new CancellationTokenSource();
            Busy.CancelRequested += OnCleanCancel;
            try
            {
                // Converted to the ScanItem shape that Cleaner.Clean takes, marked as plain files
                // to go to the recycle bin.
                var scanItems = selectedFiles.Select(f => new ScanItem
                {
                    Path = f.Path,
                    Name = f.Name,
                    Size = f.FileSize,
                    IsDirectory = false,
                    UseRecycleBin = true
                }).ToList();
                var ctToken = _cleanCts.Token;
                // Reports that arrive after cancellation are dropped, so the bar stops moving once
                // the user cancels.
                var progress = new Progress<CleanProgress>(p =>
                {
                    if (!ctToken.IsCancellationRequested) Busy.SetProgress(p.Percent);
                });
                // Task.Run keeps the file operations off the UI thread. Any exception from Clean,
                // whatever its cause, goes to the catch below and is shown as a dialog.
                var outcome = await Task.Run(() => Cleaner.Clean(scanItems, progress, ctToken));
                string msg = "已成功释放 " + Helpers.FormatSize(outcome.Freed) + " 磁盘空间。";
                // The pending-reboot and failure notes are appended only when their counts are
                // non-zero.
                if (outcome.PendingReboot > 0)
                {
                    msg += "\n\n另有 " + outcome.PendingReboot + " 个文件正被占用，已标记为重启后删除。";
                }
                if (outcome.Failed > 0)
                {
                    msg += "\n\n有 " + outcome.Failed + " 个文件未能清理，可能正被程序占用，可关闭相关程序后重试。";
                }
                // An empty cancel caption turns this into a one-button notice.
                var done = new ConfirmWindow("清理完成", msg, "好的", "", false) { Owner = Window.GetWindow(this) };
                done.ShowDialog();
            }
            catch (Exception ex)
            {
                var err = new ConfirmWindow("清理未完成", "清理过程中出现问题：" + ex.Message + "\n\n可重新扫描后重试。", "知道了", "", false)
                {
                    Owner = Window.GetWindow(this)
                };
                err.ShowDialog();
            }
            finally
            {
                Busy.CancelRequested -= OnCleanCancel;
                _cleanCts?.Dispose();
                _cleanCts = null;
                _cleaning = false;
                Busy.Hide();
                UpdateUiState();
            }
            // Runs after finally has cleared _cleaning, so OnScan's guard passes and the list is
            // rebuilt from disk. If no folders are checked, it only sets the prompt text.
            OnScan(this, new RoutedEventArgs());
        }

        private void OnCleanCancel()
        {
            _cleanCts?.Cancel();
        }

        /// <summary>
        /// Each group is bracketed by BeginBulk/EndBulk so it refreshes once instead of once per
        /// file. _bulkUpdating makes the resulting UpdateSummary callbacks return early, so the
        /// UpdateSummary call at the end does the single real recount.
        /// </summary>
        private void SetAllSelection(bool selected)
        {
            _bulkUpdating = true;
            try
            {
                foreach (var g in _groups)
                {
                    g.BeginBulk();
                    foreach (var f in g.AllFiles) f.Selected = selected;
                    g.EndBulk();
                }
            }
            finally
            {
                _bulkUpdating = false;
            }
            UpdateSummary();
        }

        private void OnSelectAll(object sender, RoutedEventArgs e)
        {
            SetAllSelection(true);
        }

        private void OnSelectNone(object sender, RoutedEventArgs e)
        {
            SetAllSelection(false);
        }

        /// <summary>
        /// Makes one pass over every file in every group; for example, selected files of 1 MB and 3
        /// MB show 4 MB to free.
        /// </summary>
        private void UpdateSummary()
        {
            if (_bulkUpdating) return;
            int selCount = 0; long selSize = 0;
            foreach (var g in _groups)
            {
                foreach (var f in g.AllFiles)
                {
                    if (f.Selected) { selCount++; selSize += f.FileSize; }
                }
            }
            SummaryText.Text = _groups.Count == 0
                ? "尚未扫描"
                : "共 " + _groups.Count + " 组重复文件，已选 " + selCount + " 个文件 · 可释放 " + Helpers.FormatSize(selSize);
            UpdateUiState();
        }

        /// <summary>
        /// Clean stays disabled until some file is selected; the search stops at the first selected
        /// file it finds.
        /// </summary>
        private void UpdateUiState()
        {
            if (_bulkUpdating) return;
            ScanButton.IsEnabled = !_scanning && !_cleaning;
            bool hasSel = false;
            foreach (var g in _groups)
            {
                foreach (var f in g.AllFiles) { if (f.Selected) { hasSel = true; break; } }
                if (hasSel) break;
            }
            CleanButton.IsEnabled = !_scanning && !_cleaning && hasSel;
        }
    }
}
