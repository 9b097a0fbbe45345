/*
 * Defines the scan data model. ScanItem is one cleanable entry with a check state that raises
 * change notifications for bound views. CategoryDef holds a category's defaults. CategoryResult
 * pairs a definition with its items and sums their sizes on each read.
 */
using System.ComponentModel;

namespace DradeLix.Core;

/// <summary>一个可清理项目（文件、目录或某个盘的回收站）。</summary>
public sealed class ScanItem : INotifyPropertyChanged
{
    /// <summary>
    /// Items start checked.
    /// </summary>
    private bool _selected = true;

    public string Path { get; init; } = "";
    public string Name { get; init; } = "";
    public long Size { get; init; }
    public bool IsDirectory { get; init; }
    /// <summary>Stamped by Scanner.ScanAsync from the item's category.</summary>
    public bool UseRecycleBin { get; set; }
    public ItemKind Kind { get; init; }
    /// <summary>回收站项所在盘符，如 "C:"。</summary>
    public string DriveLetter { get; init; } = "";

    /// <summary>是否勾选待清理（默认选中）。</summary>
    public bool Selected
    {
        get => _selected;
        set
        {
            // An equal value returns early, so bound views get no redundant notification and
            // two-way bindings cannot ping-pong.
            if (_selected == value) return;
            _selected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>清理分类定义。</summary>
public sealed class CategoryDef
{
    public string Key { get; init; } = "";
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public RiskLevel Risk { get; init; } = RiskLevel.Safe;
    public bool DefaultSelected { get; init; } = true;
    public bool UseRecycleBin { get; init; } = true;
}

/// <summary>一个分类的扫描结果。</summary>
public sealed class CategoryResult
{
    public CategoryDef Def { get; init; } = new();
    public List<ScanItem> Items { get; init; } = new();
    /// <summary>
    /// Recomputed on every access, so it follows changes to Items; it sums the sizes recorded at
    /// scan time.
    /// </summary>
    public long TotalSize => Items.Sum(i => i.Size);
    public int Count => Items.Count;
}
