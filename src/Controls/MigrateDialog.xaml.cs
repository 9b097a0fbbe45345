/*
 * Lets the user pick a drive to move a folder to. The constructor lists fixed, ready drives other
 * than the source's root, each with its free space. It also shows a caution warning when the
 * pre-check asks for one. OnOk stores the chosen drive's root in TargetRoot and closes with true,
 * so callers should read TargetRoot only after ShowDialog returns true.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DradeLix.Core;

namespace DradeLix.Controls;

public partial class MigrateDialog : Window
{
    private readonly string _sourceDir;

    /// <summary>用户选择的目标盘根目录（确认后有值）。</summary>
    public string TargetRoot { get; private set; } = "";

    public MigrateDialog(string sourceDir, string sizeText, MigrationCheck? preCheck = null)
    {
        InitializeComponent();
        _sourceDir = sourceDir;

        TitleText.Text = "迁移目录到其他盘";
        SourceText.Text = $"将迁移 {sourceDir}（{sizeText}）到：";

        // 预检警告（条件性迁移：谨慎级给提示）
        if (preCheck != null && preCheck.Risk == MigrationRisk.Caution
            && !string.IsNullOrEmpty(preCheck.Reason))
        {
            WarnBar.Visibility = Visibility.Visible;
            WarnText.Text = "⚠ " + preCheck.Reason;
        }

        // 列出其他固定盘（非源盘、已就绪）
        var sourceRoot = Path.GetPathRoot(sourceDir)?.ToUpperInvariant() ?? "";
        var items = new ObservableCollection<DriveItem>();
        foreach (var d in DriveInfo.GetDrives())
        {
            if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
            // Trailing backslashes are trimmed on both sides, so "C:\" and "C:" match without
            // regard to case.
            if (d.Name.TrimEnd('\\').Equals(sourceRoot.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                continue; // 跳过源盘
            items.Add(new DriveItem
            {
                DriveText = d.Name.TrimEnd('\\'),
                Label = d.VolumeLabel,
                FreeText = Helpers.FormatSize(d.AvailableFreeSpace) + " 可用",
                Root = d.Name
            });
        }
        DriveList.ItemsSource = items;
        // The first drive is preselected so OK works at once. With no other drive, OK stays
        // disabled.
        if (items.Count > 0) DriveList.SelectedIndex = 0;
        else OkButton.IsEnabled = false; // 没有其他盘可迁
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // With nothing selected, the dialog stays open and TargetRoot keeps its previous value.
        if (DriveList.SelectedItem is DriveItem item)
        {
            TargetRoot = item.Root; // 如 "D:\\"
            DialogResult = true;
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

    private sealed class DriveItem
    {
        public string DriveText { get; init; } = "";
        public string Label { get; init; } = "";
        public string FreeText { get; init; } = "";
        public string Root { get; init; } = "";
    }
}
