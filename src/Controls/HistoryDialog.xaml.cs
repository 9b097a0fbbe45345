/*
 * Shows the saved clean history next to the running totals kept in settings, and lets the user
 * wipe the history after confirming. Reload fills the summary first, then shows either the empty
 * placeholder or the bound list. OnClear calls Reload again so the view matches the emptied store.
 */
using System.Windows;
using System.Windows.Controls;
using DradeLix.Core;

namespace DradeLix.Controls;

public partial class HistoryDialog : Window
{
    public HistoryDialog()
    {
        InitializeComponent();
        Reload();
    }

    private void Reload()
    {
        var list = CleanHistory.Load();

        // 顶部统计（累计）
        var s = SettingsStore.Current;
        // Totals come from SettingsStore, not from the history list, so clearing the list leaves
        // them unchanged.
        TotalFreedText.Text = Helpers.FormatSize(s.TotalFreed);
        TotalCountText.Text = s.CleanCount.ToString();
        // A null LastClean shows a dash instead of a time.
        LastTimeText.Text = s.LastClean?.ToString("MM-dd HH:mm") ?? "—";

        if (list.Count == 0)
        {
            EmptyText.Visibility = Visibility.Visible;
            HistoryList.Visibility = Visibility.Collapsed;
            ClearButton.IsEnabled = false;
            return;
        }

        EmptyText.Visibility = Visibility.Collapsed;
        HistoryList.Visibility = Visibility.Visible;
        HistoryList.ItemsSource = list;
    }

    private void OnClear(object sender, RoutedEventArgs e)
    {
        var dlg = new ConfirmWindow("清空清理记录", "将删除全部清理历史记录（不影响累计统计）。是否继续？",
            "清空", "取消", danger: true) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        // Clear happens only after the confirm dialog returns true; cancel or close leaves the
        // history untouched.
        CleanHistory.Clear();
        Reload();
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
