/*
 * Scans three space consumers on drive C on a background thread: the Windows.old folder, the
 * hibernation file and, when elevated, shadow storage. It shows their sizes, then runs a confirmed
 * clean for each item. _detecting blocks overlapping scans, and _hasResult decides whether the
 * button offers a first scan or a rescan across page switches. DetectBasicsAsync puts every row
 * into a busy state, passes DetectCore's record to ApplyDetectResult, and always ends in the
 * rescan state, even after a failure. The hibernation clean rescans afterwards, while the other
 * two cleans update only their own row.
 */
using DradeLix.Core;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DradeLix.Controls;

public partial class AdvancedControl : UserControl
{
    /// <summary>
    /// Snapshot from one scan; WinOldSize is -1 when the folder is missing or its size could not be
    /// read, so an existing folder of size 0 still counts as found.
    /// </summary>
    private sealed record DetectData(long WinOldSize, long HiberSize, long ShadowUsed, bool IsAdmin);

    private bool _detecting;
    private bool _hasResult;

    public AdvancedControl()
    {
        InitializeComponent();
        // 页面级按钮一律默认「开始检测」，是否检测过由 _hasResult 标记，
        // 切走再切回不会把按钮文字重置成「开始检测」。
        ResetToIdle();
    }

    // 切换到本页时的刷新（按钮显示由 _hasResult 决定，避免被重置）
    public void Refresh()
    {
        // A scan in progress owns the button, so switching pages mid-scan leaves it disabled and
        // labelled as busy.
        if (_detecting) return;
        DetectButton.IsEnabled = true;
        DetectButton.Content = _hasResult ? "重新检测" : "开始检测";
        // Only a page that was never scanned is reset; after a scan the last results stay visible.
        if (!_hasResult) ResetToIdle();
    }

    // 供外部触发一次完整检测
    public void TriggerDetect() => OnDetect(this, new RoutedEventArgs());

    /// <summary>
    /// Idle layout with all three clean buttons disabled until a scan result enables them.
    /// </summary>
    private void ResetToIdle()
    {
        DetectButton.IsEnabled = true;
        DetectButton.Content = "开始检测";
        DetectHintText.Text = "尚未检测，点击右侧按钮开始扫描高级清理项";
        DetectHintText.Foreground = (Brush)FindResource("TextSecondary");
        WinOldStatusText.Text = "尚未检测";
        HiberStatusText.Text = "尚未检测";
        ShadowStatusText.Text = "尚未检测";
        Brush dim = (Brush)FindResource("TextMuted");
        WinOldStatusText.Foreground = dim;
        HiberStatusText.Foreground = dim;
        ShadowStatusText.Foreground = dim;
        WinOldButton.IsEnabled = false;
        HiberButton.IsEnabled = false;
        ShadowButton.IsEnabled = false;
    }

    private async void OnDetect(object sender, RoutedEventArgs e)
    {
        await DetectBasicsAsync();
    }

    // 扫描转后台线程，结果回到主线程更新 UI。
    // 先把文字状态设成「正在检测」并清空旧结果（不阻塞）；
    // 仅在扫描耗时超过 400 ms 时才显示遮罩。
    private async Task DetectBasicsAsync()
    {
        // Guard shared with Refresh; a second click during a scan returns at once instead of
        // queueing another scan.
        if (_detecting) return;
        _detecting = true;
        try
        {
            // 立即给出反馈（忙态）
            DetectButton.IsEnabled = false;
            DetectButton.Content = "检测中…";
            DetectHintText.Text = "正在检测…";
            WinOldStatusText.Text = "正在检测…";
            HiberStatusText.Text = "正在检测…";
            ShadowStatusText.Text = "正在检测…";
            Brush secondary = (Brush)FindResource("TextSecondary");
            WinOldStatusText.Foreground = secondary;
            HiberStatusText.Foreground = secondary;
            ShadowStatusText.Foreground = secondary;
            WinOldButton.IsEnabled = false;
            HiberButton.IsEnabled = false;
            ShadowButton.IsEnabled = false;

            var sw = Stopwatch.StartNew();
            // 扫描本身走后台线程
            Task<DetectData> work = Task.Run(() => DetectCore());

            // 仅当扫描确实耗时超过 400 ms 时才显示遮罩
            var done = await Task.WhenAny(work, Task.Delay(400));
            // A scan finishing in 150 ms beats the 400 ms delay and no overlay appears; a scan
            // taking 2 s shows the overlay after 400 ms.
            if (done != work)
                Busy.Show("正在检测高级清理项", "Windows.old / 休眠文件 / 系统还原点",
                          cancellable: false, indeterminate: true);

            // Awaiting the task again rethrows any exception from the scan into the catch below.
            var data = await work;
            sw.Stop();
            Busy.Hide();
            ApplyDetectResult(data, sw.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            Busy.Hide();
            DetectHintText.Text = "检测失败：" + ex.Message;
            WinOldStatusText.Text = "检测失败";
            HiberStatusText.Text = "检测失败";
            ShadowStatusText.Text = "检测失败";
        }
        finally
        {
            // Runs after a failure too, so a failed scan also counts as a result and the button
            // offers a rescan.
            _detecting = false;
            _hasResult = true;
            DetectButton.IsEnabled = true;
            DetectButton.Content = "重新检测";
        }
    }

    private static DetectData DetectCore()
    {
        // Each probe has its own catch, so one failure leaves only its own default (-1 or 0) and
        // the other probes still report.
        long winOld = -1, hiber = 0, shadow = 0;
        try { if (Directory.Exists(@"C:\Windows.old")) winOld = Helpers.DirSize(@"C:\Windows.old"); } catch { }
        try { var fi = new FileInfo(@"C:\hiberfil.sys"); if (fi.Exists) hiber = fi.Length; } catch { }
        bool admin = AppState.IsAdmin;
        // Shadow storage is queried only when elevated; otherwise shadow stays 0 and the false
        // IsAdmin flag selects the warning row.
        if (admin) { try { shadow = AdvancedOps.GetShadowStorageUsed().Used; } catch { } }
        return new DetectData(winOld, hiber, shadow, admin);
    }

    private void ApplyDetectResult(DetectData d, long elapsedMs)
    {
        Brush accent = (Brush)FindResource("Accent");
        Brush dim = (Brush)FindResource("TextMuted");

        // Uses >= 0 rather than > 0, so an existing but empty Windows.old folder still enables its
        // clean button.
        if (d.WinOldSize >= 0)
        {
            WinOldStatusText.Text = $"检测到 {Helpers.FormatSize(d.WinOldSize)}，可清理";
            WinOldStatusText.Foreground = accent;
            WinOldButton.IsEnabled = true;
        }
        else
        {
            WinOldStatusText.Text = "未检测到 Windows.old（正常）";
            WinOldStatusText.Foreground = dim;
            WinOldButton.IsEnabled = false;
        }

        if (d.HiberSize > 0)
        {
            HiberStatusText.Text = $"休眠文件占用 {Helpers.FormatSize(d.HiberSize)}";
            HiberStatusText.Foreground = accent;
            HiberButton.IsEnabled = true;
        }
        else
        {
            HiberStatusText.Text = "休眠功能未开启（无休眠文件）";
            HiberStatusText.Foreground = dim;
            HiberButton.IsEnabled = false;
        }

        // Without admin rights the size is unknown, so deletion is still offered instead of being
        // disabled.
        if (!d.IsAdmin)
        {
            ShadowStatusText.Text = "需要管理员权限才能查询，可尝试删除";
            ShadowStatusText.Foreground = (Brush)FindResource("WarningText");
            ShadowButton.IsEnabled = true;
        }
        else if (d.ShadowUsed > 0)
        {
            ShadowStatusText.Text = $"系统保护占用 {Helpers.FormatSize(d.ShadowUsed)}";
            ShadowStatusText.Foreground = accent;
            ShadowButton.IsEnabled = true;
        }
        else
        {
            ShadowStatusText.Text = "未检测到还原点存储（无占用）";
            ShadowStatusText.Foreground = dim;
            ShadowButton.IsEnabled = false;
        }

        DetectHintText.Text = $"检测完成（用时 {elapsedMs} 毫秒）：显示「未检测到」的项目当前无需清理";
        DetectHintText.Foreground = (Brush)FindResource("TextSecondary");
    }

    private async void OnCleanWinOld(object sender, RoutedEventArgs e)
    {
        var dlg = new ConfirmWindow("清理 Windows.old", "此操作将删除 C:\\Windows.old 中的全部内容，删除后无法回退到以前的 Windows 版本。\n\n建议确认新系统使用正常后再执行，是否继续？", "永久删除", "取消", true) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;

        // 文件多时可能要几分钟，必须用不确定进度条 + 旋转指示符
        Busy.Show("正在清理 Windows.old", "文件较多时可能需要几分钟，请勿关闭程序…",
                  cancellable: false, indeterminate: true);
        WinOldStatusText.Text = "正在清理…";
        // Runs on the thread pool so the window stays responsive; the Failed count in the result
        // selects the message below.
        var res = await Task.Run(() => Cleaner.RecyclePath(@"C:\Windows.old"));
        Busy.Hide();

        WinOldStatusText.Text = res.Failed == 0 ? $"已清理，释放 {Helpers.FormatSize(res.Freed)}" : "部分文件清理失败（可能需要管理员权限）";
        // Disabled after either outcome; only a new scan enables it again.
        WinOldButton.IsEnabled = false;
        if (res.Failed > 0)
        {
            var tip = new ConfirmWindow("清理结果", $"已释放 {Helpers.FormatSize(res.Freed)}，有 {res.Failed} 个文件无法删除。\n\n可点击左下角「以管理员身份重启」后重试。", "好的", "", false) { Owner = Window.GetWindow(this) };
            tip.ShowDialog();
        }
    }

    private async void OnDisableHibernation(object sender, RoutedEventArgs e)
    {
        var dlg = new ConfirmWindow("关闭休眠功能", "关闭休眠后将删除 C:\\hiberfil.sys，可释放数 GB 空间。\n\n注意：关闭后「快速启动」功能将不可用，但不影响正常开关机。是否继续？", "关闭并释放", "取消", true) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;
        // powercfg 非交互，转后台线程；UAC 弹窗由系统完成，先显示忙态
        Busy.Show("正在关闭休眠功能", "正在执行 powercfg（可能弹出 UAC 授权窗口）…",
                  cancellable: false, indeterminate: true);
        HiberStatusText.Text = "正在执行（可能弹出 UAC 授权窗口）…";

        await Task.Run(() => AdvancedOps.RunElevated(
            Path.Combine(Environment.SystemDirectory, "powercfg.exe"), "/hibernate off"));
        // Short pause after the command returns, before the rescan reads hiberfil.sys again.
        await Task.Delay(500);
        Busy.Hide();
        // A full rescan refreshes every row, so the hibernation row shows whether the file is now
        // gone.
        await DetectBasicsAsync();
    }

    private async void OnDeleteShadows(object sender, RoutedEventArgs e)
    {
        var dlg = new ConfirmWindow("删除所有系统还原点", "此操作将删除 C 盘的全部系统还原点和卷影副本，释放其占用的空间。\n\n注意：此后系统出现问题时，将无法通过还原点恢复到之前的状态，此操作不可恢复。是否继续？", "全部删除", "取消", true) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;
        // vssadmin 非交互，转后台线程；UAC 弹窗由系统完成，先显示忙态
        Busy.Show("正在删除系统还原点", "正在执行 vssadmin（可能弹出 UAC 授权窗口）…",
                  cancellable: false, indeterminate: true);
        ShadowStatusText.Text = "正在执行（可能弹出 UAC 授权窗口）…";

        int rc = await Task.Run(() => AdvancedOps.RunElevated(
            Path.Combine(Environment.SystemDirectory, "vssadmin.exe"),
            "delete shadows /for=c: /all /quiet"));
        await Task.Delay(500);
        Busy.Hide();

        // Exit code 0 is treated as success, and any other code gets the milder in-use message.
        ShadowStatusText.Text = rc == 0 ? "已删除全部还原点" : "执行结束（部分还原点可能正在使用）";
        ShadowButton.IsEnabled = false;
    }
}
