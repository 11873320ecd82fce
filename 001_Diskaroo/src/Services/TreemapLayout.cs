using Diskaroo.Models;

namespace Diskaroo.Services;

/// <summary>A simple unsigned-RGBA (R,G,B packed, A=255) color with no Gtk ties.</summary>
public readonly record struct PaletteColor(byte R, byte G, byte B, byte A = 255)
{
    /// <summary>Returns the color as unsigned 0xAARRGGBB.</summary>
    public uint ToArgbUInt32() => ((uint)A << 24) | ((uint)R << 16) | ((uint)G << 8) | B;
}

/// <summary>A bounding box in float virtual coords; no Gtk dependency.</summary>
public readonly record struct TreemapBox(double X, double Y, double Width, double Height)
{
    /// <summary>X + Width.</summary>
    public double Right => X + Width;

    /// <summary>Y + Height.</summary>
    public double Bottom => Y + Height;

    /// <summary>True if px is within [X, Right) and py in [Y, Bottom).</summary>
    public bool Contains(double px, double py) =>
        px >= X && px < Right && py >= Y && py < Bottom;

    /// <summary>Returns a box inset by <paramref name="amount"/> on every side (clamped Width/Height ≥ 0).</summary>
    public TreemapBox Deflate(double amount) =>
        new(X + amount,
            Y + amount,
            Math.Max(0, Width - 2.0 * amount),
            Math.Max(0, Height - 2.0 * amount));
}

/// <summary>
/// One laid-out tile: the node, its box, its depth (0 = the laid-out root) and the index of its
/// top-level ancestor among the root's children, which picks its Folder colour.
/// </summary>
public sealed record TreemapRect(FileNode Node, TreemapBox Rect, int Depth, int TopLevelIndex, bool IsSystemCritical);

/// <summary>Squarified treemap layout (Bruls, Huizing, van Wijk) over a <see cref="FileNode"/> tree.</summary>
public static class TreemapLayout
{
    /// <summary>Height of the name strip kept at the top of a nested folder big enough to label.</summary>
    private const double CrumbHeight = 14;

    /// <summary>
    /// Lays out <paramref name="root"/> (depth 0, filling <paramref name="bounds"/>) and its
    /// descendants down to <paramref name="maxDepth"/>; nodes on <paramref name="selectedPath"/>
    /// are opened further so the selected node and its children always get tiles. With
    /// <paramref name="hideSystemRoot"/>, critical system folders of a "/" scan are left out.
    /// Parents come before their children, so drawing in order paints children on top.
    /// </summary>
    public static List<TreemapRect> LayoutTreemap(
        FileNode root, TreemapBox bounds, int maxDepth, bool hideSystemRoot, IReadOnlySet<string>? selectedPath)
    {
        var tiles = new List<TreemapRect>();
        if (bounds.Width <= 0 || bounds.Height <= 0) return tiles;
        tiles.Add(new TreemapRect(root, bounds, 0, 0, false));
        var top = VisibleChildren(root, root, hideSystemRoot);
        var placed = Squarify(top, bounds.Deflate(1));
        for (var i = 0; i < placed.Count; i++)
            AddTile(placed[i].Node, placed[i].Box, 1, i, root, maxDepth, hideSystemRoot, selectedPath, tiles);
        return tiles;
    }

    private static void AddTile(FileNode node, TreemapBox box, int depth, int topIndex, FileNode root, int maxDepth,
        bool hideSystemRoot, IReadOnlySet<string>? selectedPath, List<TreemapRect> tiles)
    {
        tiles.Add(new TreemapRect(node, box, depth, topIndex, AppSettings.IsCriticalSystemRoot(node, root)));
        if (node.Kind != FileKind.Directory || node.Children.Count == 0) return;
        if (depth >= maxDepth && selectedPath?.Contains(node.Id) != true) return;

        var inner = box.Deflate(1);
        // Same size rule as the view's crumb label, so the strip is kept only where it is drawn.
        if (inner.Width >= 80 && inner.Height >= CrumbHeight + 24)
            inner = new TreemapBox(inner.X, inner.Y + CrumbHeight, inner.Width, inner.Height - CrumbHeight);
        if (inner.Width < 1 || inner.Height < 1) return;

        foreach (var (child, childBox) in Squarify(VisibleChildren(node, root, hideSystemRoot), inner))
            AddTile(child, childBox, depth + 1, topIndex, root, maxDepth, hideSystemRoot, selectedPath, tiles);
    }

    private static List<FileNode> VisibleChildren(FileNode node, FileNode root, bool hideSystemRoot) =>
        node.Children
            .Where(c => c.SizeBytes > 0)
            .Where(c => !hideSystemRoot || !AppSettings.IsCriticalSystemRoot(c, root))
            .OrderByDescending(c => c.SizeBytes)
            .ToList();

    /// <summary>
    /// Splits <paramref name="box"/> among <paramref name="nodes"/> (sorted largest first) by size:
    /// rows are laid along the box's shorter side and grown while that keeps their worst aspect
    /// ratio from getting worse.
    /// </summary>
    private static List<(FileNode Node, TreemapBox Box)> Squarify(IReadOnlyList<FileNode> nodes, TreemapBox box)
    {
        var result = new List<(FileNode, TreemapBox)>(nodes.Count);
        double total = nodes.Sum(n => (double)n.SizeBytes);
        if (total <= 0 || box.Width <= 0 || box.Height <= 0) return result;
        var scale = box.Width * box.Height / total;
        var rest = box;
        var start = 0;
        while (start < nodes.Count)
        {
            var side = Math.Min(rest.Width, rest.Height);
            var end = start;
            double rowArea = 0, worst = double.MaxValue;
            while (end < nodes.Count)
            {
                var area = rowArea + nodes[end].SizeBytes * scale;
                var ratio = WorstRatio(nodes[start].SizeBytes * scale, nodes[end].SizeBytes * scale, area, side);
                if (end > start && ratio > worst) break;
                rowArea = area;
                worst = ratio;
                end++;
            }

            // The row's thickness across the short side; the last row takes what is left.
            var thickness = side > 0 ? rowArea / side : 0;
            var alongWidth = rest.Width < rest.Height;
            if (end == nodes.Count) thickness = alongWidth ? rest.Height : rest.Width;
            var offset = 0.0;
            for (var i = start; i < end; i++)
            {
                var length = thickness > 0 ? nodes[i].SizeBytes * scale / thickness : 0;
                if (i == end - 1) length = side - offset;
                result.Add((nodes[i], alongWidth
                    ? new TreemapBox(rest.X + offset, rest.Y, Math.Max(0, length), thickness)
                    : new TreemapBox(rest.X, rest.Y + offset, thickness, Math.Max(0, length))));
                offset += length;
            }
            rest = alongWidth
                ? new TreemapBox(rest.X, rest.Y + thickness, rest.Width, Math.Max(0, rest.Height - thickness))
                : new TreemapBox(rest.X + thickness, rest.Y, Math.Max(0, rest.Width - thickness), rest.Height);
            start = end;
        }
        return result;
    }

    /// <summary>Worst aspect ratio of a row holding areas from <paramref name="largest"/> to <paramref name="smallest"/>.</summary>
    private static double WorstRatio(double largest, double smallest, double rowArea, double side)
    {
        if (rowArea <= 0 || side <= 0 || smallest <= 0) return double.MaxValue;
        var s2 = side * side;
        var a2 = rowArea * rowArea;
        return Math.Max(s2 * largest / a2, a2 / (s2 * smallest));
    }
}
