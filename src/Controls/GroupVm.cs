/*
 * Adapts one DuplicateGroup for display. AllFiles is the group's own list, with every file
 * subscribed, while Files holds only the first 200 for rendering. A change to any file's Selected
 * recomputes IsSelected (true only when all files are selected), refreshes WastedText and raises
 * SelectionChanged. Setting IsSelected pushes the value onto every file. BeginBulk and EndBulk
 * bracket mass updates: per-file changes only mark the group dirty, and EndBulk recomputes and
 * notifies once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using DradeLix.Core;

namespace DradeLix.Controls
{
    public sealed class GroupVm : INotifyPropertyChanged
    {
        /// <summary>每组界面最多展示的文件数（其余仍参与清理）</summary>
        private const int MaxVisibleFiles = 200;

        public DuplicateGroup Group { get; }
        /// <summary>
        /// The same list instance as group.Files, so the selection flags seen here are the ones
        /// DuplicateControl reads when cleaning.
        /// </summary>
        public List<DuplicateFile> AllFiles { get; }
        public ObservableCollection<DuplicateFile> Files { get; } = new ObservableCollection<DuplicateFile>();

        public event Action SelectionChanged;

        public GroupVm(DuplicateGroup group)
        {
            Group = group;
            AllFiles = group.Files;
            // Every file is subscribed, hidden ones included, so toggling one past the visible 200
            // still updates IsSelected and the summary.
            foreach (var f in AllFiles)
                f.PropertyChanged += OnFileChanged;
            // 界面只展示前 N 个文件；其余文件仍参与清理，但不逐个渲染以保证流畅
            foreach (var f in AllFiles.Take(MaxVisibleFiles))
                Files.Add(f);
        }

        public string TitleText => Group.Count + " 个相同文件 · 各 " + Group.FileSizeText;
        /// <summary>
        /// Shows at most the first six hash characters; a shorter hash is shown whole.
        /// </summary>
        public string HashText => "MD5 " + Group.Hash.Substring(0, Math.Min(6, Group.Hash.Length));
        /// <summary>
        /// Counts distinct parent folders; two copies in one folder and a third elsewhere give 2.
        /// </summary>
        public string DetailText => "分散在 " + AllFiles.Select(f => System.IO.Path.GetDirectoryName(f.Path)).Distinct().Count() + " 个位置";

        /// <summary>超出展示上限的文件数量提示</summary>
        public string MoreText
        {
            get
            {
                // With 250 files and 200 shown, this reports 50 more.
                if (AllFiles.Count <= Files.Count) return "";
                return "…还有 " + (AllFiles.Count - Files.Count) + " 个相同文件（清理时一并处理）";
            }
        }

        public Visibility MoreVisibility => AllFiles.Count > Files.Count ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>组内已勾选文件的总大小（清理后可释放）</summary>
        public string WastedText => Helpers.FormatSize(AllFiles.Where(f => f.Selected).Sum(f => Group.FileSize));

        private bool _bulk;
        private bool _dirty;
        /// <summary>
        /// Starts true and is reconciled with the files only on the next file change or
        /// RefreshDerivedState.
        /// </summary>
        private bool _isSelected = true;

        /// <summary>大量文件批量切换勾选时调用：期间不发选择事件，结束时统一刷新</summary>
        public void BeginBulk()
        {
            _bulk = true;
            // _dirty is reset so that only changes made inside this bracket lead to the single
            // SelectionChanged from EndBulk.
            _dirty = false;
        }

        public void EndBulk()
        {
            // Without a matching BeginBulk this does nothing.
            if (!_bulk) return;
            _bulk = false;
            RefreshDerivedState();
        }

        public void RefreshDerivedState()
        {
            // An empty group counts as not all selected.
            bool all = AllFiles.Count > 0 && AllFiles.All(f => f.Selected);
            if (_isSelected != all)
            {
                _isSelected = all;
                OnPropertyChanged(nameof(IsSelected));
            }
            OnPropertyChanged(nameof(WastedText));
            // SelectionChanged fires only if some file reported a change during the bulk bracket.
            if (_dirty)
            {
                _dirty = false;
                SelectionChanged?.Invoke();
            }
        }

        private void OnFileChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(DuplicateFile.Selected)) return;
            // During a bulk update, only record that something changed; EndBulk does the work.
            if (_bulk)
            {
                _dirty = true;
                return;
            }
            bool all = AllFiles.All(f => f.Selected);
            if (_isSelected != all)
            {
                _isSelected = all;
                OnPropertyChanged(nameof(IsSelected));
            }
            OnPropertyChanged(nameof(WastedText));
            SelectionChanged?.Invoke();
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    // Outside a bulk bracket, each resulting file notification runs OnFileChanged,
                    // which recomputes IsSelected and raises SelectionChanged once per file.
                    foreach (var f in AllFiles) f.Selected = value;
                    OnPropertyChanged(nameof(WastedText));
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
