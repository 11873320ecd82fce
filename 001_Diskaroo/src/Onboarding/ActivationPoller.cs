/*
 * Waits after checkout until the account reports ownership. It polls on a growing delay and stops
 * when ownership is seen, when 80 attempts have passed, when 120 seconds have elapsed or when the
 * token is cancelled. Each attempt raises Tick, reads ownership with the ActivationPoll read kind
 * and then refreshes entitlements, so entitlements are refreshed even on the attempt that returns
 * Active. Read failures are logged and count as not owned, and every stop other than ownership
 * yields PendingRecoverable.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TaldaTo;
using Diskaroo.Services;

namespace Diskaroo.Onboarding;

/// Post-checkout entitlement poll with a backoff ladder and a hard ceiling.
/// Ladder: 300ms -> 600ms -> 1s -> 1.5s with the final 1.5s repeating.
public sealed class ActivationPoller
{
    /// <summary>
    /// The attempt number indexes this array and is clamped to the last entry: attempt 0 waits 300
    /// ms, and attempt 3 and every later one waits 1.5 s. Over 80 attempts these delays add up to
    /// 117.4 s, or 117.9 s with the 500 ms settle. The hard ceiling and the retry cap therefore end
    /// the loop at about the same point, depending on how long the reads take.
    /// </summary>
    private static readonly TimeSpan[] Ladder =
    [
        TimeSpan.FromMilliseconds(300),
        TimeSpan.FromMilliseconds(600),
        TimeSpan.FromMilliseconds(1000),
        TimeSpan.FromMilliseconds(1500),
        TimeSpan.FromMilliseconds(1500),
        TimeSpan.FromMilliseconds(1500),
    ];

    private static readonly TimeSpan HardCeiling = TimeSpan.FromSeconds(120);
    private const int MaxRetries = 80;

    private readonly TaldaToService _account;
    private readonly EntitlementService _entitlements;
    private readonly AnalyticsService _analytics;

    public ActivationPoller(
        TaldaToService account,
        EntitlementService entitlements,
        AnalyticsService analytics)
    {
        _account = account;
        _entitlements = entitlements;
        _analytics = analytics;
    }

    /// Fires with the elapsed time before each poll attempt.
    public event Action<TimeSpan>? Tick;

    public async Task<ActivationOutcome> PollAsync(CancellationToken ct = default)
    {
        var started = DateTimeOffset.UtcNow;

        // Short initial settle delay before the first ownership read.
        try { await Task.Delay(TimeSpan.FromMilliseconds(500), ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return ActivationOutcome.PendingRecoverable; }

        int attempt = 0;
        while (attempt < MaxRetries)
        {
            // This is measured before the reads, so Tick and analytics report the time at the
            // start of the attempt, including the initial settle delay.
            var elapsed = DateTimeOffset.UtcNow - started;
            Tick?.Invoke(elapsed);

            bool owns = false;
            try
            {
                owns = await _account.RefreshOwnershipAsync(
                    DiskarooAccess.ReadKindFor(DiskarooRead.ActivationPoll), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("activation", $"activation_poll_ownership_read_failed attempt={attempt}", ex);
            }

            try { await _entitlements.RefreshAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("activation", $"activation_poll_entitlements_refresh_failed attempt={attempt}", ex);
            }

            if (owns) return ActivationOutcome.Active;
            // The ceiling is checked after the reads, so the attempt that is running when 120 s
            // pass still gets its ownership result; the ceiling only stops further waits.
            if (DateTimeOffset.UtcNow - started >= HardCeiling) break;

            _analytics.Track("checkout_activation_delayed", new Dictionary<string, object?>
            {
                ["elapsed_seconds"] = (int)elapsed.TotalSeconds,
                ["attempt"] = attempt,
            });

            var delay = Ladder[Math.Min(attempt, Ladder.Length - 1)];
            try { await Task.Delay(delay, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            attempt++;
        }

        return ActivationOutcome.PendingRecoverable;
    }
}
