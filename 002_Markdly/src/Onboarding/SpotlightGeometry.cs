using TaldaTo.Onboarding;

namespace Markdly.Onboarding;

/// <summary>
/// Geometry of the sign-in window's welcome spotlight, in client coordinates with a
/// radius per rect.
/// </summary>
public static class SpotlightGeometry
{
    /// <summary>What to cut for a measured control: its corners, not just its box,
    /// or the glow spills past the rounded corners and reads as a rough rectangle.</summary>
    public static AnchorRect HoleFor(AnchorRect control)
    {
        // An empty rect comes back unchanged, radius included, so no hole is cut.
        if (control.IsEmpty)
        {
            return control;
        }
        return new AnchorRect(
            control.X,
            control.Y,
            control.Width,
            control.Height,
            CornerRadiusFor(control.CornerRadius, control.Width, control.Height));
    }

    /// <summary>
    /// Half the short side caps it, which is what makes a full pill out of an
    /// unbounded radius; anything hostile reads as no rounding at all.
    /// </summary>
    public static double CornerRadiusFor(double controlRadius, double width, double height)
    {
        // Zero or negative sides, NaN and infinities give square corners rather than a radius the
        // hole cannot draw.
        if (width <= 0 || height <= 0 || !double.IsFinite(controlRadius))
        {
            return 0;
        }
        // For example a 120 by 32 control asking for radius 999 gets 16, a full pill; a negative
        // radius becomes 0.
        return Math.Clamp(controlRadius, 0, Math.Min(width, height) / 2);
    }
}
