using System.Globalization;
using System.Runtime.CompilerServices;

namespace NorlaTo.Services;

public static class PhoneClipboardReceive
{
    public const string SourcePlatformHeader = "X-Clipboard-Source-Platform";
    public const string TimestampHeader = "X-Clipboard-Timestamp";
    public const string NotificationTitle = "Copied from your phone";
    public const string NotificationBody = "Paste it anywhere.";
    public const string ReceivedEvent = "clipboard_received_from_phone";

    /// <summary>The request for the newest phone item after <paramref name="since"/>; a negative value is sent as zero.</summary>
    public static Uri RequestUri(long since) =>
        new($"{ApiClient.ClipboardBaseUrl}?from=phone&since={Math.Max(0L, since)}");

    /// <summary>
    /// True while there is something to poll: signed in, sync on, the switch on, an account id, and the machine
    /// not idle for longer than <see cref="InUseIdleLimit"/> (an unknown idle time counts as in use).
    /// </summary>
    public static bool ShouldPoll(ReceiveConditions c, TimeSpan? idle)
        => c.SignedIn && c.SyncOn && c.SwitchOn
           && !string.IsNullOrEmpty(c.AccountId)
           && (idle is null || idle.Value < InUseIdleLimit);

    /// <summary>The source platform, trimmed and lower-cased, when it is <c>ios</c> or <c>android</c>; null for anything else.</summary>
    public static string? PhonePlatform(string? header)
    {
        // Example: " iOS " becomes "ios" and is accepted; "ipados" or an empty header gives null.
        var platform = header?.Trim().ToLowerInvariant();
        return platform is "ios" or "android" ? platform : null;
    }

    /// <summary>
    /// <paramref name="lastHandled"/> is the later of the stored value and <c>since</c>, so the filter the server
    /// applies and the check here can never disagree.
    /// </summary>
    public static TakeDecision Decide(
        int status, string? platformHeader, string? timestampHeader, long lastHandled,
        out long timestamp)
    {
        timestamp = 0;
        if (status != 200) return TakeDecision.NothingWaiting;
        if (PhonePlatform(platformHeader) is null) return TakeDecision.NotFromAPhone;
        // NumberStyles.None rejects signs, spaces inside, separators and decimals, so "-1", "1e3"
        // and "1,000" all count as no timestamp; zero is rejected too.
        if (!long.TryParse(timestampHeader?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out timestamp)
            || timestamp <= 0) return TakeDecision.NoTimestamp;
        // Equal to the last handled counts as already handled, so the same item is never taken
        // twice.
        return timestamp > lastHandled ? TakeDecision.Take : TakeDecision.AlreadyHandled;
    }

    /// <summary>Idle for this long or more, the computer counts as not in use and nothing is polled.</summary>
    public static readonly TimeSpan InUseIdleLimit = TimeSpan.FromMinutes(10);

    /// <summary>The longest single wait between checks, so a sleep of the machine is noticed soon after waking.</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);
}

/// <summary>
/// The things the poll needs to know. All of them are re-read at the moment it would ask, so a change of account
/// or a sync turned off is never polling-for-whatever-was-last.
/// </summary>
public readonly record struct ReceiveConditions(
    // The device is signed in to an account.
    bool SignedIn,
    // Account sync is on.
    bool SyncOn,
    // The setting.
    bool SwitchOn,
    string? AccountId
);

/// <summary>
/// What one GET found. Nothing in this is logged.
/// </summary>
public sealed record PhoneClipboardResponse(
    int? Status,
    string? SourcePlatform,
    string? Timestamp,
    byte[]? Body)
{
    /// <summary>An answer that could not be read at all.</summary>
    public static readonly PhoneClipboardResponse NoAnswer = new(null, null, null, null);

    /// <summary>The largest body that is read.</summary>
    public const long MaxBodyBytes = 11L * 1024 * 1024;

    /// <summary>
    /// Reads what the server said. The body is read only for a 200 from a phone; its length is checked first, from the
    /// header, and again after, because a server can leave the length out and still answer with one that is too large.
    /// </summary>
    public static async Task<PhoneClipboardResponse> ReadAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        var status = (int)resp.StatusCode;
        string? platform = Header(resp, PhoneClipboardReceive.SourcePlatformHeader);
        string? ts = Header(resp, PhoneClipboardReceive.TimestampHeader);

        byte[]? body = null;
        if (status == 200 && PhoneClipboardReceive.PhonePlatform(platform) is not null)
        {
            // Checked before reading: an advertised length over the limit skips the read entirely;
            // an absent length still reads.
            if (resp.Content.Headers.ContentLength is not > MaxBodyBytes)
            {
                body = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
                // A body over the limit is dropped after the read, which the poller then treats
                // the same as a non-image.
                if (body.Length > MaxBodyBytes) body = null;
            }
        }
        return new PhoneClipboardResponse(status, platform, ts, body);
    }

    private static string? Header(HttpResponseMessage r, string name)
    {
        // The custom headers may arrive among the content headers, so both collections are
        // searched; only the first value is used.
        if (r.Headers.TryGetValues(name, out var v)) return v.FirstOrDefault();
        return r.Content.Headers.TryGetValues(name, out var cv) ? cv.FirstOrDefault() : null;
    }
}

/// <summary>
/// How long to wait between two polls: 5s, then 10, then 20, and a minute after that. Any success resets it,
/// so a flaky connection settles back to 5 and never gets stuck.
/// </summary>
public sealed class PollBackoff
{
    private static readonly TimeSpan[] Steps =
    [
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(20),
        TimeSpan.FromSeconds(60)
    ];

    /// <summary>
    /// Capped at the last step index, so repeated failures cannot overflow it and Next stays at one
    /// minute.
    /// </summary>
    private int _failures;

    /// <summary>How long to wait next.</summary>
    public TimeSpan Next => Steps[Math.Min(_failures, Steps.Length - 1)];

    public void Succeeded() => _failures = 0;
    public void Failed() => _failures = Math.Min(_failures + 1, Steps.Length - 1);
}

/// <summary>
/// The last timestamp handled, per account, kept in a JSON file.
/// </summary>
public sealed class PhoneClipboardCursorStore
{
    private readonly string _path;
    private Dictionary<string, long>? _values;
    private readonly object _gate = new();

    public PhoneClipboardCursorStore(string path) => _path = path;

    /// <summary>Zero before anything has been handled for the account, which means everything from the start.</summary>
    public long LastHandled(string accountId)
    {
        // An account with no entry reads as zero, so the first poll asks for everything.
        lock (_gate) return Load().TryGetValue(accountId, out var v) ? v : 0;
    }

    /// <summary>Never moves backwards: the later of the two is kept, so the filter and the check cannot disagree.</summary>
    public void SetLastHandled(string accountId, long timestamp)
    {
        if (string.IsNullOrEmpty(accountId)) return;
        lock (_gate)
        {
            var values = Load();
            // An older or equal timestamp is ignored, so the stored value only grows.
            if (values.TryGetValue(accountId, out var current) && current >= timestamp) return;
            values[accountId] = timestamp;
            try
            {
                var dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Written to a side file and moved over the target, so a crash mid-write leaves
                // the old file whole rather than a truncated one.
                var tmp = _path + ".tmp";
                File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(values));
                File.Move(tmp, _path, true);
            }
            catch (Exception e)
            {
                // A failed save keeps the new value in memory; it is only lost on restart.
                Utilities.Log.Warn($"Phone clipboard cursor not saved: {e.GetType().Name}", "sync");
            }
        }
    }

    private Dictionary<string, long> Load()
    {
        if (_values is not null) return _values;
        try
        {
            if (File.Exists(_path))
                _values = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, long>>(File.ReadAllText(_path));
        }
        catch (Exception) { _values = null; }
        // Once loaded the dictionary is cached, so later changes to the file by anything else are
        // not seen.
        return _values ?? (_values = new Dictionary<string, long>(StringComparer.Ordinal));
    }
}

/// <summary>
/// Polls while there is something to poll for. Holds no secret; the conditions are re-read at the moment a poll
/// would ask, and a session change is an explicit event rather than something polling has to notice.
/// </summary>
public sealed class PhoneClipboardPoller : IDisposable
{
    private readonly Func<ReceiveConditions> _conditions;
    private readonly Func<TimeSpan?> _idle;
    private readonly Func<long, CancellationToken, Task<PhoneClipboardResponse>> _fetch;
    private readonly Func<byte[], Task<bool>> _putOnClipboard;
    private readonly Action<string?> _received;
    private readonly PhoneClipboardCursorStore _cursor;
    private readonly Func<DateTimeOffset> _now;

    // 0 idle, 1 busy. A tick that overlaps the previous poll is dropped, not queued.
    private int _busy;
    // The account a 401/403 said no to: nothing asks again until the session changes.
    private string? _stoppedFor;
    // A timestamp that was answered with something that is not an image, and the account answering it: skipped forever.
    private (string Account, long Timestamp)? _skipped;
    private readonly PollBackoff _backoff = new();
    private readonly SemaphoreSlim _kick = new(0, 1);
    private readonly CancellationTokenSource _cts = new();
    private Task? _loop;

    public PhoneClipboardPoller(
        Func<ReceiveConditions> conditions,
        Func<TimeSpan?> idle,
        Func<long, CancellationToken, Task<PhoneClipboardResponse>> fetch,
        Func<byte[], Task<bool>> putOnClipboard,
        Action<string?> received,
        PhoneClipboardCursorStore cursor,
        Func<DateTimeOffset>? now = null)
    {
        _conditions = conditions;
        _idle = idle;
        _fetch = fetch;
        _putOnClipboard = putOnClipboard;
        _received = received;
        _cursor = cursor;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>Starts the loop once; a no-op when it is already running.</summary>
    public void Start()
    {
        _loop ??= Task.Run(() => RunAsync(_cts.Token));
    }

    /// <summary>Wakes the loop for a check right away rather than waiting out the next tick.</summary>
    public void PollNow()
    {
        try { _kick.Release(); }
        catch (SemaphoreFullException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Sign-in, sign-out or a switch turning on. It is a signal rather than something the loop notices, because what
    /// has happened to the account, and to whatever was being waited on, is known here.
    /// </summary>
    public void SessionChanged()
    {
        Volatile.Write(ref _stoppedFor, null);
        _backoff.Succeeded();
        PollNow();
    }

    /// <summary>What the next wait would be, for the loop and for the tests.</summary>
    public TimeSpan NextWait => _backoff.Next;

    /// <summary>
    /// One check, however it was asked for. Returns what the check did. <paramref name="ct"/> is the disposal token;
    /// the tests pass their own.
    /// </summary>
    public async Task<PollOutcome> PollOnceAsync(CancellationToken ct = default)
    {
        // Exchange sets and tests in one step, so two overlapping calls cannot both pass.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return PollOutcome.Busy;
        try
        {
            var conds = _conditions();
            // Checked first without idle time, so idle time is only read when everything else allows a poll.
            if (!PhoneClipboardReceive.ShouldPoll(conds, null)) return PollOutcome.NotPolling;
            TimeSpan? idle;
            // A failing idle probe counts as unknown, which ShouldPoll treats as in use.
            try { idle = _idle(); }
            catch (Exception) { idle = null; }
            if (!PhoneClipboardReceive.ShouldPoll(conds, idle)) return PollOutcome.NotPolling;

            var account = conds.AccountId!;
            if (Volatile.Read(ref _stoppedFor) == account) return PollOutcome.Stopped;

            var since = _cursor.LastHandled(account);
            // A skipped item's timestamp is never stored in the cursor, so it is added here to
            // keep the server from offering it again.
            if (_skipped is { } sk && sk.Account == account && sk.Timestamp > since) since = sk.Timestamp;

            PhoneClipboardResponse resp;
            try { resp = await _fetch(since, ct).ConfigureAwait(false); }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // A dropped connection and a timeout both mean "try again", and look the same from here.
                Utilities.Log.Debug($"Phone clipboard poll: {e.GetType().Name}", "sync");
                resp = PhoneClipboardResponse.NoAnswer;
            }

            switch (resp.Status)
            {
                case 200 or 204:
                    _backoff.Succeeded();
                    break;
                case 401 or 403:
                    // A stale session: stop until there is a new one, rather than asking again on every tick.
                    Volatile.Write(ref _stoppedFor, account);
                    // The backoff is reset so polling resumes at 5s once the session changes.
                    _backoff.Succeeded();
                    Utilities.Log.Info($"Phone clipboard poll: HTTP {resp.Status}, stopped until the session changes", "sync");
                    return PollOutcome.Stopped;
                case null:
                    _backoff.Failed();
                    return PollOutcome.Error;
                default:
                    _backoff.Failed();
                    Utilities.Log.Debug($"Phone clipboard poll: HTTP {resp.Status}", "sync");
                    return PollOutcome.Error;
            }

            var decision = PhoneClipboardReceive.Decide(
                resp.Status!.Value, resp.SourcePlatform, resp.Timestamp,
                Math.Max(since, _cursor.LastHandled(account)), out var ts);
            if (decision != TakeDecision.Take) return PollOutcome.Nothing;

            // The switch or the account may have changed while this was being fetched: nothing about this account,
            // and nothing about a device that no longer wants the receive, may continue past this point.
            if (!PhoneClipboardReceive.ShouldPoll(_conditions(), null)) return PollOutcome.NotPolling;
            var now = _conditions();
            if (now.AccountId != account) return PollOutcome.NotPolling;

            var body = resp.Body;
            // An empty body, an oversized one dropped by ReadAsync, and a clipboard refusal all
            // count as not an image.
            if (body is not { Length: > 0 } || !await _putOnClipboard(body).ConfigureAwait(false))
            {
                // Nothing usable was put on the clipboard: the timestamp is remembered so it is not asked for again.
                _skipped = (account, ts);
                Utilities.Log.Info("Phone clipboard item is not an image; skipped", "sync");
                return PollOutcome.Nothing;
            }

            // The cursor moves only after the clipboard took the item, so a failure before this
            // asks again.
            _cursor.SetLastHandled(account, ts);
            // A throwing notification must not undo a take that already happened.
            try { _received(PhoneClipboardReceive.PhonePlatform(resp.SourcePlatform)); }
            catch (Exception e) { Utilities.Log.Warn($"Phone clipboard confirmation failed: {e.GetType().Name}", "sync"); }
            return PollOutcome.Taken;
        }
        finally
        {
            // Released in finally so an exception or early return never leaves the poller stuck
            // busy.
            Volatile.Write(ref _busy, 0);
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await PollOnceAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception e) { Utilities.Log.Warn($"Phone clipboard loop: {e.GetType().Name}", "sync"); }

            // The wait is cut into slices of at most PollInterval. When the wall clock moved much further than a slice,
            // the machine was asleep, and the next check is made right away.
            var wait = _backoff.Next;
            var waited = TimeSpan.Zero;
            while (waited < wait && !ct.IsCancellationRequested)
            {
                // Example: a 20s wait becomes four 5s slices; a 7s remainder becomes 5s then 2s.
                var slice = wait - waited < PhoneClipboardReceive.PollInterval ? wait - waited : PhoneClipboardReceive.PollInterval;
                var before = _now();
                bool kicked;
                // A PollNow release ends the wait early; the semaphore's maximum of 1 means
                // several kicks collapse into one.
                try { kicked = await _kick.WaitAsync(slice, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                if (kicked) break;
                // Example: a 5s slice that took 40s of wall clock is a sleep; 34s is not.
                if (SleptDuring(slice, _now() - before))
                {
                    // Just woke up: ask now, with the backoff reset.
                    _backoff.Succeeded();
                    break;
                }
                waited += slice;
            }
        }
    }

    /// <summary>A wait that took well beyond its own measurement must have covered a sleep. Exposed for the test.</summary>
    public static bool SleptDuring(TimeSpan waited, TimeSpan wallClockElapsed)
        => wallClockElapsed > waited + TimeSpan.FromSeconds(30);

    /// <summary>
    /// Only cancels; the loop exits on its own and the semaphore is not disposed here.
    /// </summary>
    public void Dispose() { try { _cts.Cancel(); } catch (Exception) { } }
}
