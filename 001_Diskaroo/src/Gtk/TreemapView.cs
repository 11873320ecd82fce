/*
 * Draws a squarified treemap of a FileNode tree onto a Skia canvas inside a vertical GTK box, with
 * hover, click selection, filter dimming and an empty-state message. The public setters,
 * NotifyTreeChanged and canvas resizes all go through RebuildLayout. RebuildLayout snapshots the
 * inputs, computes tiles on a background task, and posts them back through UiDispatcher, where a
 * generation counter drops any result that has been superseded. Render reads the published _tiles
 * and _nodeIndex on each frame and works out the selection's descendants and ancestors to dim,
 * outline and label tiles. The pointer handlers hit-test the same tile list, update _hovered or
 * _selected, raise events, and queue a render or a relayout.
 */
using TalviDex;
using Diskaroo.Models;
using Diskaroo.Services;
using Gdk;
using Gtk;
using SkiaSharp;
using Box = Gtk.Box;
using Orientation = Gtk.Orientation;

namespace Diskaroo.Gtk;

/// <summary>
/// Called once per Render, so a change of colour mode needs only a repaint (RefreshColorMode), not
/// a new layout.
/// </summary>
internal delegate TreemapColorMode TreemapColorModeProvider();

/// <summary>
/// SkiaCanvas-backed squarified treemap (DT-E03). Hover, selection, filter
/// highlighting and a SkiaSharp empty state.
/// </summary>
internal sealed class TreemapView : Box
{
    /// <summary>
    /// Passed to both palette lookups in ColorFor; the background clear colour in Render is fixed
    /// to match.
    /// </summary>
    private const bool IsDark = true;

    private readonly SkiaCanvas _canvas;
    private readonly TreemapColorModeProvider _colorMode;
    /// <summary>
    /// Starts true; it is a layout input, so changing it forces a relayout.
    /// </summary>
    private bool _hideSystemRoot = true;
    /// <summary>
    /// Never null, because SetFilter normalizes null to empty; empty or whitespace means no filter
    /// in both Render and MatchesFilter.
    /// </summary>
    private string _filter = "";
    /// <summary>
    /// When null, RebuildLayout publishes an empty tile list and the empty state is drawn.
    /// </summary>
    private FileNode? _root;
    /// <summary>
    /// Set by a click or by SelectExternally, and cleared by SetRoot; the path from it to the root
    /// feeds the layout.
    /// </summary>
    private FileNode? _selected;
    /// <summary>
    /// Compared by reference in OnPointerMoved, so hover events fire only when the hit node
    /// changes.
    /// </summary>
    private FileNode? _hovered;

    // MB-3: whole-tree squarified layout is O(all-nodes) on a cold tile and
    // happens synchronously on the UI thread, so bigger trees empty + re-layout
    // visibly. We cache the result keyed by inputs (root/selection/flag/size),
    // run the (dominant) layout on a background Task, and gate the publish on a
    // generation counter so a stale result from a superseded input set is dropped.
    private List<TreemapRect> _tiles = new();
    /// <summary>
    /// Maps node Id to node for every tile, plus the selection's ancestors and direct children;
    /// DescendantIds only walks through nodes present here.
    /// </summary>
    private Dictionary<string, FileNode> _nodeIndex = new();

    /// <summary>
    /// These fields record the inputs of the last published layout and are written only at publish
    /// time; the fast path in RebuildLayout compares against them.
    /// </summary>
    private FileNode? _laidOutRoot;
    private FileNode? _laidOutSelected;
    /// <summary>
    /// Nullable, so before the first publish it equals neither true nor false and the fast path
    /// cannot match.
    /// </summary>
    private bool? _laidOutHideSystem;
    private int _laidOutW, _laidOutH;
    /// <summary>
    /// Bumped on every new request and on every empty reset; a posted result is kept only if its
    /// captured value still equals this.
    /// </summary>
    private int _layoutGeneration;

    /// <summary>
    /// Raised on a click on a directory that has children; in that case no relayout happens here.
    /// </summary>
    public event Action<FileNode>? NodeActivated;
    public event Action<FileNode?>? NodeHovered;
    public event Action<FileNode>? NodeSelected;
    /// <summary>
    /// Raised for button 3 with the canvas as the anchor widget and the pointer coordinates.
    /// </summary>
    public event Action<FileNode, Widget, double, double>? ContextRequested;

    public TreemapView(TreemapColorModeProvider colorMode) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical);
        _colorMode = colorMode;

        _canvas = new SkiaCanvas
        {
            RenderFrame = Render,
        };
        Append(_canvas);

        var motion = EventControllerMotion.New();
        motion.OnMotion += (_, e) => OnPointerMoved(e.X, e.Y);
        motion.OnLeave += (_, _) => OnPointerLeft();
        _canvas.AddController(motion);

        var click = GestureClick.New();
        // Button 0 makes the gesture respond to every mouse button, so OnPressed reads the actual
        // button to tell context clicks apart.
        click.SetButton(0);
        click.OnPressed += (sender, e) => OnPressed(sender, e.X, e.Y);
        _canvas.AddController(click);

        // Not forced, so a resize signal with an unchanged size and a non-empty layout returns
        // through the fast path.
        _canvas.OnResize += (_, _) => RebuildLayout();
    }

    public FileNode? DisplayedRoot => _root;

    /// <summary>Sets the tree the treemap displays. Re-layouts asynchronously.</summary>
    public void SetRoot(FileNode? root)
    {
        // Compares by reference: passing the same tree object again does nothing, so in-place
        // edits must go through NotifyTreeChanged.
        if (ReferenceEquals(_root, root)) return;
        _root = root;
        // Hover and selection refer to nodes of the previous tree, so both are dropped.
        _hovered = null;
        _selected = null;
        RebuildLayout(force: true);
    }

    public void SetHideSystemRoot(bool hide)
    {
        if (_hideSystemRoot == hide) return;
        _hideSystemRoot = hide;
        RebuildLayout(force: true);
    }

    public void SelectExternally(FileNode? node)
    {
        // The selection path is a layout input, so a new selection forces a relayout rather than
        // just a repaint.
        if (ReferenceEquals(_selected, node)) return;
        _selected = node;
        RebuildLayout(force: true);
    }

    public void RefreshColorMode()
    {
        // Colour mode is not part of the cached layout inputs, so only a repaint is queued.
        _canvas.QueueRender();
    }

    /// <summary>DT-E16: visual highlight (fill + outline) for nodes matching <paramref name="filter"/>; non-matching tiles dim. Preserves selection look.</summary>
    public void SetFilter(string? filter)
    {
        var normalized = filter ?? "";
        // The filter only changes drawing, so an unchanged value skips even the repaint.
        if (_filter == normalized) return;
        _filter = normalized;
        _canvas.QueueRender();
    }

    /// <summary>Static so the matching rule is unit-testable without a GTK widget.</summary>
    internal static bool MatchesFilter(FileNode node, string filter)
    {
        // The term is trimmed, so a whitespace-only filter matches every node; otherwise it
        // matches case-insensitively against name, full path or a non-empty extension, e.g. "LOG"
        // matches "syslog" or "/var/log/x".
        if (string.IsNullOrEmpty(filter)) return true;
        var term = filter.Trim();
        if (term.Length == 0) return true;
        if (node.Name.Contains(term, StringComparison.OrdinalIgnoreCase)) return true;
        if (node.Path.Contains(term, StringComparison.OrdinalIgnoreCase)) return true;
        var ext = node.Extension;
        if (ext is { Length: > 0 } && ext.Contains(term, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>DT-E18: treemaps read node fields live else a deletion leaves a stale layout.</summary>
    public void NotifyTreeChanged()
    {
        // The hovered reference could point at a node that has been removed; the forced relayout
        // rereads the live node fields.
        _hovered = null;
        RebuildLayout(force: true);
    }

    /// <summary>
    /// MB-3: cache first and only re-layout (on a background Task) when an input
    /// (root, selection, hide-system, or size) actually changed. The squarify
    /// walks every node on a cold tile, so doing it synchronously on the UI
    /// thread is what emptied + re-laid out tiles during the first moments of a
    /// scan (the tile height keeps shrinking as the disk-usage footer appears).
    /// </summary>
    private void RebuildLayout(bool force = false)
    {
        // The size is 0 before the canvas is allocated, which takes the empty branch below.
        var width = _canvas.GetWidth();
        var height = _canvas.GetHeight();
        // Bumping the generation makes any in-flight layout drop its result, so a stale tile set
        // cannot reappear after the tiles are cleared.
        if (_root is null || width <= 0 || height <= 0)
        {
            _layoutGeneration++;
            _tiles = new List<TreemapRect>();
            _nodeIndex = new Dictionary<string, FileNode>();
            _canvas.QueueRender();
            return;
        }

        // Fast path: layout inputs unchanged since last (possibly in-flight)
        // layout and the size matches what we already computed — nothing to do.
        if (!force && ReferenceEquals(_laidOutRoot, _root) && ReferenceEquals(_laidOutSelected, _selected) &&
            _laidOutHideSystem == _hideSystemRoot && _laidOutW == width && _laidOutH == height && _tiles.Count > 0)
        {
            return;
        }

        // Captured on the UI thread so the background task never reads fields that later calls may
        // change.
        var rootSnapshot = _root;
        var selectedSnapshot = _selected;
        var hideSnapshot = _hideSystemRoot;
        // Computed here, before the task starts, from the same snapshot that the task uses.
        var selectedPath = SelectedPathIds(selectedSnapshot, rootSnapshot);
        // The pre-increment gives this request a unique number that the posted callback checks.
        var gen = ++_layoutGeneration;

        Task.Run(() =>
        {
            var tiles = TreemapLayout.LayoutTreemap(
                rootSnapshot,
                new TreemapBox(0, 0, width, height),
                3,
                hideSnapshot,
                selectedPath);

            // Keyed by Id; if two tiles share an Id, the later one wins.
            var index = new Dictionary<string, FileNode>(tiles.Count);
            foreach (var t in tiles)
            {
                index[t.Node.Id] = t.Node;
            }

            if (selectedSnapshot is not null)
            {
                // Adds the selection and its ancestors even when they have no tile, stopping at
                // the root, or at the top of the tree if the root is not an ancestor.
                for (var n = selectedSnapshot; n is not null; n = n.Parent)
                {
                    index[n.Id] = n;
                    if (ReferenceEquals(n, rootSnapshot))
                    {
                        break;
                    }
                }

                // Direct children are indexed so DescendantIds can step from the selection into
                // them.
                foreach (var child in selectedSnapshot.Children)
                {
                    index[child.Id] = child;
                }
            }

            // Publish only if still the latest request (else user already
            // changed root/selection/size and a newer layout is in flight).
            UiDispatcher.Post(() =>
            {
                // Runs on the UI thread, so this comparison and the writes below cannot race with
                // RebuildLayout.
                if (gen != _layoutGeneration)
                {
                    return;
                }
                // Tiles, index and recorded inputs are replaced together, so the fast path and
                // HitTest see one consistent layout.
                _tiles = tiles;
                _nodeIndex = index;
                _laidOutRoot = rootSnapshot;
                _laidOutSelected = selectedSnapshot;
                _laidOutHideSystem = hideSnapshot;
                _laidOutW = width;
                _laidOutH = height;
                _canvas.QueueRender();
            });
        });
    }

    /// <summary>
    /// Returns null when nothing is selected or the root itself is selected; otherwise the
    /// selection plus its ancestors up to and including the root, e.g. selecting root/a/b gives {b,
    /// a, root}.
    /// </summary>
    private static IReadOnlySet<string>? SelectedPathIds(FileNode? node, FileNode? root)
    {
        if (node is null || ReferenceEquals(node, root)) return null;
        var ids = new HashSet<string>(new[] { node.Id });
        for (var current = node.Parent; current is not null; current = current.Parent)
        {
            ids.Add(current.Id);
            if (ReferenceEquals(current, root))
            {
                break;
            }
        }
        return ids;
    }

    /// <summary>
    /// Excludes the node itself and includes the root when the walk reaches it; a null node yields
    /// an empty set.
    /// </summary>
    private HashSet<string> AncestorIds(FileNode? node, FileNode? root)
    {
        var ids = new HashSet<string>();
        if (node is null) return ids;
        for (var current = node.Parent; current is not null; current = current.Parent)
        {
            ids.Add(current.Id);
            if (ReferenceEquals(current, root)) break;
        }
        return ids;
    }

    /// <summary>
    /// Always includes the node itself, but adds or descends into a child only if it is in
    /// _nodeIndex, so subtrees that were not laid out are skipped.
    /// </summary>
    private HashSet<string> DescendantIds(FileNode? node)
    {
        var ids = new HashSet<string>();
        if (node is null) return ids;
        ids.Add(node.Id);
        var stack = new Stack<FileNode>(node.Children);
        while (stack.Count > 0)
        {
            var current = stack.Pop();
            if (!_nodeIndex.ContainsKey(current.Id)) continue;
            ids.Add(current.Id);
            foreach (var child in current.Children) stack.Push(child);
        }
        return ids;
    }

    /// <summary>
    /// Drawing order follows _tiles, so later tiles paint over earlier ones; HitTest relies on this
    /// when it searches from the end.
    /// </summary>
    private void Render(SKCanvas canvas, int width, int height)
    {
        canvas.Clear(GtkUi.Sk("#0B0F14"));

        // Also shown while a root is set but its first layout is still in flight.
        if (_tiles.Count == 0)
        {
            DrawEmptyState(canvas, width, height);
            return;
        }

        var root = _root;
        if (root is null) return;

        var selectedId = _selected?.Id;
        var hoveredId = _hovered?.Id;
        // Selecting the root counts as no selection, so nothing is dimmed or outlined as a
        // subtree.
        var hasSelection = _selected is not null && !ReferenceEquals(_selected, root);
        var descendantIds = hasSelection ? DescendantIds(_selected) : new HashSet<string>();
        var ancestorIds = hasSelection ? AncestorIds(_selected, root) : new HashSet<string>();
        var totalSize = root.SizeBytes;

        // DT-E16: filter highlight, mirrors macOS fillForDepth/highlightForDepth.
        var hasFilter = !string.IsNullOrWhiteSpace(_filter);
        var colorMode = _colorMode();

        using var fillPaint = new SKPaint { IsAntialias = false, Style = SKPaintStyle.Fill };
        using var strokePaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke };

        foreach (var tile in _tiles)
        {
            var r = tile.Rect;
            // Tiles under half a pixel are skipped, except the selected one, which still needs its
            // locator box.
            if ((selectedId == null || tile.Node.Id != selectedId) && (r.Width < 0.5 || r.Height < 0.5)) continue;

            var baseColor = ColorFor(tile, colorMode);
            // Non-selected-subtree tiles dim to 30% opacity.
            var alpha = (byte)255;
            if (hasSelection && !descendantIds.Contains(tile.Node.Id))
            {
                // 255 × 0.30 truncates to 76, which is below the 127 threshold that later gates
                // outlines, the lock glyph and labels.
                alpha = (byte)(255 * 0.30);
            }

            // DT-E16: filtered-away tiles dim harder; preserves selection dimming when combined.
            var matches = !hasFilter || MatchesFilter(tile.Node, _filter);
            if (hasFilter && !matches)
            {
                // Min keeps the stronger dimming when selection and filter dimming both apply.
                alpha = Math.Min(alpha, (byte)45);
            }

            fillPaint.Color = baseColor.WithAlpha(alpha);

            var rect = new SKRect((float)r.X, (float)r.Y, (float)r.Right, (float)r.Bottom);
            canvas.DrawRect(rect, fillPaint);

            // Stroke: black 0.45 alpha, hairline for leaves / files, thicker container outlines.
            var isLeaf = tile.Node.Kind != FileKind.Directory || tile.Node.Children.Count == 0;
            // Container outlines thin with depth: depth 0 gives 1.5, depth 1 gives 1.1, depth 2
            // gives 0.7, and depth 3 or more gives the 0.5 floor.
            var strokeWidth = isLeaf ? 0.5f : Math.Max(0.5f, 1.5f - (tile.Depth * 0.4f));
            strokePaint.Color = new SKColor(0, 0, 0, (byte)(255 * 0.45));
            strokePaint.StrokeWidth = strokeWidth;
            canvas.DrawRect(rect, strokePaint);

            if (hoveredId != null && tile.Node.Id == hoveredId)
            {
                fillPaint.Color = new SKColor(255, 255, 255, (byte)(255 * 0.10));
                canvas.DrawRect(rect, fillPaint);
            }

            // DT-E16: visible filter match (cyan 0.85 stroke).
            if (hasFilter && matches && alpha > 127)
            {
                strokePaint.Color = GtkUi.SkA("#06B6D4", (byte)(255 * 0.85));
                strokePaint.StrokeWidth = 1.5f;
                strokePaint.PathEffect = null;
                canvas.DrawRect(rect, strokePaint);
            }

            // Needs room for the glyph, which is drawn around a point 8 px in from the tile's
            // corner.
            if (tile.IsSystemCritical && alpha > 127 && r.Width >= 22 && r.Height >= 18)
            {
                DrawLockGlyph(canvas, (float)r.X + 8, (float)r.Y + 8);
            }

            if (selectedId != null)
            {
                // The selected tile is also in descendantIds, so it must be tested first to get
                // its own outline.
                if (tile.Node.Id == selectedId)
                {
                    DrawSelectedTile(canvas, rect, width, height);
                }
                else if (descendantIds.Contains(tile.Node.Id))
                {
                    strokePaint.Color = GtkUi.SkA("#06B6D4", (byte)(255 * 0.55));
                    strokePaint.StrokeWidth = 1.5f;
                    strokePaint.PathEffect = null;
                    canvas.DrawRect(rect, strokePaint);
                }
                else if (ancestorIds.Contains(tile.Node.Id))
                {
                    strokePaint.Color = GtkUi.SkA("#06B6D4", (byte)(255 * 0.45));
                    strokePaint.StrokeWidth = 1.0f;
                    // The dash effect is disposed at the end of this block, after the paint's
                    // PathEffect has been reset to null.
                    using var dash = SKPathEffect.CreateDash(new float[] { 3, 3 }, 0);
                    strokePaint.PathEffect = dash;
                    canvas.DrawRect(rect, strokePaint);
                    strokePaint.PathEffect = null;
                }
            }

            // Dimmed tiles get no label.
            if (alpha > 127)
            {
                DrawLabel(canvas, tile, rect, totalSize, isLeaf);
            }
        }
    }

    private void DrawSelectedTile(SKCanvas canvas, SKRect rect, int width, int height)
    {
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            Color = GtkUi.SkA("#06B6D4", (byte)(255 * 0.95)),
        };

        // Tiles under 12 px get a filled 14 px locator box instead, so a tiny or zero-size
        // selection stays visible.
        if (rect.Width < 12 || rect.Height < 12)
        {
            var locator = LocatorRect(rect, width, height, 14);
            using var locatorFill = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Fill,
                Color = GtkUi.SkA("#06B6D4", (byte)(255 * 0.3)),
            };
            canvas.DrawRoundRect(locator, 3, 3, locatorFill);
            paint.StrokeWidth = 2;
            canvas.DrawRoundRect(locator, 3, 3, paint);
        }
        else
        {
            paint.StrokeWidth = 3;
            canvas.DrawRect(rect, paint);
        }
    }

    /// <summary>
    /// Grows the rect to at least the minimum size around its centre, then clamps it into the
    /// canvas; e.g. a 4×4 tile centred at (2,2) gives left = max(0, min(2−7, 786)) = 0, i.e.
    /// (0,0,14,14) on an 800-wide canvas.
    /// </summary>
    private static SKRect LocatorRect(SKRect r, int width, int height, float minimum)
    {
        var paddedWidth = Math.Max(r.Width, minimum);
        var paddedHeight = Math.Max(r.Height, minimum);
        var left = Math.Max(0, Math.Min(r.MidX - paddedWidth / 2, width - paddedWidth));
        var top = Math.Max(0, Math.Min(r.MidY - paddedHeight / 2, height - paddedHeight));
        return new SKRect(left, top, left + paddedWidth, top + paddedHeight);
    }

    /// <summary>
    /// An 8×6 rounded body below the point plus a half-circle shackle: the arc from 180° sweeps
    /// clockwise through the top.
    /// </summary>
    private void DrawLockGlyph(SKCanvas canvas, float cx, float cy)
    {
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Color = new SKColor(255, 255, 255, (byte)(255 * 0.72)),
        };
        var body = new SKRect(cx - 4, cy - 1, cx + 4, cy + 5);
        canvas.DrawRoundRect(body, 1.5f, 1.5f, paint);

        using var stroke = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.4f,
            Color = paint.Color,
        };
        using var shackle = new SKPath();
        shackle.AddArc(new SKRect(cx - 3, cy - 5, cx + 3, cy + 1), 180, 180);
        canvas.DrawPath(shackle, stroke);
    }

    private void DrawLabel(SKCanvas canvas, TreemapRect tile, SKRect rect, long totalSize, bool isLeaf)
    {
        // Tiles smaller than 22×14 get no text.
        if (rect.Width < 22 || rect.Height < 14) return;

        var name = tile.Node.Name;
        if (string.IsNullOrEmpty(name)) return;

        var size = tile.Node.FormattedSize;
        // A share of the root's size; e.g. 250 of 1000 bytes gives 25.0, shown as "25%".
        var pct = totalSize > 0 ? (double)tile.Node.SizeBytes / totalSize * 100.0 : 0;
        var percentText = FormatPercent(pct);

        var crumbX = rect.Left + 4;
        var textColor = new SKColor(255, 255, 255, (byte)(255 * 0.95));

        // At depth 0 the crumb strip has zero height, so depth-0 tiles use the single label.
        var crumbOccupies = tile.Depth == 0 ? 0f : 14f;
        // The strip appears only for non-leaf tiles below depth 0 that are at least 80 wide and 38
        // tall (14 + 24).
        var showCrumb = !isLeaf && crumbOccupies > 0 && rect.Width >= 80 && rect.Height >= crumbOccupies + 24;
        float fontSize;
        if (showCrumb)
        {
            fontSize = 11f;
        }
        else
        {
            fontSize = LabelFontSize(rect);
        }

        using var nameFont = new SKFont(SKTypeface.Default, fontSize, 1, 0);
        using var nameTextPaint = new SKPaint { IsAntialias = true, Color = textColor };

        if (showCrumb)
        {
            var crumbRect = new SKRect(rect.Left, rect.Top, rect.Right, rect.Top + crumbOccupies);
            using (var crumbBg = new SKPaint { IsAntialias = false, Color = new SKColor(0, 0, 0, (byte)(255 * 0.18)) })
            {
                canvas.DrawRect(crumbRect, crumbBg);
                // The baseline sits 10 px below the strip top, inside the 14 px strip.
                var crumbBaseline = crumbRect.Top + (crumbOccupies - 4);
                DrawClippedText(canvas, name ?? "", crumbX, crumbBaseline, nameFont, nameTextPaint, rect.Width - 8);
                using var pctPaint = new SKPaint { IsAntialias = true, Color = textColor.WithAlpha((byte)(255 * 0.75)) };
                using var pctFont = new SKFont(SKTypeface.Default, 10, 1, 0);
                var combined = percentText + "  " + size;
                var pctWidth = pctFont.MeasureText(combined, pctPaint);
                // Percent and size are right-aligned in the strip and are dropped entirely if they
                // would not fit beside the margins.
                if (pctWidth < rect.Width - 12)
                {
                    canvas.DrawText(combined, rect.Right - pctWidth - 4, crumbBaseline, pctFont, pctPaint);
                }
            }
        }
        else
        {
            var labelX = rect.Left + 4;
            // Places the first line just below the top edge; the size line goes one 9 pt line
            // further down.
            var baseline = rect.Top + nameFont.Size + 2;
            DrawClippedText(canvas, name!, labelX, baseline, nameFont, nameTextPaint, rect.Width - 8);

            if (rect.Width >= 56 && rect.Height >= 26)
            {
                using var sizePaint = new SKPaint { IsAntialias = true, Color = textColor.WithAlpha((byte)(255 * 0.72)) };
                using var sizeFont = new SKFont(SKTypeface.Default, 9, 1, 0);
                canvas.DrawText(size, labelX, baseline + sizeFont.Size + 2, sizeFont, sizePaint);
            }
        }
    }

    /// <summary>
    /// Picks the largest size whose width and height thresholds the tile meets; e.g. a 100×40 tile
    /// gets 12.
    /// </summary>
    private static float LabelFontSize(SKRect r)
    {
        if (r.Width >= 120 && r.Height >= 60) return 14;
        if (r.Width >= 80 && r.Height >= 36) return 12;
        if (r.Width >= 56 && r.Height >= 24) return 11;
        return 10;
    }

    /// <summary>
    /// Removes one character at a time until the text plus "…" fits, keeping at least one
    /// character, so very narrow widths can still overflow.
    /// </summary>
    private static void DrawClippedText(SKCanvas canvas, string text, float x, float y, SKFont font, SKPaint paint, float maxWidth)
    {
        if (maxWidth <= 0) return;
        var s = text;
        if (font.MeasureText(s, paint) > maxWidth)
        {
            while (s.Length > 1 && font.MeasureText(s + "…", paint) > maxWidth)
            {
                s = s.Substring(0, s.Length - 1);
            }

            s += "…";
        }

        canvas.DrawText(s, x, y, font, paint);
    }

    /// <summary>
    /// E.g. 25.4 gives "25%", 3.27 gives "3.3%", and anything under 1 gives "&lt;1%"; formatting
    /// uses the current culture.
    /// </summary>
    private static string FormatPercent(double pct)
    {
        if (pct >= 10) return $"{pct:0}%";
        if (pct >= 1) return $"{pct:0.0}%";
        return "<1%";
    }

    private void DrawEmptyState(SKCanvas canvas, int width, int height)
    {
        using var paint = new SKPaint { IsAntialias = true, Color = new SKColor(0x99, 0x99, 0x99) };
        using var font = new SKFont(SKTypeface.Default, 16, 1, 0);
        const string msg = "No data to display";
        var w = font.MeasureText(msg, paint);
        // Centred horizontally, with the baseline at the vertical middle.
        canvas.DrawText(msg, (width - w) / 2f, height / 2f, font, paint);
    }

    private SKColor ColorFor(TreemapRect tile, TreemapColorMode mode)
    {
        // Directories use the top-level index colour even in Category mode, so folders keep a
        // consistent colour.
        var color = (mode == TreemapColorMode.Category && tile.Node.Kind != FileKind.Directory)
            ? TreemapColorPalette.ColorForCategory(tile.Node.Category, IsDark)
            : TreemapColorPalette.ColorForDepth(tile.TopLevelIndex, IsDark);
        return new SKColor(color.R, color.G, color.B, color.A);
    }

    private void OnPointerMoved(double x, double y)
    {
        // Hit-testing uses the published tiles, so it can lag behind a layout that is still in
        // flight.
        var tile = HitTest(x, y);
        if (!ReferenceEquals(tile, _hovered))
        {
            _hovered = tile;
            NodeHovered?.Invoke(tile);
            _canvas.QueueRender();
        }
    }

    private void OnPointerLeft()
    {
        if (_hovered != null)
        {
            _hovered = null;
            NodeHovered?.Invoke(null);
            _canvas.QueueRender();
        }
    }

    private void OnPressed(GestureClick gesture, double x, double y)
    {
        // Read before hit-testing; a press outside every tile is ignored for all buttons.
        var button = gesture.GetCurrentButton();
        var tile = HitTest(x, y);
        if (tile is null) return;

        if (button == 3)
        {
            ContextRequested?.Invoke(tile, _canvas, x, y);
            return;
        }

        // Set before NodeSelected fires; for a drill-in the handler of NodeActivated is expected
        // to change what is shown, so no relayout runs here.
        _selected = tile;
        NodeSelected?.Invoke(tile);
        if (tile.Kind == FileKind.Directory && tile.Children.Count > 0)
        {
            NodeActivated?.Invoke(tile);
        }
        else
        {
            // Forced because the selection path is a layout input.
            RebuildLayout(force: true);
        }
    }

    private FileNode? HitTest(double x, double y)
    {
        // Searches from the end so that the tile painted last, on top, wins where rects overlap.
        for (var i = _tiles.Count - 1; i >= 0; i--)
        {
            if (_tiles[i].Rect.Contains(x, y)) return _tiles[i].Node;
        }

        return null;
    }
}
