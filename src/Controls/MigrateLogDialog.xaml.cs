/*
 * Reads the migration log once, when the window is built. An empty log shows a placeholder.
 * Otherwise each record becomes a row with a status brush chosen from its Success flag.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DradeLix.Core;

namespace DradeLix.Controls;

public partial class MigrateLogDialog : Window
{
    public MigrateLogDialog()
    {
        InitializeComponent();

        var list = MigrateLog.Load();
        if (list.Count == 0)
        {
            EmptyText.Visibility = Visibility.Visible;
            LogList.Visibility = Visibility.Collapsed;
            return;
        }

        // FindResource throws if the Success or Danger key cannot be found.
        LogList.ItemsSource = list.Select(r => new
        {
            r.TimeText,
            r.Source,
            r.Target,
            r.StatusText,
            r.SizeText,
            StatusBrush = r.Success ? (Brush)FindResource("Success") : (Brush)FindResource("Danger")
        }).ToList();
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
