namespace Markdly.Services;

/// <summary>Pure scroll-proportion math for the split view's scroll sync, testable without
/// constructing any UI element.</summary>
public static class SplitScrollSync
{
    /// <summary>The 1-based line at the top of a pane and how far into that line it is scrolled.</summary>
    public readonly record struct TopLine(int Line, double Fraction);

    /// <summary>
    /// An echo-suppression window: a pane's scroll event is treated as an echo if it lands within
    /// <see cref="Window"/> of the last programmatic scroll announced through <see cref="Expect"/>.
    /// </summary>
    public sealed class EchoGuard
    {
        /// <summary>How long after a programmatic scroll its echo is still expected.</summary>
        public static readonly TimeSpan Window = TimeSpan.FromMilliseconds(150);

        /// <summary>
        /// MinValue means no programmatic scroll is pending, so the first real event is never an
        /// echo.
        /// </summary>
        private DateTime _until = DateTime.MinValue;

        /// <summary>Mark the window live until <c>now + Window</c>: the pane is about to receive a programmatic scroll.</summary>
        public void Expect(DateTime now) => _until = now + Window;

        /// <summary>True while the window is still live, so a scroll event at <paramref name="now"/> is the echo of a programmatic scroll.</summary>
        public bool IsEcho(DateTime now) => now <= _until;
    }

    /// <summary>
    /// Rounds a scroll-proportion fraction to 4 decimal places, clamped to <c>[0.0, 1.0]</c>;
    /// a non-finite fraction counts as 0.
    /// </summary>
    public static double RoundFraction(double fraction)
    {
        // NaN and infinities become 0 before clamping. Example: 0.123456 rounds to 0.1235.
        var clamped = Math.Clamp(double.IsFinite(fraction) ? fraction : 0.0, 0.0, 1.0);
        return Math.Round(clamped * 10000) / 10000;
    }

    /// <summary>
    /// The (Line, Fraction) for <paramref name="offset"/> within the geometry of
    /// <paramref name="line"/>: <paramref name="lineTop"/> is the line's top and
    /// <paramref name="lineBottom"/> the start of the next line. When the fraction rounds to
    /// 1.0 the pair moves to the next line with fraction 0.
    /// </summary>
    public static TopLine TopLineAt(double offset, int line, double lineTop, double lineBottom)
    {
        var height = lineBottom - lineTop;
        // A zero or negative line height yields fraction 0 instead of dividing by zero. Example:
        // offset 115, top 100, bottom 120 gives 0.75.
        var fraction = RoundFraction(height > 0 ? (offset - lineTop) / height : 0.0);
        // A fraction of 0.99996 rounds to 1.0 and is reported as the next line at 0, so a pair
        // never sits exactly at a line's bottom.
        if (fraction >= 1.0)
            return new TopLine(line + 1, 0.0);
        // Lines are 1-based; a line below 1 is raised to 1.
        return new TopLine(Math.Max(1, line), fraction);
    }

    /// <summary>
    /// The offset within line geometry
    /// <paramref name="lineTop"/> → <paramref name="lineBottom"/> for
    /// <paramref name="fraction"/> — the inverse of <see cref="TopLineAt"/>.
    /// </summary>
    public static double OffsetFor(double fraction, double lineTop, double lineBottom)
    {
        var clamped = Math.Clamp(double.IsFinite(fraction) ? fraction : 0.0, 0.0, 1.0);
        // Inverted geometry, where bottom is above top, collapses to lineTop.
        return lineTop + clamped * Math.Max(0.0, lineBottom - lineTop);
    }
}
