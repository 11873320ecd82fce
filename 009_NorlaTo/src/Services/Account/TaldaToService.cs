using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TaldaTo;
using TaldaTo.OAuthClient;
using NorlaTo.Utilities;

namespace NorlaTo.Services.Account;

/// <summary>
/// Taldato on NorlaTo. App identity: norlato.
/// </summary>
public sealed class TaldaToService
{
    private readonly TaldaToManager _manager;
    private readonly ILanvabexStorage _secretStore;
    private readonly OnboardingAccountBinding _onboarding;

    private const string BasStorageKey = "bas.v1";
    // While this key is present the stored session is not handed out.
    private const string SignOutTombstoneKey = "signed_out.v1";

    // Past this bound we treat the store as hung and let callers fail closed.
    private static readonly TimeSpan StorageBound = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Fires after sign-in, restore, sign-out, entitlement and trial calls. Redraw hook.
    /// The handler runs on whichever thread the change landed on; subscribers that must
    /// reach the UI marshal the call themselves.
    /// </summary>
    public event Action StateChanged;

    /// <summary>
    /// Private so instances come only from CreateAsync, which awaits the manager's async setup
    /// before any handler is wired here.
    /// </summary>
    private TaldaToService(ILanvabexStorage secretStore, TaldaToManager manager)
    {
        _secretStore = secretStore;
        _manager = manager;
        // Enable cross-product offer setup as a host.
        _manager.OfferSetup.Enabled = true;

        // This binding mirrors the signed-in account id into the onboarding store on an Account
        // change, so the flow bridge can validate which account a decision names.
        _onboarding = new OnboardingAccountBinding(
            new TaldaTo.Onboarding.LanvabexOnboardingStateStore(secretStore),
            () => _manager.Account?.TaldaToId);
        // Only Account changes trigger a resync. The task is discarded, which is acceptable
        // because SyncOnboardingAccountAsync catches and logs every failure itself, so nothing
        // goes unobserved.
        _manager.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(TaldaToManager.Account))
                _ = SyncOnboardingAccountAsync();
        };
    }

    /// <summary>Create with the default on-disk store.</summary>
    public static Task<TaldaToService> CreateAsync(CancellationToken ct = default)
        => CreateAsync(new LinuxFileStorage("norlato"), null, ct);

    /// <summary>Create with an explicit store and an optional HTTP client.</summary>
    internal static async Task<TaldaToService> CreateAsync(
        ILanvabexStorage secretStore,
        HttpClient? http,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(secretStore);

        var manager = await TaldaToManager.CreateAsync(
            LanvabexConfig.Production("norlato", Constants.Version, "0.12.0"),
            secretStore,
            http,
            ct).ConfigureAwait(false);

        return Current = new TaldaToService(secretStore, manager);
    }

    /// <summary>The service created last; lets static best-effort senders (analytics) authorize.</summary>
    internal static TaldaToService? Current { get; private set; }

    /// <summary>Adds the stored session as a bearer token when there is one; never throws.</summary>
    public static async Task TryApplyStoredAuthorizationAsync(HttpRequestMessage request)
    {
        try
        {
            if (Current is { } service && await service.GetSessionTokenAsync().ConfigureAwait(false) is { } token)
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        }
        catch (Exception)
        {
            // Unsigned, the event still goes out.
        }
    }

    // ---- public surface -------------------------------------------------

    public TaldaToManager Manager => _manager;

    /// <summary>Signed in or continuing offline (cached session/account).</summary>
    public bool IsSignedIn => _manager.IsSignedInOrOffline;

    /// <summary>Shared secret store used for the session and onboarding state.</summary>
    public ILanvabexStorage SecretStore => _secretStore;

    /// <summary>The keyed store the onboarding flow bridge reads and writes (same blob BAS uses).</summary>
    public TaldaTo.Onboarding.IOnboardingStateStore OnboardingStore => _onboarding.Store;

    /// <summary>
    /// Load the onboarding state, guarded by the same bound as the rest of the storage calls.
    /// </summary>
    public Task<TaldaTo.Onboarding.OnboardingState> LoadOnboardingStateAsync(CancellationToken ct = default)
        => _onboarding.LoadAsync(ct).WaitAsync(StorageBound, ct);

    /// <summary>
    /// Recompute the onboarding state's account binding from the signed-in account. Bounded like the
    /// rest of the BAS store calls, and its own failures are contained: binding the account to stored
    /// progress must never be able to break sign-in, and the calls that follow it must still run.
    /// </summary>
    public async Task SyncOnboardingAccountAsync(CancellationToken ct = default)
    {
        // WaitAsync stops the wait but not the underlying store call. A hung sync keeps running in
        // the background while this caller moves on after StorageBound.
        try
        {
            await _onboarding.SyncAsync(ct).WaitAsync(StorageBound, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warn($"Onboarding account bind failed: {ex.Message}");
        }
    }

    /// <summary>Session blob unavailable at construction -- sign-in disabled.</summary>
    public bool IsSessionStorageHold => _manager.CurrentState == TaldaToManager.State.SessionStorageUnavailable;

    /// <summary>StorageHold proven present-but-unreadable (startup prompt).</summary>
    public bool SessionStorageUnreadable =>
        IsSessionStorageHold && _manager.SessionStorageStatus == StorageReadStatus.Unreadable;

    /// <summary>
    /// True once the app knows the user's true access. Until this is true the launch
    /// gate keeps the start route deferred, so a paid/offline user is never blocked
    /// behind the picker while the truth loads.
    /// </summary>
    public bool AccessResolved =>
        Access.Kind is not (TaldaTo.Onboarding.AccessStateKind.Unknown
                            or TaldaTo.Onboarding.AccessStateKind.Unknown);

    /// <summary>Signed-in account uuid when known.</summary>
    public string? TaldaToId => _manager.Account?.TaldaToId;

    public string? Email => _manager.Account?.Email;

    /// <summary>Shared access snapshot (includes offline/stale entitlement cache).</summary>
    public TaldaTo.Onboarding.AccessState Access => _manager.AccessState;

    /// <summary>Any purchased/trial state that counts as paid on this host.</summary>
    public bool HasActivePro => AppAccess.Grants(Access);

    /// <summary>Cache-only app ownership: never Account/entitlement HTTP (doctor probe).</summary>
    public bool OwnsApp => AppAccess.Owns(Access);

    /// <summary>Cache-only bundle owner row; never Account HTTP (doctor probe).</summary>
    public bool OwnsBundleCached =>
        _manager.Entitlements.Any(e => e.Active && string.Equals(e.LookupKey, "lanvabex_premium", StringComparison.Ordinal));

    /// <summary>Restore saved session; does NOT mint a new sign-in.</summary>
    public async Task<bool> TryRestoreAsync(CancellationToken ct = default)
    {
        var started = DateTimeOffset.UtcNow;
        try
        {
            await _manager.RestoreAsync(ct).ConfigureAwait(false);
            await EnsureEntitlementsReadAsync(ct).ConfigureAwait(false);
            return IsSignedIn;
        }
        catch (LanvabexApiException ex)
        {
            // A 408 status is logged as a loopback timeout. A status of 0 is logged as null, so an
            // absent status is not reported as a real HTTP code.
            FailureLog.Auth(ex.StatusCode == 408 ? "loopback_timeout" : "api_exception", ex.StatusCode == 0 ? null : ex.StatusCode, ex.ServerError, exception: ex, source: "restore", durationMs: (long)(DateTimeOffset.UtcNow - started).TotalMilliseconds);
            return false;
        }
        catch (OperationCanceledException ex)
        {
            // Cancellation is logged and mapped to false like any other failure. Callers never see
            // OperationCanceledException from restore.
            FailureLog.Auth("cancelled", exception: ex, source: "restore", durationMs: (long)(DateTimeOffset.UtcNow - started).TotalMilliseconds);
            return false;
        }
        catch (Exception ex)
        {
            FailureLog.Auth("exception", exception: ex, source: "restore", durationMs: (long)(DateTimeOffset.UtcNow - started).TotalMilliseconds);
            return false;
        }
        finally
        {
            // Runs on success and on every failure path, so the onboarding binding always matches
            // whatever account the manager ended with. It is awaited before StateChanged, so
            // subscribers read the synced binding.
            await SyncOnboardingAccountAsync().ConfigureAwait(false);
            StateChanged?.Invoke();
        }
    }

    /// <summary>Interactive loopback sign-in (optional provider bias).</summary>
    public async Task<bool> SignInInteractiveAsync(ProviderHint provider, CancellationToken ct = default)
    {
        var started = DateTimeOffset.UtcNow;
        // Lower-cased provider name, used only as a log tag on the failure paths.
        var hint = provider.ToString().ToLowerInvariant();
        try
        {
            await _manager.SignInAsync(ct, provider).ConfigureAwait(false);
            await EnsureEntitlementsReadAsync(ct).ConfigureAwait(false);
            return IsSignedIn;
        }
        catch (LanvabexApiException ex)
        {
            // Same status mapping as restore: 408 is logged as a loopback timeout, and 0 is logged
            // as no status.
            FailureLog.Auth(ex.StatusCode == 408 ? "loopback_timeout" : "api_exception", ex.StatusCode == 0 ? null : ex.StatusCode, ex.ServerError, exception: ex, source: "sign_in", providerHint: hint.ToString().ToLowerInvariant(), durationMs: (long)(DateTimeOffset.UtcNow - started).TotalMilliseconds);
            return false;
        }
        catch (OperationCanceledException ex)
        {
            FailureLog.Auth("cancelled", exception: ex, source: "sign_in", providerHint: hint.ToString().ToLowerInvariant(), durationMs: (long)(DateTimeOffset.UtcNow - started).TotalMilliseconds);
            return false;
        }
        catch (Exception ex)
        {
            FailureLog.Auth("exception", exception: ex, source: "sign_in", providerHint: hint.ToString().ToLowerInvariant(), durationMs: (long)(DateTimeOffset.UtcNow - started).TotalMilliseconds);
            return false;
        }
        finally
        {
            // Sync and notify run here as well, so a half-finished sign-in still leaves the
            // binding and the UI consistent.
            await SyncOnboardingAccountAsync().ConfigureAwait(false);
            StateChanged?.Invoke();
        }
    }

    public async Task SignOutAsync(CancellationToken ct = default)
    {
        try
        {
            await _manager.SignOutAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Sign-out failures are swallowed. Callers cannot tell from this method whether the
            // manager actually signed out.
            Log.Warn($"Sign-out failed: {ex.Message}");
        }
        finally
        {
            // Always resync the onboarding binding and notify, even when sign-out failed.
            await SyncOnboardingAccountAsync().ConfigureAwait(false);
            StateChanged?.Invoke();
        }
    }

    private async Task EnsureEntitlementsReadAsync(CancellationToken ct, bool force = false)
    {
        // The guard avoids asking for entitlements with no session. Read failures are only logged,
        // so sign-in and restore still report success based on IsSignedIn alone.
        if (!IsSignedIn) return;
        try
        {
            await _manager.GetEntitlementsAsync(force, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warn($"Entitlement read failed: {ex.Message}");
        }
    }

    /// <summary>Refresh entitlements without forcing a server read (e.g. after billing portal).</summary>
    public async Task RefreshEntitlementsAsync(CancellationToken ct = default)
    {
        try
        {
            // Unlike EnsureEntitlementsReadAsync, this runs with no signed-in check and leaves the
            // read to the manager.
            await _manager.GetEntitlementsAsync(forceRefresh: false, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warn($"Entitlement refresh failed: {ex.Message}");
        }
        finally
        {
            StateChanged?.Invoke();
        }
    }

    /// <summary>
    /// Authoritatively read the server's entitlement view and replace the cache with it. The
    /// launch-gate confirm path; failures propagate to the caller.
    /// </summary>
    public async Task ConfirmEntitlementsAsync(CancellationToken ct = default)
    {
        try
        {
            // StorageHold is let through on purpose: signInIfNeeded gives the manager a chance to
            // resolve the session. Only the plain signed-out case returns early. StateChanged
            // still fires on that early return because it sits in finally.
            if (!IsSignedIn && !IsSessionStorageHold) return;
            // Exceptions are not caught here, so the launch gate sees the failure and can decide
            // itself.
            await _manager.GetEntitlementsAsync(forceRefresh: true, ct, signInIfNeeded: true)
                .ConfigureAwait(false);
        }
        finally
        {
            StateChanged?.Invoke();
        }
    }

    /// <summary>BAS no-card 24h trial on `lanvabex_premium` (idempotent per key).</summary>
    public async Task<TrialGrantResult?> StartNoCardTrialAsync(CancellationToken ct = default)
    {
        // Returns null with no notification when signed out, because the early return comes before
        // the try block.
        if (!IsSignedIn) return null;
        try
        {
            // The install id makes the idempotency key stable per install. Repeated calls from the
            // same install reuse the key rather than starting a second trial.
            var installId = await _manager.EnsureInstallIdAsync(ct).ConfigureAwait(false);
            return await _manager.StartTrialAsync(
                    LanvabexTrialKind.NoCardPremium24h,
                    $"norlato:no_cc_24h:{installId}",
                    "linux",
                    installId,
                    ct)
                .ConfigureAwait(false);
        }
        catch (LanvabexApiException ex)
        {
            FailureLog.Auth("api_exception", ex.StatusCode == 0 ? (int?)null : ex.StatusCode, ex.ServerError, exception: ex, source: "start_trial");
            return null;
        }
        catch (Exception ex)
        {
            Log.Warn($"Start trial failed: {ex.Message}");
            return null;
        }
        finally
        {
            StateChanged?.Invoke();
        }
    }

    /// <summary>Consume the one 24h no-card extension for an active trial.</summary>
    public async Task<TrialExtensionResult?> ExtendNoCardTrialAsync(CancellationToken ct = default)
    {
        if (!IsSignedIn) return null;
        try
        {
            // The extension key is per install in the same way, so a retry cannot consume a second
            // extension under a new key.
            var installId = await _manager.EnsureInstallIdAsync(ct).ConfigureAwait(false);
            return await _manager.ExtendTrialAsync(
                    $"norlato:extend:{installId}",
                    ct)
                .ConfigureAwait(false);
        }
        catch (LanvabexApiException ex)
        {
            FailureLog.Auth("api_exception", ex.StatusCode == 0 ? (int?)null : ex.StatusCode, ex.ServerError, exception: ex, source: "extend_trial");
            return null;
        }
        catch (Exception ex)
        {
            Log.Warn($"Extend trial failed: {ex.Message}");
            return null;
        }
        finally
        {
            StateChanged?.Invoke();
        }
    }

    /// <summary>Hosted checkout URL for the given plan.</summary>
    public async Task<string?> CreateCheckoutUrlAsync(string plan, CancellationToken ct = default)
    {
        try
        {
            // Any failure yields null, and no StateChanged fires because the cache is not touched.
            return await _manager.OpenCheckoutAsync(new PaddlePlan { Plan = plan }, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warn($"Checkout failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>Billing portal URL.</summary>
    public async Task<string?> SubscriptionPortalUrlAsync(CancellationToken ct = default)
    {
        try
        {
            return await _manager.GetSubscriptionPortalUrlAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warn($"Portal URL failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Mint a BAS app-data token on demand for NorlaTo's own server API. Returns null when
    /// signed out or the mint fails -- callers degrade to local-only display rather than erroring.
    /// </summary>
    public async Task<string?> GetAccessTokenAsync(CancellationToken ct = default)
    {
        try
        {
            // Null means signed out or the mint failed. Callers treat both alike.
            return await _manager.GetAppDataTokenAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warn($"App data token failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Cross-app checkout claim: consume a single-use claim token carrying the purchase to this
    /// signed-in account. A no-op returning not-bound when there is no token or no account.
    /// </summary>
    public async Task<ClaimBindResult> BindPendingPurchaseAsync(
        string claimToken,
        CancellationToken ct = default)
    {
        // A missing token and a signed-out user both give NotBound with no reason. This check
        // happens before the try block, so StateChanged does not fire.
        if (string.IsNullOrWhiteSpace(claimToken))
            return ClaimBindResult.NotBoundResult(null);
        if (!IsSignedIn)
            return ClaimBindResult.NotBoundResult(null);

        try
        {
            var consume = await _manager.ConsumeClaimAsync(claimToken, ct).ConfigureAwait(false);
            if (consume.Bound)
            {
                // The force read picks up the just-bound purchase instead of a cached view. Its
                // failure is only logged, so the result stays Bound.
                await EnsureEntitlementsReadAsync(ct, force: true).ConfigureAwait(false);
                return ClaimBindResult.BoundResult(consume.Status);
            }
            // Structured non-terminal: the reason comes from BAS. The caller preserves its stored
            // token on a NotBound result rather than clearing it.
            return ClaimBindResult.NotBoundResult(consume.NotBoundReason);
        }
        catch (InvalidOperationException ex)
        {
            // Not signed in or no session JWT -- the token stays stored for the next attempt.
            FailureLog.Auth("exception", exception: ex, source: "claim_bind");
            // Each exception maps to RecoverableError rather than NotBound. The stored claim token
            // is then kept for a retry instead of being treated as consumed.
            return ClaimBindResult.RecoverableErrorResult();
        }
        catch (LanvabexApiException ex)
        {
            // The claim exchange could not be confirmed; keep the token so a retry can recover.
            FailureLog.Auth(ex.StatusCode == 408 ? "loopback_timeout" : "api_exception", ex.StatusCode == 0 ? (int?)null : ex.StatusCode, ex.ServerError, exception: ex, source: "claim_bind");
            return ClaimBindResult.RecoverableErrorResult();
        }
        catch (Exception ex)
        {
            FailureLog.Auth("exception", exception: ex, source: "claim_bind");
            return ClaimBindResult.RecoverableErrorResult();
        }
        finally
        {
            StateChanged?.Invoke();
        }
    }

    /// <summary>
    /// Optional cross-app entitlement visibility for the signed-in account. These rows only
    /// describe which product each line belongs to. Never gates paid access.
    /// </summary>
    public async Task<AccountAppsSnapshot> GetAccountAppsAsync(CancellationToken ct = default)
    {
        if (!IsSignedIn)
            return AccountAppsSnapshot.Empty;

        try
        {
            var entitlements = await _manager.GetAccountEntitlementsAsync(ct).ConfigureAwait(false);
            // A null Apps list gives an empty row list. A null DisplayName falls back to the slug.
            var rows = (entitlements.Apps ?? Array.Empty<AppEntitlement>())
                .Select(a => new AccountAppRow(a.AppSlug, a.DisplayName ?? a.AppSlug, a.Active))
                .ToList();
            // A null ActiveEntitlements collection counts as not owned, because the
            // null-conditional result is compared with true.
            var bundleOwned = entitlements.ActiveEntitlements?
                .Any(k => string.Equals(k, "lanvabex_premium", StringComparison.Ordinal)) == true;
            return new AccountAppsSnapshot(rows, bundleOwned);
        }
        catch (Exception ex)
        {
            Log.Warn($"Account entitlements snapshot failed: {ex.Message}");
            return AccountAppsSnapshot.Empty;
        }
    }

    /// <summary>
    /// BAS JWT for the sandboxed sign-in bridge. Returns null when not signed in
    /// but storage is available. Throws <see cref="LanvabexStorageUnavailableException"/>
    /// while the session store has not answered, so the bridge stays fail-closed
    /// instead of publishing a false signed-out state.
    /// </summary>
    public async Task<string?> GetSessionTokenAsync(CancellationToken ct = default)
    {
        if (IsSessionStorageHold)
            throw new LanvabexStorageUnavailableException("The session store has not answered yet.");
        if (!IsSignedIn)
            return null;
        // Tombstone is bounded too: a hung store cannot be allowed to stall this call.
        if (await ReadSecretBoundedAsync(SignOutTombstoneKey, ct).ConfigureAwait(false) != null)
            return null;

        // Read only after the tombstone check. A session blob that outlives a sign-out is never
        // returned while the tombstone key is present.
        var bytes = await ReadSecretBoundedAsync(BasStorageKey, ct).ConfigureAwait(false);
        if (bytes is null) return null;
        // The stored bytes are decoded as UTF-8. An empty or whitespace-only blob reads as no
        // token, so callers see null instead of an empty JWT.
        var token = Encoding.UTF8.GetString(bytes);
        return string.IsNullOrWhiteSpace(token) ? null : token;
    }

    /// <summary>
    /// Every store call guarded by <see cref="StorageBound"/>, so a store that does not answer
    /// fails closed instead of wedging the caller.
    /// </summary>
    private Task<byte[]?> ReadSecretBoundedAsync(string key, CancellationToken ct) =>
        _secretStore.GetSecretAsync(key, ct).WaitAsync(StorageBound, ct);

}

/// <summary>
/// Host-sanitized claim-consume result (cross-app checkout). Never exposes a provider receipt
/// or raw claim token -- only the coarse outcome and, when bound, the granted status.
/// </summary>
public sealed record ClaimBindResult(
    ClaimBindOutcome Outcome,
    string? Status,
    string? NotBoundReason)
{
    /// <summary>
    /// True only for the Bound outcome. NotBound and RecoverableError both read as false, so check
    /// Outcome to tell them apart.
    /// </summary>
    public bool Bound => Outcome == ClaimBindOutcome.Bound;

    public static ClaimBindResult BoundResult(string? status) =>
        new(ClaimBindOutcome.Bound, status, null);

    public static ClaimBindResult NotBoundResult(string? reason) =>
        new(ClaimBindOutcome.NotBound, null, reason);

    /// <summary>
    /// The claim exchange could not be confirmed (transport/auth/unexpected server error). The
    /// token stays stored for a retry; it is never treated as a clean terminal not-bind.
    /// </summary>
    public static ClaimBindResult RecoverableErrorResult() =>
        new(ClaimBindOutcome.RecoverableError, null, null);
}

/// <summary>
/// One cross-app entitlement row for optional account visibility. Slug identifies the BAS app;
/// Owned is BAS ground truth.
/// </summary>
public sealed record AccountAppRow(string Slug, string DisplayName, bool Owned);
