/*
 * Wraps one CategoryResult as a bindable row. The constructor copies at most the first 300 items
 * into DisplayItems and subscribes to each copied item, so a change to Selected on any shown item,
 * or to the category's own IsSelected, raises the argument-less SelectionChanged event for a
 * listener to recount. The text and Visibility properties are recomputed on every read from Result
 * and its Def. Only IsSelected, IsExpanded and ExpandedVisibility raise PropertyChanged.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using DradeLix.Core;

namespace DradeLix.Controls
{
    public sealed class CategoryVm : INotifyPropertyChanged
    {
        private bool _isSelected;
        private bool _isExpanded;

        public CategoryResult Result { get; }
        public ObservableCollection<ScanItem> DisplayItems { get; } = new ObservableCollection<ScanItem>();

        public event System.Action SelectionChanged;

        public CategoryVm(CategoryResult result)
        {
            Result = result;
            // The initial state comes from the category definition's DefaultSelected, not from the
            // items' own selection flags.
            _isSelected = result.Def.DefaultSelected;
            // Only the first 300 items are shown and subscribed; items past that get no handler,
            // so toggling them raises no SelectionChanged.
            foreach (var item in result.Items.Take(300))
            {
                item.PropertyChanged += OnItemChanged;
                DisplayItems.Add(item);
            }
        }

        private void OnItemChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other item property changes are ignored, and listeners get no details, so they must
            // recount on their own.
            if (e.PropertyName == nameof(ScanItem.Selected))
                SelectionChanged?.Invoke();
        }

        public string Name => Result.Def.Name;
        public string Description => Result.Def.Description;
        public string SizeText => Helpers.FormatSize(Result.TotalSize);
        public string CountText => Result.Count + " 项";
        public bool IsWarning => Result.Def.Risk == RiskLevel.Warning;
        public Visibility WarningVisibility => IsWarning ? Visibility.Visible : Visibility.Collapsed;

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                    SelectionChanged?.Invoke();
                }
            }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    OnPropertyChanged(nameof(IsExpanded));
                    // ExpandedVisibility is derived from _isExpanded and has no setter of its own,
                    // so it must be announced here or bound views keep the old value.
                    OnPropertyChanged(nameof(ExpandedVisibility));
                }
            }
        }

        public Visibility ExpandedVisibility
        {
            // An expanded category with no display items still stays collapsed.
            get { return _isExpanded && DisplayItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed; }
        }

        public string MoreText
        {
            get
            {
                // With 450 items this reports 150 unshown ones; at 300 or fewer it returns an
                // empty string and MoreVisibility is Collapsed.
                if (Result.Items.Count <= 300) return "";
                return "仅显示前 300 项，其余 " + (Result.Items.Count - 300) + " 项勾选后将一并清理";
            }
        }

        public Visibility MoreVisibility => Result.Items.Count > 300 ? Visibility.Visible : Visibility.Collapsed;

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
