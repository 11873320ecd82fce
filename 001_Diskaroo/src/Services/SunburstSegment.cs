using Diskaroo.Models;

namespace Diskaroo.Services;

/// <summary>
/// One segment of the Sunburst view: an angular span on a ring, where each
/// ring is one depth level. There is no Gtk/Gdk dependency, so the angular
/// math is fully unit-testable.
/// </summary>
public readonly record struct SunburstSegment(
    string NodeId,
    int Ring,
    int TopLevelIndex,
    double StartAngle,
    double EndAngle,
    double InnerRadius,
    double OuterRadius)
{
    /// <summary>
    /// Midpoints of the span, e.g. angles 0 and 90 give 45.
    /// </summary>
    public double MidAngle => (StartAngle + EndAngle) / 2.0;
    public double MidRadius => (InnerRadius + OuterRadius) / 2.0;
    public double AngularSpan => EndAngle - StartAngle;
}

/// <summary>
/// Geometric constants for the sunburst canvas.
/// <see cref="OuterRadius"/> =
/// <see cref="CenterRadius"/> + <see cref="RingWidth"/> * <see cref="MaxRings"/>.
/// </summary>
public readonly record struct SunburstGeometry(
    double CenterX,
    double CenterY,
    double CenterRadius,
    double RingWidth,
    int MaxRings)
{
    /// <summary>
    /// E.g. CenterRadius 40, RingWidth 30 and MaxRings 5 give 40 + 30 * 5 = 190.
    /// </summary>
    public double OuterRadius => CenterRadius + RingWidth * MaxRings;
}
