namespace Markdly.Services.Editor;

/// <summary>
/// The arithmetic behind split view's scroll linking, with the GTK and WebKit calls
/// stripped off so the math can be tested on its own.
/// </summary>
/// <remarks>
/// Two pieces: (a) the pane's top visible source line and the fraction of it scrolled
/// away; and (b) the pixel offset an asked-for line and fraction become, with clamps.
/// </remarks>
internal static class SplitScrollMath
{
    /// <summary>
    /// The 1-based source line at the pane's top edge and the fraction of it already
    /// scrolled away, given the line's top offset and height.
    /// </summary>
    public static (int Line, double Fraction) TopLine(
        double scrollY, int lineIndex, double lineY, double lineHeight)
    {
        // A zero or negative line height gives a fraction of 0, never a division by zero.
        var raw = lineHeight > 0 ? (scrollY - lineY) / lineHeight : 0.0;
        // The fraction is clamped to 0..1 and rounded to 4 places; scrollY 130, lineY 100 and
        // height 40 give 0.75.
        var frac = Math.Round(Math.Clamp(raw, 0.0, 1.0), 4);
        // A negative line index counts as the first line, so the result is never below 1.
        return (Math.Max(0, lineIndex) + 1, frac);
    }

    /// <summary>
    /// The offset an asked-for line lands at: the fraction scaled onto the line's height,
    /// zero for the top of line 1 and never negative; a non-finite fraction counts as zero.
    /// </summary>
    public static double OffsetFor(int line, double fraction, double lineY, double lineHeight)
    {
        // NaN or infinity becomes 0 before clamping, so a bad message can never send the offset to
        // NaN.
        fraction = Math.Clamp(double.IsFinite(fraction) ? fraction : 0.0, 0.0, 1.0);
        // Line 1 at fraction 0 is pinned to 0, whatever offset the line reports.
        if (line <= 1 && fraction <= 0.0) return 0.0;
        // With lineY 100, fraction 0.5 and height 40 this gives 120; a negative height counts as
        // 0.
        return Math.Max(0.0, lineY + fraction * Math.Max(0.0, lineHeight));
    }
}
