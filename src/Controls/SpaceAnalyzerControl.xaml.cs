/*
 * Shows how much space each folder under a directory uses, as a treemap of coloured cards. The
 * user can open subfolders and select a folder to move it to another drive.
 * SpaceAnalyzer.AnalyzeAsync builds a FolderNode tree kept in _root, and _current is the node
 * being drawn. Render lays out _current through TreemapLayout into _rects, which drawing, the
 * index-based public methods and mouse hit-testing all read. _selected feeds UpdateSelectionBar,
 * which asks MigrationRules whether the migrate button may be enabled. Migration checks the rules
 * again with the target, asks for confirmation, runs Migrator.Migrate on a worker thread and
 * appends to MigrateLog.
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
using System.Windows.Input;
using System.Windows.Media;
using DradeLix.Core;
namespace DradeLix.Controls
{
    /// <summary>
    /// treemap 风格的「大文件大盘点」页面。
    ///
    /// • 左键点击卡片：选中该目录 → 底部「迁移到数据盘」按钮可用，点它弹窗选择目标盘并迁移
    /// • 左键双击卡片：进入子目录继续分析（仅影响地图，不触发迁移）
    /// • 「返回上层」按钮：是否有路径可退由 _current 和 _root 决定
    /// </summary>
    public partial class SpaceAnalyzerControl : UserControl
    {
        public SpaceAnalyzerControl()
        {
            InitializeComponent();
            // Layout depends on MapHost's actual size, so every resize redraws. Before the first
            // layout pass Render returns early because the size is still zero.
            MapHost.SizeChanged += (_, _) => Render();
        }

        private FolderNode? _root;
        private FolderNode? _current;
        private TreemapItem? _selected;
        private bool _busy;
        /// <summary>双击进入子目录后，紧随的 MouseUp 要吞掉，不被当成「选中」卡片。</summary>
        private bool _suppressNextUp;
        /// <summary>
        /// Exists only while an analysis runs: it is created at the start and disposed and nulled
        /// in the finally block, so OnAnalyzeCancel does nothing at other times.
        /// </summary>
        private CancellationTokenSource? _analyzeCts;
        /// <summary>
        /// Layout results for _current, rebuilt by every Render. It also keeps rectangles that are
        /// too small to draw, so hit-testing and the index-based methods can still reach them.
        /// </summary>
        private readonly List<TreemapItem> _rects = new();

        public void SelectRect(int index)
        {
            // Before any layout the call is ignored. An index out of range is clamped, so index 10
            // with 4 rectangles selects index 3.
            if (_rects.Count == 0) return;
            index = Math.Clamp(index, 0, _rects.Count - 1);
            _selected = _rects[index];
            Render();
            UpdateSelectionBar();
        }

        public void DrillRect(int index)
        {
            if (_rects.Count == 0) return;
            index = Math.Clamp(index, 0, _rects.Count - 1);
            var node = _rects[index].Node;
            // Only folder-backed items with children can become the current node; anything else
            // leaves the view unchanged.
            if (node == null || !node.HasChildren) return;
            _current = node;
            // The old selection belongs to the previous layout, so it is cleared along with the
            // view change.
            _selected = null;
            Render();
            UpdateSelectionBar();
        }

        /// <summary>
        /// Cards take colours in drawing order and wrap after eight, so a colour follows a card's
        /// position rather than a particular folder.
        /// </summary>
        private static readonly Brush[] Palette = new[]
        {
            new SolidColorBrush(Color.FromRgb(0xE0, 0x7C, 0x3C)),
            new SolidColorBrush(Color.FromRgb(0xD1, 0x9C, 0x42)),
            new SolidColorBrush(Color.FromRgb(0xC0, 0x74, 0x89)),
            new SolidColorBrush(Color.FromRgb(0x8C, 0x7B, 0xBE)),
            new SolidColorBrush(Color.FromRgb(0x5E, 0x88, 0xBC)),
            new SolidColorBrush(Color.FromRgb(0x4E, 0x9C, 0xA6)),
            new SolidColorBrush(Color.FromRgb(0x5F, 0xA1, 0x7A)),
            new SolidColorBrush(Color.FromRgb(0x8A, 0x95, 0xA6)),
        };

        private async void OnAnalyze(object sender, RoutedEventArgs e)
        {
            await AnalyzeCoreAsync(PathBox.Text.Trim());
        }

        public async Task AnalyzePathAsync(string path)
        {
            PathBox.Text = path;
            await AnalyzeCoreAsync(path);
        }

        /// <summary>
        /// The returned task is discarded, so callers cannot wait for the analysis to finish.
        /// </summary>
        public void AnalyzePath(string path) => _ = AnalyzePathAsync(path);

        private async Task AnalyzeCoreAsync(string path)
        {
            // Blocks a second analysis while an analysis or a migration has set _busy.
            if (_busy) return;
            if (!Directory.Exists(path))
            {
                SelectedNameText.Text = "路径不存在，请检查后重试";
                return;
            }

            _busy = true;
            AnalyzeButton.IsEnabled = false;
            // The old map and selection are cleared before the analysis starts, so a stale card
            // cannot be migrated while the new tree is being built.
            MapCanvas.Children.Clear();
            MapHint.Visibility = Visibility.Collapsed;
            _selected = null;
            UpdateSelectionBar();

            _analyzeCts = new CancellationTokenSource();
            // Captured in a local so the progress callback checks this run's token even after the
            // field is nulled in finally.
            var cts = _analyzeCts;
            Busy.ResetCancelButton();
            Busy.Show("正在分析目录结构", "统计各文件夹占用体积…", true, true);
            // Paired with the removal in finally, so repeated analyses never stack several cancel
            // handlers.
            Busy.CancelRequested += OnAnalyzeCancel;

            try
            {
                // Progress<T> is created on the UI thread, so each report is posted back there and
                // may touch the overlay. Reports arriving after cancellation are dropped.
                _root = await SpaceAnalyzer.AnalyzeAsync(path, 3, new Progress<string>(s =>
                {
                    if (cts.IsCancellationRequested) return;
                    Busy.UpdateDetail(s);
                }), cts.Token);
                // Only a successful run replaces the tree and resets the view to its root. On
                // cancel or error, _root and _current keep their earlier values.
                _current = _root;
                Render();
            }
            catch (OperationCanceledException)
            {
                SelectedNameText.Text = "已取消分析";
                SelectedPathText.Text = "";
            }
            catch (Exception ex)
            {
                SelectedNameText.Text = "分析失败：" + ex.Message;
            }
            finally
            {
                Busy.CancelRequested -= OnAnalyzeCancel;
                _analyzeCts?.Dispose();
                _analyzeCts = null;
                // Runs on success, cancel and error alike, so the overlay, the _busy flag and the
                // button are always restored.
                Busy.Hide();
                _busy = false;
                AnalyzeButton.IsEnabled = true;
            }
        }

        /// <summary>遮罩层的取消按钮：取消正在进行的分析。</summary>
        private void OnAnalyzeCancel() => _analyzeCts?.Cancel();

        /// <summary>演示用：循环刷新遮罩层的详情文本。</summary>
        public void ShowDemoOverlay()
        {
            // The overlay is left open; nothing in this method hides it.
            Busy.Show(
                "正在查找重复文件",
                "正在比对文件内容 22686/137733 · immer.d.ts",
                true,
                true);

            var texts = new[]
            {
                "a.d.ts",
                "正在比对文件内容 9/137733 · x",
                "正在比对文件内容 22686/137733 · immer.d.ts",
                "正在比对文件内容 137733/137733 · 一个特别特别长的文件名称用来测试卡片宽度是否会发生变化的例子.svg.bak.tmp"
            };

            int i = 0;
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
            // Ticks every 700 ms and cycles through the four texts. After the 25th tick i becomes
            // 25, which exceeds 24, so the timer stops after about 17.5 seconds.
            timer.Tick += (_, _) =>
            {
                Busy.UpdateDetail(texts[i % texts.Length]);
                if (++i > 24) timer.Stop();
            };
            timer.Start();
        }

        // ============================================================
        // 渲染地图：小矩形省略
        // ============================================================
        private void Render()
        {
            MapCanvas.Children.Clear();
            _rects.Clear();
            // Nothing is drawn before a tree exists or while the host has no size.
            if (_current == null) return;

            double w = MapHost.ActualWidth;
            double h = MapHost.ActualHeight;
            if (w <= 0 || h <= 0) return;

            _rects.AddRange(TreemapLayout.Layout(_current, w, h, 2));

            // A rectangle below 0.4% of the map area is skipped, e.g. under 3,200 px² on an
            // 800×1000 map.
            double mapArea = w * h;
            int colorIdx = 0;

            foreach (var item in _rects)
            {
                // 面积占比过小的矩形不绘制
                if (item.W * item.H / mapArea < 0.004 && item.W > 0 && item.H > 0)
                    continue;

                // colorIdx advances only for drawn cards, so skipped tiny rectangles do not use up
                // palette colours.
                var color = Palette[colorIdx % Palette.Length];
                colorIdx++;

                // Each card is 3 px smaller than its rectangle and offset by 1.5 px, which leaves
                // a 3 px gap between neighbours. Math.Max stops rectangles narrower than 3 px from
                // getting a negative size.
                var border = new Border
                {
                    Width = Math.Max(0, item.W - 3),
                    Height = Math.Max(0, item.H - 3),
                    CornerRadius = new CornerRadius(6),
                    Background = color,
                    Padding = item.W < 70 || item.H < 44 ? new Thickness(5, 3, 5, 3) : new Thickness(10, 7, 10, 7),
                    Cursor = item.Node != null ? Cursors.Hand : Cursors.Arrow,
                    Tag = item,
                };

                // The selected card gets a 2 px border from the Accent resource; every other card
                // gets a 1 px translucent white border.
                if (item == _selected)
                {
                    border.BorderThickness = new Thickness(2);
                    border.BorderBrush = (Brush)FindResource("Accent");
                }
                else
                {
                    border.BorderThickness = new Thickness(1);
                    border.BorderBrush = new SolidColorBrush(Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF));
                }

                var panel = new StackPanel();

                var name = new TextBlock
                {
                    Text = item.Label,
                    FontSize = item.W < 110 ? 10.5 : 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };

                var size = new TextBlock
                {
                    Text = item.SizeText,
                    FontSize = item.W < 110 ? 9.5 : 10.5,
                    Foreground = new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF)),
                    Margin = new Thickness(0, 2, 0, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };

                panel.Children.Add(name);
                panel.Children.Add(size);
                border.Child = panel;
                // Folder-backed cards show their full path in the tooltip. Items without a Node
                // show their label, use the arrow cursor, and cannot be opened or migrated.
                border.ToolTip = item.Node != null
                    ? $"{item.Node.Path}\n{item.SizeText}"
                    : $"{item.Label}\n{item.SizeText}";

                Canvas.SetLeft(border, item.X + 1.5);
                Canvas.SetTop(border, item.Y + 1.5);
                MapCanvas.Children.Add(border);
            }
        }

        // ============================================================
        // 鼠标交互：左键点击选中，双击进入子目录
        // ============================================================
        private TreemapItem? HitTestRect(Point pos)
        {
            // Returns the first rectangle whose bounds contain the point, edges included, so a
            // point on a shared edge goes to the earlier rectangle. The gaps between cards and
            // undrawn tiny rectangles still count as hits.
            return _rects.FirstOrDefault(r =>
                pos.X >= r.X && pos.X <= r.X + r.W &&
                pos.Y >= r.Y && pos.Y <= r.Y + r.H);
        }

        private void MapHost_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Single clicks are left to MouseUp; only the second press of a double-click can enter
            // a folder.
            if (e.ClickCount < 2 || _current == null) return;
            var r = HitTestRect(e.GetPosition(MapCanvas));
            if (r?.Node == null || !r.Node.HasChildren) return;

            // 双击进入子目录（始终只是 drill-down，不触发迁移）
            _suppressNextUp = true;
            _current = r.Node;
            _selected = null;
            Render();
            UpdateSelectionBar();
            // Marks the event handled so nothing further up reacts to the double-click.
            e.Handled = true;
        }

        private void MapHost_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_suppressNextUp)
            {
                // 这一下 MouseUp 属于刚才双击进入子目录的那次点击，吞掉
                _suppressNextUp = false;
                return;
            }
            if (_current == null) return;

            var r = HitTestRect(e.GetPosition(MapCanvas));
            // Clicking where no rectangle is found keeps the current selection.
            if (r == null) return;

            // The first click of a double-click has already selected the card here; entering the
            // folder then clears that selection.
            _selected = r;
            Render();
            UpdateSelectionBar();
        }

        // 悬停只用于 tooltip，不触发当前目录切换。
        private void MapHost_MouseMove(object sender, MouseEventArgs e) { }
        private void MapHost_MouseLeave(object sender, MouseEventArgs e) { }

        // ============================================================
        // 底部「选中目录」栏：信息 + 按规则启用/禁用的「迁移到数据盘」按钮
        // ============================================================
        private void UpdateSelectionBar()
        {
            // Going up is possible whenever the view is below the analysed root.
            UpButton.IsEnabled = _current != null && _root != null && _current != _root;
            OpenButton.IsEnabled = _selected?.Node != null;

            if (_selected?.Node != null)
            {
                // Checked with an empty target; RunMigrate repeats the check with the chosen
                // target.
                var check = MigrationRules.Check(_selected.Node.Path, "", false);
                SelectedNameText.Text = _selected.Node.Name + " · " + _selected.SizeText;
                SelectedPathText.Text = _selected.Node.Path;
                SelectedNameText.Foreground = check.Blocked
                    ? (Brush)FindResource("Danger")
                    : new SolidColorBrush(Color.FromRgb(0xB4, 0x53, 0x09));
                MigrateButton.IsEnabled = !check.Blocked;
                MigrateButton.ToolTip = check.Blocked ? check.Reason : null;
                // Any risk other than Allowed that comes with a reason, Blocked included, replaces
                // the path line with that reason.
                if (check.Risk != MigrationRisk.Allowed && !string.IsNullOrEmpty(check.Reason))
                {
                    // 把风险提示显示在选中条目下方，让用户一眼就看到告警
                    SelectedPathText.Text = check.Reason;
                }
            }
            else
            {
                SelectedNameText.Foreground = (Brush)FindResource("TextSecondary");
                MigrateButton.IsEnabled = false;
                MigrateButton.ToolTip = null;
                // When nothing has been analysed, the texts stay as they are, so an earlier error
                // or cancel message remains visible.
                if (_current != null)
                {
                    SelectedNameText.Text = "当前目录：" + _current.Path +
                        " · 共 " + _current.SizeText;
                    SelectedPathText.Text = "";
                }
            }
        }

        // ============================================================
        // 返回上层 / 打开
        // ============================================================
        private void OnUp(object sender, RoutedEventArgs e)
        {
            if (_current == null || _current == _root) return;
            // The parent is taken from the path string after trimming a trailing backslash, so
            // D:\Data\Cache\ gives D:\Data.
            var parent = Path.GetDirectoryName(_current.Path.TrimEnd('\\'));
            if (string.IsNullOrEmpty(parent)) return;

            // The parent is searched only inside the analysed tree; if it is not found, the view
            // stays where it is.
            var node = FindNode(_root, parent);
            if (node != null)
            {
                _current = node;
                _selected = null;
                Render();
                UpdateSelectionBar();
            }
        }

        /// <summary>
        /// Depth-first search from the given node. Paths are compared case-insensitively and ignore
        /// trailing backslashes on both sides. Returns the first match in pre-order, or null.
        /// </summary>
        private FolderNode? FindNode(FolderNode node, string path)
        {
            if (string.Equals(node.Path.TrimEnd('\\'), path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                return node;
            foreach (var child in node.Children)
            {
                var found = FindNode(child, path);
                if (found != null) return found;
            }
            return null;
        }

        private void OnOpen(object sender, RoutedEventArgs e)
        {
            if (_selected?.Node == null) return;
            // The path is quoted so spaces survive the command line; any failure to launch
            // Explorer is ignored.
            try { Process.Start("explorer.exe", "\"" + _selected.Node.Path + "\""); } catch { }
        }

        /// <summary>
        /// A blocked folder only gets an explanation dialog. Otherwise MigrateDialog receives the
        /// check, and migration goes ahead only when that dialog returns true with a non-empty
        /// TargetRoot.
        /// </summary>
        private void OnMigrate(object sender, RoutedEventArgs e)
        {
            if (_selected?.Node == null) return;
            var check = MigrationRules.Check(_selected.Node.Path, "", false);
            if (check.Blocked)
            {
                new ConfirmWindow("无法迁移", check.Reason, "知道了", "", false)
                {
                    Owner = Window.GetWindow(this),
                }.ShowDialog();
                return;
            }

            var dlg = new MigrateDialog(_selected.Node.Path, _selected.SizeText, check)
            {
                Owner = Window.GetWindow(this),
            };
            if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.TargetRoot))
            {
                RunMigrate(_selected.Node.Path, dlg.TargetRoot);
            }
        }

        private async void RunMigrate(string sourceDir, string targetRoot)
        {
            // The rules are checked again, this time with the chosen target, because the earlier
            // check had no target.
            var check = MigrationRules.Check(sourceDir, targetRoot, true);
            if (check.Blocked)
            {
                new ConfirmWindow("无法迁移", check.Reason, "知道了", "", false)
                {
                    Owner = Window.GetWindow(this),
                }.ShowDialog();
                return;
            }
            // A Caution reason is appended to the confirmation text after a warning mark.
            string extra = check.Risk == MigrationRisk.Caution && !string.IsNullOrEmpty(check.Reason)
                ? "\n\n⚠ " + check.Reason
                : "";

            // The destination shown is the target root plus the source folder's own name, so
            // C:\Tools\Cache moved to D:\Moved is shown as D:\Moved\Cache.
            if (new ConfirmWindow(
                "确认迁移目录",
                $"将把 {sourceDir} 迁移到 {Path.Combine(targetRoot, new DirectoryInfo(sourceDir).Name)}。{extra}\n\n" +
                "迁移完成后：\n· 原位置会变成目录联接，软件无需修改设置\n· 如迁移后想找回目录，可点「迁移记录」查看",
                "开始迁移", "取消",
                check.Risk == MigrationRisk.Caution)
            {
                Owner = Window.GetWindow(this),
            }.ShowDialog() != true) return;

            // No cancel handler is attached here, unlike the analysis, so the overlay only reports
            // progress.
            _busy = true;
            AnalyzeButton.IsEnabled = false;
            Busy.ResetCancelButton();
            Busy.Show("正在迁移目录", "准备中…", false, true);

            int stepIndex = 0;
            // Each progress report moves the bar to the next fixed step: the 1st report sets 2%,
            // the 2nd 70%, the 3rd 88% and the 4th 96%. Later reports only change the text.
            var stepPercents = new[] { 2, 70, 88, 96 };
            var migrateProgress = new Progress<string>(s =>
            {
                Busy.UpdateDetail(s);
                if (stepIndex < stepPercents.Length)
                    Busy.SetProgress(stepPercents[stepIndex]);
                stepIndex++;
            });

            // The migration runs on the thread pool. Reports go through a Progress created on the
            // UI thread, so stepIndex is only touched there.
            var result = await Task.Run(() => Migrator.Migrate(sourceDir, targetRoot, migrateProgress));
            // Successful and failed attempts are both logged; a fixed placeholder text stands in
            // when NewPath is null.
            MigrateLog.Append(sourceDir, result.NewPath ?? "(未迁移)", result.MovedSize, result.Success, result.Message);

            Busy.Hide();
            _busy = false;
            AnalyzeButton.IsEnabled = true;

            if (result.Success)
            {
                bool open = new ConfirmWindow(
                    "迁移完成",
                    $"已将 {sourceDir} 迁移到：\n{result.NewPath}\n\n已释放 {Helpers.FormatSize(result.MovedSize)} 空间，原位置已自动建立目录联接。",
                    "打开目标位置", "关闭", false)
                {
                    Owner = Window.GetWindow(this),
                }.ShowDialog() == true;
                // 「打开目标位置」：同 OnOpen，在资源管理器中打开新位置
                if (open)
                {
                    try { Process.Start("explorer.exe", "\"" + result.NewPath + "\""); } catch { }
                }
                // The selection is cleared after success, which disables the migrate and open
                // buttons until a card is chosen again.
                _selected = null;
                UpdateSelectionBar();
            }
            else
            {
                new ConfirmWindow("迁移未完成", result.Message + "\n\n原目录未受影响。如提示文件被占用，请关闭相关程序后重试。", "好的", "", false)
                {
                    Owner = Window.GetWindow(this),
                }.ShowDialog();
                UpdateSelectionBar();
            }
        }

        private void OnMigrateLog(object sender, RoutedEventArgs e)
        {
            // Opens the migration history as a modal dialog owned by the host window.
            new MigrateLogDialog { Owner = Window.GetWindow(this) }.ShowDialog();
        }
    }
}
