namespace Markdly.Services;

/// <summary>
/// Wheel-scroll arithmetic shared by the document surfaces: one resulting
/// pixel size per wheel event, and a glide that each new event retargets.
/// </summary>
public static class MarkdownWheelScroll
{
    /// <summary>Wheel setting meaning one page: the viewport minus one
    /// line.</summary>
    public const int PageScroll = -1;

    /// <summary>Wheel delta of one detent notch.</summary>
    public const int NotchDelta = 120;

    /// <summary>One default wheel line in pixels.</summary>
    public const double PixelsPerWheelLine = 33.333333333333336;

    /// <summary>Pixels to scroll for one wheel event. A negative
    /// <paramref name="wheelScrollLines"/> scrolls a page (the viewport minus
    /// one line, at least one line); otherwise that many wheel lines per
    /// notch. The sign is opposite to that of <paramref name="delta"/>.</summary>
    public static double PixelsFor(int delta, int wheelScrollLines, double viewportHeight, double lineHeight)
    {
        // A zero delta returns 0 early, before the page or line size is worked out.
        if (delta == 0)
        {
            return 0;
        }

        // Fractional deltas from high-resolution wheels give fractional notches; for example delta
        // 60 is half a notch.
        var notches = (double)delta / NotchDelta;
        double resultingSize;
        // Any negative setting is treated as page scroll, not only -1.
        if (wheelScrollLines == PageScroll || wheelScrollLines < 0)
        {
            // Keeps one line of overlap between pages; a viewport smaller than two lines still
            // moves one line. For example a 600 px viewport with 20 px lines moves 580 px.
            resultingSize = Math.Max(lineHeight, viewportHeight - lineHeight);
        }
        else
        {
            // Three lines per notch gives 3 × 33.33 = 100 px.
            resultingSize = wheelScrollLines * PixelsPerWheelLine;
        }

        // Positive delta (wheel up) gives a negative offset, scrolling toward the top.
        return -notches * resultingSize;
    }

    /// <summary>Whether a wheel delta is a whole, non-zero number of detent
    /// notches.</summary>
    public static bool IsNotch(int delta) => delta != 0 && delta % NotchDelta == 0;

    /// <summary>
    /// A scroll glide that a new wheel event retargets rather than restarting
    /// from rest.
    /// </summary>
    public sealed class Glide
    {
        /// <summary>Time for one glide to settle.</summary>
        public const double DurationMs = 200.0;

        public double? Target { get; private set; }

        private double _start;
        private double _elapsed;
        private bool _easeOutOnly;

        /// <summary>
        /// Moves the target by <paramref name="pixels"/> from the current
        /// target (or from <paramref name="current"/> when at rest), clamped
        /// to 0..<paramref name="maxOffset"/>, and restarts the timing from
        /// <paramref name="current"/>. A glide already in flight continues
        /// with an ease-out curve; one started at rest eases in and out.
        /// </summary>
        public double Add(double current, double pixels, double maxOffset)
        {
            // Chaining from the previous target means fast repeated notches add up instead of each
            // restarting from the current position.
            var start = Target ?? current;
            _easeOutOnly = Target is not null;
            _start = current;
            _elapsed = 0;
            // Clamping to Math.Max(0, maxOffset) keeps a negative maxOffset from making the range
            // invalid.
            Target = Math.Clamp(start + pixels, 0, Math.Max(0, maxOffset));
            return Target.Value;
        }

        /// <summary>One frame of the glide. The last one lands exactly on
        /// <c>Target</c> and clears it.</summary>
        public double Step(double current, double elapsedMs)
        {
            if (Target is not { } target)
            {
                return current;
            }

            // Negative frame times are ignored, so the glide never runs backwards.
            _elapsed += Math.Max(0, elapsedMs);
            var raw = Math.Min(1.0, _elapsed / DurationMs);
            // The last frame returns the exact target, so rounding in the easing curve never
            // leaves the offset short.
            if (raw >= 1.0)
            {
                Target = null;
                return target;
            }

            var eased = _easeOutOnly
                // Ease-out only keeps full speed at the start of a retarget
                // and settles with zero velocity.
                ? 1.0 - (1.0 - raw) * (1.0 - raw)
                : raw < 0.5 ? 2.0 * raw * raw : 1.0 - 2.0 * (1.0 - raw) * (1.0 - raw);
            // Interpolation starts from where the view was when the glide was retargeted, not from
            // the old start, so there is no jump.
            return _start + (target - _start) * eased;
        }

        /// <summary>Abandons the glide in place.</summary>
        public void Stop() => Target = null;
    }
}
