/*
 * Builds a modal dialog from a caller-supplied title, message and button captions. A null or empty
 * cancelText hides the cancel button, which gives a one-button notice. danger swaps in the Danger
 * brushes and the DangerButton style. Ok and Cancel set DialogResult, which closes the window and
 * becomes ShowDialog's return value.
 */
using System.Windows;

namespace DradeLix.Controls
{
    public partial class ConfirmWindow : Window
    {
        public ConfirmWindow(string title, string message, string okText = "确定", string cancelText = "取消", bool danger = false)
        {
            InitializeComponent();
            TitleText.Text = title;
            MessageText.Text = message;
            OkButton.Content = okText;
            if (string.IsNullOrEmpty(cancelText))
            {
                CancelButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                CancelButton.Content = cancelText;
            }
            if (danger)
            {
                // FindResource throws if these keys cannot be found in the window's resource
                // lookup path.
                IconBorder.Background = (System.Windows.Media.Brush)FindResource("DangerSoft");
                IconText.Foreground = (System.Windows.Media.Brush)FindResource("Danger");
                OkButton.Style = (Style)FindResource("DangerButton");
            }
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
