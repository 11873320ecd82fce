namespace NorlaTo.Onboarding;

/// <summary>
/// Geometry for one rounded corner of the onboarding spotlight's cut-out hole, as
/// pure data — no Cairo, no Dispatcher — so the corner rule is reasoned about and
/// tested without a window.
///
/// <para>The sliver is the quarter-disc region that fills a corner's notch back: a
/// <see cref="Radius"/>-square at (<see cref="X"/>, <see cref="Y"/>) whose concave
/// side is a circular arc of <see cref="Radius"/> centred on
/// <see cref="ArcCentre"/>.</para>
/// </summary>
internal readonly record struct SpotlightCornerSliver(
    SpotlightCorner Corner, double X, double Y, double Radius)
{
    /// <summary>The centre of the arc within the <see cref="Radius"/>-box, so the
    /// sliver fills <see cref="Corner"/>'s notch.</summary>
    public (double X, double Y) ArcCentre => Corner switch
    {
        SpotlightCorner.TopLeft => (X + Radius, Y + Radius),
        SpotlightCorner.TopRight => (X, Y + Radius),
        SpotlightCorner.BottomRight => (X, Y),
        _ => (X + Radius, Y),
    };

    /// <summary>The outer corner of the <see cref="Radius"/>-box, diagonally
    /// opposite <see cref="ArcCentre"/>.</summary>
    public (double X, double Y) HoleCorner => Corner switch
    {
        SpotlightCorner.TopLeft => (X, Y),
        SpotlightCorner.TopRight => (X + Radius, Y),
        SpotlightCorner.BottomRight => (X + Radius, Y + Radius),
        _ => (X, Y + Radius),
    };

    /// <summary>Whether a point WITHIN the sliver's radius-square lies on the
    /// dimmed side beyond the arc — the points outside the circle. Points outside
    /// the square are never dimmed by the sliver.</summary>
    public bool Dims(double x, double y)
    {
        // Bounds are inclusive, so the square's edges are tested against the arc, not excluded.
        if (x < X || x > X + Radius || y < Y || y > Y + Radius) return false;
        // Strictly greater than the radius: points exactly on the arc stay undimmed. With Radius 8
        // at TopLeft (0,0), the centre is (8,8), so (0,0) dims because 128 > 64, while (8,0) lies
        // on the arc and does not.
        var arc = ArcCentre;
        var dx = x - arc.X;
        var dy = y - arc.Y;
        return dx * dx + dy * dy > Radius * Radius;
    }
}
