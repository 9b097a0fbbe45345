/*
 * Shows a busy overlay with a title, detail text, progress bar and an elapsed-seconds counter
 * driven by a one-second DispatcherTimer. Show, UpdateDetail, SetProgress, SetIndeterminate and
 * Hide re-post themselves to the control's dispatcher when called from another thread, so
 * background work can call them. Calls posted this way run later, in queue order. Show resets the
 * state and starts the timer, and Hide stops it. Clicking cancel disables the button and raises
 * CancelRequested.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DradeLix.Controls;

/// <summary>
/// 全局忙碌/进度覆盖层。盖在主窗口上方吸收交互，并显示一个可选「取消」按钮。
/// 长时操作通过它给用户反馈；需要中断时触发 <see cref="CancelRequested"/>。
/// </summary>
public partial class BusyOverlay : UserControl
{
    private readonly DispatcherTimer _timer;
    private DateTime _start;

    /// <summary>用户点击「取消」时触发；调用方在回调里取消对应的 CancellationToken。</summary>
    public event Action? CancelRequested;

    public BusyOverlay()
    {
        InitializeComponent();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) =>
        {
            // Truncates to whole seconds since Show, so 2.7 s shows 2; Math.Max keeps the count
            // from going negative if the clock moves backwards.
            ElapsedText.Text = $"已用 {Math.Max(0, (int)(DateTime.Now - _start).TotalSeconds)} 秒";
        };
    }

    /// <summary>当前是否处于显示状态。</summary>
    public bool IsShowing => Visibility == Visibility.Visible;

    /// <summary>显示覆盖层；cancellable 为真时显示「取消」按钮。</summary>
    public void Show(string title, string detail = "", bool cancellable = false, bool indeterminate = true)
    {
        if (!Dispatcher.CheckAccess())
        {
            // BeginInvoke does not wait, so Show returns before the overlay is visible.
            Dispatcher.BeginInvoke(new Action(() => Show(title, detail, cancellable, indeterminate)));
            return;
        }
        TitleText.Text = title;
        DetailText.Text = detail;
        DetailText.Visibility = Visibility.Visible;
        Bar.IsIndeterminate = indeterminate;
        // Clears the value so a previous determinate run does not carry over.
        Bar.Value = 0;
        CancelButton.Visibility = cancellable ? Visibility.Visible : Visibility.Collapsed;
        // Re-enables a button that an earlier cancel click disabled.
        CancelButton.IsEnabled = true;
        _start = DateTime.Now;
        ElapsedText.Text = "已用 0 秒";
        Visibility = Visibility.Visible;
        _timer.Start();
    }

    /// <summary>只更新详情文字（不重置计时器与进度条）。</summary>
    public void UpdateDetail(string detail)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(() => UpdateDetail(detail))); return; }
        DetailText.Text = detail;
    }

    /// <summary>切换为确定进度（0-100）。</summary>
    public void SetProgress(int percent)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(() => SetProgress(percent))); return; }
        Bar.IsIndeterminate = false;
        // Out-of-range input is clamped: 150 shows as 100, and -5 shows as 0.
        Bar.Value = Math.Clamp(percent, 0, 100);
    }

    /// <summary>切换回不确定态（用于循环指示）。</summary>
    public void SetIndeterminate()
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(SetIndeterminate)); return; }
        Bar.IsIndeterminate = true;
    }

    public void Hide()
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(Hide)); return; }
        _timer.Stop();
        Visibility = Visibility.Collapsed;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        // Further clicks do nothing until Show or ResetCancelButton re-enables the button, so the
        // event fires once per cancel.
        CancelButton.IsEnabled = false;
        UpdateDetail("正在停止…");
        CancelRequested?.Invoke();
    }

    /// <summary>重新启用「取消」按钮。</summary>
    public void ResetCancelButton() => CancelButton.IsEnabled = true;
}
