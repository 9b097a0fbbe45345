/*
 * Edits the whitelist kept in SettingsStore.Current. The constructor copies it into an observable
 * list bound to the ListBox. Every add or remove writes the whole list back and calls
 * SettingsStore.Save immediately, so closing needs no extra save.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DradeLix.Core;

namespace DradeLix.Controls
{
    /// <summary>
    /// 白名单管理：文本框输入 → 点「添加」按钮追加到列表。
    /// 移除按钮点了直接生效并落盘。
    /// </summary>
    public partial class WhitelistDialog : Window
    {
        private readonly ObservableCollection<string> _items = new();

        public WhitelistDialog()
        {
            InitializeComponent();
            foreach (var p in SettingsStore.Current.Whitelist) _items.Add(p);
            List.ItemsSource = _items;
            UpdateEmpty();
        }

        private void UpdateEmpty()
        {
            EmptyText.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnAdd(object sender, RoutedEventArgs e)
        {
            // Surrounding quotes are removed, so a pasted "C:\Temp" is stored as C:\Temp.
            var raw = PathBox.Text.Trim().Trim('"');
            if (string.IsNullOrWhiteSpace(raw)) return;

            // Duplicates are detected case-insensitively; the box is cleared and nothing is added.
            if (_items.Any(x => x.Equals(raw, StringComparison.OrdinalIgnoreCase)))
            {
                PathBox.Text = ""; return;
            }
            _items.Add(raw);
            SettingsStore.Current.Whitelist = _items.ToList();
            SettingsStore.Save();
            PathBox.Text = "";
            UpdateEmpty();
        }

        private void OnRemove(object sender, RoutedEventArgs e)
        {
            // Each remove button's Tag holds its entry. Removal deletes the first exactly equal
            // string.
            if ((sender as Button)?.Tag is not string p) return;
            _items.Remove(p);
            SettingsStore.Current.Whitelist = _items.ToList();
            SettingsStore.Save();
            UpdateEmpty();
        }

        private void OnClose(object sender, RoutedEventArgs e) => Close();
    }
}
