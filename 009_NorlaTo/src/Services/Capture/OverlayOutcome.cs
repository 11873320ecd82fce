using System;

namespace NorlaTo.Services.Capture;

/// <summary>
/// Exactly-once completion latch for the interactive region selector.
///
/// <para>
/// Every completion path (Cancelled / region selected / every error) funnels through
/// <see cref="Decide"/>, so the first one wins and any re-fired or racing event is a no-op.
/// </para>
/// </summary>
internal sealed class OverlayOutcome
{
    private readonly Action<Action> _nextTurn;

    public OverlayOutcome(Action<Action> nextTurn)
    {
        _nextTurn = nextTurn ?? throw new ArgumentNullException(nameof(nextTurn));
    }

    /// <summary>True once a decision has been taken; every later call is ignored.</summary>
    public bool IsDecided { get; private set; }

    /// <summary>
    /// Records <paramref name="raise"/> as the winning decision. Hands
    /// <paramref name="raise"/> to the next-turn scheduler and returns true; returns false
    /// without running it if a decision was already taken. Only the winning raise is
    /// dispatched — a losing call's <paramref name="raise"/> is never invoked.
    /// </summary>
    public bool Decide(Action raise)
    {
        // A null raise throws even after a decision was taken.
        ArgumentNullException.ThrowIfNull(raise);
        if (IsDecided)
            return false;

        // The flag is set before scheduling so a re-entrant or repeated call made while the
        // scheduler runs already sees the decision and returns false.
        IsDecided = true;
        // The raise runs on the next event-loop turn, not inline, so the caller's handler finishes
        // first.
        _nextTurn(raise);
        return true;
    }
}
