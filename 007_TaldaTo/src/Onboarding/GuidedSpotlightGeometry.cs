namespace TaldaTo.Onboarding;

/// <summary>Where a guided step's card and the spotlight's rounded corners go, in the host window's space.</summary>
public static class GuidedSpotlightGeometry
{
    /// <summary>The card's top-left, and whether it fits there clear of the hole and every keep-clear frame.</summary>
    public readonly record struct CardPlacement(double X, double Y, bool Fits);

    /// <summary>The four corner squares of a rounded hole (each <see cref="Radius"/> on a side) by their top-left.</summary>
    public readonly record struct HoleCorners(
        double Radius, (double X, double Y) TopLeft, (double X, double Y) TopRight, (double X, double Y) BottomRight,
        (double X, double Y) BottomLeft);

    /// <summary>
    /// Tries below the hole, above it, to its right and to its left (centred on it and kept inside the margins), and
    /// takes the first spot that covers neither the hole nor a keep-clear frame. With no hole the card sits centred
    /// at the bottom. When nothing fits, the first spot is returned with <see cref="CardPlacement.Fits"/> false.
    /// </summary>
    public static CardPlacement PlaceCard(double width, double height, double cardWidth, double cardHeight, AnchorRect? hole,
        IReadOnlyList<AnchorRect>? keepClear, double marginX, double marginY)
    {
        double ClampX(double x) => Math.Max(marginX, Math.Min(x, width - marginX - cardWidth));
        double ClampY(double y) => Math.Max(marginY, Math.Min(y, height - marginY - cardHeight));
        var candidates = new List<(double X, double Y)>();
        if (hole is { IsEmpty: false } h)
        {
            var centreX = ClampX(h.X + (h.Width - cardWidth) / 2);
            var centreY = ClampY(h.Y + (h.Height - cardHeight) / 2);
            candidates.Add((centreX, h.Bottom + marginY));
            candidates.Add((centreX, h.Y - marginY - cardHeight));
            candidates.Add((h.Right + marginX, centreY));
            candidates.Add((h.X - marginX - cardWidth, centreY));
        }
        else
        {
            candidates.Add((ClampX((width - cardWidth) / 2), ClampY(height - marginY - cardHeight)));
        }
        var avoid = (keepClear ?? []).Where(r => !r.IsEmpty).ToList();
        if (hole is { IsEmpty: false } cut)
            avoid.Add(cut);
        foreach (var (x, y) in candidates)
        {
            var inside = x >= marginX - 0.5 && y >= marginY - 0.5
                && x + cardWidth <= width - marginX + 0.5 && y + cardHeight <= height - marginY + 0.5;
            if (inside && !avoid.Any(r => x < r.Right && r.X < x + cardWidth && y < r.Bottom && r.Y < y + cardHeight))
                return new(x, y, true);
        }
        return new(ClampX(candidates[0].X), ClampY(candidates[0].Y), false);
    }

    /// <summary>The corners of the hole from (<paramref name="left"/>, <paramref name="top"/>) to
    /// (<paramref name="right"/>, <paramref name="bottom"/>): the anchor's radius grown by the hole's outset, so the
    /// curve stays concentric, but never more than half the hole's shorter side (zero for no hole).</summary>
    public static HoleCorners Corners(double left, double top, double right, double bottom, double cornerRadius, double outset)
    {
        var radius = Math.Min(cornerRadius + outset, Math.Min(right - left, bottom - top) / 2);
        if (!(radius > 0) || !(cornerRadius > 0))
            radius = 0;
        return new(radius, (left, top), (right - radius, top), (right - radius, bottom - radius), (left, bottom - radius));
    }
}
