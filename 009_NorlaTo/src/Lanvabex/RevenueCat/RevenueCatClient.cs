using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Lanvabex.RevenueCat;

/// <summary>
/// A small client of RevenueCat's subscriber API: fetches the customer info for the logged-in
/// app user (GET /v1/subscribers/{id}) and raises <see cref="CustomerInfoUpdated"/> with it.
/// LANVABEX_REVENUECAT_URL points it at another server.
/// </summary>
public sealed class RevenueCatClient : IDisposable
{
    /// <summary>
    /// Comes from the app's configuration and goes out as the Bearer token on every request.
    /// </summary>
    private readonly string _publicKey;
    private readonly string _appSlug;
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    private readonly Uri _base;

    public RevenueCatClient(string publicKey, string appSlug, HttpClient? http)
    {
        _publicKey = publicKey;
        _appSlug = appSlug;
        _ownsHttp = http is null;
        // Only a client created here is disposed in Dispose; a client passed in stays with the
        // caller.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        // Read once, at construction. An empty variable counts as unset.
        _base = new Uri(Environment.GetEnvironmentVariable("LANVABEX_REVENUECAT_URL") is { Length: > 0 } url
            ? url : "https://api.revenuecat.com");
    }

    public event EventHandler<CustomerInfo>? CustomerInfoUpdated;

    public string? CurrentAppUserId { get; private set; }

    public CustomerInfo? LastCustomerInfo { get; private set; }

    /// <summary>The app's own Pro entitlement or the bundle that includes it, unexpired now.</summary>
    public bool HasActiveProEntitlement(CustomerInfo info) =>
        info.IsActive($"{_appSlug}_pro", DateTimeOffset.UtcNow) || info.IsActive("lanvabex_premium", DateTimeOffset.UtcNow);

    /// <summary>Switches to <paramref name="appUserId"/> and fetches its customer info.</summary>
    public async Task LogInAsync(string appUserId)
    {
        // Set before the request, so a LogIn or LogOut made while this one awaits makes its result
        // stale.
        CurrentAppUserId = appUserId;
        using var request = new HttpRequestMessage(HttpMethod.Get,
            new Uri(_base, "/v1/subscribers/" + Uri.EscapeDataString(appUserId)));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _publicKey);
        request.Headers.Add("X-Platform", "linux");
        using var response = await _http.SendAsync(request).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var info = Parse(appUserId, await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        // A newer login or a logout happened during the request: the stale result is dropped,
        // neither cached nor raised.
        if (CurrentAppUserId != appUserId) return;
        LastCustomerInfo = info;
        CustomerInfoUpdated?.Invoke(this, info);
    }

    /// <summary>Forgets the user; the cached info goes with them.</summary>
    public Task LogOutAsync()
    {
        CurrentAppUserId = null;
        LastCustomerInfo = null;
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        if (_ownsHttp) _http.Dispose();
    }

    internal static CustomerInfo Parse(string appUserId, string json)
    {
        var entitlements = new Dictionary<string, DateTimeOffset?>(StringComparer.Ordinal);
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.TryGetProperty("subscriber", out var subscriber)
            && subscriber.TryGetProperty("entitlements", out var list) && list.ValueKind == JsonValueKind.Object)
        {
            foreach (var e in list.EnumerateObject())
            {
                // A missing, non-string or unparsable expires_date becomes null. A time without an
                // offset is read as UTC.
                DateTimeOffset? expires = e.Value.TryGetProperty("expires_date", out var d) && d.ValueKind == JsonValueKind.String
                    && DateTimeOffset.TryParse(d.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
                    ? at : null;
                // If a name repeats in the JSON, the last entry wins.
                entitlements[e.Name] = expires;
            }
        }
        return new CustomerInfo(appUserId, entitlements);
    }
}
