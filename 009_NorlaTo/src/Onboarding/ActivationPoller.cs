/*
 * Polls the account service until the app shows as owned, and returns Active at that point or
 * PendingRecoverable when it gives up. Each attempt runs the confirm delegate, then reads
 * ownership. While session storage is on hold it waits in fixed ticks without counting the
 * attempt. Answered attempts back off along a delay ladder and stop at a retry limit or a time
 * ceiling. All collaborators (confirm call, clock, delay, analytics, log) are delegates, so the
 * public constructor binds the real services and the internal one can substitute others.
 */
using TaldaTo;
using NorlaTo.Services;
using NorlaTo.Services.Account;
using NorlaTo.Utilities;

namespace NorlaTo.Onboarding;

/// <summary>One line of the activation log.</summary>
internal readonly record struct ActivationLogEntry(
    string Outcome, int Attempt, bool Entitled, long ElapsedMs,
    int? StatusCode = null, string? ServerError = null, Exception? Exception = null);

public sealed class ActivationPoller
{
    private readonly Func<CancellationToken, Task> _confirm;
    private readonly Func<bool> _ownsApp;
    private readonly Func<bool> _storageHold;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Func<DateTimeOffset> _now;
    private readonly Action<string, Dictionary<string, object>> _track;
    private readonly Action<ActivationLogEntry> _log;

    /// <summary>
    /// Backoff delay after each answered attempt. The index is capped at the last entry, so
    /// answered=1 waits 500 ms, and answered=7 uses min(6,5)=5 and waits 16 s, as does every later
    /// attempt.
    /// </summary>
    static readonly TimeSpan[] Ladder =
    {
        TimeSpan.FromMilliseconds(500),
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(4),
        TimeSpan.FromSeconds(8),
        TimeSpan.FromSeconds(16)
    };

    /// <summary>
    /// Compared against wall time minus storage-hold time after each answered attempt. For example,
    /// started at 0 with 10 s held and now at 125 s gives 115 s, which is under the ceiling, so
    /// polling continues.
    /// </summary>
    internal static readonly TimeSpan HardCeiling = TimeSpan.FromSeconds(120);
    /// <summary>
    /// Pause between checks while the storage hold lasts. These ticks never increment the answered
    /// count.
    /// </summary>
    internal static readonly TimeSpan StorageHoldTick = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Limits answered attempts only. Storage-hold iterations are not counted against it.
    /// </summary>
    internal const int MaxRetries = 30;

    public ActivationPoller(Services.Account.TaldaToService account)
        : this(
            confirm: ct => account.ConfirmEntitlementsAsync(ct),
            ownsApp: () => account.OwnsApp,
            storageHold: () => account.IsSessionStorageHold,
            delay: Task.Delay,
            now: () => DateTimeOffset.UtcNow,
            track: (name, props) => Analytics.Track(name, props),
            log: Write)
    {
    }

    /// <summary>
    /// Takes every dependency as a delegate and stores it without null checks.
    /// </summary>
    internal ActivationPoller(
        Func<CancellationToken, Task> confirm,
        Func<bool> ownsApp,
        Func<bool> storageHold,
        Func<TimeSpan, CancellationToken, Task> delay,
        Func<DateTimeOffset> now,
        Action<string, Dictionary<string, object>> track,
        Action<ActivationLogEntry> log)
    {
        _confirm = confirm;
        _ownsApp = ownsApp;
        _storageHold = storageHold;
        _delay = delay;
        _now = now;
        _track = track;
        _log = log;
    }

    /// <summary>Fires at the start of each attempt, carrying the elapsed wait -
    /// the UI updates its ladder caption from it.</summary>
    public event Action<TimeSpan>? Tick;

    /// <summary>
    /// Cancellation during the confirm call returns at once, without the final log entry.
    /// Cancellation during either delay breaks out of the loop to the final log instead.
    /// </summary>
    public async Task<ActivationOutcome> PollAsync(CancellationToken ct = default)
    {
        var started = _now();
        // Local time the storage hold consumed since `started`; subtracted
        // from the ceiling below - a hold never spends the user's window.
        var heldFor = TimeSpan.Zero;
        Exception? lastRefreshError = null;
        var ticks = 0;
        var answered = 0;

        while (answered < MaxRetries)
        {
            var tickStarted = _now();
            var elapsed = tickStarted - started;
            ticks++;
            Tick?.Invoke(elapsed);

            try
            {
                await _confirm(ct).ConfigureAwait(false);
                // Clears any earlier failure, so the final entry reports pending_timeout rather
                // than a stale error.
                lastRefreshError = null;
            }
            catch (OperationCanceledException)
            {
                return ActivationOutcome.PendingRecoverable;
            }
            catch (Exception ex)
            {
                // Keep the error for the telemetry ending and keep retrying:
                // a transient 5xx or network failure must not kill the window.
                lastRefreshError = ex;
            }

            // Ownership is checked even when confirm threw, so an entitlement the service already
            // holds still counts.
            if (_ownsApp())
            {
                _log(new("active", ticks, true, (long)elapsed.TotalMilliseconds));
                return ActivationOutcome.Active;
            }

            // While the session storage is on hold, wait past the hold
            // without spending the user's activation budget.
            if (_storageHold())
            {
                _log(new("poll_storage_hold", ticks, false, (long)elapsed.TotalMilliseconds));
                try
                {
                    await _delay(StorageHoldTick, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                // Adds the whole tick, including the confirm call, not just StorageHoldTick, so
                // the ceiling check discounts all of it.
                heldFor += _now() - tickStarted;
                continue;
            }

            answered++;
            var serverError = ExtractApiServerError(lastRefreshError, out var statusCode);
            _log(new(lastRefreshError is null ? "poll" : "poll_error",
                ticks, false, (long)elapsed.TotalMilliseconds,
                statusCode, serverError, lastRefreshError));

            if (_now() - started - heldFor >= HardCeiling)
                break;

            // The attempt property is zero-based: the first answered poll reports 0.
            _track("checkout_activation_delayed", new Dictionary<string, object>
            {
                ["elapsed_seconds"] = (int)elapsed.TotalSeconds,
                ["attempt"] = answered - 1
            });

            var wait = Ladder[Math.Min(answered - 1, Ladder.Length - 1)];
            try
            {
                await _delay(wait, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        // The final label is pending_server_error if the last confirm failed, otherwise
        // pending_timeout with not_yet_entitled as the server error.
        var finalError = ExtractApiServerError(lastRefreshError, out var finalStatus);
        _log(new(
            lastRefreshError is not null ? "pending_server_error" : "pending_timeout",
            ticks,
            false,
            (long)(_now() - started).TotalMilliseconds,
            finalStatus,
            finalError ?? (lastRefreshError is null ? "not_yet_entitled" : null),
            lastRefreshError));

        return ActivationOutcome.PendingRecoverable;
    }

    private static void Write(ActivationLogEntry entry) =>
        FailureLog.Activation(
            entry.Outcome, entry.Attempt, entry.StatusCode, entry.ServerError,
            entry.Entitled, entry.ElapsedMs, entry.Exception);

    private static string? ExtractApiServerError(Exception? ex, out int? statusCode)
    {
        statusCode = null;
        if (ex is LanvabexApiException apiEx)
        {
            // A status code of 0 is logged as no status.
            statusCode = apiEx.StatusCode == 0 ? null : apiEx.StatusCode;
            return apiEx.ServerError;
        }

        return null;
    }
}
