using System.Security.Cryptography;
using System.Text.Json;
using TaldaTo.Internal;
using TaldaTo.Offer;
using TaldaTo.Onboarding;

namespace TaldaTo;

/// <summary>The account's access to this app: entitlements (with their HMAC-checked cache), trials, the onboarding
/// pass, checkout and portal, claims and activation.</summary>
public sealed partial class TaldaToManager
{
    /// <summary>
    /// These are two separate store entries: the cached read, and the 32-byte key that read's HMAC
    /// is made with.
    /// </summary>
    internal const string EntitlementCacheKey = "entitlement_cache.v1";
    internal const string EntitlementCacheHmacKey = "entitlement_cache.hmac.v1";
    private const string NotSignedIn = "Not signed in. Call SignInAsync or RestoreAsync first.";

    private AccessState accessState = AccessState.Unknown;
    private IReadOnlyList<Entitlement> entitlements = [];
    private TrialStatus? trial;
    private OnboardingPassState? onboardingPass;
    private bool hasResolvedAccessVerdict;
    private bool lastEntitlementReadResolved;
    /// <summary>
    /// This is an int rather than a bool so that Interlocked.Exchange can flip it exactly once
    /// across threads.
    /// </summary>
    private int deprecationNoticed;

    public AccessState AccessState
    {
        get { lock (sessionStateLock) return accessState; }
    }

    public IReadOnlyList<Entitlement> Entitlements
    {
        get { lock (sessionStateLock) return entitlements; }
    }

    public TrialStatus? Trial
    {
        get { lock (sessionStateLock) return trial; }
    }

    public OnboardingPassState? OnboardingPass
    {
        get { lock (sessionStateLock) return onboardingPass; }
    }

    /// <summary>A verdict on access exists for this session, from the service or the verified cache.</summary>
    public bool HasResolvedAccessVerdict
    {
        get { lock (sessionStateLock) return hasResolvedAccessVerdict; }
    }

    /// <summary>The last entitlement read got the service's answer (not the cache's).</summary>
    public bool LastEntitlementReadResolved
    {
        get { lock (sessionStateLock) return lastEntitlementReadResolved; }
    }

    public string? InstallId { get; set; }

    /// <summary>Where the last checkout's activation stands; a change is raised through PropertyChanged.</summary>
    public ActivationPollOutcome ActivationState
    {
        get => activationState;
        private set
        {
            // The exchange hands back the old value in the same step, so a change is raised once
            // even when setters race.
            if (Interlocked.Exchange(ref activationState, value) != value)
                RaisePropertyChanged(nameof(ActivationState));
        }
    }

    private ActivationPollOutcome activationState = ActivationPollOutcome.Unavailable;

    public event EventHandler<EntitlementsChangedEventArgs>? EntitlementsChanged;

    /// <summary>The service said this library version is below the lowest it still wants (raised once).</summary>
    public event EventHandler<LibVersionPolicy>? DeprecationNoticeReceived;

    /// <summary>
    /// This is fetched only while InstallId is null. A value the app set itself is used as it
    /// stands.
    /// </summary>
    public async Task<string> EnsureInstallIdAsync(CancellationToken ct = default)
        => InstallId ??= await LanvabexInstallMetrics.GetOrCreateInstallIdAsync(storage, ct).ConfigureAwait(false);

    /// <summary>Reads access. Cache kinds answer from memory or the verified cache when they can; the others ask the
    /// service and fall back to the cache only when it cannot be reached. Signed out reads Unknown.</summary>
    public async Task<AccessState> GetAccessStateAsync(
        LanvabexEntitlementReadKind kind = LanvabexEntitlementReadKind.Auto,
        CancellationToken ct = default)
    {
        // When signed out, the current state (Unknown) is returned without any call.
        if (!IsSignedInOrOffline)
            return AccessState;
        // Cache kinds return an existing in-memory verdict, else try the verified cache, and go to
        // the service only when neither answers. Every other kind always asks the service.
        if (kind is LanvabexEntitlementReadKind.Cached or LanvabexEntitlementReadKind.CacheFirst or LanvabexEntitlementReadKind.Current
            && (HasResolvedAccessVerdict || await ApplyCachedAsync(ct).ConfigureAwait(false)))
            return AccessState;
        JsonElement answer;
        try
        {
            answer = await CallAsync(HttpMethod.Get, "/api/entitlements?app=" + Uri.EscapeDataString(config.AppSlug), null, ct)
                .ConfigureAwait(false);
        }
        catch (LanvabexApiException e) when (e.StatusCode == 0 || e.StatusCode >= 500)
        {
            // Status 0 (no answer) or a 5xx marks the read unresolved. An in-memory verdict is
            // kept as it is rather than overwritten by the older cache. Other 4xx statuses
            // propagate.
            lock (sessionStateLock) lastEntitlementReadResolved = false;
            if (!HasResolvedAccessVerdict)
                await ApplyCachedAsync(ct).ConfigureAwait(false);
            return AccessState;
        }
        catch (LanvabexApiException e) when (e.StatusCode == 401)
        {
            // Refused even after a refresh; a refresh the service refused has already signed out (access Unknown).
            if (IsSignedInOrOffline)
                SetAccess(new AccessState(AccessStateKind.ReconnectRequired), [], null, resolved: true);
            return AccessState;
        }
        var (read, readTrial) = ReadEntitlements(answer);
        // Memory is updated first. The cache only mirrors the service's answer for later reads
        // that cannot reach it.
        Apply(read, readTrial, resolved: true, mirrored: false);
        await WriteCacheAsync(read, readTrial, ct).ConfigureAwait(false);
        return AccessState;
    }

    /// <summary>The entitlements after a read; signed out, none (or a sign-in first when asked to).</summary>
    public async Task<IReadOnlyList<Entitlement>> GetEntitlementsAsync(
        bool forceRefresh = false,
        CancellationToken ct = default,
        bool signInIfNeeded = false,
        LanvabexEntitlementReadKind reason = LanvabexEntitlementReadKind.Auto)
    {
        if (!IsSignedInOrOffline)
        {
            if (!signInIfNeeded)
                return Entitlements;
            // A failed sign-in propagates from here, and no read is made.
            await SignInAsync("entitlements", ct).ConfigureAwait(false);
        }
        // forceRefresh wins over whatever reason was passed.
        await GetAccessStateAsync(forceRefresh ? LanvabexEntitlementReadKind.ForceRefresh : reason, ct).ConfigureAwait(false);
        return Entitlements;
    }

    /// <summary>Every app on the account and the lookup keys active from a paid store.</summary>
    public async Task<AccountEntitlements> GetAccountEntitlementsAsync(CancellationToken ct = default)
    {
        // This has no app filter and does not touch AccessState, Entitlements or the cache. The
        // trial part of the answer is ignored.
        var (all, _) = ReadEntitlements(await CallAsync(HttpMethod.Get, "/api/entitlements", null, ct).ConfigureAwait(false));
        var paid = all.Where(IsPaidActive).ToList();
        // Entitlements without an app still count toward the lookup keys, but they get no row in
        // the per-app list.
        var apps = all.Where(e => e.App is not null).GroupBy(e => e.App!)
            .Select(g => new AppEntitlement(g.Key, null, g.Any(IsPaidActive))).ToList();
        return new AccountEntitlements(apps, paid.Select(e => e.LookupKey).Distinct().ToList());
    }

    public async Task<TrialGrantResult> StartTrialAsync(
        LanvabexTrialKind kind,
        string? marker = null,
        string? platform = null,
        string? installId = null,
        CancellationToken ct = default)
    {
        try
        {
            // The kind goes out in snake case, e.g. a member named FooBar is sent as "foo_bar".
            // ReadTrial strips the underscores and parses without regard to case, so both
            // directions match.
            var answer = await CallAsync(HttpMethod.Post, "/api/trials", new
            {
                app = config.AppSlug,
                kind = JsonNamingPolicy.SnakeCaseLower.ConvertName(kind.ToString()),
                marker,
                platform,
                install_id = installId ?? InstallId,
            }, ct).ConfigureAwait(false);
            var granted = ReadTrial(answer);
            // Access is re-read before returning, so AccessState already shows the new trial when
            // the caller looks.
            await GetAccessStateAsync(LanvabexEntitlementReadKind.TrialStart, ct).ConfigureAwait(false);
            return new TrialGrantResult(granted is not null, granted, null);
        }
        catch (LanvabexApiException e) when (e.StatusCode is >= 400 and < 500 and not 401)
        {
            // AlreadyEntitled is true only when a fresh read afterwards really gives usable
            // access. A 401 is left out of this catch and propagates.
            var owned = e.ServerError == "already_entitled"
                && (await GetAccessStateAsync(LanvabexEntitlementReadKind.ForceFreshAfterMutation, ct).ConfigureAwait(false)).IsUsable;
            return new TrialGrantResult(false, null, e.ServerError) { AlreadyEntitled = owned };
        }
    }

    public async Task<TrialExtensionResult> ExtendTrialAsync(string? marker = null, CancellationToken ct = default)
    {
        try
        {
            var answer = await CallAsync(HttpMethod.Post, "/api/trials/extend", new { app = config.AppSlug, marker }, ct)
                .ConfigureAwait(false);
            var extended = ReadTrial(answer);
            await GetAccessStateAsync(LanvabexEntitlementReadKind.TrialExtension, ct).ConfigureAwait(false);
            return new TrialExtensionResult(extended is not null, extended, null);
        }
        catch (LanvabexApiException e) when (e.StatusCode is >= 400 and < 500 and not 401)
        {
            // A refusal is returned without re-reading access.
            return new TrialExtensionResult(false, null, e.ServerError);
        }
    }

    /// <summary>Creates a checkout session and returns its URL for the app to open; activation is then pending.</summary>
    public async Task<string?> OpenCheckoutAsync(PaddlePlan plan, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var answer = await CallAsync(HttpMethod.Post, "/api/checkout/sessions", new
        {
            app = config.AppSlug,
            plan = plan.Plan,
            price_id = plan.PriceId,
            return_url = plan.ReturnUrl?.AbsoluteUri,
            install_id = InstallId,
        }, ct).ConfigureAwait(false);
        // Pending is set only after the service made the session. A failed call leaves the
        // activation state untouched.
        ActivationState = ActivationPollOutcome.Pending;
        return StringOf(answer, "url");
    }

    public async Task<string?> GetSubscriptionPortalUrlAsync(CancellationToken ct = default)
        => StringOf(await CallAsync(HttpMethod.Get, "/api/portal?app=" + Uri.EscapeDataString(config.AppSlug), null, ct)
            .ConfigureAwait(false), "url");

    /// <summary>A token for the app's own data service, bound to the account.</summary>
    public async Task<string?> GetAppDataTokenAsync(CancellationToken ct = default)
        => StringOf(await CallAsync(HttpMethod.Get, "/api/app-data-token?app=" + Uri.EscapeDataString(config.AppSlug), null, ct)
            .ConfigureAwait(false), "token");

    /// <summary>Binds a pay-first claim to the signed-in account; a refusal comes back as not bound with its reason.</summary>
    public async Task<ClaimConsumeResult> ConsumeClaimAsync(string claimToken, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(claimToken);
        try
        {
            var answer = await CallAsync(HttpMethod.Post, "/api/payfirst/claims/consume", new { token = claimToken }, ct)
                .ConfigureAwait(false);
            await GetAccessStateAsync(LanvabexEntitlementReadKind.ForceFreshAfterMutation, ct).ConfigureAwait(false);
            // Bound is true even when the answer carries no status.
            return new ClaimConsumeResult(true, StringOf(answer, "status"), null);
        }
        catch (LanvabexApiException e) when (e.StatusCode is >= 400 and < 500 and not 401)
        {
            return new ClaimConsumeResult(false, null, e.ServerError);
        }
    }

    /// <summary>Claims a self-claimable offer (a gift). The outcome is set explicitly on every path.</summary>
    public async Task<OfferClaimResult> ClaimOfferAsync(string offerKey, string platform, string installId, CancellationToken ct = default)
    {
        try
        {
            var answer = await CallAsync(HttpMethod.Post, "/api/offers/claim",
                new { offer_key = offerKey, platform, install_id = installId, app = config.AppSlug }, ct).ConfigureAwait(false);
            // Any other status, including a missing one, reads as Unavailable. Access is re-read
            // in every case.
            var outcome = StringOf(answer, "status") switch
            {
                "granted" => OfferClaimOutcome.Granted,
                "already_owned" => OfferClaimOutcome.AlreadyOwned,
                _ => OfferClaimOutcome.Unavailable,
            };
            await GetAccessStateAsync(LanvabexEntitlementReadKind.ForceFreshAfterMutation, ct).ConfigureAwait(false);
            return new OfferClaimResult(outcome, StringOf(answer, "entitlement"),
                Entitlements.Where(IsPaidActive).Select(e => e.LookupKey).ToList(), null);
        }
        catch (LanvabexApiException e)
        {
            // Here every API status becomes an outcome rather than an exception. A 403 with any
            // other reason counts as Unavailable.
            var outcome = e.StatusCode switch
            {
                401 => OfferClaimOutcome.Unauthenticated,
                400 or 404 => OfferClaimOutcome.InvalidOffer,
                403 when e.ServerError == "not_self_claimable" => OfferClaimOutcome.NotSelfClaimable,
                _ => OfferClaimOutcome.Unavailable,
            };
            return new OfferClaimResult(outcome, null, [], e.Message);
        }
        catch (InvalidOperationException e)
        {
            // An InvalidOperationException is reported as Unauthenticated.
            return new OfferClaimResult(OfferClaimOutcome.Unauthenticated, null, [], e.Message);
        }
    }

    /// <summary>One activation read after a checkout: Ready (access re-read), Pending, Throttled or Unavailable.</summary>
    public async Task<ActivationPollRead> ReadForActivationPollAsync(CancellationToken ct = default)
    {
        ActivationPollRead read;
        try
        {
            var answer = await CallAsync(HttpMethod.Post, "/api/activation/poll", new { app = config.AppSlug }, ct)
                .ConfigureAwait(false);
            var ready = StringOf(answer, "status") == "active";
            if (ready)
                await GetAccessStateAsync(LanvabexEntitlementReadKind.ForceFreshAfterMutation, ct).ConfigureAwait(false);
            // Any status other than "active" is taken as still pending.
            read = new ActivationPollRead(ready ? ActivationPollOutcome.Ready : ActivationPollOutcome.Pending);
        }
        catch (LanvabexApiException e) when (e.StatusCode == 429)
        {
            read = new ActivationPollRead(ActivationPollOutcome.Throttled, ThrottledWait);
        }
        catch (LanvabexApiException)
        {
            read = ActivationPollRead.Unavailable();
        }
        // This is reached on every returned read. Cancellation and exceptions from outside the API
        // skip it.
        ActivationState = read.Outcome;
        return read;
    }

    /// <summary>Polls until <paramref name="lookupKey"/> is active from a paid store; false when cancelled first.</summary>
    public async Task<bool> WaitForActivationAsync(string lookupKey, CancellationToken ct = default)
    {
        try
        {
            for (var attempt = 0; ; attempt++)
            {
                var read = await ReadForActivationPollAsync(ct).ConfigureAwait(false);
                // Ready alone does not end the wait. The asked-for key must also be active from a
                // paid store; otherwise polling goes on.
                if (read.Outcome == ActivationPollOutcome.Ready
                    && Entitlements.Any(e => e.LookupKey == lookupKey && IsPaidActive(e)))
                    return true;
                // Waits grow by 500 ms per attempt: 500, 1000, ... up to 3000 ms from the sixth
                // attempt on. A throttled read waits the read's RetryAfter instead. There is no
                // attempt limit; only cancellation stops a wait that never becomes ready.
                var wait = read.Outcome == ActivationPollOutcome.Throttled
                    ? read.RetryAfter
                    : TimeSpan.FromMilliseconds(Math.Min(500 * (attempt + 1), 3000));
                await Task.Delay(wait, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of this token maps to false. Any other cancellation propagates.
            return false;
        }
    }

    /// <summary>Asks for an onboarding pass for this install; null when the service issues none.</summary>
    public async Task<OnboardingPassState?> RequestOnboardingPassAsync(string? installId = null, CancellationToken ct = default)
    {
        JsonElement answer;
        try
        {
            answer = await CallAsync(HttpMethod.Post, "/api/onboarding/pass",
                new { app = config.AppSlug, install_id = installId ?? InstallId }, ct).ConfigureAwait(false);
        }
        catch (LanvabexApiException e) when (e.StatusCode is 403 or 404)
        {
            // On 403 or 404 the pass held before is kept unchanged.
            return null;
        }
        var pass = new OnboardingPassState(
            answer.TryGetProperty("active", out var active) && active.ValueKind == JsonValueKind.True,
            DateOf(answer, "expires_at"));
        lock (sessionStateLock) onboardingPass = pass;
        // Access is recomputed with the new pass from the entitlements already held, keeping the
        // last read's resolved flag and judging at the present moment.
        Apply(Entitlements, Trial, LastEntitlementReadResolved, mirrored: false);
        return pass;
    }

    private static readonly TimeSpan ThrottledWait = TimeSpan.FromSeconds(5);

    /// <summary>A call under the session; on a 401 the session is refreshed once and the call made again if the
    /// session is still the same one.</summary>
    private async Task<JsonElement> CallAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        // The epoch is taken before the call, so a sign-out or new sign-in during the await can be
        // told apart.
        var (session, epoch) = RequireSessionIdentity(NotSignedIn);
        LanvabexApiException refused;
        try
        {
            var answer = await authClient.SendAsync(method, path, session, body, ct).ConfigureAwait(false);
            // An answer that arrives after the session ended is not returned.
            EnsureSameSession(epoch);
            return answer;
        }
        catch (LanvabexApiException e) when (e.StatusCode == 401)
        {
            refused = e;
        }
        if (!await TryRefreshSessionOutOfBandAsync(ct).ConfigureAwait(false))
            throw refused;
        var (fresh, freshEpoch) = RequireSessionIdentity(NotSignedIn);
        // A changed epoch means the session ended during the refresh, so the call is not made
        // again under a new account.
        if (freshEpoch != epoch)
            throw new SessionEndedBySignOutException();
        // This second attempt is final; a second 401 propagates.
        return await authClient.SendAsync(method, path, fresh, body, ct).ConfigureAwait(false);
    }

    private bool IsPaidActive(Entitlement e)
        => e.Active && e.Store is { } store && PaidStores.Contains(store);

    /// <summary>Paid (the app's pro entitlement, active, from a paid store, not expired), else a running trial, else
    /// an onboarding pass, else an expired trial, else unentitled.</summary>
    private AccessState ComputeAccess(IReadOnlyList<Entitlement> read, TrialStatus? readTrial, OnboardingPassState? pass, DateTimeOffset at)
    {
        // A null ExpiresAt never expires. An expiry exactly at the judged moment no longer counts.
        var pro = read.FirstOrDefault(e => IsPaidActive(e) && IsProEntitlement(e) && (e.ExpiresAt is null || e.ExpiresAt > at));
        if (pro is not null)
            return AccessState.Entitled(pro);
        // The order is the priority: paid beats a trial, a running trial beats a pass, and a pass
        // beats an expired trial.
        if (IsTrialActiveAt(readTrial, at))
            return new AccessState(AccessStateKind.TrialActive, null, readTrial);
        if (pass?.IsActiveAt(at) == true)
            return new AccessState(AccessStateKind.OnboardingPass);
        // TrialExpired needs a trial object. An answer without one reads as unentitled.
        return readTrial is not null ? new AccessState(AccessStateKind.TrialExpired, null, readTrial) : AccessState.Unentitled;
    }

    /// <summary>Applies a read. A mirrored (cached) read is judged 60 s ahead, so a cached trial or entitlement about to
    /// end no longer counts.</summary>
    private void Apply(IReadOnlyList<Entitlement> read, TrialStatus? readTrial, bool resolved, bool mirrored)
    {
        var at = DateTimeOffset.UtcNow + (mirrored ? TrialMirrorExpiryTolerance : TimeSpan.Zero);
        OnboardingPassState? pass;
        // Only the pass is read under the lock. Access is computed outside it and stored by
        // SetAccess.
        lock (sessionStateLock) pass = onboardingPass;
        SetAccess(ComputeAccess(read, readTrial, pass, at), read, readTrial, resolved);
    }

    private void SetAccess(AccessState next, IReadOnlyList<Entitlement> read, TrialStatus? readTrial, bool resolved)
    {
        bool accessChanged, entitlementsChanged;
        lock (sessionStateLock)
        {
            // Both changes are worked out under the lock, and the events are raised after leaving
            // it, so handlers never run while it is held.
            accessChanged = accessState != next;
            entitlementsChanged = !entitlements.SequenceEqual(read);
            accessState = next;
            entitlements = read;
            trial = readTrial;
            // Every stored result counts as a verdict, ReconnectRequired included.
            hasResolvedAccessVerdict = true;
            lastEntitlementReadResolved = resolved;
        }
        if (accessChanged)
            RaisePropertyChanged(nameof(AccessState));
        if (!entitlementsChanged)
            return;
        RaisePropertyChanged(nameof(Entitlements));
        // EntitlementsChanged fires only when the list differs. An access change on the same list
        // raises only PropertyChanged.
        EntitlementsChanged?.Invoke(this, new EntitlementsChangedEventArgs(read, next.IsPurchased));
    }

    /// <summary>Forgets the previous session's access; true when it changed.</summary>
    private bool ResetAccessLocked()
    {
        // The caller holds sessionStateLock. Nothing is raised here.
        var changed = accessState != AccessState.Unknown;
        accessState = AccessState.Unknown;
        entitlements = [];
        trial = null;
        onboardingPass = null;
        hasResolvedAccessVerdict = false;
        lastEntitlementReadResolved = false;
        return changed;
    }

    private sealed record EntitlementCache(string AccountId, DateTimeOffset SavedAt, List<Entitlement> Entitlements, TrialStatus? Trial);

    private async Task WriteCacheAsync(IReadOnlyList<Entitlement> read, TrialStatus? readTrial, CancellationToken ct)
    {
        // With no account id or no usable key, nothing is cached, and nothing signals that.
        if (Account?.TaldaToId is not { } id || await CacheKeyAsync(create: true, ct).ConfigureAwait(false) is not { } key)
            return;
        // The account id goes into the signed bytes, so a read cached for one account is refused
        // for another.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new EntitlementCache(id, DateTimeOffset.UtcNow, read.ToList(), readTrial));
        var record = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string>
        {
            ["payload"] = Convert.ToBase64String(payload),
            ["mac"] = Convert.ToBase64String(HMACSHA256.HashData(key, payload)),
        });
        await storage.WriteSecretAsync(EntitlementCacheKey, record, ct).ConfigureAwait(false);
    }

    /// <summary>Applies the cached read when its HMAC checks out and it belongs to this account.</summary>
    private async Task<bool> ApplyCachedAsync(CancellationToken ct)
    {
        var cache = await ReadCacheAsync(ct).ConfigureAwait(false);
        // SavedAt is not checked here, so any age of cache is accepted.
        if (cache is null || cache.AccountId != Account?.TaldaToId)
            return false;
        Apply(cache.Entitlements, cache.Trial, resolved: false, mirrored: true);
        return true;
    }

    private async Task<EntitlementCache?> ReadCacheAsync(CancellationToken ct)
    {
        // The key is not made on read; a missing key means nothing signed was ever written.
        var key = await CacheKeyAsync(create: false, ct).ConfigureAwait(false);
        var read = await storage.ReadSecretAsync(EntitlementCacheKey, ct).ConfigureAwait(false);
        if (key is null || read is not { Status: StorageReadStatus.Found, Value: { } bytes })
            return null;
        try
        {
            using var document = JsonDocument.Parse(bytes);
            var payload = Convert.FromBase64String(document.RootElement.GetProperty("payload").GetString()!);
            var mac = Convert.FromBase64String(document.RootElement.GetProperty("mac").GetString()!);
            // The comparison is fixed-time, so it takes no longer for a MAC that differs later.
            if (!CryptographicOperations.FixedTimeEquals(mac, HMACSHA256.HashData(key, payload)))
            {
                LanvabexLog.Event(logger, LanvabexLogLevel.Warn, "entitlement_cache_rejected");
                return null;
            }
            return JsonSerializer.Deserialize<EntitlementCache>(payload);
        }
        catch (Exception e) when (e is JsonException or FormatException or KeyNotFoundException or InvalidOperationException)
        {
            // Malformed records read as no cache. Exceptions of any other kind propagate.
            return null;
        }
    }

    /// <summary>The cache's HMAC key, made on first write; null when the store cannot give it.</summary>
    private async Task<byte[]?> CacheKeyAsync(bool create, CancellationToken ct)
    {
        var read = await storage.ReadSecretAsync(EntitlementCacheHmacKey, ct).ConfigureAwait(false);
        // A stored key of any length but 32 is unusable.
        if (read is { Status: StorageReadStatus.Found, Value: { Length: 32 } key })
            return key;
        // A new key is made only when the store says Missing. A failed read or a key of the wrong
        // length leaves caching off rather than replacing what is there.
        if (!create || read.Status != StorageReadStatus.Missing)
            return null;
        var made = RandomNumberGenerator.GetBytes(32);
        // A key is handed back only if it was stored, so no cache is ever signed with a key that
        // cannot be read back.
        return await storage.WriteSecretAsync(EntitlementCacheHmacKey, made, ct).ConfigureAwait(false) ? made : null;
    }

    private static (List<Entitlement> Entitlements, TrialStatus? Trial) ReadEntitlements(JsonElement answer)
        => (answer.TryGetProperty("entitlements", out var list) && list.ValueKind == JsonValueKind.Array
                ? list.Deserialize<List<Entitlement>>(LanvabexAuthClient.Json) ?? []
                : [],
            ReadTrial(answer));

    /// <summary>The <c>trial</c> object of an answer; an unknown kind reads as None, which no check counts as active.</summary>
    private static TrialStatus? ReadTrial(JsonElement answer)
    {
        if (answer.ValueKind != JsonValueKind.Object || !answer.TryGetProperty("trial", out var t) || t.ValueKind != JsonValueKind.Object)
            return null;
        // Underscores are dropped and case ignored. An unparsed or missing kind becomes None.
        var kind = Enum.TryParse<LanvabexTrialKind>(StringOf(t, "kind")?.Replace("_", ""), true, out var parsed)
            ? parsed
            : LanvabexTrialKind.None;
        return new TrialStatus(t.TryGetProperty("active", out var a) && a.ValueKind == JsonValueKind.True, kind,
            DateOf(t, "started_at"), DateOf(t, "expires_at"))
        {
            ExtensionAvailable = t.TryGetProperty("extension_available", out var x) && x.ValueKind == JsonValueKind.True,
        };
    }

    private static string? StringOf(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    private static DateTimeOffset? DateOf(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            && v.TryGetDateTimeOffset(out var at)
            ? at
            : null;

    /// <summary>The service's lowest wanted library version, seen on an answer.</summary>
    private void OnMinLibVersion(string minVersion, DateTimeOffset? sunset)
    {
        // Both versions must parse, and only a strictly lower version counts. The exchange lets
        // the notice fire once per manager.
        if (Version.TryParse(minVersion, out var min) && Version.TryParse(config.LibVersion, out var mine) && mine < min
            && Interlocked.Exchange(ref deprecationNoticed, 1) == 0)
            DeprecationNoticeReceived?.Invoke(this, new LibVersionPolicy(minVersion, sunset));
    }
}
