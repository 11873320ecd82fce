using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Diskaroo.Models;
using Diskaroo.Services;

namespace Diskaroo.Views;

/// <summary>
/// The main window's squarified treemap, laid out by <see cref="TreemapLayout"/> and drawn as the GTK treemap
/// draws it: Folder or Type colouring, hover tint, a selection that dims everything outside it, filter matches
/// outlined and the rest dimmed. A click selects; a click on a folder drills in; a right-click offers Add to
/// Collector and Move to Recycle Bin.
/// </summary>
public sealed class TreemapView : FrameworkElement
{
    private const int MaxDepth = 3;
    private static readonly Color Accent = Color.FromRgb(0x06, 0xB6, 0xD4);

    private FileNode? _root;
    private FileNode? _selected;
    private FileNode? _hovered;
    private string _filter = "";
    private bool _isDark = true;
    private TreemapColorMode _colorMode = TreemapColorMode.Folder;
    private List<TreemapRect> _tiles = new();

    public event EventHandler<FileNode>? DrilledIn;
    public event EventHandler<FileNode>? Selected;
    public event EventHandler<FileNode>? AddToCollectorRequested;
    public event EventHandler<FileNode>? TrashRequested;

    public TreemapView()
    {
        ClipToBounds = true;
        SizeChanged += (_, _) => Relayout();
    }

    public void SetRoot(FileNode root)
    {
        _root = root;
        _selected = null;
        _hovered = null;
        Relayout();
    }

    public void SetFilter(string filter)
    {
        _filter = filter ?? "";
        InvalidateVisual();
    }

    public void SetAppearance(bool isDark)
    {
        _isDark = isDark;
        InvalidateVisual();
    }

    public void SetColorMode(TreemapColorMode mode)
    {
        _colorMode = mode;
        InvalidateVisual();
    }

    private void Relayout()
    {
        _tiles = _root is null || ActualWidth <= 0 || ActualHeight <= 0
            ? new List<TreemapRect>()
            : TreemapLayout.LayoutTreemap(_root, new TreemapBox(0, 0, ActualWidth, ActualHeight), MaxDepth, true, SelectedPathIds());
        InvalidateVisual();
    }

    /// <summary>The selected node and its ancestors up to the root, so the layout opens them; null for no selection.</summary>
    private IReadOnlySet<string>? SelectedPathIds()
    {
        if (_selected is null || ReferenceEquals(_selected, _root)) return null;
        var ids = new HashSet<string>();
        for (var n = _selected; n is not null; n = n.Parent)
        {
            ids.Add(n.Id);
            if (ReferenceEquals(n, _root)) break;
        }
        return ids;
    }

    private static bool MatchesFilter(FileNode node, string filter)
    {
        var term = filter.Trim();
        return term.Length == 0
            || node.Name.Contains(term, StringComparison.OrdinalIgnoreCase)
            || node.Path.Contains(term, StringComparison.OrdinalIgnoreCase)
            || node.Extension.Contains(term, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsWithin(FileNode node, FileNode ancestor)
    {
        for (var n = node; n is not null; n = n.Parent)
            if (ReferenceEquals(n, ancestor)) return true;
        return false;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var bounds = new Rect(RenderSize);
        dc.DrawRectangle(new SolidColorBrush(_isDark ? Color.FromRgb(0x0B, 0x0F, 0x14) : Color.FromRgb(0xF5, 0xF7, 0xFA)), null, bounds);
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        if (_tiles.Count == 0)
        {
            var empty = Text("No data to display", 16, Color.FromRgb(0x99, 0x99, 0x99), dpi);
            dc.DrawText(empty, new Point((bounds.Width - empty.Width) / 2, (bounds.Height - empty.Height) / 2));
            return;
        }

        // Selecting the displayed root counts as no selection.
        var selection = _selected is not null && !ReferenceEquals(_selected, _root) ? _selected : null;
        var hasFilter = !string.IsNullOrWhiteSpace(_filter);
        var outline = new Pen(new SolidColorBrush(Color.FromArgb(115, 0, 0, 0)), 0.5);
        foreach (var tile in _tiles)
        {
            var r = new Rect(tile.Rect.X, tile.Rect.Y, tile.Rect.Width, tile.Rect.Height);
            if (r.Width < 0.5 || r.Height < 0.5) continue;
            byte alpha = 255;
            if (selection is not null && !IsWithin(tile.Node, selection)) alpha = 76;
            var matches = !hasFilter || MatchesFilter(tile.Node, _filter);
            if (!matches) alpha = Math.Min(alpha, (byte)45);

            var c = _colorMode == TreemapColorMode.Category && tile.Node.Kind != FileKind.Directory
                ? TreemapColorPalette.ColorForCategory(tile.Node.Category, _isDark)
                : TreemapColorPalette.ColorForDepth(tile.TopLevelIndex, _isDark);
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B)), outline, r);
            if (ReferenceEquals(tile.Node, _hovered))
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(26, 255, 255, 255)), null, r);
            if (hasFilter && matches && alpha > 127)
                dc.DrawRectangle(null, new Pen(new SolidColorBrush(Color.FromArgb(217, Accent.R, Accent.G, Accent.B)), 1.5), r);
            if (ReferenceEquals(tile.Node, selection))
                dc.DrawRectangle(null, new Pen(new SolidColorBrush(Accent), 3), r);
            if (alpha > 127 && r.Width >= 22 && r.Height >= 14)
            {
                var label = Text(tile.Node.Name, r.Width >= 120 && r.Height >= 60 ? 14 : r.Width >= 56 && r.Height >= 24 ? 11 : 10,
                    Color.FromArgb(242, 255, 255, 255), dpi);
                label.MaxTextWidth = Math.Max(1, r.Width - 8);
                label.MaxLineCount = 1;
                label.Trimming = TextTrimming.CharacterEllipsis;
                dc.DrawText(label, new Point(r.X + 4, r.Y + 2));
            }
        }
    }

    private static FormattedText Text(string text, double size, Color color, double dpi) =>
        new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, new SolidColorBrush(color), dpi);

    /// <summary>The deepest tile under the point (children are drawn after, and on top of, their parents).</summary>
    private FileNode? HitTest(Point p)
    {
        for (var i = _tiles.Count - 1; i >= 0; i--)
            if (_tiles[i].Rect.Contains(p.X, p.Y)) return _tiles[i].Node;
        return null;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var node = HitTest(e.GetPosition(this));
        if (ReferenceEquals(node, _hovered)) return;
        _hovered = node;
        InvalidateVisual();
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        _hovered = null;
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (HitTest(e.GetPosition(this)) is not { } node) return;
        _selected = node;
        Selected?.Invoke(this, node);
        if (node.Kind == FileKind.Directory && node.Children.Count > 0) DrilledIn?.Invoke(this, node);
        else Relayout();
    }

    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
    {
        if (HitTest(e.GetPosition(this)) is not { } node) return;
        var add = new MenuItem { Header = "Add to Collector" };
        add.Click += (_, _) => AddToCollectorRequested?.Invoke(this, node);
        var trash = new MenuItem { Header = "Move to Recycle Bin" };
        trash.Click += (_, _) => TrashRequested?.Invoke(this, node);
        var menu = new ContextMenu { PlacementTarget = this };
        menu.Items.Add(add);
        menu.Items.Add(trash);
        menu.IsOpen = true;
        e.Handled = true;
    }
}
