/*
 * Polls an account service after a purchase, with a fixed delay ladder setting the pace. It
 * returns Active only when a read reports Ready and the account's access state is Entitled. Each
 * non-throttled tick refreshes entitlements before that check, so the access state read afterwards
 * reflects the latest refresh; throttled ticks only wait and retry. Three bounds stop the loop:
 * wall-clock time, the non-throttled attempt count and the throttled tick count. Reaching any
 * bound, or cancellation seen at the loop top or during a wait, returns PendingRecoverable.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Markdly.Services.PayFirst;

/// <summary>
/// Polls activation after a pay-first purchase until the paid entitlement
/// lands, a ~120 s ceiling or the retry/throttle limits are reached, or the
/// caller cancels. Throttled reads back off within bounds; other reads refresh
/// entitlements between ladder steps.
/// </summary>
public sealed class ActivationPoller
{
    private readonly TaldaToService _account;
    private readonly EntitlementService _entitlements;
    private readonly AnalyticsService _analytics;

    // First ticks fast, then settle at 1.5 s between polls.
    private static readonly TimeSpan[] Ladder =
    {
        TimeSpan.FromMilliseconds(300),
        TimeSpan.FromMilliseconds(600),
        TimeSpan.FromSeconds(1),
        TimeSpan.FromMilliseconds(1500),
        TimeSpan.FromMilliseconds(1500),
        TimeSpan.FromMilliseconds(1500),
    };
    /// <summary>
    /// Counts only ticks that got past the throttle branch; throttled reads advance a separate
    /// counter and never use up this budget.
    /// </summary>
    private const int MaxRetries = 80;
    /// <summary>
    /// Compared with a strict greater-than, so 161 throttled ticks run before the check at the top
    /// of the next iteration stops the loop.
    /// </summary>
    private const int MaxThrottledTicks = 160;
    /// <summary>
    /// Checked only at the top of each iteration, so a read, refresh or delay already underway can
    /// carry the total past 120 s.
    /// </summary>
    private static readonly TimeSpan HardCeiling = TimeSpan.FromSeconds(120);
    private static readonly TimeSpan MinThrottledWait = TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan MaxThrottledWait = TimeSpan.FromSeconds(2);

    public ActivationPoller(
        TaldaToService account,
        EntitlementService entitlements,
        AnalyticsService analytics)
    {
        _account = account;
        _entitlements = entitlements;
        _analytics = analytics;
    }

    /// <summary>Fires once per poll tick with the elapsed wall-clock time.</summary>
    public event Action<TimeSpan>? Tick;

    public async Task<ActivationOutcome> PollAsync(CancellationToken ct = default)
    {
        var started = DateTimeOffset.UtcNow;
        int attempt = 0;
        int throttledTicks = 0;
        while (!ct.IsCancellationRequested)
        {
            var elapsed = DateTimeOffset.UtcNow - started;
            if (elapsed >= HardCeiling || attempt >= MaxRetries || throttledTicks > MaxThrottledTicks)
            {
                break;
            }

            // Fires before every read, throttled or not, with elapsed measured at the top of this
            // iteration.
            Tick?.Invoke(elapsed);
            TaldaTo.ActivationPollRead read;
            try
            {
                // Cancellation thrown by the read is excluded from the catch below, so it leaves
                // PollAsync as an exception rather than as PendingRecoverable.
                read = await _account.PollActivationOnceAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                DiagnosticLogBuffer.Shared.Add("warn", "activation", $"Activation poll tick {attempt} failed; continuing", ex);
                // Any other failure becomes an Unavailable read, which then takes the same
                // refresh, analytics and ladder-step path as any not-ready read.
                read = TaldaTo.ActivationPollRead.Unavailable();
            }

            if (read.Outcome == TaldaTo.ActivationPollOutcome.Throttled)
            {
                // The server's wait is clamped to the 100 ms to 2 s range; for example, a
                // RetryAfter of 0 becomes 100 ms, 5 s becomes 2 s and 750 ms is kept.
                var rateLimitedWait = read.RetryAfter;
                if (rateLimitedWait < MinThrottledWait)
                {
                    rateLimitedWait = MinThrottledWait;
                }
                if (rateLimitedWait > MaxThrottledWait)
                {
                    rateLimitedWait = MaxThrottledWait;
                }

                throttledTicks++;
                try
                {
                    await Task.Delay(rateLimitedWait, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // Skips the refresh, the Ready check, analytics and the attempt increment, so
                // throttling never advances the ladder.
                continue;
            }

            try
            {
                // The refresh runs before the Ready check so that AccessState is current when
                // PurchaseLanded reads it; a failed refresh is logged and polling goes on.
                await _entitlements.RefreshAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                DiagnosticLogBuffer.Shared.Add("warn", "activation", $"EntitlementService.RefreshAsync failed on poll attempt {attempt}; continuing", ex);
            }

            // Both conditions must hold, so a Ready read while access is not yet Entitled keeps
            // polling.
            if (read.Outcome == TaldaTo.ActivationPollOutcome.Ready && PurchaseLanded(_account.AccessState))
            {
                return ActivationOutcome.Active;
            }

            // Sent on every tick that does not activate, including unavailable reads; elapsed is
            // truncated to whole seconds.
            _analytics.Track(
                "checkout_activation_delayed",
                new Dictionary<string, object?>
                {
                    ["elapsed_seconds"] = (int)elapsed.TotalSeconds,
                    ["attempt"] = attempt,
                });

            // Attempt 0 waits 300 ms, 1 waits 600 ms, 2 waits 1 s, and 3 onward reuse the last
            // entry of 1.5 s. That makes about 117.4 s of delay across 80 attempts, before request
            // time is added.
            var step = Ladder[Math.Min(attempt, Ladder.Length - 1)];
            attempt++;

            try
            {
                await Task.Delay(step, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        // Ceiling or cancellation: the entitlement hasn't landed yet — stay
        // pending, recoverable later.
        return ActivationOutcome.PendingRecoverable;
    }

    /// <summary>
    /// Whether the signed-in access state proves the purchase landed: a paid
    /// (Premium) entitlement.
    /// </summary>
    internal static bool PurchaseLanded(TaldaTo.Onboarding.AccessState access) =>
        access.Kind == TaldaTo.Onboarding.AccessStateKind.Entitled;
}
