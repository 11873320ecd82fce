/*
 * Wraps a TaldaToManager and an ILanvabexStorage secret store into one app-facing account service.
 * It covers install identity, session restore, sign-in and sign-out, ownership checks, checkout
 * and onboarding flags. CreateAsync is the only way to build it: it opens file storage and the
 * manager, seeds and loads the install id, then runs a first session restore whose outcome is kept
 * in LastRestoreResult. Most members first check IsSignedIn or IsSignedInOrOffline and turn
 * exceptions into neutral values or result objects instead of throwing. Failures go to diagnostic
 * logs with a failure class, while ToCustomerSafeMessage picks the sentence shown to users.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using TaldaTo;
using TaldaTo.Onboarding;
using Diskaroo.Onboarding;
using TalviDex;

namespace Diskaroo.Services;

/// <summary>
/// Besides the last restore outcome, the only state is the manager and the storage, and callers can
/// reach both through Manager and SecretStore.
/// </summary>
public sealed class TaldaToService : IAsyncDisposable
{
    /// <summary>
    /// Used both to locate the on-disk storage and to build the production config.
    /// </summary>
    private const string AppSlug = "diskaroo";

    public const string TaldaToLibVersion = "0.10.3";

    /// <summary>
    /// Secret key that GetBasAsync reads as UTF-8 text; nothing in this class writes it.
    /// </summary>
    public const string BasKey = "bas.v1";

    private readonly TaldaToManager manager;
    private readonly ILanvabexStorage     storage;

    /// <summary>
    /// Private so instances come only from CreateAsync, which runs install-id setup and the first
    /// restore before handing one out.
    /// </summary>
    private TaldaToService(TaldaToManager manager, ILanvabexStorage storage)
    {
        this.manager = manager;
        this.storage = storage;
    }

    public static async Task<TaldaToService> CreateAsync(
        string? analyticsDeviceId,
        CancellationToken ct = default)
    {
        var storage = LinuxFileStorage.ForAppSlug(AppSlug);
        var config = LanvabexConfig.Production(AppSlug, Constants.Version, TaldaToLibVersion);
        // The manager is built over the same storage instance the service keeps, so secrets
        // written below are visible to it.
        var manager = await TaldaToManager
            .CreateAsync(config, storage, cancellationToken: ct)
            .ConfigureAwait(false);

        // Seed install_id.v1 from our legacy analytics_device_id
        // BEFORE LanvabexInstallMetrics.GetOrCreateInstallIdAsync can mint a new one.
        // No-op if install_id.v1 already exists or the legacy value
        // is missing.
        var existing = await storage.GetSecretAsync("install_id.v1", ct).ConfigureAwait(false);
        // The pattern matches both a null and an empty secret. Seeding therefore happens only when
        // no install id bytes exist and the legacy id has non-whitespace text.
        if (existing is not { Length: > 0 }
            && !string.IsNullOrWhiteSpace(analyticsDeviceId))
        {
            await storage.SetSecretAsync(
                "install_id.v1",
                Encoding.UTF8.GetBytes(analyticsDeviceId),
                ct).ConfigureAwait(false);
        }

        // Runs after the seeding step so it reads a seeded legacy id rather than creating a fresh
        // one; the result is stored on the manager.
        manager.InstallId = await LanvabexInstallMetrics
            .GetOrCreateInstallIdAsync(storage, ct)
            .ConfigureAwait(false);

        var service = new TaldaToService(manager, storage);
        // Restore runs before the instance is returned, so LastRestoreResult is already set, or
        // null on failure, when callers first see it. A cancellation here propagates out of
        // CreateAsync because RestoreAsync does not catch it.
        await service.RestoreAsync(ct).ConfigureAwait(false);
        return service;
    }

    /// <summary>
    /// Stricter than IsSignedInOrOffline: it needs both the SignedIn state and a loaded account,
    /// and it gates account listing, checkout and the portal lookup.
    /// </summary>
    public bool IsSignedIn =>
        manager.CurrentState == TaldaToManager.State.SignedIn
        && manager.Account is not null;

    public bool IsSignedInOrOffline => manager.IsSignedInOrOffline;

    public string? InstallId => manager.InstallId;

    public string? SignedInEmail => manager.Account?.Email;

    public string? TaldaToId => manager.Account?.TaldaToId;

    public TaldaToManager Manager => manager;

    public ILanvabexStorage SecretStore => storage;

    public LanvabexJourney Journey => manager.Journey;

    public AccessState AccessState => manager.AccessState;

    /// <summary>
    /// Reads the manager's current access state without a fetch; RefreshOwnershipAsync is the
    /// fetching variant.
    /// </summary>
    public bool IsOwned => DiskarooAccess.Owns(manager.AccessState);

    public Task<AccessState> GetAccessStateAsync(
        LanvabexEntitlementReadKind kind = LanvabexEntitlementReadKind.Auto,
        CancellationToken ct = default)
        => manager.GetAccessStateAsync(kind, ct);

    /// <summary>
    /// Returns false without any request when neither signed in nor offline. Otherwise it defaults
    /// to an authoritative read, unlike GetAccessStateAsync, which defaults to Auto.
    /// </summary>
    public async Task<bool> RefreshOwnershipAsync(
        LanvabexEntitlementReadKind kind = LanvabexEntitlementReadKind.AuthoritativeRead,
        CancellationToken ct = default)
    {
        if (!IsSignedInOrOffline)
        {
            return false;
        }

        var state = await manager.GetAccessStateAsync(kind, ct).ConfigureAwait(false);
        return DiskarooAccess.Owns(state);
    }

    /// <summary>
    /// Clears the journey's claim-once record first, then overwrites the persisted onboarding state
    /// with OnboardingState.Empty.
    /// </summary>
    public async Task ResetOnboardingStateAsync(CancellationToken ct = default)
    {
        await manager.Journey.ResetClaimOnceAsync(storage, ct).ConfigureAwait(false);
        var stateStore = new LanvabexOnboardingStateStore(storage);
        await stateStore.SaveAsync(OnboardingState.Empty, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns true only when it actually wrote flags. It returns false for a fresh install, when
    /// both flags were already set, or when loading or saving threw, which is logged as a warning.
    /// </summary>
    public async Task<bool> MigrateExistingInstallIfNeededAsync(
        bool installHasLaunchedBefore,
        CancellationToken ct = default)
    {
        if (!installHasLaunchedBefore)
        {
            return false;
        }

        try
        {
            var stateStore = new LanvabexOnboardingStateStore(storage);
            var state = await stateStore.LoadAsync(ct).ConfigureAwait(false);
            if (state.FirstRunCompleted && state.OnboardingCompleted)
            {
                return false;
            }

            // The with-expression keeps every other field of the loaded state and only forces both
            // completion flags to true.
            await stateStore.SaveAsync(state with
            {
                FirstRunCompleted = true,
                OnboardingCompleted = true,
            }, ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("onboarding", "existing-install migration failed", ex);
            return false;
        }
    }

    public Task<bool> TryMarkFirstOpenAsync(CancellationToken ct = default)
        => LanvabexInstallMetrics.TryMarkFirstOpenAsync(storage, ct);

    /// <summary>
    /// Yields null when neither signed in nor offline, when the secret is missing or empty, when it
    /// decodes to whitespace, or on any storage exception; otherwise it returns the decoded text.
    /// </summary>
    public async Task<string?> GetBasAsync(CancellationToken ct = default)
    {
        if (!IsSignedInOrOffline)
        {
            return null;
        }
        try
        {
            var bytes = await storage.GetSecretAsync(BasKey, ct).ConfigureAwait(false);
            if (bytes is not { Length: > 0 })
            {
                return null;
            }

            var emailToken = Encoding.UTF8.GetString(bytes);
            return string.IsNullOrWhiteSpace(emailToken) ? null : emailToken;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Signed-out callers, and any failure while fetching, get the shared Empty snapshot.
    /// </summary>
    public async Task<AccountAppsSnapshot> GetAccountAppsAsync(CancellationToken ct = default)
    {
        if (!IsSignedIn)
        {
            return AccountAppsSnapshot.Empty;
        }

        try
        {
            var entitlements = await manager.GetAccountEntitlementsAsync(ct).ConfigureAwait(false);
            // A null app list becomes empty, and a null display name falls back to the slug. For
            // example, AppSlug "x", DisplayName null and Active true give the row ("x", "x",
            // true).
            var rows = (entitlements.Apps ?? [])
                .Select(a => new AccountAppRow(
                    Slug: a.AppSlug,
                    DisplayName: a.DisplayName ?? a.AppSlug,
                    Owned: a.Active))
                .ToList();
            // Bundle ownership needs an exact, case-sensitive match on one entitlement key; a null
            // entitlement list counts as not owned.
            var ownsBundle = entitlements.ActiveEntitlements?
                .Any(k => string.Equals(k, "lanvabex_premium", StringComparison.Ordinal))
                ?? false;
            return new AccountAppsSnapshot(rows, ownsBundle);
        }
        catch
        {
            return AccountAppsSnapshot.Empty;
        }
    }

    /// <summary>
    /// Providers outside the three mapped cases yield null, which the manager receives as no hint.
    /// </summary>
    public static TaldaTo.OAuthClient.ProviderHint? MapProvider(AuthProvider provider) => provider switch
    {
        AuthProvider.Apple => TaldaTo.OAuthClient.ProviderHint.Apple,
        AuthProvider.Google => TaldaTo.OAuthClient.ProviderHint.Google,
        AuthProvider.Email => TaldaTo.OAuthClient.ProviderHint.Email,
        _ => null,
    };

    public async Task<AuthResult> SignInAsync(AuthProvider provider, CancellationToken ct = default)
    {
        // The start time is captured before the call, so every failure log reports elapsed
        // milliseconds for the whole attempt.
        var startedAt = DateTimeOffset.UtcNow;
        long ElapsedMs() => (long)(DateTimeOffset.UtcNow - startedAt).TotalMilliseconds;
        // The lower-cased enum name serves only as the provider label in failure logs.
        var providerHint = provider.ToString().ToLowerInvariant();

        try
        {
            // The catch order matters. LanvabexApiException is matched first so server replies keep
            // their status code. OperationCanceledException comes next so a cancel is never
            // reported as a network or generic failure. Transport failures are matched before the
            // catch-all.
            var account = await manager.SignInAsync(ct, MapProvider(provider)).ConfigureAwait(false);
            return AuthResult.Success(account.TaldaToId, account.Email);
        }
        catch (LanvabexApiException bex) when (!IsTransportFailure(bex))
        {
            DiagnosticFailureLog.LogAuthFailure(
                class_: bex.StatusCode == 408 ? "loopback_timeout" : "api_exception",
                httpStatus: bex.StatusCode,
                serverError: bex.ServerError,
                message: bex.Message,
                exceptionType: bex.GetType().FullName,
                flow: "sign_in",
                provider: providerHint,
                elapsedMs: ElapsedMs());
            // Maps in sign-in mode, so a bare 401 reads as a declined sign-in rather than a
            // session refresh.
            return AuthResult.Fail(ToCustomerSafeMessage(bex.StatusCode, bex.ServerError, isCheckout: false));
        }
        catch (OperationCanceledException oce)
        {
            DiagnosticFailureLog.LogAuthFailure(
                class_: "cancelled",
                httpStatus: null,
                serverError: null,
                message: null,
                exceptionType: oce.GetType().FullName,
                flow: "sign_in",
                provider: providerHint,
                elapsedMs: ElapsedMs());
            // Cancelled results carry no error message.
            return AuthResult.Cancelled();
        }
        catch (Exception ex) when (IsTransportFailure(ex))
        {
            DiagnosticFailureLog.LogAuthFailure(
                class_: "network",
                httpStatus: null,
                serverError: null,
                message: ex.Message,
                exceptionType: ex.GetType().FullName,
                flow: "sign_in",
                provider: providerHint,
                elapsedMs: ElapsedMs());
            return AuthResult.TransportFail("Can't reach Lanvabex. Check your connection and try again.");
        }
        catch (Exception ex)
        {
            DiagnosticFailureLog.LogAuthFailure(
                class_: "exception",
                httpStatus: null,
                serverError: null,
                message: ex.Message,
                exceptionType: ex.GetType().FullName,
                flow: "sign_in",
                provider: providerHint,
                elapsedMs: ElapsedMs());
            return AuthResult.Fail("Sign-in didn't complete. Please try again.");
        }
    }

    // Transport-layer failures on the account origin are unreachable-server,
    // not credential rejection.
    private static bool IsTransportFailure(Exception ex)
        => ex is HttpRequestException or SocketException or IOException
            || ex.InnerException is HttpRequestException or SocketException or IOException;

    public async Task SignOutAsync(CancellationToken ct = default)
    {
        try
        {
            // Any exception from sign-out is swallowed, so callers cannot tell whether it
            // succeeded.
            await manager.SignOutAsync(ct).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    public async Task<CheckoutResult> StartCheckoutAsync(string priceLookupKey, CancellationToken ct = default)
    {
        // Checkout needs the full SignedIn state with an account; an offline session is refused
        // here.
        if (!IsSignedIn)
        {
            return CheckoutResult.Fail("Please sign in first.");
        }

        try
        {
            // The lookup key is passed straight through as the plan name, with a fixed return
            // address.
            var plan = new PaddlePlan
            {
                Plan = priceLookupKey,
                ReturnUrl = new Uri("https://vendor.example/diskaroo"),
            };
            var checkoutUrl = await manager.OpenCheckoutAsync(plan, ct).ConfigureAwait(false);
            // A blank URL from the manager is logged as a session-creation failure. A URL the
            // launcher cannot open gets its own open_url class.
            if (!string.IsNullOrWhiteSpace(checkoutUrl))
            {
                if (PlatformLauncher.OpenUrl(checkoutUrl))
                {
                    return CheckoutResult.Opened();
                }

                DiagnosticFailureLog.LogCheckoutFailure(
                    failureClass: "open_url",
                    httpStatus: null,
                    serverError: null,
                    exceptionType: null,
                    endpoint: "https://identity.vendor.example/api/checkout/sessions",
                    elapsedMs: null);
                return CheckoutResult.Fail("Couldn't open your browser. Please try again.");
            }

            DiagnosticFailureLog.LogCheckoutFailure(
                failureClass: "session_create",
                httpStatus: null,
                serverError: null,
                exceptionType: null,
                endpoint: "https://identity.vendor.example/api/checkout/sessions",
                elapsedMs: null);
            return CheckoutResult.Fail("Checkout is unavailable right now. Please try again.");
        }
        catch (OperationCanceledException)
        {
            return CheckoutResult.Cancelled();
        }
        catch (LanvabexApiException bex)
        {
            DiagnosticFailureLog.LogCheckoutFailure(
                failureClass: "session_create",
                httpStatus: bex.StatusCode,
                serverError: bex.ServerError,
                exceptionType: bex.GetType().FullName,
                endpoint: "https://identity.vendor.example/api/checkout/sessions",
                elapsedMs: null);
            return CheckoutResult.Fail(ToCustomerSafeMessage(bex.StatusCode, bex.ServerError, isCheckout: true));
        }
        catch (Exception ex)
        {
            DiagnosticFailureLog.LogCheckoutFailure(
                failureClass: "session_create",
                httpStatus: null,
                serverError: null,
                exceptionType: ex.GetType().FullName,
                endpoint: "https://identity.vendor.example/api/checkout/sessions",
                elapsedMs: null);
            return CheckoutResult.Fail("Checkout is unavailable right now. Please try again.");
        }
    }

    /// <summary>
    /// Opens the server-provided portal URL when signed in and that URL is non-blank. Otherwise,
    /// including on any exception, it opens a fixed account page.
    /// </summary>
    public async Task OpenManageSubscriptionAsync(CancellationToken ct = default)
    {
        string? url = null;
        if (IsSignedIn)
        {
            try
            {
                var serverUrl = await manager.GetSubscriptionPortalUrlAsync(ct).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(serverUrl))
                {
                    url = serverUrl;
                }
            }
            catch
            {
            }
        }

        PlatformLauncher.OpenUrl(url ?? "https://vendor.example/account");
    }

    /// <summary>The most recent restore outcome, or <c>null</c> before the first
    /// restore has run or when it failed.</summary>
    public RestoreResult? LastRestoreResult { get; private set; }

    /// <summary>True when the last restore produced neither a usable session nor a
    /// sign-in requirement.</summary>
    public bool RestoreIsOnHold => LastRestoreResult is { } r && !r.IsUsableSession && !r.RequiresSignIn;

    /// <summary>Re-run session restore.</summary>
    public Task RetryRestoreAsync(CancellationToken ct = default) => RestoreAsync(ct);

    /// <summary>
    /// Cancellation escapes to the caller and leaves the previous LastRestoreResult untouched. Any
    /// other failure is logged and clears it to null, which also makes RestoreIsOnHold false.
    /// </summary>
    private async Task RestoreAsync(CancellationToken ct)
    {
        try
        {
            var result = await manager.RestoreWithResultAsync(ct).ConfigureAwait(false);
            // Stash the outcome; the caller reads LastRestoreResult after Restore.
            LastRestoreResult = result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            DiagnosticLogBuffer.Shared.Warn("auth", "restore_failed: " + ex.GetType().Name, ex);
            LastRestoreResult = null;
        }
    }

    /// <summary>Maps an HTTP status + optional <c>error</c> code from the
    /// Taldato server to a friendly, customer-safe sentence.
    /// The override table wins over any status-derived copy when both are
    /// present.</summary>
    internal static string ToCustomerSafeMessage(
        int statusCode, string? serverError, bool isCheckout)
    {
        // 1. Strict overrides: a known server error code wins outright.
        switch (serverError)
        {
            // A null or unknown error code matches no case and falls through to the status mapping
            // below.
            case "checkout_unavailable":
            case "paddle_unavailable":
                return "Purchases are temporarily unavailable. Please try again in a bit.";
            case "rate_limit_unavailable":
                return "We're briefly unavailable. Please try again in a moment.";
            case "verified_email_required":
                return "Please verify your email, then try again.";
            case "missing_bearer_token":
            case "missing_dpop_proof":
            case "invalid_dpop_proof":
            case "invalid_app_session_token":
            case "app_session_app_mismatch":
                return "Your session needs a refresh. Please sign out, sign back in, and try again.";
            // For example, status 500 with error "too_many_requests" returns the too-many-attempts
            // text, not the generic sentence.
            case "too_many_requests":
                return "Too many attempts. Please wait a moment and try again.";
        }

        // Reached only when no override matched. For example, 403 with a null error gives the
        // email-verification text for sign-in but the purchases-unavailable text for checkout; any
        // unlisted status gets the generic sentence.
        return statusCode switch
        {
            408 => "That took too long. Please try again.",
            429 => "Too many attempts. Please wait a moment and try again.",
            401 => isCheckout
                ? "Your session needs a refresh. Please sign out, sign back in, and try again."
                : "Sign-in was declined. Please try again.",
            403 => isCheckout
                ? "Purchases are temporarily unavailable. Please try again in a bit."
                : "Please verify your email, then try again.",
            _ => isCheckout
                ? "Checkout is unavailable right now. Please try again."
                : "Something went wrong. Please try again.",
        };
    }

    /// <summary>
    /// Disposes only the manager; the storage is not disposed here.
    /// </summary>
    public ValueTask DisposeAsync() => manager.DisposeAsync();
}

/// <summary>
/// Carries an entry's path, name, directory flag and size in bytes alongside its FileNode.
/// </summary>
public sealed record CollectorItem(string Path, string Name, bool IsDirectory, long SizeBytes, Diskaroo.Models.FileNode Node);

public sealed record AccountAppRow(string Slug, string DisplayName, bool Owned);

public sealed record AccountAppsSnapshot(IReadOnlyList<AccountAppRow> Apps, bool OwnsBundle)
{
    /// <summary>
    /// Empty is one shared instance with no apps and OwnsBundle false.
    /// </summary>
    public static AccountAppsSnapshot Empty { get; } = new([], OwnsBundle: false);
}

/// <summary>
/// Private init setters mean instances come only from the three factories, and each factory sets
/// exactly one of DidOpen, WasCancelled or ErrorMessage.
/// </summary>
public sealed class CheckoutResult
{
    public bool DidOpen { get; private init; }

    public bool WasCancelled { get; private init; }

    public string? ErrorMessage { get; private init; }

    public static CheckoutResult Opened() => new() { DidOpen = true };

    public static CheckoutResult Cancelled() => new() { WasCancelled = true };

    public static CheckoutResult Fail(string message) => new() { ErrorMessage = message };
}

/// <summary>
/// The four factories give success with ids, a failure message, a transport failure with a message,
/// or a cancellation with no message.
/// </summary>
public sealed class AuthResult
{
    public bool Succeeded { get; private init; }

    public bool WasCancelled { get; private init; }

    /// <summary>True when sign-in failed on the transport layer — the account
    /// server couldn't be reached. Default-false on every non-transport
    /// failure path.</summary>
    public bool IsTransportFailure { get; private init; }

    public string? TaldaToId { get; private init; }

    public string? Email { get; private init; }

    public string? ErrorMessage { get; private init; }

    /// <summary>
    /// The baId argument is stored as TaldaToId, and email may be null.
    /// </summary>
    public static AuthResult Success(string baId, string? email) => new()
    {
        Succeeded = true,
        TaldaToId = baId,
        Email = email,
    };

    public static AuthResult Fail(string message) => new()
    {
        Succeeded = false,
        ErrorMessage = message,
    };

    public static AuthResult TransportFail(string message) => new()
    {
        Succeeded = false,
        IsTransportFailure = true,
        ErrorMessage = message,
    };

    public static AuthResult Cancelled() => new()
    {
        Succeeded = false,
        WasCancelled = true,
    };
}
