using System.Net.Http.Headers;
using System.Text.Json;

namespace Stickily.Services;

/// <summary>
/// The paywall's two sources: the account service's entitlement (through the license service)
/// and the RevenueCat subscriber the signed-in account maps to. The RevenueCat side is active only
/// while its <c>pro</c> entitlement has no expiry or expires in the future.
/// </summary>
public sealed class RevenueCatPaywallProvider : IPaywallProvider
{
    private const string PublicApiKey = "rc_public_api_key";
    private const string EntitlementId = "pro";

    private readonly LicenseService _license;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly string _baseUrl = (Environment.GetEnvironmentVariable("STICKILY_REVENUECAT_URL") is { Length: > 0 } url
        ? url : "https://api.revenuecat.com").TrimEnd('/');
    private string? _appUserId;
    private bool _revenueCatActive;

    public RevenueCatPaywallProvider(LicenseService license)
    {
        _license = license;
        _license.EntitlementChanged += OnEntitlementChanged;
    }

    public event Action? Changed;

    /// <summary>
    /// Either source is enough for Pro.
    /// </summary>
    public bool IsProActive => _license.IsPro || _revenueCatActive;

    public DateTimeOffset? LastFetchedAt { get; private set; }

    /// <summary>Follows the signed-in account: a new account is looked up, signing out forgets the subscriber.</summary>
    public async Task SyncIdentityAsync(CancellationToken ct = default)
    {
        // The id is null when signed out or when the account has no id.
        var id = _license.IsAuthenticated && !string.IsNullOrEmpty(_license.TaldaToId) ? _license.TaldaToId : null;
        // The lookup is skipped only for an unchanged id after a successful fetch; LastFetchedAt
        // is set only on success, so a failed first lookup is retried.
        if (id == _appUserId && LastFetchedAt is not null) return;
        _appUserId = id;
        if (id is null)
        {
            // Signing out clears the RevenueCat side at once.
            SetActive(false);
            return;
        }
        await FetchSubscriberAsync(ct).ConfigureAwait(false);
    }

    public async Task<bool> RefreshBothSourcesAsync(CancellationToken ct = default)
    {
        var ok = true;
        if (_license.IsAuthenticated)
        {
            try
            {
                await _license.ValidateAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                DiagnosticFailureLog.Persist("paywall_refresh_account", ex);
                ok = false;
            }
        }
        await SyncIdentityAsync(ct).ConfigureAwait(false);
        // True only when account validation succeeded or did not run, and, for a signed-in id, the
        // subscriber lookup succeeded.
        return ok && (_appUserId is null || await FetchSubscriberAsync(ct).ConfigureAwait(false));
    }

    private async Task<bool> FetchSubscriberAsync(CancellationToken ct)
    {
        if (_appUserId is not { } id) return false;
        try
        {
            // The id is escaped because it is used as a URL path segment.
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{_baseUrl}/v1/subscribers/{Uri.EscapeDataString(id)}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", PublicApiKey);
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // No subscriber record is not an entitlement.
                SetActive(false);
                return false;
            }
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            SetActive(IsEntitled(doc.RootElement));
            LastFetchedAt = DateTimeOffset.UtcNow;
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            DiagnosticLogBuffer.Shared.Add("info", "paywall", "RevenueCat subscriber lookup failed.", ex);
            SetActive(false);
            return false;
        }
    }

    private static bool IsEntitled(JsonElement root)
    {
        if (!root.TryGetProperty("subscriber", out var subscriber)
            || !subscriber.TryGetProperty("entitlements", out var entitlements)
            || !entitlements.TryGetProperty(EntitlementId, out var pro))
        {
            return false;
        }
        // A missing or null expiry means a non-expiring entitlement; otherwise the date must parse
        // and lie in the future.
        if (!pro.TryGetProperty("expires_date", out var expires) || expires.ValueKind == JsonValueKind.Null) return true;
        return expires.ValueKind == JsonValueKind.String
            && DateTimeOffset.TryParse(expires.GetString(), out var until)
            && until > DateTimeOffset.UtcNow;
    }

    private void SetActive(bool active)
    {
        // Changed is raised only when the state flips.
        var changed = _revenueCatActive != active;
        _revenueCatActive = active;
        if (changed) Changed?.Invoke();
    }

    /// <summary>
    /// Forwarded so listeners of this provider also learn of account-side changes.
    /// </summary>
    private void OnEntitlementChanged() => Changed?.Invoke();

    public void Dispose()
    {
        _license.EntitlementChanged -= OnEntitlementChanged;
        _http.Dispose();
    }
}
