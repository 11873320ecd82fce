using System.ComponentModel;
using System.Text;
using System.Text.Json;
using TaldaTo.Internal;

namespace TaldaTo;

/// <summary>The core of the manager: creation, the session state, sign-in through the browser and the loopback
/// listener, refresh, restore from the app's storage, sign-out.</summary>
public sealed partial class TaldaToManager
{
    /// <summary>Where the session stands.</summary>
    public enum State
    {
        SignedOut,
        SignedIn,
        /// <summary>A stored session whose service could not be reached.</summary>
        SignedInOffline,
        /// <summary>The app's secret store could not be read: held, neither signed in nor out.</summary>
        SessionStorageUnavailable,
        TermsUpdate,
    }

    internal const string BasKey = "bas.v1";
    internal const string RefreshKey = "refresh.v1";
    internal const string SessionMetaKey = "session_meta.v1";
    internal const string AccountKey = "account.v1";
    internal const string SignOutTombstoneKey = "signed_out.v1";

    /// <summary>The PKCE verifier length of the install-token exchange.</summary>
    private const int SpentMoneySurfaceOccasionLimit = 64;

    /// <summary>How long the loopback listener waits for the browser to come back.</summary>
    internal static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(5);

    private readonly LanvabexConfig config;
    private readonly StorageLane storage;
    private readonly LanvabexAuthClient authClient;
    private readonly bool ownsHttp;
    private readonly HttpClient? reviewHttp;
    private readonly ITaldaToLogger? logger;
    private readonly object sessionStateLock = new();
    private readonly object journeyChainLock = new();
    private readonly LinkedList<JourneyWork> pendingJourneyWork = new();
    private readonly SemaphoreSlim sessionGate = new(1, 1);
    private readonly HashSet<string> endedTokens = new(StringComparer.Ordinal);
    private JourneyWork? runningJourneyWork;
    private State currentState;
    private string? cachedBas;
    private string? cachedRefresh;
    private TaldaToAccount? account;
    private long sessionEpoch;
    private int diagnosticReportAvailable;
    private int disposed;
    private bool hasPersistedSession;
    private StorageReadStatus sessionStorageStatus = StorageReadStatus.Missing;

    private TaldaToManager(LanvabexConfig config, ILanvabexStorage? storage, HttpClient? http, ITaldaToLogger? logger)
    {
        this.config = config;
        this.logger = logger;
        this.storage = new StorageLane(storage, DefaultStorageTimeout);
        ownsHttp = http is null;
        if (ownsHttp)
            reviewHttp = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        authClient = new LanvabexAuthClient(http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) }, config.BaseUrl, config.AppSlug)
        {
            MinLibVersionSeen = OnMinLibVersion,
        };
    }

    /// <summary>A manager for <paramref name="config"/> with its own HTTP client and in-memory session secrets.</summary>
    public TaldaToManager(LanvabexConfig config)
        : this(config ?? throw new ArgumentNullException(nameof(config)), null, null, null)
    {
    }

    /// <summary>A manager for <paramref name="config"/>. Session secrets go through <paramref name="storage"/>; without
    /// one they live in memory only. Without <paramref name="http"/> the manager makes and owns its own client.</summary>
    public static Task<TaldaToManager> CreateAsync(
        LanvabexConfig config,
        ILanvabexStorage? storage = null,
        HttpClient? http = null,
        CancellationToken cancellationToken = default,
        ITaldaToLogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(config);
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new TaldaToManager(config, storage, http, logger));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public State CurrentState
    {
        get { lock (sessionStateLock) return currentState; }
    }

    public TaldaToAccount? Account
    {
        get { lock (sessionStateLock) return account; }
    }

    public bool IsSignedInOrOffline => CurrentState is State.SignedIn or State.SignedInOffline;

    /// <summary>The app's store held a session at the last restore or sign-in.</summary>
    public bool HasPersistedSession
    {
        get { lock (sessionStateLock) return hasPersistedSession; }
    }

    /// <summary>How the session's storage answered last: Found, Missing, or Unavailable/Unreadable (held).</summary>
    public StorageReadStatus SessionStorageStatus
    {
        get { lock (sessionStateLock) return sessionStorageStatus; }
    }

    internal bool IsDisposed => Volatile.Read(ref disposed) != 0;

    internal long CurrentEpoch
    {
        get { lock (sessionStateLock) return sessionEpoch; }
    }

    /// <summary>Signs in through the browser: the service's sign-in page opens through the app's opener and answers
    /// to a listener on 127.0.0.1 with a code, exchanged with this sign-in's PKCE verifier.</summary>
    public Task<TaldaToAccount> SignInAsync(
        string? source = null,
        CancellationToken ct = default,
        OAuthClient.ProviderHint? provider = null)
    {
        LanvabexLog.Event(logger, LanvabexLogLevel.Info, "sign_in_started",
            new Dictionary<string, string?> { ["source"] = source, ["provider"] = provider?.ToString() });
        return CompleteSignInAsync(innerCt => BrowserSignInAsync(provider, innerCt), provider, ct,
            e => e is LanvabexApiException);
    }

    public Task<TaldaToAccount> SignInAsync(CancellationToken ct, OAuthClient.ProviderHint? provider = null)
        => SignInAsync(null, ct, provider);

    private async Task<SignInCode> BrowserSignInAsync(OAuthClient.ProviderHint? provider, CancellationToken ct)
    {
        var verifier = PKCE.GenerateCodeVerifier(SpentMoneySurfaceOccasionLimit);
        var state = PKCE.GenerateCodeVerifier(43);
        using var listener = new LoopbackListener();
        var page = authClient.AuthorizeUri(listener.RedirectUri, state, PKCE.ComputeCodeChallenge(verifier), provider);
        if (!config.OpenUrl(page))
            throw new LanvabexApiException(0, "browser_unavailable", "The browser could not be opened to sign in.");
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        wait.CancelAfter(SignInTimeout);
        try
        {
            var code = await listener.WaitForCodeAsync(state, wait.Token).ConfigureAwait(false);
            return new SignInCode(code, verifier, listener.RedirectUri);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new LanvabexApiException(408, "loopback_timeout", "The sign-in answer did not come back in time.");
        }
    }

    /// <summary>Gets a code, exchanges it and stores the new session. Failures that <paramref name="passThrough"/>
    /// accepts (and cancellation) propagate as they are; any other becomes a <see cref="LanvabexApiException"/>.</summary>
    private async Task<TaldaToAccount> CompleteSignInAsync(
        Func<CancellationToken, Task<SignInCode>> obtainCode,
        OAuthClient.ProviderHint? provider,
        CancellationToken ct,
        Func<Exception, bool> passThrough)
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        // The code is obtained before the gate is taken: the browser may take minutes, and a restore, refresh or
        // sign-out must not wait for it.
        SignInCode code;
        try
        {
            code = await obtainCode(ct).ConfigureAwait(false);
        }
        catch (Exception e) when (!passThrough(e) && e is not OperationCanceledException and not LanvabexApiException)
        {
            throw new LanvabexApiException(0, "sign_in_failed", e.Message, e);
        }
        await sessionGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var tokens = await authClient.ExchangeCodeAsync(code.Code, code.CodeVerifier, code.RedirectUri, ct)
                .ConfigureAwait(false);
            var persisted = await PersistSessionAsync(tokens, ct).ConfigureAwait(false)
                && await storage.RemoveSecretAsync(SignOutTombstoneKey, ct).ConfigureAwait(false);
            Adopt(tokens.AccessToken, tokens.RefreshToken, tokens.Account, State.SignedIn, newSession: true);
            NoteStorage(StorageReadStatus.Found, persisted && storage.Persistent);
            LanvabexLog.Event(logger, LanvabexLogLevel.Info, "signed_in",
                new Dictionary<string, string?> { ["provider"] = provider?.ToString() });
            return tokens.Account;
        }
        finally
        {
            sessionGate.Release();
        }
    }

    /// <summary>Ends the session here first (tombstone, stored tokens, memory), then tells the service.</summary>
    public async Task SignOutAsync(CancellationToken ct = default)
    {
        string? bas, refresh;
        await sessionGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            lock (sessionStateLock)
            {
                bas = cachedBas;
                refresh = cachedRefresh;
            }
            // The tombstone goes down before the tokens are removed, so a removal that fails cannot bring the
            // session back at the next restore.
            await storage.WriteSecretAsync(SignOutTombstoneKey, Encoding.UTF8.GetBytes(DateTimeOffset.UtcNow.ToString("O")), ct)
                .ConfigureAwait(false);
            await ClearStoredSessionAsync(ct).ConfigureAwait(false);
            Adopt(null, null, null, State.SignedOut, newSession: true);
            NoteStorage(StorageReadStatus.Missing, false);
        }
        finally
        {
            sessionGate.Release();
        }
        if (bas is not null)
        {
            try { await authClient.SignOutAsync(bas, refresh, ct).ConfigureAwait(false); }
            catch (LanvabexApiException e)
            {
                LanvabexLog.Event(logger, LanvabexLogLevel.Warn, "sign_out_remote_failed",
                    new Dictionary<string, string?> { ["status"] = e.StatusCode.ToString() });
            }
        }
    }

    public async Task RestoreAsync(CancellationToken ct = default)
        => await RestoreWithResultAsync(ct).ConfigureAwait(false);

    /// <summary>Restores the stored session: a tombstone or missing tokens mean signed out, unreadable storage
    /// holds the account, a refresh the service refuses ends the session, no answer leaves it offline.</summary>
    public async Task<RestoreResult> RestoreWithResultAsync(CancellationToken ct = default)
    {
        var restored = await RestoreSessionAsync(ct).ConfigureAwait(false);
        if (restored.Outcome is not (RestoreOutcome.SignedIn or RestoreOutcome.SignedInOffline))
            return restored;
        // Offline, the verified cache is the only word on access; online the service is asked.
        await GetAccessStateAsync(restored.Outcome == RestoreOutcome.SignedIn
            ? LanvabexEntitlementReadKind.Auto
            : LanvabexEntitlementReadKind.Cached, ct).ConfigureAwait(false);
        return restored with { AccessResolved = HasResolvedAccessVerdict };
    }

    private async Task<RestoreResult> RestoreSessionAsync(CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        await sessionGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var tombstone = await storage.ReadSecretAsync(SignOutTombstoneKey, ct).ConfigureAwait(false);
            var bas = await storage.ReadSecretAsync(BasKey, ct).ConfigureAwait(false);
            var refresh = await storage.ReadSecretAsync(RefreshKey, ct).ConfigureAwait(false);
            var stored = await storage.ReadSecretAsync(AccountKey, ct).ConfigureAwait(false);
            var reads = new[] { tombstone, bas, refresh, stored };
            if (reads.Any(r => r.Status is StorageReadStatus.Unavailable or StorageReadStatus.Unreadable))
            {
                Adopt(null, null, null, State.SessionStorageUnavailable, newSession: true);
                NoteStorage(reads.Any(r => r.Unreadable) ? StorageReadStatus.Unreadable : StorageReadStatus.Unavailable, false);
                return new RestoreResult(RestoreOutcome.StorageUnavailable, null, false, reads.Any(r => r.Unreadable));
            }
            NoteStorage(refresh.Status, refresh.Status == StorageReadStatus.Found && tombstone.Status == StorageReadStatus.Missing);
            if (tombstone.Status == StorageReadStatus.Found || IsSpentSessionRead(refresh, false)
                || DecodeToken(refresh.Value) is not { Length: > 0 } refreshToken)
            {
                Adopt(null, null, null, State.SignedOut, newSession: true);
                return new RestoreResult(RestoreOutcome.NoSession, null);
            }
            var knownAccount = ReadAccount(stored.Value);
            try
            {
                var tokens = await authClient.RefreshAsync(refreshToken, ct).ConfigureAwait(false);
                await PersistSessionAsync(tokens, ct).ConfigureAwait(false);
                Adopt(tokens.AccessToken, tokens.RefreshToken, tokens.Account, State.SignedIn, newSession: true);
                return new RestoreResult(RestoreOutcome.SignedIn, tokens.Account);
            }
            catch (LanvabexApiException e) when (e.StatusCode is >= 400 and < 500)
            {
                await ClearStoredSessionAsync(ct).ConfigureAwait(false);
                Adopt(null, null, null, State.SignedOut, newSession: true);
                return new RestoreResult(RestoreOutcome.SessionInvalidated, null);
            }
            catch (LanvabexApiException)
            {
                if (knownAccount is null)
                {
                    Adopt(null, null, null, State.SignedOut, newSession: true);
                    return new RestoreResult(RestoreOutcome.NetworkUnavailableNoAccount, null);
                }
                Adopt(DecodeToken(bas.Value), refreshToken, knownAccount, State.SignedInOffline, newSession: true);
                return new RestoreResult(RestoreOutcome.SignedInOffline, knownAccount);
            }
        }
        finally
        {
            sessionGate.Release();
        }
    }

    /// <summary>Refreshes the session outside any caller's flow; false when there is nothing to refresh, the service
    /// cannot be reached, or it refused (which ends the session).</summary>
    private async Task<bool> TryRefreshSessionOutOfBandAsync(CancellationToken ct)
    {
        string? refresh;
        long epoch;
        lock (sessionStateLock)
        {
            refresh = cachedRefresh;
            epoch = sessionEpoch;
        }
        if (refresh is null)
            return false;
        await sessionGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (CurrentEpoch != epoch)
                return false;
            var tokens = await authClient.RefreshAsync(refresh, ct).ConfigureAwait(false);
            await PersistSessionAsync(tokens, ct).ConfigureAwait(false);
            Adopt(tokens.AccessToken, tokens.RefreshToken, tokens.Account, State.SignedIn, newSession: false);
            return true;
        }
        catch (LanvabexApiException e) when (e.StatusCode is >= 400 and < 500)
        {
            await ClearStoredSessionAsync(ct).ConfigureAwait(false);
            Adopt(null, null, null, State.SignedOut, newSession: true);
            return false;
        }
        catch (LanvabexApiException)
        {
            return false;
        }
        finally
        {
            sessionGate.Release();
        }
    }

    private (string Session, long Epoch) RequireSessionIdentity(string message)
    {
        lock (sessionStateLock)
        {
            return cachedBas is { } session ? (session, sessionEpoch) : throw new InvalidOperationException(message);
        }
    }

    private void EnsureSameSession(long epoch)
    {
        if (CurrentEpoch != epoch)
            throw new SessionEndedBySignOutException();
    }

    /// <summary>Sets the in-memory session. A new session (sign-in, sign-out, restore) moves the epoch on, so work
    /// begun under the old one notices; a refresh keeps it. The replaced access token counts as ended.</summary>
    private void Adopt(string? bas, string? refresh, TaldaToAccount? newAccount, State state, bool newSession)
    {
        State before;
        TaldaToAccount? accountBefore;
        var accessChanged = false;
        lock (sessionStateLock)
        {
            before = currentState;
            accountBefore = account;
            if (cachedBas is { } old && old != bas)
                lock (endedTokens) endedTokens.Add(old);
            cachedBas = bas;
            cachedRefresh = refresh;
            account = newAccount;
            currentState = state;
            if (newSession)
            {
                sessionEpoch++;
                accessChanged = ResetAccessLocked();
            }
        }
        if (accessChanged)
            RaisePropertyChanged(nameof(AccessState));
        if (before != state)
            RaisePropertyChanged(nameof(CurrentState));
        if (accountBefore != newAccount)
            RaisePropertyChanged(nameof(Account));
        PublishDiagnosticReportAvailability();
    }

    private void NoteStorage(StorageReadStatus status, bool persisted)
    {
        lock (sessionStateLock)
        {
            sessionStorageStatus = status;
            hasPersistedSession = persisted;
        }
    }

    private void RaisePropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>Stores the session; false when any write failed.</summary>
    private async Task<bool> PersistSessionAsync(TokenAnswer tokens, CancellationToken ct)
        => await storage.WriteSecretAsync(BasKey, EncodeToken(tokens.AccessToken)!, ct).ConfigureAwait(false)
            & await storage.WriteSecretAsync(RefreshKey, EncodeToken(tokens.RefreshToken)!, ct).ConfigureAwait(false)
            & await storage.WriteSecretAsync(SessionMetaKey,
                JsonSerializer.SerializeToUtf8Bytes(new SessionMeta(tokens.ExpiresAt, DateTimeOffset.UtcNow)), ct).ConfigureAwait(false)
            & await storage.WriteSecretAsync(AccountKey, JsonSerializer.SerializeToUtf8Bytes(tokens.Account), ct).ConfigureAwait(false);

    private async Task ClearStoredSessionAsync(CancellationToken ct)
    {
        foreach (var key in new[] { BasKey, RefreshKey, SessionMetaKey, AccountKey, EntitlementCacheKey })
            await storage.RemoveSecretAsync(key, ct).ConfigureAwait(false);
    }

    private static TaldaToAccount? ReadAccount(byte[]? bytes)
    {
        if (bytes is null)
            return null;
        try { return JsonSerializer.Deserialize<TaldaToAccount>(bytes); }
        catch (JsonException) { return null; }
    }

    private bool IsEndedToken(string? token)
    {
        if (token is null)
            return false;
        lock (endedTokens) return endedTokens.Contains(token);
    }

    private static string? DecodeToken(byte[]? value)
    {
        if (value is null)
            return null;
        try { return new UTF8Encoding(false, true).GetString(value).Trim(); }
        catch (DecoderFallbackException) { return null; }
    }

    private static long ReadProcessStartTicks()
    {
        try { return System.Diagnostics.Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks; }
        catch (Exception e) when (e is InvalidOperationException or NotSupportedException or System.ComponentModel.Win32Exception)
        {
            return DateTime.UtcNow.Ticks;
        }
    }

    /// <summary>A storage stall has cleared: a held account tries its restore again.</summary>
    void IStallObserver.OnStallCleared()
    {
        if (CurrentState == State.SessionStorageUnavailable && !IsDisposed)
            _ = RestoreWithResultAsync();
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0)
            return;
        CloseJourneyChain();
        PublishDiagnosticReportAvailability();
        await Task.Yield();
        reviewHttp?.Dispose();
        if (ownsHttp)
            authClient.SharedHttp.Dispose();
    }
}
