/*
 * About page that offers an elevated relaunch, hidden when the process already runs as admin.
 */
using DradeLix.Core;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace DradeLix.Controls;

/// <summary>
/// 关于页。
/// </summary>
public partial class AboutControl : UserControl
{
    public AboutControl()
    {
        InitializeComponent();
        Loaded += (_, _) => AdminButton.Visibility = AppState.IsAdmin ? Visibility.Collapsed : Visibility.Visible;
    }

    private void RestartAsAdmin_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas" });
            // Reached only if the elevated launch started; a declined prompt throws, which skips
            // the shutdown.
            System.Windows.Application.Current.Shutdown();
        }
        catch { }
    }
}
