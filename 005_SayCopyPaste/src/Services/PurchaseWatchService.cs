namespace SayCopyPaste.Services;

using System;
using System.Threading;
using System.Threading.Tasks;
using TaldaTo;
using TaldaTo.Onboarding;

/// <summary>
/// Passively detects a desktop subscription started elsewhere (web, TestFlight) without asking the
/// user to press "Refresh". It re-reads billing on a fixed timer while the app is open, and probes
/// more often for a single window right after checkout is opened, so a purchase completed in the
/// browser appears up to ~20 seconds later. It never promotes optimistically — only a billing read
/// can move the access state.
/// </summary>
/// <remarks>
/// Role: Onboarding & access — passive detection of an off-device subscription purchase.
/// The timer policy lives here, as pure logic plus one background loop.
/// What this solves: "I bought from the website but the desktop still shows Start free trial".
///
/// Cost discipline: the loop reads nothing while no account is signed in.
/// </remarks>
internal sealed class PurchaseWatchService : IDisposable
{
    /// <summary>Steady-state probe cadence while an account is signed in.</summary>
    internal static readonly TimeSpan SteadyInterval = TimeSpan.FromMinutes(5);
    /// <summary>Fast probe cadence right after checkout is opened, so a just-finished transaction shows quickly.</summary>
    internal static readonly TimeSpan ArmedInterval = TimeSpan.FromSeconds(20);
    /// <summary>How long after opening checkout the watcher stays in the fast cadence.</summary>
    internal static readonly TimeSpan ArmedWindow = TimeSpan.FromMinutes(15);

    private readonly CentralAuthService _auth;
    private readonly Func<DateTimeOffset> _clock;
    private readonly SemaphoreSlim _wake = new(0);
    private readonly CancellationTokenSource _cts = new();
    private bool _started;
    private bool _disposed;
    /// <summary>
    /// UTC ticks of the last checkout open. Zero means "not armed". It is a long so the caller
    /// thread and the loop can share it through Volatile reads and writes.
    /// </summary>
    private long _checkoutOpenedAtTicks;

    /// <summary>
    /// Raised when a billing read observes a new active subscription. It does NOT carry a state:
    /// the watcher only says "look now".
    /// </summary>
    public event Action? PurchaseDetected;

    public PurchaseWatchService(CentralAuthService auth, Func<DateTimeOffset>? clock = null)
    {
        _auth = auth;
        // The clock can be injected so the cadence can be driven without real time. The default is
        // UTC.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>Starts the background loop. Idempotent; no-op after <see cref="Dispose"/>.</summary>
    public void Start()
    {
        if (_started || _disposed)
        {
            return;
        }
        _started = true;
        // Not awaited. The loop runs until Dispose cancels the token, and the _started flag keeps
        // it to a single loop.
        RunAsync(_cts.Token);
    }

    /// <summary>
    /// Puts the watcher into its fast cadence: checkout was just opened in the browser, so the
    /// purchase is likely to land within minutes. The fast window is measured from NOW.
    /// </summary>
    public void ArmForCheckout()
    {
        if (_disposed)
        {
            return;
        }
        Volatile.Write(ref _checkoutOpenedAtTicks, _clock().UtcTicks);
        // Cuts short a steady 5-minute sleep so the 20 s cadence starts now. Each extra Release
        // causes one more early wake, and each one only recomputes the sleep.
        _wake.Release();
    }

    private DateTimeOffset? CheckoutOpenedAt
    {
        get
        {
            var ticks = Volatile.Read(ref _checkoutOpenedAtTicks);
            return ticks == 0 ? null : new DateTimeOffset(ticks, TimeSpan.Zero);
        }
    }

    /// <summary>
    /// A probe is only needed while an account is signed in AND the app does not already know the
    /// account is billed.
    /// </summary>
    internal static bool ShouldWatch(bool isSignedIn, AccessStateKind kind)
        => isSignedIn && kind != AccessStateKind.Entitled;

    /// <summary>
    /// True while the watcher is in its fast cadence: checkout was opened no later than now and
    /// less than <see cref="ArmedWindow"/> ago.
    /// </summary>
    internal static bool IsArmed(DateTimeOffset now, DateTimeOffset? checkoutOpenedAt)
        => checkoutOpenedAt is { } opened && now >= opened && now - opened < ArmedWindow;

    /// <summary>The sleep before the next probe for the current cadence.</summary>
    internal static TimeSpan IntervalFor(bool armed) => armed ? ArmedInterval : SteadyInterval;

    /// <summary>
    /// Which billing read the watcher uses. The armed cadence (right after checkout is opened) is
    /// the one that has to react within seconds, so it is the one allowed the responsive read.
    /// </summary>
    internal static LanvabexEntitlementReadKind ReadKindFor(bool armed)
        => armed ? LanvabexEntitlementReadKind.Responsive : LanvabexEntitlementReadKind.Cached;

    /// <summary>
    /// True only for a NEW billed state: the transition away from "no paid usage". A state that was
    /// already Paid is never re-reported, so an account that is merely being re-verified in the
    /// background cannot toast "Purchase detected" every few minutes.
    /// </summary>
    internal static bool IsNewPurchase(AccessStateKind before, AccessStateKind after)
        => before != AccessStateKind.Entitled && after == AccessStateKind.Entitled;

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // This value only chooses how long to sleep.
            var armed = IsArmed(_clock(), CheckoutOpenedAt);
            try
            {
                // An early wake restarts the loop so the new cadence applies at once.
                if (await _wake.WaitAsync(IntervalFor(armed), ct).ConfigureAwait(false))
                {
                    // An early wake skips the read, so arming never probes at once. The first
                    // armed probe comes one full ArmedInterval (20 s) later.
                    continue;
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // The timer elapsed (no early wake). Nothing is read while nobody is signed in or the
            // account is already known to be paid.
            var before = _auth.Access.Kind;
            // The state before the read is captured here so IsNewPurchase can compare it with the
            // result of this read.
            if (!ShouldWatch(_auth.IsSignedIn, before))
            {
                continue;
            }

            // Armed is re-read after the sleep because the window may have closed meanwhile: armed
            // at 10:00, a 20 s sleep starting at 10:14:50 ends at 10:15:10, which is outside the
            // 15-minute window, so the read falls back to Cached.
            armed = IsArmed(_clock(), CheckoutOpenedAt);
            AccessState access;
            try
            {
                // Armed -> Responsive, so the post-checkout cadence reacts quickly.
                access = await _auth.ReadAccessAsync(ReadKindFor(armed), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Add("warn", "commerce", "purchase_watch_read_failed", ex);
                continue;
            }

            var after = access.Kind;
            // Only a TRANSITION out of "no paid usage" is a purchase. A paid state the app already
            // knew is just a re-verification, and reporting it would toast on a timer forever.
            if (!IsNewPurchase(before, after))
            {
                continue;
            }

            // The detection ends the fast cadence.
            Volatile.Write(ref _checkoutOpenedAtTicks, 0);
            DiagnosticLogBuffer.Shared.Add("info", "commerce", $"purchase_watch_detected armed={armed} from={before}");
            try
            {
                PurchaseDetected?.Invoke();
            }
            catch (Exception ex)
            {
                // A throwing handler would kill the loop for good, since this runs inside it.
                DiagnosticLogBuffer.Shared.Add("warn", "commerce", "purchase_watch_handler_failed", ex);
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Cancelling ends both the wait and an in-flight read through OperationCanceledException,
        // which exits the loop.
        try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        // Detaches subscribers so later detections reach no handler.
        PurchaseDetected = null;
    }
}
