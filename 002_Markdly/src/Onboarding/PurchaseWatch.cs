using Markdly.ViewModels;
using TaldaTo.Onboarding;

namespace Markdly.Onboarding;

/// <summary>
/// What decides when to look again for a purchase made outside Markdly, kept apart from the windows and the timers.
///
/// A purchase made in the reader's own browser is not observed directly, so the trial keeps a periodic non-modal read while it runs, and
/// <see cref="OnResume"/> decides what to check when the reader returns to Markdly.
/// </summary>
internal static class PurchaseWatch
{
    /// <summary>How long after a checkout was opened a return to Markdly is treated as coming back from it.</summary>
    internal static readonly TimeSpan CheckoutHandoffWindow = TimeSpan.FromMinutes(30);

    /// <summary>The trial's re-read interval while the watch runs.</summary>
    internal static readonly TimeSpan WatchInterval = TimeSpan.FromSeconds(30);

    /// <summary>Whether the account already carries access before a purchase: subscribed or watched.</summary>
    internal static bool KeyHeldBeforePurchase(AccessStateKind access)
        => access is AccessStateKind.Entitled or AccessStateKind.TrialActive;

    /// <summary>The question an activation read answers: the purchase when one is awaited, otherwise whether Markdly is unlocked.</summary>
    internal static bool Answers(bool awaitingPurchase, bool purchased, bool unlocked)
        => awaitingPurchase ? purchased : unlocked;

    /// <summary>What to check when the reader returns to Markdly: nothing unless the trial runs and no poll is running; an activation read
    /// within the checkout hand-off window; a passive read otherwise.</summary>
    internal static PurchaseWatchKind OnResume(bool trialRunning, TimeSpan? sinceCheckoutOpened, bool pollRunning)
    {
        // A running poll is already checking, so a second check is not started on resume.
        if (!trialRunning || pollRunning) return PurchaseWatchKind.None;
        // Elapsed time from zero through 30 minutes counts as a checkout return; a negative value,
        // from a clock change, or null falls back to a passive read.
        return sinceCheckoutOpened is { } elapsed && elapsed >= TimeSpan.Zero && elapsed <= CheckoutHandoffWindow
            ? PurchaseWatchKind.Activation
            : PurchaseWatchKind.Passive;
    }

    /// <summary>Whether the trial's non-modal read should fire: the trial is running, no money surface is standing, no poll is running and
    /// no read is in flight.</summary>
    internal static bool WatchReads(bool trialRunning, bool moneySurfaceStanding, bool pollRunning, bool readInFlight)
        => trialRunning && !moneySurfaceStanding && !pollRunning && !readInFlight;
}
