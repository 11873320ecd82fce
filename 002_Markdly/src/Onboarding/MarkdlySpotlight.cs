using System.Collections.Generic;
using System.Globalization;
using TaldaTo.Onboarding;

namespace Markdly.Onboarding;

/// <summary>
/// Geometry for the guided tour's spotlight on the Library pane: the pane's
/// outline, the cutout left clear of the dim, the cutout's rounded corners,
/// where the guide card goes, and a parser for CSS <c>rgba(...)</c> colours.
/// </summary>
internal static class MarkdlySpotlight
{
    /// <summary>
    /// How far the real controls sit inside the anchored Library's margin.
    /// </summary>
    internal static double LibraryPadding => 8;

    /// <summary>
    /// The Library's layout frame, GTK's space. Null until the anchored pane
    /// is measured.
    /// </summary>
    /// <remarks>
    /// Width and height are the larger of the content size and the allocated
    /// size, so a pane allocated bigger than its content still outlines whole.
    /// </remarks>
    internal static AnchorRect? Outline(
        double contentX, double contentY, double contentWidth, double contentHeight,
        double allocatedWidth, double allocatedHeight)
    {
        // Taking the larger size keeps an outline whole when the pane is allocated more room than
        // its content needs.
        var width = System.Math.Max(contentWidth, allocatedWidth);
        var height = System.Math.Max(contentHeight, allocatedHeight);
        if (width <= 0 || height <= 0) return null;

        // The content sits centred in the larger frame, so the outline's origin
        // moves back by half the difference on each axis.
        var indentX = (width - System.Math.Max(0, contentWidth)) / 2;
        // Example: content 100 wide in a 120 allocation gives an indent of 10, so the outline
        // starts 10 to the left of the content.
        var indentY = (height - System.Math.Max(0, contentHeight)) / 2;
        return new AnchorRect(
            contentX - indentX, contentY - indentY, width, height);
    }

    /// <summary>
    /// The Library's controls inside its margin: the outline inset by the
    /// padding, never by more than leaves one pixel. Null for an empty outline.
    /// </summary>
    internal static AnchorRect? AnchorFor(AnchorRect outline)
    {
        if (outline.IsEmpty) return null;
        // Capping at (Width - 1) / 2 keeps at least one pixel: a 9-wide outline is inset by 4 on
        // each side, leaving 1.
        var pad = System.Math.Min(LibraryPadding, (outline.Width - 1) / 2);
        var vertical = System.Math.Min(LibraryPadding, (outline.Height - 1) / 2);
        return new AnchorRect(
            outline.X + pad, outline.Y + vertical,
            outline.Width - 2 * pad, outline.Height - 2 * vertical);
    }

    /// <summary>
    /// The window-space rectangle left clear of the dim: the real controls,
    /// inflated by the padding and clamped to the window.
    /// </summary>
    internal static (double MinX, double MinY, double MaxX, double MaxY) Hole(
        AnchorRect anchor, double width, double height)
    {
        // Clamping to the window keeps the hole on screen even when the padded controls reach past
        // an edge.
        var pad = anchor.Inflated(LibraryPadding);
        return (
            System.Math.Clamp(pad.X, 0, width), System.Math.Clamp(pad.Y, 0, height),
            System.Math.Clamp(pad.Right, 0, width), System.Math.Clamp(pad.Bottom, 0, height));
    }

    /// <summary>
    /// The cutout's four rounded corners. Their radius is the control corner
    /// radius plus the gap between the hole and the outline, capped at half the
    /// hole's width and height. Empty when there is nothing to round.
    /// </summary>
    internal static IReadOnlyList<SpotlightCornerSliver> Corners(
        double width, double height, AnchorRect? anchor, AnchorRect? outline,
        double controlCornerRadius)
    {
        if (anchor is not { IsEmpty: false } a || outline is not { IsEmpty: false } o
            || controlCornerRadius <= 0 || width <= 0 || height <= 0)
            return System.Array.Empty<SpotlightCornerSliver>();

        // The hole is in window space, so it can differ from the outline where clamping cut it.
        var (x, y, right, bottom) = Hole(a, width, height);
        // The distance from the hole's corner to the outline's corner.
        var gap = System.Math.Max(0, System.Math.Min(o.X - x, o.Y - y));
        // Example: a radius of 6 with a gap of 4 on a 20-high hole gives min(10, 10) = 10.
        var radius = System.Math.Min(
            controlCornerRadius + gap, System.Math.Min((right - x) / 2, (bottom - y) / 2));
        // A NaN or non-positive radius means there is nothing to round, so no slivers are made.
        if (double.IsNaN(radius) || radius <= 0) return System.Array.Empty<SpotlightCornerSliver>();
        return new[]
        {
            new SpotlightCornerSliver(SpotlightCorner.TopLeft, x, y, radius),
            new SpotlightCornerSliver(SpotlightCorner.TopRight, right - radius, y, radius),
            new SpotlightCornerSliver(SpotlightCorner.BottomRight, right - radius, bottom - radius, radius),
            new SpotlightCornerSliver(SpotlightCorner.BottomLeft, x, bottom - radius, radius),
        };
    }

    /// <summary>Whether a target change needs a new cutout; repaint-only ticks do not.</summary>
    internal static bool Moved(AnchorRect? current, AnchorRect next) =>
        current is { } a && Same(a.X, next.X) && Same(a.Y, next.Y)
            && Same(a.Width, next.Width) && Same(a.Height, next.Height)
            ? false
            : true;

    /// <summary>
    /// Where the card goes. When the default placement does not fit, the first
    /// of the top-right corner, the bottom-right corner and the default spot
    /// that covers the outline no more than the default spot does is taken.
    /// </summary>
    internal static (double X, double Y) PlaceCard(
        double width, double height, double cardWidth, double cardHeight, AnchorRect? outline)
    {
        var placement = GuidedSpotlightGeometry.PlaceCard(
            width, height, cardWidth, cardHeight, outline, (IReadOnlyList<AnchorRect>?)null, 12, 12);
        // The fallback corners are only tried when the default placement does not fit and there is
        // a non-empty outline to avoid.
        if (placement.Fits || outline is not { IsEmpty: false } rect) return (placement.X, placement.Y);

        const double margin = 12;
        // Max with the margin keeps a card wider than the window pinned 12 from the left edge
        // rather than off screen.
        var right = System.Math.Max(margin, width - margin - cardWidth);
        var bottom = System.Math.Max(margin, height - margin - cardHeight);

        (double X, double Y)[] candidates = [(right, margin), (right, bottom), (placement.X, placement.Y)];
        // The default spot's overlap is the bar; a corner is taken only if it covers no more,
        // within half a pixel.
        var worst = Overlap(candidates[^1], cardWidth, cardHeight, rect);
        foreach (var candidate in candidates)
            if (Overlap(candidate, cardWidth, cardHeight, rect) <= worst + 0.5) return candidate;
        // The default spot always meets its own bar, so this line runs only if an overlap is NaN.
        return candidates[^1];
    }

    private static double Overlap(
        (double X, double Y) card, double width, double height, AnchorRect rect)
    {
        var x = System.Math.Min(card.X + width, rect.Right) - System.Math.Max(card.X, rect.X);
        var y = System.Math.Min(card.Y + height, rect.Bottom) - System.Math.Max(card.Y, rect.Y);
        return x <= 0 || y <= 0 ? 0 : x * y;
    }

    /// <summary>
    /// Moves under half a pixel count as the same, so sub-pixel jitter does not rebuild the cutout.
    /// </summary>
    private static bool Same(double a, double b) => System.Math.Abs(a - b) < 0.5;

    /// <summary>
    /// Reads an <c>rgb(r, g, b)</c> or <c>rgba(r, g, b, a)</c> colour into
    /// channels from 0 to 1; the alpha defaults to 1.
    /// </summary>
    internal static (double Red, double Green, double Blue, double Alpha) ParseRgba(string css)
    {
        ArgumentNullException.ThrowIfNull(css);
        var open = css.IndexOf('(');
        var close = css.LastIndexOf(')');
        if (open < 0 || close <= open) throw new FormatException($"Not a CSS colour: '{css}'");
        var parts = css[(open + 1)..close].Split(',', System.StringSplitOptions.TrimEntries);
        // Only three or four channels are accepted; anything else throws rather than guessing.
        if (parts.Length is not (3 or 4)) throw new FormatException($"Not a CSS colour: '{css}'");
        return (
            System.Math.Clamp(ParseNumber(parts[0]) / 255, 0, 1),
            System.Math.Clamp(ParseNumber(parts[1]) / 255, 0, 1),
            System.Math.Clamp(ParseNumber(parts[2]) / 255, 0, 1),
            parts.Length == 4 ? System.Math.Clamp(ParseNumber(parts[3]), 0, 1) : 1);
    }

    /// <summary>
    /// The invariant culture keeps "0.5" readable where the locale uses a comma as the decimal
    /// mark.
    /// </summary>
    internal static double ParseNumber(string value) => double.Parse(
        value, NumberStyles.Float, CultureInfo.InvariantCulture);
}
