using System;

namespace Markdly.Onboarding;

/// <summary>
/// Pure settle arithmetic for the dwell trigger — "the document settled
/// <see cref="QuietPeriod"/> after the most recent text edit" — kept
/// free of timers, threads, and UI types so the settle decision and the
/// countdown label stay unit-testable.
///
/// The host owns the clock and the subscriptions: it forwards each text
/// edit via <see cref="NoteEdit"/>, calls <see cref="Reset"/> when a
/// document is loaded or created (fresh docs start the countdown
/// dormant), and polls <see cref="HasSettled"/> /
/// <see cref="RemainingQuiet"/> on its tick.
/// </summary>
public sealed class FirstEditSettle
{
    /// <summary>
    /// Null means dormant: no edit since construction or the last Reset, so nothing can settle.
    /// </summary>
    private DateTimeOffset? _lastEditAt;

    /// <param name="quietPeriod">How long the reader must rest after their
    /// last edit before the dwell completes.</param>
    /// <exception cref="ArgumentOutOfRangeException">The quiet period is not
    /// positive.</exception>
    public FirstEditSettle(TimeSpan quietPeriod)
    {
        // Zero is rejected too, because a zero window would count as settled at the very moment of
        // the edit.
        if (quietPeriod <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(quietPeriod), "The quiet period must be positive.");
        }
        QuietPeriod = quietPeriod;
    }

    /// <summary>The rest the dwell waits for after the last edit.</summary>
    public TimeSpan QuietPeriod { get; }

    /// <summary>Records one text edit, restarting the quiet window the
    /// settle counts from.</summary>
    public void NoteEdit(DateTimeOffset at) => _lastEditAt = at;

    /// <summary>Puts the clock back to dormant — a document just loaded
    /// or was created.</summary>
    public void Reset() => _lastEditAt = null;

    /// <summary>An edit has been noted since the last reset.</summary>
    public bool HasPendingEdit => _lastEditAt.HasValue;

    /// <summary>True once the document has changed, there has been an
    /// edit, and the quiet period has elapsed since it, measured against
    /// <paramref name="now"/>.</summary>
    public bool HasSettled(DateTimeOffset now, bool documentChanged) =>
        documentChanged && _lastEditAt is { } lastEditAt && now - lastEditAt >= QuietPeriod;

    /// <summary>How much quiet remains until the dwell completes, for the
    /// countdown: the full <see cref="QuietPeriod"/> while no edit has
    /// been recorded, zero once the quiet has elapsed.</summary>
    public TimeSpan RemainingQuiet(DateTimeOffset now)
    {
        // With no edit recorded the countdown shows the full period, even though HasSettled stays
        // false until an edit arrives.
        if (_lastEditAt is not { } lastEditAt)
        {
            return QuietPeriod;
        }

        // Example: a 2 s quiet period with the last edit 500 ms ago leaves 1.5 s; an edit 3 s ago
        // gives minus 1 s, clamped to zero below.
        TimeSpan remaining = QuietPeriod - (now - lastEditAt);
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }
}
