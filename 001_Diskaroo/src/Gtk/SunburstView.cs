// Sunburst chart view: SkiaSharp rendering on a GTK4 canvas, with hit-testing.
//
// Heavy work off the UI thread: layout and the nodeId->node index build off-thread,
// posted back to the UI thread and applied together. Slice geometry: top-left origin
// with y down, angle 0 = 12 o'clock, increasing clockwise.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Diskaroo.Models;
using Diskaroo.Services;
using TalviDex;
using Gtk;
using SkiaSharp;

namespace Diskaroo.Gtk;

internal sealed class SunburstView : Box
{
    private const bool IsDark = true;
    private readonly SkiaCanvas _canvas;
    private readonly TreemapColorModeProvider _colorMode;
    private FileNode? _root;
    private FileNode? _selected;
    private FileNode? _hovered;
    private SunburstGeometry _geometry;
    public event Action<FileNode>? NodeActivated;
    public event Action? DrilledOut;
    public event Action<FileNode?>? NodeHovered;
    public event Action<FileNode>? NodeSelected;
    public event Action<FileNode, Widget, double, double>? ContextRequested;
    private string _filter = "";
    // Node id -> node and id -> segment, built by the layout pass (off-thread, covering
    // depths 0..5) and consumed by hit-testing and highlight.
    private List<SunburstSegment> _segments = new();
    private Dictionary<string, FileNode> _nodeIndex = new();
    private Dictionary<string, SunburstSegment> _segmentByNodeId = new();
    // Which root the current layout belongs to, and the canvas dimensions it was laid out
    // at. _laidOutRoot/_laidOutW/_laidOutH are always written as a trio - check all three
    // together, never independently.
    private FileNode? _laidOutRoot;
    private int _laidOutW;
    private int _laidOutH;
    private static SKTypeface? _mono;
    // Bumped on each new layout so a slow pass's result can be dropped if a newer one
    // finished first.
    private int _layoutGeneration;
    public SunburstView(TreemapColorModeProvider colorMode) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _colorMode = colorMode;
        _canvas = new SkiaCanvas { RenderFrame = Render };
        Append(_canvas);

        var motion = EventControllerMotion.New();
        motion.OnMotion += (_, e) => OnPointerMoved(e.X, e.Y);
        motion.OnLeave += (_, _) => OnPointerLeft();
        _canvas.AddController(motion);

        var click = GestureClick.New();
        click.SetButton(0);
        click.OnPressed += (sender, e) => OnPressed(sender, e.X, e.Y);
        _canvas.AddController(click);

        _canvas.OnResize += (_, _) => RebuildLayout();
    }

    public FileNode? DisplayedRoot => _root;

    public void SetRoot(FileNode? root)
    {
        // Setting the same root again is a no-op, which keeps the current hover and selection.
        if (ReferenceEquals(_root, root)) return;
        _root = root;
        _hovered = null;
        _selected = null;
        RebuildLayout(force: true);
    }

    public void SelectExternally(FileNode? node)
    {
        if (ReferenceEquals(_selected, node)) return;
        _selected = node;
        _canvas.QueueRender();
    }

    public void RefreshColorMode() => _canvas.QueueRender();

    // Dim (not hide) segments whose label/name doesn't match - preserves ring/slice geometry.
    public void SetFilter(string? filter)
    {
        var f = filter ?? "";
        if (_filter == f) return;
        _filter = f;
        _canvas.QueueRender();
    }

    public void NotifyTreeChanged()
    {
        // Hover is cleared because the hovered node may have left the tree. Selection is kept and
        // is matched by id after the rebuild.
        _hovered = null;
        RebuildLayout(force: true);
    }

    // Off-thread: layout plus the nodeId->node index build. force: rebuild even when the
    // (root, width, height) trio matches the last completed pass - only tree membership
    // changed (delete/move), not the root.
    private void RebuildLayout(bool force = false)
    {
        var w = _canvas.GetWidth();
        var h = _canvas.GetHeight();
        var root = _root;
        // With no root or a zero-sized canvas, the layout is cleared synchronously. The generation
        // bump drops a pass still running for an earlier root.
        if (root == null || w <= 0 || h <= 0)
        {
            _layoutGeneration++;
            _segments = new List<SunburstSegment>();
            _segmentByNodeId = new Dictionary<string, SunburstSegment>();
            _nodeIndex = new Dictionary<string, FileNode>();
            _geometry = default;
            _canvas.QueueRender();
            return;
        }

        // Skipping is allowed only when a completed pass matches this root and size and produced
        // segments. An empty result is always recomputed.
        if (!force
            && ReferenceEquals(_laidOutRoot, root) && _laidOutW == w && _laidOutH == h
            && _segments.Count > 0)
        {
            return;
        }

        // This is captured before Task.Run, so the continuation can tell whether a later call has
        // superseded it.
        var generation = ++_layoutGeneration;
        Task.Run(() =>
        {
            // Depth 5 must equal the maxDepth given to BuildNodeIndex on the next line. Otherwise
            // segments could reference ids missing from _nodeIndex, and Render and HitTest would
            // silently skip them.
            var (segments, geometry) = SunburstLayout.Layout(root, w, h, 5, null);
            var index = BuildNodeIndex(root, 5);
            var byId = new Dictionary<string, SunburstSegment>(segments.Count);
            foreach (var seg in segments) byId[seg.NodeId] = seg;

            UiDispatcher.Post(() =>
            {
                // A newer layout was requested while this one was running - drop it rather
                // than apply a stale layout. The newer pass, already in flight or queued,
                // will deliver fresh values.
                if (generation != _layoutGeneration) return;
                _segments = segments;
                _geometry = geometry;
                _nodeIndex = index;
                _segmentByNodeId = byId;
                _laidOutRoot = root;
                _laidOutW = w;
                _laidOutH = h;
                _canvas.QueueRender();
            });
        });
    }

    // Depth-first walk using the same depth bound as the layout - covers every node the
    // layout could have produced a segment for, so a hit test never misses because the
    // index lacked an entry.
    private static Dictionary<string, FileNode> BuildNodeIndex(FileNode root, int maxDepth)
    {
        var index = new Dictionary<string, FileNode>();
        void Walk(FileNode node, int depth)
        {
            index[node.Id] = node;
            // The root is depth 0, so nodes down to depth maxDepth are indexed and their children
            // are not visited.
            if (depth >= maxDepth) return;
            foreach (var c in node.Children) Walk(c, depth + 1);
        }
        Walk(root, 0);
        return index;
    }

    private void Render(SKCanvas canvas, int width, int height)
    {
        canvas.Clear(GtkUi.Sk("#0B0F14", 255));
        var root = _root;
        if (root == null)
        {
            DrawCenteredMessage(canvas, width / 2f, height / 2f, "No data to display");
            return;
        }
        if (_segments.Count == 0)
        {
            DrawCenterDisc(canvas);
            DrawCenteredMessage(canvas, (float)_geometry.CenterX,
                (float)(_geometry.CenterY + Math.Max(0, _geometry.CenterRadius) + 32),
                "No data to display");
            return;
        }

        var mode = _colorMode.Invoke();
        var selectedId = _selected?.Id;
        var hoveredId = _hovered?.Id;
        var isFiltering = !string.IsNullOrWhiteSpace(_filter);
        using var leaf = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        using var edge = new SKPaint
        {
            IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 0.5f,
            Color = new SKColor(0, 0, 0, 115),
        };
        using var matchRing = new SKPaint
        {
            IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f,
            Color = GtkUi.SkA("#06B6D4", (byte)(255 * 0.85f)),
        };

        foreach (var seg in _segments)
        {
            // A segment whose node is missing from the index is neither drawn nor hit-tested.
            if (!_nodeIndex.TryGetValue(seg.NodeId, out var node)) continue;
            var color = ColorFor(seg, node, mode);
            var isHovered = hoveredId != null && seg.NodeId == hoveredId;
            var display = isHovered ? Tint(TreemapColorPalette.HoverTint(Palette(color))) : color;
            var matches = !isFiltering || TreemapView.MatchesFilter(node, _filter);
            // A non-matching segment keeps its slot and is drawn at 18% of its alpha. For example,
            // alpha 255 becomes 45.
            leaf.Color = isFiltering && !matches ? display.WithAlpha((byte)(display.Alpha * 0.18)) : display;

            using var path = BuildWedgePath(seg);
            canvas.DrawPath(path, leaf);
            canvas.DrawPath(path, edge);
            if (isFiltering && matches) canvas.DrawPath(path, matchRing);
            if (!isFiltering || matches) DrawLabel(canvas, seg, node, root);
        }

        // The selection ring is drawn after all wedges, so neighbouring fills cannot paint over
        // it.
        if (selectedId != null && _segmentByNodeId.TryGetValue(selectedId, out var selSeg))
        {
            using var ring = new SKPaint
            {
                IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2,
                Color = GtkUi.SkA("#06B6D4", (byte)(255 * 0.95f)),
            };
            using var p = BuildWedgePath(selSeg);
            canvas.DrawPath(p, ring);
        }
        // The disc is drawn last so it covers any segment or label drawn inside CenterRadius.
        DrawCenterDisc(canvas);
    }

    // One closed wedge path for a segment, or a donut for a full-circle one (a single
    // sibling holding ~every unit of the parent - an arc can't represent a full 360-degree
    // sweep on both ends, so two concentric circles instead).
    private SKPath BuildWedgePath(SunburstSegment seg)
    {
        var cx = (float)_geometry.CenterX;
        var cy = (float)_geometry.CenterY;
        var path = new SKPath();
        // A sweep within 1e-4 rad of 2π is treated as a full ring. An arc from a point back to the
        // same point would degenerate, so this draws two circles instead, and EvenOdd fill turns
        // the inner circle into a hole.
        if (seg.AngularSpan >= Math.PI * 2 - 1e-4)
        {
            path.FillType = SKPathFillType.EvenOdd;
            path.AddCircle(cx, cy, (float)seg.OuterRadius);                  // outer
            path.AddCircle(cx, cy, (float)seg.InnerRadius);                  // inner cut-out
            return path;
        }
        // Skia measures arc angles in degrees from 3 o'clock, while segment angles are radians
        // from 12 o'clock, so this subtracts 90. For example, StartAngle π/2 (3 o'clock) becomes
        // 90 - 90 = 0.
        var startDeg = (float)(seg.StartAngle * 180 / Math.PI - 90);
        var sweepDeg = (float)(seg.AngularSpan * 180 / Math.PI);
        var outerRect = new SKRect(cx - (float)seg.OuterRadius, cy - (float)seg.OuterRadius,
                                   cx + (float)seg.OuterRadius, cy + (float)seg.OuterRadius);
        var innerRect = new SKRect(cx - (float)seg.InnerRadius, cy - (float)seg.InnerRadius,
                                   cx + (float)seg.InnerRadius, cy + (float)seg.InnerRadius);
        // The outer arc starts a new contour; the inner arc runs back the other way and is
        // joined to it by a line, and Close() wires the inner arc's end back to the outer
        // arc's start.
        path.ArcTo(outerRect, startDeg, sweepDeg, true);
        // The negative sweep traces the inner arc back from the end angle to the start angle, so
        // the outline never crosses itself. forceMoveTo=false joins it to the outer arc's end with
        // a straight radial edge.
        path.ArcTo(innerRect, startDeg + sweepDeg, -sweepDeg, false);
        path.Close();
        return path;
    }

    // Center-disc backdrop drawn on top of leaf/edge passes so the current root renders
    // inside a solid panel with its name, size and a "previous level" cue.
    private void DrawCenterDisc(SKCanvas canvas)
    {
        var ctx = _root;
        if (ctx == null || _geometry.CenterRadius <= 0) return;
        var cx = (float)_geometry.CenterX;
        var cy = (float)_geometry.CenterY;
        var r = (float)_geometry.CenterRadius;

        using var disc = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = GtkUi.Sk("#1A1A1A", 255) };
        canvas.DrawCircle(cx, cy, r, disc);

        using var ring = new SKPaint
        {
            IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1,
            Color = new SKColor(255, 255, 255, 46),
        };
        canvas.DrawCircle(cx, cy, r, ring);

        // 1.6r keeps the text within a chord near the middle of the disc. For example, r = 50
        // allows 80 px of text.
        var maxWidth = Math.Max(0f, r * 1.6f);
        var nameSize = r >= 48 ? 13f : 11f;
        var metaSize = r >= 48 ? 11f : 10f;
        var hasBackCue = ctx.Parent != null && r >= 32;

        using var nameFont = new SKFont(SKTypeface.Default, nameSize);
        using var metaFont = new SKFont(MonoTypeface, metaSize);
        using var hintFont = new SKFont(SKTypeface.Default, 9f);
        const float gap = 4;
        var stackHeight = nameFont.Size + gap + metaFont.Size
            + (hasBackCue ? gap + 2 + hintFont.Size : 0);

        // This vertically centres the whole stack on cy: the first baseline sits one name-font
        // height below the stack's top.
        var baseline = cy - stackHeight / 2 + nameFont.Size;

        using var namePaint = new SKPaint { IsAntialias = true, Color = GtkUi.Sk("#FFFFFF", 235) };
        DrawCenteredClipped(canvas, ctx.Name, cx, baseline, nameFont, namePaint, maxWidth);
        baseline += gap + metaFont.Size;
        using var metaPaint = new SKPaint { IsAntialias = true, Color = GtkUi.Sk("#FFFFFF", 140) };
        DrawCenteredClipped(canvas, ctx.FormattedSize, cx, baseline, metaFont, metaPaint, maxWidth);

        if (hasBackCue)
        {
            baseline += gap + 2 + hintFont.Size;
            using var hintPaint = new SKPaint { IsAntialias = true, Color = GtkUi.Sk("#06B6D4", 255) };
            DrawCenteredClipped(canvas, "↑ Back", cx, baseline, hintFont, hintPaint, maxWidth);
        }
    }

    // Per-segment label: the node's name and its size as a percent of the *laid-out
    // root* (the zoom subtree being viewed — not the whole-drive ancestor).
    private void DrawLabel(SKCanvas canvas, SunburstSegment seg, FileNode node, FileNode root)
    {
        var thickness = seg.OuterRadius - seg.InnerRadius;
        // Labels need a ring at least 16 px thick, a span of at least 14° in ring 0 or 24° in
        // outer rings, and an arc length of at least 36 px at the mid radius.
        if (thickness < 16) return;
        var isRing0 = seg.Ring == 0;
        var minSpan = (isRing0 ? 14 : 24) * Math.PI / 180;
        if (seg.AngularSpan < minSpan) return;
        var arcLen = seg.AngularSpan * seg.MidRadius;
        if (arcLen < 36) return;

        var rootSize = root.SizeBytes;
        // A root of 0 bytes shows every child as "<1%" instead of dividing by zero.
        var pct = rootSize > 0 ? (double)node.SizeBytes / rootSize * 100.0 : 0; // percent of the laid-out root

        var nameSize = isRing0 ? 13f : 11f;
        var metaSize = isRing0 ? 12f : 10f;
        // Text width is capped by both the arc length (minus padding) and 2.4 times the ring
        // thickness, because radial text runs along the thickness. For example, thickness 20 and
        // arcLen 100 give min(92, 48) = 48.
        var maxTextWidth = (float)Math.Max(0, Math.Min(arcLen - 8, thickness * 2.4));
        if (maxTextWidth <= 8) return;

        var mid = seg.MidAngle;
        // Subtracting π/2 maps the 12 o'clock zero to the 3 o'clock zero that cos/sin use. Because
        // y grows downward, a positive angle then moves clockwise. For example, mid = π/2 gives
        // (cx + r, cy).
        var midX = (float)(_geometry.CenterX + seg.MidRadius * Math.Cos(mid - Math.PI / 2));
        var midY = (float)(_geometry.CenterY + seg.MidRadius * Math.Sin(mid - Math.PI / 2));
        // Radial (not tangential): along the ray from the sunburst center through mid.
        // Normalize to (-pi, pi] and keep glyphs upright by flipping rays pointing left.
        var norm = mid - Math.PI / 2;
        while (norm > Math.PI) norm -= Math.PI * 2;
        while (norm < -Math.PI) norm += Math.PI * 2;
        // Rays with a normalized angle beyond ±90° point into the left half, so their text is
        // turned a further 180° to stay upright. For example, mid = 5π/4 normalizes to 3π/4 and
        // becomes 7π/4, giving a rotation of 315°.
        var textAngleDeg = (float)((norm is > (Math.PI / 2) or < (-Math.PI / 2) ? norm + Math.PI : norm)
            * 180 / Math.PI);

        using var namePaint = new SKPaint { IsAntialias = true, Color = GtkUi.Sk("#FFFFFF", (byte)(255 * 0.95f)) };
        using var metaPaint = new SKPaint { IsAntialias = true, Color = GtkUi.Sk("#FFFFFF", (byte)(255 * 0.71f)) };
        using var nameFont = new SKFont(SKTypeface.Default, nameSize);
        using var metaFont = new SKFont(MonoTypeface, metaSize);

        // Save/Restore scope the translate + rotate to this label.
        canvas.Save();
        canvas.Translate(midX, midY);
        canvas.RotateDegrees(textAngleDeg);
        var lineHeight = nameFont.Size + 2 + metaFont.Size;
        DrawCenteredClipped(canvas, node.Name, 0, -lineHeight / 2 + nameFont.Size, nameFont, namePaint, maxTextWidth);
        DrawCenteredClipped(canvas, FormatPercent(pct), 0, lineHeight / 2, metaFont, metaPaint, maxTextWidth);
        canvas.Restore();
    }
    private static SKTypeface MonoTypeface => _mono ??= SKTypeface.FromFamilyName("monospace") ?? SKTypeface.Default;

    // Centered at the given point.
    private static void DrawCenteredMessage(SKCanvas canvas, float cx, float cy, string text)
    {
        using var font = new SKFont(SKTypeface.Default, 14);
        using var paint = new SKPaint { IsAntialias = true, Color = new SKColor(153, 153, 153) };
        var width = font.MeasureText(text, paint);
        canvas.DrawText(text, cx - width / 2, cy, font, paint);
    }

    // Drops characters from the right edge, one at a time, until the text plus "…" fits
    // (keeping at least one character), then draws it centered on cx.
    private static void DrawCenteredClipped(SKCanvas canvas, string text, float cx, float baselineY,
        SKFont font, SKPaint paint, float maxWidth)
    {
        if (maxWidth <= 0 || string.IsNullOrEmpty(text)) return;
        var resultText = text;
        var width = font.MeasureText(resultText, paint);
        if (width > maxWidth)
        {
            // Characters are trimmed until the text with the ellipsis fits, but at least one
            // character is kept, so the result can still exceed maxWidth.
            while (resultText.Length > 1 && font.MeasureText(resultText + "…", paint) > maxWidth)
                resultText = resultText[..^1];
            resultText += "…";
            width = font.MeasureText(resultText, paint);
        }
        canvas.DrawText(resultText, cx - width / 2, baselineY, font, paint);
    }

    private static string FormatPercent(double pct) =>
        pct >= 10 ? $"{pct:0}%" : pct >= 1 ? $"{pct:0.0}%" : "<1%";

    private SKColor ColorFor(SunburstSegment seg, FileNode node, TreemapColorMode mode)
    {
        PaletteColor color;
        // Category colouring applies only to non-directories. Directories always take depth
        // colours keyed by their top-level branch.
        if (mode == TreemapColorMode.Category && node.Kind != FileKind.Directory)
        {
            color = TreemapColorPalette.ColorForCategory(node.Category, seg.Ring, IsDark);
        }
        else
        {
            color = TreemapColorPalette.ColorForDepth(seg.TopLevelIndex, seg.Ring, IsDark);
        }
        return Tint(color);
    }

    private static SKColor Tint(PaletteColor c) => new(c.R, c.G, c.B, c.A);
    private static PaletteColor Palette(SKColor c) => new(c.Red, c.Green, c.Blue, c.Alpha);

    // --- Hit testing ------------------------------------------------------

    private FileNode? HitTest(double x, double y)
    {
        var seg = SunburstLayout.HitTest(x, y, _segments, _geometry);
        if (seg == null) return null;
        return _nodeIndex.TryGetValue(seg.Value.NodeId, out var node) ? node : null;
    }

    private bool IsInsideCenterDisc(double x, double y)
    {
        if (_geometry.CenterRadius <= 0) return false;
        var dx = x - _geometry.CenterX;
        var dy = y - _geometry.CenterY;
        return Math.Sqrt(dx * dx + dy * dy) < _geometry.CenterRadius;
    }

    private void OnPointerMoved(double x, double y)
    {
        var node = HitTest(x, y);
        if (!ReferenceEquals(node, _hovered))
        {
            _hovered = node;
            NodeHovered?.Invoke(node);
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
        var button = gesture.GetCurrentButton();
        // A non-right click on the disc always drills out, even when a segment lies underneath. A
        // right click falls through to the segment hit test.
        if (button != 3 && IsInsideCenterDisc(x, y))
        {
            DrilledOut?.Invoke();
            return;
        }
        var node = HitTest(x, y);
        if (node == null) return;
        if (button == 3)
        {
            ContextRequested?.Invoke(node, _canvas, x, y);
            return;
        }
        // Only a directory with children drills in. Empty directories and files become the
        // selection instead.
        if (node.Kind == FileKind.Directory && node.Children.Count > 0)
        {
            NodeActivated?.Invoke(node);
            return;
        }
        _selected = node;
        NodeSelected?.Invoke(node);
        _canvas.QueueRender();
    }
}
