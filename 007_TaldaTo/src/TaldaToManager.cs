/*
 * Install-token sign-in and management, review-mode HTTP calls and diagnostics session reads, plus
 * constants and small records shared by the manager's other members. Session-bound calls take the
 * identity and session epoch together, await the auth client, then pass that epoch to
 * EnsureSameSession so a sign-out or replacement during the await is caught before a result is
 * returned. Review calls retry once after a 401, but only when an out-of-band refresh succeeds and
 * both owner and epoch are unchanged. Diagnostics reads never refresh: they check state, then the
 * sign-out tombstone, then memory, then storage.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TaldaTo.Internal;
using TaldaTo.ReviewMode;

namespace TaldaTo;

/// <summary>A Lanvabex Console project's sign-in.</summary>
public sealed partial class TaldaToManager : INotifyPropertyChanged, IAsyncDisposable, IStallObserver
{
    /// <summary>
    /// Drops every queued journey item except the one now running, collecting them under
    /// journeyChainLock and invoking their Abandon callbacks only after the lock is released, so no
    /// callback runs while the lock is held.
    /// </summary>
    private void CloseJourneyChain()
    {
        var abandoned = new List<JourneyWork>();
        lock (journeyChainLock)
        {
            for (var node = pendingJourneyWork.First; node != null;)
            {
                // Next is read before Remove, because a removed LinkedListNode no longer links to
                // its neighbours and the loop would stop early.
                var next = node.Next;
                // Reference comparison keeps the running item in the list even if another record
                // compares equal to it by value.
                if (!ReferenceEquals(node.Value, runningJourneyWork))
                {
                    abandoned.Add(node.Value);
                    pendingJourneyWork.Remove(node);
                }
                node = next;
            }
        }

        foreach (var work in abandoned)
            work.Abandon?.Invoke();
    }

    /// <summary>
    /// Sent with each install-token redemption; null is passed through as is.
    /// </summary>
    internal string? InstallTokenPlatform { get; set; }

    /// <summary>Turns an install token into a signed-in session.</summary>
    public async Task<TaldaToAccount> SignInWithInstallTokenAsync(
        string installToken,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(installToken);
        // A token that normalizes to null is rejected here, before any network call is made.
        var token = InstallTokenRules.Normalize(installToken) ?? throw new LanvabexInstallTokenRejectedException();
        // No redirect URI applies to install tokens, and the final predicate marks
        // LanvabexInstallTokenRejectedException as the rejection case for CompleteSignInAsync.
        return await CompleteSignInAsync(
            async innerCt =>
            {
                // Each attempt gets a new PKCE verifier; only its challenge goes to the server,
                // while the verifier travels in SignInCode with the response for
                // CompleteSignInAsync to use.
                var verifier = PKCE.GenerateCodeVerifier(SpentMoneySurfaceOccasionLimit);
                var response = await authClient
                    .RedeemInstallTokenAsync(token, PKCE.ComputeCodeChallenge(verifier), InstallTokenPlatform, innerCt)
                    .ConfigureAwait(false);
                return new SignInCode(response, verifier, null);
            },
            null,
            ct,
            e => e is LanvabexInstallTokenRejectedException).ConfigureAwait(false);
    }

    /// <summary>Creates an install token on this account.</summary>
    public async Task<LanvabexCreatedInstallToken> CreateInstallTokenAsync(
        int? expiresInMinutes = null,
        int? maxUses = null,
        string? label = null,
        CancellationToken ct = default)
    {
        // Session and epoch are taken as one pair, so the epoch check after the await compares
        // against the session the request was actually sent with.
        var (session, epoch) = RequireSessionIdentity("Not signed in. Call SignInAsync or RestoreAsync first.");
        var created = await authClient.CreateInstallTokenAsync(session, expiresInMinutes, maxUses, label, ct).ConfigureAwait(false);
        EnsureSameSession(epoch);
        return created;
    }

    /// <summary>Lists the install tokens on this account.</summary>
    public async Task<IReadOnlyList<LanvabexInstallTokenSummary>> ListInstallTokensAsync(
        CancellationToken ct = default)
    {
        var (session, epoch) = RequireSessionIdentity("Not signed in. Call SignInAsync or RestoreAsync first.");
        var tokens = await authClient.ListInstallTokensAsync(session, ct).ConfigureAwait(false);
        EnsureSameSession(epoch);
        return tokens;
    }

    /// <summary>Revokes one install token.</summary>
    public async Task RevokeInstallTokenAsync(string id, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        var (session, epoch) = RequireSessionIdentity("Not signed in. Call SignInAsync or RestoreAsync first.");
        await authClient.RevokeInstallTokensAsync(session, id, ct).ConfigureAwait(false);
        EnsureSameSession(epoch);
    }

    /// <summary>Revokes every install token on the account; returns the count the server reports.</summary>
    public async Task<int> RevokeAllInstallTokensAsync(CancellationToken ct = default)
    {
        var (session, epoch) = RequireSessionIdentity("Not signed in. Call SignInAsync or RestoreAsync first.");
        // A null id asks the server to revoke all tokens; the returned count comes from the
        // server, not from a local list.
        var revoked = await authClient.RevokeInstallTokensAsync(session, null, ct).ConfigureAwait(false);
        EnsureSameSession(epoch);
        return revoked;
    }

    internal ITaldaToLogger ReviewModeLogger => logger;

    /// <summary>Clock passed to review-mode submissions.</summary>
    internal TimeProvider? ReviewClock { get; set; }

    /// <summary>Overrides the HTTP client used for review-mode requests.</summary>
    internal Func<bool, (HttpClient Client, bool Dispose)>? ReviewClientOverride { get; set; }

    /// <summary>
    /// Chooses the HTTP client in priority order: the override, then the shared client when the
    /// manager does not own HTTP, then the review client or the shared one for normal sends, and
    /// finally a new client for fresh sends. Only the new client comes back with Dispose true.
    /// </summary>
    private (HttpClient Client, bool Dispose) ReviewClient(bool fresh)
    {
        var replaced = ReviewClientOverride;
        if (replaced != null)
            return replaced(fresh);
        if (!ownsHttp)
            return (authClient.SharedHttp, false);
        if (!fresh)
            return (reviewHttp ?? authClient.SharedHttp, false);
        // Fresh-connection attempt: a new client that keeps no pooled connections.
        var client = new HttpClient(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.Zero })
        {
            // With an infinite timeout the HttpClient default timeout never cuts a review request
            // short; the cancellation token ends it instead.
            Timeout = Timeout.InfiniteTimeSpan,
        };
        return (client, true);
    }

    private (string Identity, long Epoch, string? OwnerId) RequireReviewIdentity()
    {
        // This state throws AccountHold before the lock is taken, so callers see a hold rather
        // than NotSignedIn.
        if (CurrentState == State.SessionStorageUnavailable)
            throw ReviewModeError.AccountHold;
        // Identity, epoch and owner id are read under one lock so the three always describe the
        // same session.
        lock (sessionStateLock)
        {
            var identity = cachedBas;
            if (identity == null)
                throw ReviewModeError.NotSignedIn;
            return (identity, sessionEpoch, account?.TaldaToId);
        }
    }

    /// <summary>The review-mode status check; on a 401 the session is refreshed once and the check
    /// rerun if the identity is unchanged.</summary>
    internal async Task<ReviewHttpResult> GetReviewModeStatusAsync(CancellationToken ct)
    {
        var (session, epoch, ownerId) = RequireReviewIdentity();
        var result = await authClient.GetReviewModeStatusAsync(session, false, ct).ConfigureAwait(false);
        // The 401 path runs only when the refresh reports success; otherwise the original 401
        // result is returned.
        if (result.Status == 401 && await TryRefreshSessionOutOfBandAsync(ct).ConfigureAwait(false))
        {
            var fresh = RequireReviewIdentity();
            // If the owner or epoch moved during the refresh, the retry is skipped and the first
            // 401 result stands.
            if (fresh.OwnerId == ownerId && fresh.Epoch == epoch)
                result = await authClient.GetReviewModeStatusAsync(fresh.Identity, true, ct).ConfigureAwait(false);
        }
        EnsureSameSession(epoch);
        return result;
    }

    /// <summary>Submits one review-mode item.</summary>
    internal async Task<ReviewHttpResult> SubmitReviewModeItemAsync(
        ReviewSubmission submission,
        bool fresh,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(submission);
        var (session, epoch, ownerId) = RequireReviewIdentity();
        var (client, dispose) = ReviewClient(fresh);
        try
        {
            ReviewHttpResult result;
            try
            {
                result = await authClient
                    .PostReviewModeItemAsync(session, submission, client, fresh, false, ReviewClock, ct)
                    .ConfigureAwait(false);
            }
            catch (ReviewTransportFailure failure) when (fresh)
            {
                // A transport failure on a fresh send is rethrown in its second-send form.
                throw failure.AsSecondSend();
            }

            // Fresh sends are never retried on 401, so at most two posts happen per call: the
            // first send and one retry with the refreshed identity.
            if (result.Status == 401 && !fresh && await TryRefreshSessionOutOfBandAsync(ct).ConfigureAwait(false))
            {
                var current = RequireReviewIdentity();
                if (current.OwnerId == ownerId && current.Epoch == epoch)
                    try
                    {
                        result = await authClient
                            .PostReviewModeItemAsync(
                                current.Identity,
                                submission,
                                client,
                                false,
                                true,
                                ReviewClock,
                                ct)
                            .ConfigureAwait(false);
                    }
                    catch (ReviewTransportFailure silentFailure)
                    {
                        // A transport failure during the 401 retry is likewise reported as a
                        // second send.
                        throw silentFailure.AsSecondSend();
                    }
            }

            // A sign-out or replacement while the submission was running surfaces as
            // ReviewModeError.BadResponse.
            if (epoch != CurrentEpoch)
                throw ReviewModeError.BadResponse;
            return result;
        }
        finally
        {
            // Only a client created by ReviewClient for this call is disposed; shared and override
            // clients outlive it unless the override says otherwise.
            if (dispose)
                client.Dispose();
        }
    }

    /// <summary>Reads the current session for diagnostics without refreshing or signing out:
    /// the signed-out tombstone first, then the in-memory session, then the stored one.</summary>
    public async Task<DiagnosticsSessionRead> ReadDiagnosticsSessionAsync(CancellationToken ct = default)
    {
        if (IsDisposed)
            return DiagnosticsSessionRead.Unavailable;
        State state;
        bool hasAccount;
        string? inMemory;
        // State, account presence and the in-memory token are copied under the lock; the storage
        // reads after it work from this snapshot.
        lock (sessionStateLock)
        {
            state = currentState;
            hasAccount = account != null;
            inMemory = cachedBas;
        }

        // Storage-unavailable, or offline with no account, counts as a hold and yields Unavailable
        // rather than a guess.
        if (IsDiagnosticsHold(state, hasAccount))
            return DiagnosticsSessionRead.Unavailable;
        if (state is not (State.SignedIn or State.SignedInOffline))
            return DiagnosticsSessionRead.SignedOut;

        // A tombstone that is present means signed out even when memory still holds a token; any
        // status other than Found or Missing makes the read Unavailable.
        var tombstone = await storage.ReadSecretAsync(SignOutTombstoneKey, ct).ConfigureAwait(false);
        if (tombstone.Status == StorageReadStatus.Found)
            return DiagnosticsSessionRead.SignedOut;
        if (tombstone.Status != StorageReadStatus.Missing)
            return DiagnosticsSessionRead.Unavailable;

        // A non-blank in-memory token is used before storage; if it is ended, the result is
        // SignedOut.
        if (!string.IsNullOrWhiteSpace(inMemory))
            return IsEndedToken(inMemory) ? DiagnosticsSessionRead.SignedOut : new DiagnosticsSessionRead(DiagnosticsSessionStatus.Present, inMemory);

        var basRead = await storage.ReadSecretAsync(BasKey, ct).ConfigureAwait(false);
        if (basRead.Status == StorageReadStatus.Missing)
            return DiagnosticsSessionRead.SignedOut;
        if (basRead.Status != StorageReadStatus.Found || basRead.Value is null)
            return DiagnosticsSessionRead.Unavailable;
        string persisted;
        try
        {
            // The strict decoder throws on invalid bytes, so corrupt stored data yields
            // Unavailable instead of a garbled token.
            persisted = new UTF8Encoding(false, true).GetString(basRead.Value).Trim();
        }
        catch (DecoderFallbackException)
        {
            return DiagnosticsSessionRead.Unavailable;
        }

        // A value that is blank after trimming, or an ended token, reads as signed out.
        return persisted.Length == 0 || IsEndedToken(persisted)
            ? DiagnosticsSessionRead.SignedOut
            : new DiagnosticsSessionRead(DiagnosticsSessionStatus.Present, persisted);
    }

    /// <summary>The session token for a diagnostic report; null when signed out; throws
    /// <see cref="DiagnosticsSessionUnavailableException"/> when the session cannot be read.</summary>
    public async Task<string?> SessionTokenForDiagnosticsAsync(CancellationToken ct = default)
    {
        var read = await ReadDiagnosticsSessionAsync(ct).ConfigureAwait(false);
        // Present maps to the token and SignedOut to null; Unavailable or any other status throws.
        return read.Status switch
        {
            DiagnosticsSessionStatus.Present => read.Token,
            DiagnosticsSessionStatus.SignedOut => null,
            _ => throw new DiagnosticsSessionUnavailableException(),
        };
    }

    /// <summary>Whether a diagnostic report can be sent in the current state.</summary>
    public bool CanSendDiagnosticReport => CanSendDiagnosticReportIn(CurrentState);

    /// <summary>Fires when <see cref="CanSendDiagnosticReport"/> may have changed.</summary>
    public event EventHandler? CanSendDiagnosticReportChanged;

    /// <summary>
    /// SessionStorageUnavailable is included, so a report can be allowed while
    /// ReadDiagnosticsSessionAsync still returns Unavailable.
    /// </summary>
    internal static bool CanSendDiagnosticReportIn(State state)
        => state is State.SignedIn or State.SignedInOffline
            or State.SessionStorageUnavailable;

    internal static bool IsDiagnosticsHold(State state, bool hasAccount)
        => state == State.SessionStorageUnavailable
            || (state == State.SignedInOffline && !hasAccount);

    private void PublishDiagnosticReportAvailability()
    {
        var now = CanSendDiagnosticReport ? 1 : 0;
        // Exchange stores the new flag and returns the old one, so the event fires only on a
        // change: 0 to 1 fires, 1 to 1 returns here.
        if (Interlocked.Exchange(ref diagnosticReportAvailable, now) == now)
            return;
        var handler = CanSendDiagnosticReportChanged;
        if (handler is null)
            return;
        // Each handler is invoked on its own with its exceptions swallowed, except
        // OutOfMemoryException, so one failing subscriber does not stop the rest.
        foreach (EventHandler role in handler.GetInvocationList().Cast<EventHandler>())
        {
            try { role(this, EventArgs.Empty); }
            catch (Exception error) when (error is not OutOfMemoryException) { }
        }
    }

    internal static readonly TimeSpan ProactiveRefreshWindow = TimeSpan.FromDays(3);

    /// <summary>
    /// AsyncLocal lets each async call chain see its own restore flight instead of one shared
    /// across concurrent callers.
    /// </summary>
    private static readonly AsyncLocal<RestoreFlight?> RunningRestoreFlight = new();

    private static readonly long ProcessStartTicks = ReadProcessStartTicks();

    internal static readonly TimeSpan RotationClaimLifetime = TimeSpan.FromHours(24);

    internal static readonly TimeSpan DefaultStorageTimeout = TimeSpan.FromSeconds(10);

    internal static readonly TimeSpan DefaultSessionLockTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The table does not keep a StorageLane alive, and the weak references do not keep managers
    /// alive.
    /// </summary>
    private static readonly ConditionalWeakTable<StorageLane, List<WeakReference<TaldaToManager>>> LiveManagers = new();

    /// <summary>
    /// Store names match case-insensitively, so "Stripe" and "stripe" both count.
    /// </summary>
    internal static readonly IReadOnlySet<string> PaidStores = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "app_store",
        "mac_app_store",
        "play_store",
        "paddle",
        "stripe",
        "amazon",
        "rc_billing",
        "external",
    };

    internal static readonly TimeSpan TrialMirrorExpiryTolerance = TimeSpan.FromSeconds(60);

    private static readonly string[] SetAsideOnSignIn =
    {
        "bas.v1",
        "refresh.v1",
        "session_meta.v1",
        "account.v1",
        "refresh_rotation.v1",
        "signed_out.v1",
        "dpop.key.v1",
        "entitlement_cache.v1",
        "entitlement_cache.hmac.v1",
        "install_id.v1",
    };

    /// <summary>
    /// Null maps to null, not to an empty array, so a missing token stays distinguishable from an
    /// empty one.
    /// </summary>
    internal static byte[]? EncodeToken(string? token)
        => token != null ? Encoding.UTF8.GetBytes(token) : null;

    private static SessionRecords UnavailableRecords(bool unreadable)
        => new(true, null, null, null, null, false, unreadable, false);

    /// <summary>
    /// A read is conclusive when storage answered, or when it failed but marked the data
    /// unreadable.
    /// </summary>
    internal static bool IsConclusiveRead(StorageReadResult read)
        => read.Status != StorageReadStatus.Unavailable || read.Unreadable;

    /// <summary>
    /// Spent means missing, or found and either read cold or holding an ended token.
    /// </summary>
    private bool IsSpentSessionRead(StorageReadResult read, bool cold)
        => read.Status == StorageReadStatus.Missing
            || (read.Status == StorageReadStatus.Found && (cold || IsEndedToken(DecodeToken(read.Value))));

    /// <summary>
    /// The lookup key is the app slug with "_pro" appended; slug "notes" matches "notes_pro".
    /// </summary>
    private bool IsProEntitlement(Entitlement e)
        => e.LookupKey == config.AppSlug + "_pro";

    /// <summary>
    /// Every condition must hold: an expiry that is missing or equal to the given time gives false,
    /// since expiry must be strictly later.
    /// </summary>
    internal static bool IsTrialActiveAt(TrialStatus? trial, DateTimeOffset at)
        => trial != null
            && trial.Active
            && trial.KindValue != default
            && trial.ExpiresAt is { } expiresAt
            && expiresAt > at;

    /// <summary>
    /// Generation and the waited budget are fixed when the flight is created, while Outcome is
    /// assigned afterwards.
    /// </summary>
    private sealed class RestoreFlight
    {
        internal bool Reading;

        public RestoreFlight(long generation, GateBudget waited)
        {
            Generation = generation;
            Waited = waited;
        }

        internal long Generation { get; }

        internal GateBudget Waited { get; }

        internal Task<RestoreResult>? Outcome { get; set; }
    }

    private sealed class SessionEndedBySignOutException : Exception
    {
        internal SessionEndedBySignOutException()
            : base("A sign-out on this device ended this operation before it completed.")
        {
        }
    }

    /// <summary>
    /// Abandon is optional; CloseJourneyChain calls it for each item it removes.
    /// </summary>
    private sealed record JourneyWork(Func<Task> Run, bool Droppable, Action? Abandon);

    private sealed record SignInCode(string Code, string CodeVerifier, string? RedirectUri);

    private sealed partial record SessionRecords(
        bool Unavailable,
        byte[]? Bas,
        string? Refresh,
        SessionMeta? Meta,
        TaldaToAccount? Account,
        bool AccountUnavailable,
        bool Unreadable = false,
        bool AccountUnreadable = false);
}
