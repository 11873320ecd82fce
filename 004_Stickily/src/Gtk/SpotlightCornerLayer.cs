/*
 * Fills scrim-coloured quarter-circle slivers at the corners of the onboarding spotlight hole so
 * the cut-out reads as rounded. Show, Clear and the tray and veil setters each post their changes
 * through UiDispatcher, and Draw reads that state whenever GTK repaints. The layer becomes visible
 * only when Show runs while the veil flag is set. SpotlightCorners parses the scrim colour and
 * works out the sliver geometry; this class only traces and fills each sliver.
 */
using Cairo;
using Gtk;
using TaldaTo.Onboarding;
using TalviDex;
using Stickily.Onboarding;
using Stickily.Services;

namespace Stickily.Gtk;

/// <summary>
/// Four quarter circles of scrim that round off the corners of the
/// onboarding spotlight's hole.
/// </summary>
internal sealed class SpotlightCornerLayer : DrawingArea, ISpotlightCorners
{
    private readonly Func<string> _scrimRgba;
    private AnchorRect? _anchor;
    private double _cornerRadius;
    private (double R, double G, double B, double A) _scrim;
    private bool _veiled;
    private bool _trayAvailable = true;

    public SpotlightCornerLayer(Func<string> scrimRgba)
    {
        _scrimRgba = scrimRgba ?? throw new ArgumentNullException(nameof(scrimRgba));
        // Not targetable, so pointer input passes through the corners to the widgets beneath.
        CanTarget = false;
        Hexpand = true;
        Vexpand = true;
        Halign = Align.Fill;
        Valign = Align.Fill;
        Visible = false;
        SetDrawFunc(Draw);
    }

    public void Show(AnchorRect anchor, double cornerRadius)
    {
        UiDispatcher.Post(() =>
        {
            try
            {
                // If the colour string fails to parse, the failure is logged and the whole Show is
                // dropped, so the earlier anchor, radius and visibility stay as they were.
                _scrim = SpotlightCorners.ParseRgba(_scrimRgba());
            }
            catch (Exception ex)
            {
                DiagnosticFailureLog.Persist("spotlight_corner_scrim", ex);
                return;
            }

            _anchor = anchor;
            _cornerRadius = cornerRadius;
            // Visibility follows the veil flag at this moment, so ShowVeil on its own never shows
            // the layer; a later Show is needed.
            Visible = _veiled;
            QueueDraw();
        });
    }

    public void Clear()
    {
        UiDispatcher.Post(() =>
        {
            _anchor = null;
            _cornerRadius = 0;
            Visible = false;
        });
    }

    public void ApplyTrayAvailability(bool available) => UiDispatcher.Post(() => _trayAvailable = available);

    public void ShowVeil() => UiDispatcher.Post(() => _veiled = true);

    public void ClearVeil()
    {
        // Both resets are posted, the veil flag first, so they run in that order on the UI thread.
        UiDispatcher.Post(() => _veiled = false);
        Clear();
    }

    private void Draw(DrawingArea area, Context cr, int width, int height)
    {
        // An anchor outside the window can only be the status area; without one there is no hole to round.
        if (!_trayAvailable && _anchor is { } a && (a.Right <= 0 || a.Bottom <= 0 || a.X >= width || a.Y >= height)) return;
        var slivers = SpotlightCorners.For(width, height, _anchor, _cornerRadius);
        // An empty sliver list leaves the canvas untouched, with no colour set.
        if (slivers.Count == 0) return;

        cr.SetSourceRgba(_scrim.R, _scrim.G, _scrim.B, _scrim.A);
        foreach (var sliver in slivers)
        {
            AppendSliver(cr, sliver);
            cr.Fill();
        }
    }

    private static void AppendSliver(Context cr, SpotlightCornerSliver sliver)
    {
        var (holeX, holeY) = sliver.HoleCorner;
        var (centreX, centreY) = sliver.ArcCentre;
        var radius = sliver.Radius;

        // A fresh path for each sliver keeps one fill from carrying the previous outline.
        cr.NewPath();
        cr.MoveTo(holeX, holeY);

        // Each case draws a straight edge of one radius from the hole corner, then an ArcNegative
        // quarter turn of decreasing angle (TopLeft sweeps from -π/2 to -π), and ClosePath returns
        // to the hole corner.
        switch (sliver.Corner)
        {
            case SpotlightCorner.TopLeft:
                cr.LineTo(holeX + radius, holeY);
                cr.ArcNegative(centreX, centreY, radius, -Math.PI / 2, -Math.PI);
                break;
            case SpotlightCorner.TopRight:
                cr.LineTo(holeX, holeY + radius);
                cr.ArcNegative(centreX, centreY, radius, 0, -Math.PI / 2);
                break;
            case SpotlightCorner.BottomRight:
                cr.LineTo(holeX - radius, holeY);
                cr.ArcNegative(centreX, centreY, radius, Math.PI / 2, 0);
                break;
            default:
                cr.LineTo(holeX, holeY - radius);
                cr.ArcNegative(centreX, centreY, radius, Math.PI, Math.PI / 2);
                break;
        }

        cr.ClosePath();
    }
}
