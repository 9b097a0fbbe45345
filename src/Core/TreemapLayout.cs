/*
 * Turns one level of a folder tree into rectangles. Layout makes one entry per non-empty child,
 * plus an "其他文件" entry for the root's own files, then sorts them largest first and hands them to
 * Squarify. Squarify greedily fills a strip for as long as the worst aspect ratio keeps improving,
 * places that strip, and recurses on the leftover rectangle with the remaining items.
 */
namespace DradeLix.Core;

/// <summary>
/// 矩形树图（Treemap）节点：(X, Y, W, H) 描述矩形坐标，Node 关联文件夹数据。
/// </summary>
public sealed class TreemapItem
{
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }
    /// <summary>
    /// Null for the tile that stands for the root's own files.
    /// </summary>
    public FolderNode? Node { get; set; }
    public int Depth { get; set; }
    public string Label { get; set; } = "";
    public string SizeText { get; set; } = "";
}

/// <summary>
/// Squarified Treemap 布局算法：按 FolderNode 的大小将画布区域分割成矩形色块。
/// 面积 ∝ 目录大小，长宽比接近 1（方形色块），便于直观对比。
/// </summary>
public static class TreemapLayout
{
    /// <summary>
    /// 将根节点的子项（含「其他文件」）转换为矩形色块列表。
    /// </summary>
    public static List<TreemapItem> Layout(FolderNode root, double width, double height, int maxDepth = 2)
    {
        var items = new List<TreemapItem>();
        if (root is null || width <= 0 || height <= 0) return items;

        var leaves = new List<(string Name, long Size, FolderNode? Node)>();
        foreach (var c in root.Children)
            if (c.Size > 0) leaves.Add((c.Name, c.Size, c));
        if (root.FilesSize > 0) leaves.Add(("其他文件", root.FilesSize, null));
        leaves.Sort((a, b) => b.Size.CompareTo(a.Size));
        if (leaves.Count == 0) return items;

        long total = leaves.Sum(i => i.Size);
        Squarify(leaves, 0, 0, width, height, total, 0, maxDepth, items);
        return items;
    }

    private static List<TreemapItem> Squarify(List<(string Name, long Size, FolderNode? Node)> items,
        double x, double y, double w, double h, long total, int depth, int maxDepth,
        List<TreemapItem> output)
    {
        if (items.Count == 0 || w <= 0 || h <= 0) return output;
        // With a single item, or with no positive total, the first item takes the whole rectangle
        // and any others get no tile.
        if (items.Count == 1 || total <= 0)
        {
            Place(items[0], x, y, w, h, depth, output);
            return output;
        }

        // Converts size units into canvas area, so each item's area is Size * scale.
        double scale = w * h / total;
        // When the area is at least as wide as it is tall, the strip is a full-height column on
        // the left and the rest continues to its right; otherwise the strip is a full-width band
        // on top.
        bool horizontal = w >= h;

        // 贪心：持续添加满足长宽比最优的元素构成一行
        var row = new List<(string Name, long Size, FolderNode? Node)>();
        double rowSum = 0, best = double.MaxValue;
        foreach (var item in items)
        {
            var candidate = new List<(string Name, long Size, FolderNode? Node)>(row) { item };
            double candSum = rowSum + item.Size;
            double thickness = horizontal ? candSum * scale / h : candSum * scale / w;
            double ratio = WorstRatio(candidate, thickness, scale);
            // Example for 800×400 with sizes 60, 20 and 20: scale is 3200. The 60 alone gives a
            // 480-wide column with ratio 1.2, while adding a 20 pushes the worst ratio to 6.4. The
            // row therefore stops at one item, placed at (0,0,480,400), and the other two split
            // the 320×400 remainder.
            if (ratio > best && row.Count > 0) break;
            row = candidate;
            rowSum = candSum;
            best = ratio;
        }

        double thick = horizontal ? rowSum * scale / h : rowSum * scale / w;
        if (thick <= 0)
        {
            Place(items[0], x, y, w, h, depth, output);
            return output;
        }

        double pos = 0;
        foreach (var item in row)
        {
            // Each item's length along the strip is its area divided by the strip thickness.
            double seg = item.Size * scale / thick;
            if (horizontal) Place(item, x, y + pos, thick, seg, depth, output);
            else Place(item, x + pos, y, seg, thick, depth, output);
            pos += seg;
        }

        var remaining = items.Skip(row.Count).ToList();
        long rest = total - (long)rowSum;
        if (horizontal)
            return Squarify(remaining, x + thick, y, w - thick, h, rest, depth, maxDepth, output);
        return Squarify(remaining, x, y + thick, w, h - thick, rest, depth, maxDepth, output);
    }

    private static double WorstRatio(List<(string, long, FolderNode?)> row, double thickness, double scale)
    {
        double worst = 0;
        foreach (var (_, size, _) in row)
        {
            // The item's length along the strip is compared with the thickness, longer side over
            // shorter.
            double area = size * scale / thickness;
            double maxSide = Math.Max(area, thickness);
            double minSide = Math.Min(area, thickness);
            double ratio = minSide > 0 ? maxSide / minSide : double.MaxValue;
            if (ratio > worst) worst = ratio;
        }
        return worst;
    }

    private static void Place((string Label, long Size, FolderNode? Node) item,
        double x, double y, double w, double h, int depth, List<TreemapItem> output)
    {
        output.Add(new TreemapItem
        {
            X = x, Y = y,
            W = Math.Max(0, w), H = Math.Max(0, h),
            Node = item.Node,
            Depth = depth,
            Label = item.Label,
            SizeText = Helpers.FormatSize(item.Size),
        });
    }
}
