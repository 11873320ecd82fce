using Cairo;
using Gdk;
using Gtk;
using Markdly.Onboarding;
using Markdly.Services;
using Widget = Gtk.Widget;

namespace Markdly.Gtk;

/// <summary>
/// Fills the four round corners of a spotlight's cut-out. The cut-out's rounded corners each
/// leave a sliver the scrim does not cover. The host computes the slivers and the scrim (both
/// can change without the spotlight changing); this layer paints them.
/// </summary>
internal sealed class SpotlightCornerLayer : DrawingArea
{
    private (double R, double G, double B, double A) _scrim;
    private IReadOnlyList<SpotlightCornerSliver> _slivers = [];

    public SpotlightCornerLayer()
    {
        CanTarget = false;
        CanFocus = false;
        Hexpand = true;
        Vexpand = true;
        Halign = Align.Fill;
        Valign = Align.Fill;
        Visible = false;
        SetDrawFunc(Draw);
    }

    /// <summary>Shows the slivers over <paramref name="scrimRgba"/>'s colour. Showing the same
    /// slivers and colour again is a no-op, so repeating a call is cheap.</summary>
    public void Show(IReadOnlyList<SpotlightCornerSliver> slivers, string scrimRgba)
    {
        // An empty list hides the layer, the same as Clear.
        if (slivers.Count == 0)
        {
            Clear();
            return;
        }

        (double R, double G, double B, double A) scrim;
        try
        {
            scrim = MarkdlySpotlight.ParseRgba(scrimRgba);
        }
        catch (FormatException fe)
        {
            // The layer is cleared rather than taking the spotlight down.
            DiagnosticLogBuffer.Shared.Warn("onboarding",
                "The spotlight's dim could not be read.", fe);
            Clear();
            return;
        }

        // Comparing with the values already shown skips a redraw when the host repeats the same
        // call.
        if (Visible && scrim == _scrim && SameSlivers(slivers, _slivers))
        {
            return;
        }

        _slivers = slivers;
        _scrim = scrim;
        Visible = true;
        QueueDraw();
    }

    public void Clear()
    {
        // QueueDraw isn't needed here: a hidden layer isn't drawn, and Show queues a draw when it
        // shows again.
        if (!Visible && _slivers.Count == 0) return;
        _slivers = [];
        Visible = false;
    }

    private void Draw(DrawingArea area, Context cr, int width, int height)
    {
        // Each sliver is filled separately so overlapping slivers are never merged by the fill
        // rule.
        if (_slivers.Count == 0) return;
        cr.SetSourceRgba(_scrim.R, _scrim.G, _scrim.B, _scrim.A);
        foreach (var sliver in _slivers)
        {
            AppendSliver(cr, sliver);
            cr.Fill();
        }
    }

    // The region between the hole's corner and the arc of radius r about the arc centre.
    private static void AppendSliver(Context cr, SpotlightCornerSliver sliver)
    {
        var (x, y) = sliver.HoleCorner;
        var (cx, cy) = sliver.ArcCentre;
        var r = sliver.Radius;

        cr.NewPath();
        cr.MoveTo(x, y);
        // Each case goes from the hole's corner along one edge by r, then sweeps a quarter arc
        // counter-clockwise back toward the other edge; ClosePath returns to the corner. Any
        // unknown corner value draws as bottom-left.
        switch (sliver.Corner)
        {
            case SpotlightCorner.TopLeft:
                cr.LineTo(x + r, y);
                cr.ArcNegative(cx, cy, r, -Math.PI / 2, -Math.PI);
                break;
            case SpotlightCorner.TopRight:
                cr.LineTo(x, y + r);
                cr.ArcNegative(cx, cy, r, 0, -Math.PI / 2);
                break;
            case SpotlightCorner.BottomRight:
                cr.LineTo(x - r, y);
                cr.ArcNegative(cx, cy, r, Math.PI / 2, 0);
                break;
            default:
                cr.LineTo(x, y - r);
                cr.ArcNegative(cx, cy, r, Math.PI, Math.PI / 2);
                break;
        }

        cr.ClosePath();
    }

    private static bool SameSlivers(IReadOnlyList<SpotlightCornerSliver> a,
        IReadOnlyList<SpotlightCornerSliver> b)
    {
        if (a.Count != b.Count) return false;
        for (var i = 0; i < a.Count; i++)
        {
            // Slivers are compared by value in order, so the same slivers in a different order
            // count as changed.
            if (a[i] != b[i]) return false;
        }

        return true;
    }
}
