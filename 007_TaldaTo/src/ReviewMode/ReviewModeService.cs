using System.Reflection;

namespace TaldaTo.ReviewMode;

// The pieces of the review flow the shell must get exactly right, kept where they can be tested.

public static class ReviewControlRule {
    /// <summary>
    /// Review Mode is the user's choice AND the server's answer, for this account: a shown setting
    /// with an ineligible account draws nothing.
    /// </summary>
    public static bool IsShown(bool eligible, bool shownSetting) => eligible && shownSetting;

    /// <summary>As above, and not covered by the app.</summary>
    public static bool IsShown(bool eligible, bool shownSetting, bool appCovered) =>
        IsShown(eligible, shownSetting) && !appCovered;
}

/// <summary>The signed-in account's Review Mode state: the eligibility gate, the show-button setting, and the checks.</summary>
public sealed class ReviewModeService {
    private readonly IReviewModeTransport transport;
    private readonly ReviewShownSetting? shownStore;
    private readonly TimeProvider clock;
    private bool shown;

    public ReviewModeService(IReviewModeTransport transport, ReviewShownSetting? shownSetting,
                             TimeProvider? clock = null) {
        ArgumentNullException.ThrowIfNull(transport);
        this.transport = transport;
        this.shownStore = shownSetting;
        this.clock = clock ?? TimeProvider.System;
        // Defaults to shown when there is no store or when the store yields null.
        this.shown = shownSetting?.Read() ?? true;
    }

    /// <summary>
    /// The last successful answer, null until one lands and again after the account changes.
    /// </summary>
    public ReviewModeStatus? Status { get; private set; }

    public string? AccountId { get; private set; }

    public DateTimeOffset? LastChecked { get; private set; }

    /// <summary>Checks that were actually started.</summary>
    public int CheckCount { get; private set; }

    public event EventHandler? Changed;

    /// <summary>The show-button setting, stored when it changes.</summary>
    public bool IsShownSetting {
        get => shown;
        set {
            // Setting the value it already holds neither writes to the store nor raises Changed.
            if (shown == value) return;
            shown = value;
            shownStore?.Write(value);
            RaiseChanged();
        }
    }

    /// <summary>Eligible right now: an account read succeeded and said so (the gate is the SERVER's and its only).</summary>
    public bool IsEligible => AccountId is not null && (Status?.ReviewMode ?? false);

    /// <summary>Team, right now — the eligible account's own word.</summary>
    public bool IsTeam => IsEligible && (Status?.Team ?? false);

    /// <summary>What to draw: eligible AND shown by the setting.</summary>
    public bool ShowsControl => ReviewControlRule.IsShown(IsEligible, IsShownSetting);

    internal int InFlightCount {
        get {
            lock (gate) return inFlight.Count;
        }
    }

    /// <summary>
    /// The signed-in account changed identity. Sign-out stops everything and clears every bit of
    /// the previous account's state; a switch restarts against the new account — never before it.
    /// </summary>
    public void AccountDidChange(string? newId) {
        // The same id again, including null to null, changes nothing, so a repeated notice does
        // not restart a check.
        if (newId == AccountId) return;
        bool wasSignedIn = AccountId is not null;
        // Status and the check time are cleared before the id changes, so no answer for the old
        // account is ever reported against the new one.
        Status = null;
        LastChecked = null;
        AccountId = newId;
        if (newId is not null) {
            OnAccountChanged(newId);
            RaiseChanged();
            // The new account's check starts after the listeners hear of the change. A check still
            // running for the old account is left to finish, and its answer is dropped because the
            // account id no longer matches.
            Refresh();
            return;
        }
        lock (gate) {
            // Only sign-out cancels checks. The sources are disposed here rather than in the
            // finally, because clearing the map stops that finally from finding its entry.
            foreach (var (_, _, source) in inFlight.Values) source.Cancel();
            inFlight.Clear();
        }
        RaiseChanged();
        // OnSignedOut fires only when an account was actually signed in, not on a null-to-null
        // notice.
        if (wasSignedIn) {
            Log("review mode cleared at sign-out");
            OnSignedOut();
        }
    }

    /// <summary>Activation notice: re-check if the last answer is older than the foreground interval.</summary>
    public void AppDidBecomeActive() {
        if (AccountId is null) return;
        // With no earlier check, MinValue makes the gap always exceed the interval, so the first
        // activation always checks.
        DateTimeOffset asked = LastChecked ?? DateTimeOffset.MinValue;
        if (clock.GetUtcNow() - asked < ForegroundInterval) return;
        Refresh();
    }

    /// <summary>
    /// Records the server's word that Review Mode is off for this account.
    /// </summary>
    public void MarkOff() {
        if (AccountId is null) return;
        Status = ReviewModeStatus.Off;
        LastChecked = clock.GetUtcNow();
        RaiseChanged();
    }

    /// <summary>Ask the router, if a check is not already in flight for this account.</summary>
    public void Refresh() {
        var accountId = AccountId;
        if (accountId is null) return;
        var token = Guid.NewGuid();
        var source = new CancellationTokenSource();
        lock (gate) {
            // At most one check per account. A second Refresh while one runs is dropped, and its
            // token source is never used.
            if (inFlight.ContainsKey(accountId)) return;
            // The slot is registered BEFORE the task exists, with a completed placeholder:
            // `PerformCheckAsync` runs synchronously up to its first await, so its finally can
            // remove the slot before this method stores the task; the token check below keeps a
            // finished check from being put back.
            inFlight[accountId] = (token, Task.CompletedTask, source);
        }
        // The time a check started is recorded rather than the time it finished, so a check that
        // fails still holds off activation re-checks for the interval.
        LastChecked = clock.GetUtcNow();
        CheckCount += 1;
        var task = PerformCheckAsync(accountId, token, source.Token);
        lock (gate) {
            if (inFlight.TryGetValue(accountId, out var entry) && entry.Token == token) {
                inFlight[accountId] = (token, task, source);
            }
        }
    }

    /// <summary>Completes after the in-flight check — the tests' await point; returns at once when idle.</summary>
    public async Task WaitForCheckAsync() {
        Task[] inFlightTasks;
        lock (gate) inFlightTasks = inFlight.Values.Select(entry => entry.Task).ToArray();
        // Waits on a snapshot. A check started after the snapshot is not awaited, and a faulted
        // check rethrows here.
        foreach (var task in inFlightTasks) await task;
    }

    private async Task PerformCheckAsync(string asked, Guid token, CancellationToken ct) {
        try {
            var answer = await transport.GetStatusAsync(ct);
            // Only the current account's answer may change state. After this point, a late answer
            // for another account is silently ignored.
            if (ct.IsCancellationRequested || AccountId != asked) return; // sign-out and switch notices win the race
            switch (answer.Status) {
                case 200: {
                    try {
                        // A readable 200 replaces Status. An unreadable one leaves the previous
                        // answer in place and still raises Changed.
                        Status = ReviewModeStatus.Parse(answer.Body);
                        Log($"review mode read: on={(Status.ReviewMode ? "true" : "false")} "
                            + $"team={(Status.Team ? "true" : "false")}");
                    } catch (FormatException) {
                        Log("review mode read: unreadable answer; keeping last answer");
                    }
                    break;
                }
                // Refusal of access counts as the server saying off, which makes IsEligible false.
                case 401 or 403:
                    Status = ReviewModeStatus.Off;
                    Log($"review mode read: http={answer.Status}, off");
                    break;
                default:
                    // Unknown statuses: leave known state onscreen and alone.
                    Log($"review mode read failed: http={answer.Status}; keeping last answer");
                    break;
            }
            RaiseChanged();
        } catch (Exception) when (AccountId != asked || ct.IsCancellationRequested) {
            // Sign-out's or a switch's notice won: this answer no longer belongs to anyone.
        } catch (Exception) {
            Log("review mode read failed; keeping last answer");
        } finally {
            lock (gate) {
                // The token check stops a finished older check from removing or disposing a newer
                // check's slot for the same account.
                if (inFlight.TryGetValue(asked, out var entry) && entry.Token == token) {
                    inFlight.Remove(asked);
                    entry.Source.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Validates the submission, then the one POST — a transport failure retries exactly once when
    /// nothing was sent to the router (`ReviewSendRetry`). HTTP answers are never retried; one that
    /// says Review Mode is off also runs the off transition.
    /// </summary>
    public async Task<ReviewModeFiled> SubmitAsync(ReviewSubmission submission, CancellationToken ct = default) {
        ArgumentNullException.ThrowIfNull(submission);
        if (AccountId is null) throw ReviewModeError.NotSignedIn; // nothing outbound when signed out
        // A submission that breaks the caps throws before anything is sent.
        ReviewRequestBuilder.Validate(submission); // the caps, before the upload
        ReviewHttpResult upload;
        try {
            upload = await SendWithOneRetryAsync(submission, ct);
        } catch (ReviewModeError) {
            throw; // the client's own refusal — already mapped
        } catch (Exception) when (!ct.IsCancellationRequested) {
            throw ReviewModeError.Offline;
        }
        if (upload.Status != 200) {
            var mapped = ReviewModeError.FromStatus(upload.Status);
            // An off answer also clears eligibility, so the control stops showing.
            if (mapped.Kind == ReviewModeErrorKind.ReviewModeOff) MarkOff();
            Log($"review send failed: http={upload.Status}");
            throw mapped;
        }
        ReviewModeFiled filed;
        try {
            filed = ReviewModeFiled.Parse(upload.Body);
        } catch (FormatException) {
            Log("review send: 200 with an unreadable answer");
            throw ReviewModeError.BadResponse;
        }
        Log($"review filed: id={filed.Id} number={filed.Number} "
            + $"attached={filed.Attached}/{submission.Attachments.Count} pins={submission.Pins.Count}");
        return filed;
    }

    /// <summary>
    /// The retry rides the SUBMISSION, not a built request. Only a failure the transport marked
    /// unsent is retried (`ReviewSendRetry`), at most once, and never once signed out or
    /// cancellation is underway.
    /// </summary>
    private async Task<ReviewHttpResult> SendWithOneRetryAsync(ReviewSubmission submission, CancellationToken ct) {
        try {
            return await transport.SendAsync(submission, fresh: false, ct);
        } catch (ReviewTransportFailure failure) when (ReviewSendRetry.ShouldRetry(failure)) {
            // A signed-out account or a cancelled token rethrows the first failure instead of
            // sending the second attempt.
            if (AccountId is null || ct.IsCancellationRequested) throw;
            Log($"review send: code={failure.Code} stalled={(failure.Stalled ? "true" : "false")} "
                + "before the router had it; retrying once on a fresh connection");
            // If the second attempt fails, its exception propagates as is and goes through no
            // retry filter, so there is no third send.
            return await transport.SendAsync(submission, fresh: true, ct);
        } catch (ReviewTransportFailure failure) {
            Log($"review send: code={failure.Code} bodySent={(failure.BodyFullySent ? "true" : "false")}; "
                + "not retried");
            throw;
        }
    }

    /// <summary>
    /// How old the last check may be before becoming active checks again.
    /// </summary>
    public static TimeSpan ForegroundInterval { get; } = TimeSpan.FromMinutes(10);

    private readonly object gate = new();
    private readonly Dictionary<string, (Guid Token, Task Task, CancellationTokenSource Source)> inFlight = new(StringComparer.Ordinal);
    private Action<string> log = _ => { };

    /// <summary>Called when the account signs out.</summary>
    public Action OnSignedOut { get; set; } = () => { };

    /// <summary>Called when the signed-in identity changes, with the new account's id.</summary>
    public Action<string> OnAccountChanged { get; set; } = _ => { };

    /// <summary>Diagnostics, passed through the safe log filter.</summary>
    public Action<string> Log {
        get => log;
        // Assigning null installs a no-op, so log calls never need a null check. Every sink is
        // wrapped by the filter.
        set => log = ReviewModeSession.Safe(value ?? (_ => { }));
    }

    private void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// The values the client's wire needs, supplied by the host app rather than read from it.
/// </summary>
public sealed class ReviewModeConfiguration {
    public ReviewModeConfiguration(string appName, string appSlug, Func<string> channel,
                                   string? version = null) {
        ArgumentException.ThrowIfNullOrWhiteSpace(appName);
        ArgumentException.ThrowIfNullOrWhiteSpace(appSlug);
        ArgumentNullException.ThrowIfNull(channel);
        AppName = appName;
        AppSlug = appSlug;
        Channel = channel;
        // With no version given, the entry assembly's version is used.
        Version = version ?? EntryVersion();
        // The application's own directories, by its slug.
        DraftDirectory = ReviewDraftStore.AppDirectory(appSlug);
        SettingsPath = ReviewShownSetting.AppPath(appSlug);
    }

    public string AppName { get; }

    public string AppSlug { get; }

    public Func<string> Channel { get; }

    /// <summary>What the wire calls this build.</summary>
    public string Version { get; init; }

    /// <summary>The draft directory (`ReviewDraftStore.AppDirectory`).</summary>
    public string DraftDirectory { get; init; }

    /// <summary>The settings entry (`ReviewShownSetting.AppPath`).</summary>
    public string SettingsPath { get; init; }

    public Action<string>? Log { get; init; }

    /// <summary>The entry executable's informational version, build metadata removed; else its version, else "0".</summary>
    public static string EntryVersion() {
        var informational = Assembly.GetEntryAssembly()
            ?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational)) return StripBuildMetadata(informational);
        // Three parts (major.minor.build) are used when there is no informational version. The
        // result is "0" when there is no entry assembly or no version.
        return Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0";
    }

    /// <summary>A `+build` suffix is build metadata, dropped where versions are compared.</summary>
    public static string StripBuildMetadata(string version) {
        ArgumentNullException.ThrowIfNull(version);
        int plus = version.IndexOf('+', StringComparison.Ordinal);
        // Only text before the first plus sign is kept: "1.2.3+abc" gives "1.2.3", with
        // surrounding whitespace trimmed.
        return (plus >= 0 ? version[..plus] : version).Trim();
    }
}

/// <summary>What is on the review surface right now.</summary>
public enum ReviewPresentationKind {
    /// <summary>Nothing is shown.</summary>
    None,

    /// <summary>The popover, for a window.</summary>
    Popover,

    /// <summary>The sheet, attached to a window.</summary>
    Sheet,
}

/// <summary>
/// What the review surface is showing, and for which window.
/// </summary>
public readonly record struct ReviewPresentation(ReviewPresentationKind Kind, Guid? WindowId) {
    public static ReviewPresentation None => new(ReviewPresentationKind.None, null);

    public static ReviewPresentation Popover(Guid windowId) => new(ReviewPresentationKind.Popover, windowId);

    /// <summary>
    /// Unlike the popover, a sheet may be shown with no window.
    /// </summary>
    public static ReviewPresentation Sheet(Guid? windowId) => new(ReviewPresentationKind.Sheet, windowId);

    /// <summary>Whether anything is up.</summary>
    public bool IsShown => Kind != ReviewPresentationKind.None;
}

/// <summary>
/// What to say when a submission finishes: filed, or failed with words to show.
/// </summary>
public abstract record ReviewNotice {
    /// <summary>The report was filed.</summary>
    public sealed record Filed(ReviewModeFiled Item, int Sent) : ReviewNotice;

    /// <summary>The submission failed, with the words to show.</summary>
    public sealed record Failed(string Message) : ReviewNotice;
}
