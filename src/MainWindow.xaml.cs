/*
 * Hosts the main window's tab pages and, once the window is loaded, applies startup options held
 * by App. It selects a starting tab, analyzes a path on the space page and drills into or selects
 * a tile, then opens a dialog or runs a self-test. These run in that order, so a dialog or
 * self-test starts only after any analysis has finished.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DradeLix.Controls;

namespace DradeLix;

/// <summary>
/// 主窗口：五个页面，并在加载后执行 App 的自动路由（--page / --analyze / --drill / --select / --dialog）。
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    private void OnTabChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selectors inside the pages bubble their own SelectionChanged up to here.
        if (e.OriginalSource == Tabs && Tabs.SelectedItem == AdvancedTab) AdvancedPage.Refresh();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Out-of-range values, including any below 0, are ignored and the default tab stays
        // selected.
        if (App.StartupPage >= 0 && App.StartupPage < Tabs.Items.Count)
        {
            Tabs.SelectedIndex = App.StartupPage;
            // A start on the advanced page also starts detection, which a plain tab change does
            // not do.
            if (Tabs.SelectedItem == AdvancedTab) AdvancedPage.TriggerDetect();
        }

        if (App.AutoAnalyzePath != null)
        {
            // Switching to the space page overrides any starting tab chosen above.
            Tabs.SelectedItem = SpaceTab;
            // The map lays out its tiles only once it has a size: let the page lay out first.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
            await SpacePage.AnalyzePathAsync(App.AutoAnalyzePath);
            // Drilling and selecting run only after the analysis has been awaited, since they act
            // on its laid-out result.
            if (App.AutoDrillIndex >= 0) SpacePage.DrillRect(App.AutoDrillIndex);
            if (App.AutoSelectIndex >= 0) SpacePage.SelectRect(App.AutoSelectIndex);
        }

        // An unknown or null value matches no case, and nothing happens.
        switch (App.AutoDialog)
        {
            case "whitelist": new WhitelistDialog { Owner = this }.ShowDialog(); break;
            case "history": new HistoryDialog { Owner = this }.ShowDialog(); break;
            case "migratelog": new MigrateLogDialog { Owner = this }.ShowDialog(); break;
            case "overlay":
                Tabs.SelectedItem = SpaceTab;
                SpacePage.ShowDemoOverlay();
                break;
            case "cleantest":
                Tabs.SelectedItem = CleanTab;
                CleanPage.RunCleanSelfTest();
                break;
            // Without AutoAnalyzePath this case does not match and nothing runs; with one, the
            // space analysis above has already run on the same path.
            case "duptest" when App.AutoAnalyzePath != null:
                Tabs.SelectedItem = DuplicateTab;
                DuplicatePage.RunScanSelfTest(App.AutoAnalyzePath, thenSelectNone: true);
                break;
        }
    }
}
