using TaldaTo.Onboarding;

namespace Stickily.Onboarding;

/// <summary>
/// One cut-away corner of the dimming veil: a square whose part outside the corner's arc is dimmed.
/// </summary>
internal readonly record struct SpotlightCornerSliver(SpotlightCorner Corner, double X, double Y, double Radius)
{
    /// <summary>The circle's centre.</summary>
    public (double X, double Y) ArcCentre => Corner switch
    {
        SpotlightCorner.TopLeft => (X + Radius, Y + Radius),
        SpotlightCorner.TopRight => (X, Y + Radius),
        SpotlightCorner.BottomRight => (X, Y),
        _ => (X + Radius, Y)
    };

    /// <summary>The square's corner opposite the arc's centre.</summary>
    public (double X, double Y) HoleCorner => Corner switch
    {
        SpotlightCorner.TopLeft => (X, Y),
        SpotlightCorner.TopRight => (X + Radius, Y),
        SpotlightCorner.BottomRight => (X + Radius, Y + Radius),
        _ => (X, Y + Radius)
    };

    /// <summary>Whether a point needs dimming: in the square and outside the arc.</summary>
    /// <remarks>
    /// The square's boundaries are inclusive.
    /// </remarks>
    public bool Dims(double x, double y)
    {
        // Inclusive edges, so points exactly on the square's border are tested against the arc
        // rather than dropped.
        if (x < X || x > X + Radius || y < Y || y > Y + Radius) return false;
        var (cx, cy) = ArcCentre;
        // Strictly outside: points on the circle itself stay undimmed. With radius 10 and centre
        // (10,10), (0,0) is 200 > 100 and dims.
        return (x - cx) * (x - cx) + (y - cy) * (y - cy) > Radius * Radius;
    }
}

/// <summary>
/// Where the four corner slivers of the spotlight sit, clamped to the window.
/// </summary>
internal static class SpotlightCorners
{
    /// <summary>The four slivers, or nothing when there is no anchor, no corner radius or no window size.</summary>
    /// <returns>Exactly four elements whenever the result is non-empty.</returns>
    public static IReadOnlyList<SpotlightCornerSliver> For(
        double width,
        double height,
        AnchorRect? anchor,
        double cornerRadius)
    {
        // A zero-area anchor, non-positive radius or unsized window yields no slivers rather than
        // four degenerate ones.
        if (anchor is not { IsEmpty: false } a || cornerRadius <= 0 || width <= 0 || height <= 0)
            return Array.Empty<SpotlightCornerSliver>();

        // The spotlight hole sits 8 px outside the anchor on every side; the same outset is passed
        // to the corner geometry.
        const double outsetPx = 8d;
        var padded = a.Inflated(outsetPx);
        // Clamping keeps the hole inside the window, so an anchor partly off-screen gets corners
        // at the window edge.
        var px = Math.Clamp(padded.X, 0d, width);
        var py = Math.Clamp(padded.Y, 0d, height);
        var ex = Math.Clamp(padded.Right, 0d, width);
        var ey = Math.Clamp(padded.Bottom, 0d, height);

        var corners = GuidedSpotlightGeometry.Corners(px, py, ex, ey, cornerRadius, outsetPx);
        // The geometry may shrink the radius to nothing, for instance when the clamped hole is too
        // small, and then no corners are drawn.
        if (corners.Radius <= 0) return Array.Empty<SpotlightCornerSliver>();

        return new[]
        {
            new SpotlightCornerSliver(SpotlightCorner.TopLeft, corners.TopLeft.X, corners.TopLeft.Y, corners.Radius),
            new SpotlightCornerSliver(SpotlightCorner.TopRight, corners.TopRight.X, corners.TopRight.Y, corners.Radius),
            new SpotlightCornerSliver(SpotlightCorner.BottomRight, corners.BottomRight.X, corners.BottomRight.Y, corners.Radius),
            new SpotlightCornerSliver(SpotlightCorner.BottomLeft, corners.BottomLeft.X, corners.BottomLeft.Y, corners.Radius)
        };
    }

    /// <summary>
    /// Decodes a <c>rgb(R,G,B)</c> or <c>rgba(R,G,B,A)</c> colour into a straight-alpha 0..1 tuple.
    /// </summary>
    /// <exception cref="FormatException">
    /// The string has no parenthesised list of three or four components.
    /// </exception>
    public static (double R, double G, double B, double A) ParseRgba(string css)
    {
        ArgumentNullException.ThrowIfNull(css);
        var open = css.IndexOf('(');
        var close = css.LastIndexOf(')');
        // LastIndexOf keeps the whole list when the text ends with the closing parenthesis.
        if (open < 0 || close <= open) throw new FormatException($"Not a CSS colour: '{css}'");

        var parts = css[(open + 1)..close].Split(',', StringSplitOptions.TrimEntries);
        // Exactly three or four components; any other count is rejected.
        if (parts.Length is not 3 and not 4) throw new FormatException($"Not a CSS colour: '{css}'");

        // RGB is divided by 255 then clamped, so "rgb(300,0,0)" gives R = 1. Alpha is already 0..1
        // and is only clamped; missing alpha is opaque.
        return (
            Math.Clamp(ParseComponent(parts[0]) / 255d, 0d, 1d),
            Math.Clamp(ParseComponent(parts[1]) / 255d, 0d, 1d),
            Math.Clamp(ParseComponent(parts[2]) / 255d, 0d, 1d),
            parts.Length == 4 ? Math.Clamp(ParseComponent(parts[3]), 0d, 1d) : 1d);
    }

    /// <summary>
    /// Invariant culture so "0.5" parses the same under locales that use a decimal comma.
    /// </summary>
    internal static double ParseComponent(string value) => double.Parse(
        value,
        System.Globalization.NumberStyles.Float,
        System.Globalization.CultureInfo.InvariantCulture);
}
