using NorlaTo.Onboarding;

namespace NorlaTo.Gtk;

/// <summary>Paints the corner slivers of the tour's spotlight: either of the cut's corners that would
/// fall outside the showing monitor's work area, onto the neighbouring monitor. Everything else comes
/// from <see cref="RegionScrim"/>; see <see cref="NorlaToSpotlight.CornerSlivers(double, double)"/>
/// for why only the corner actually left over.</summary>
sealed class SpotlightCornerLayer : global::Gtk.DrawingArea
{
    private (double R, double G, double B, double A) _scrim;
    private IReadOnlyList<SpotlightCornerSliver> _slivers = [];
    public SpotlightCornerLayer()
    {
        this.CanTarget = false;
        this.CanFocus = false;
        this.Hexpand = true;
        this.Vexpand = true;
        this.Halign = global::Gtk.Align.Fill;
        this.Valign = global::Gtk.Align.Fill;
        this.Visible = false;
        this.SetDrawFunc(Draw);
    }
    public void Show(IReadOnlyList<SpotlightCornerSliver> slivers, string scrimRgba)
    {
        // An empty list hides the layer rather than drawing nothing over a surface that is still
        // visible.
        if (slivers.Count == 0) { Clear(); return; }
        (double R, double G, double B, double A) scrim;
        try { scrim = NorlaToSpotlight.ParseRgba(scrimRgba); }
        catch (FormatException e) { Utilities.Log.Warn("The spotlight's dim could not be read.", e, "app");
                                    Clear(); return; }
        // Unchanged on every other mouse move over the overlay.
        if (Visible && scrim == _scrim && SameSlivers(slivers, _slivers)) return;
        _slivers = slivers;
        _scrim = scrim;
        Visible = true;
        QueueDraw();
    }
    public void Clear()
    {
        // This makes Clear cheap to call again and again while the layer is already hidden and
        // empty.
        if (!Visible && _slivers.Count == 0) return;
        _slivers = [];
        Visible = false;
    }
    private void Draw(global::Gtk.DrawingArea area, Cairo.Context cr, int width, int height)
    {
        // The layer may still be asked to draw after Clear, so an empty list paints nothing.
        if (_slivers.Count == 0) return;
        cr.SetSourceRgba(_scrim.R, _scrim.G, _scrim.B, _scrim.A);
        foreach (SpotlightCornerSliver sliver in _slivers)
        {
            AppendSliver(cr, sliver);
            cr.Fill();
        }
    }
    /// <summary>The wedge from the stage's cut corner, along the cut's side, around the arc and back:
    /// a rectangle's corner with a quarter circle out of it. The arc is walked backwards ("negatively").</summary>
    private static void AppendSliver(Cairo.Context cr, SpotlightCornerSliver sliver)
    {
        (double X, double Y) from = sliver.HoleCorner;
        (double X, double Y) corner = sliver.ArcCentre;
        double radius = sliver.Radius;
        cr.NewPath();
        cr.MoveTo(from.X, from.Y);
        switch (sliver.Corner)
        {
            // From the cut's corner along one side to the start of the arc, then around it.
            // All four walk negatively.
            case SpotlightCorner.TopLeft:
                // Each case starts at the cut corner and runs along one side for radius, to the
                // point where the arc begins. Walking the arc negatively then ends it on the other
                // side, and ClosePath goes back to the corner.
                cr.LineTo(from.X + radius, from.Y);
                cr.ArcNegative(corner.X, corner.Y, radius, -Math.PI / 2, -Math.PI);
                break;
            case SpotlightCorner.TopRight:
                cr.LineTo(from.X, from.Y + radius);
                cr.ArcNegative(corner.X, corner.Y, radius, 0.0, -Math.PI / 2);
                break;
            case SpotlightCorner.BottomRight:
                cr.LineTo(from.X - radius, from.Y);
                cr.ArcNegative(corner.X, corner.Y, radius, Math.PI / 2, 0.0);
                break;
            default:
                cr.LineTo(from.X, from.Y - radius);
                cr.ArcNegative(corner.X, corner.Y, radius, Math.PI, Math.PI / 2);
                break;
        }
        cr.ClosePath();
    }
    private static bool SameSlivers(IReadOnlyList<SpotlightCornerSliver> a,
                                    IReadOnlyList<SpotlightCornerSliver> b)
    {
        if (a.Count != b.Count) return false;
        // The slivers are compared one by one using record equality, so the same slivers in a
        // different order count as a change.
        for (int i = 0; i < a.Count; i++) if (a[i] != b[i]) return false;
        return true;
    }
}
