using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Diskaroo.Services;

/// <summary>
/// The RevenueCat entitlement memo for the signed-in account: after log-in and on each refresh it
/// reads the subscriber's active entitlements and reports them to analytics. Ownership decisions
/// never come from here (they come from the account service); while the RevenueCat key is the
/// placeholder every call is a no-op.
/// </summary>
public sealed class EntitlementService
{
    private const string DefaultApiUrl = "https://api.revenuecat.com/v1";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly AnalyticsService _analytics;
    private readonly string _apiUrl;
    private string? _appUserId;

    public EntitlementService(AnalyticsService analytics)
    {
        _analytics = analytics;
        _apiUrl = (Environment.GetEnvironmentVariable("DISKAROO_REVENUECAT_URL") is { Length: > 0 } url ? url : DefaultApiUrl).TrimEnd('/');
    }

    public bool IsKeyConfigured =>
        !string.IsNullOrWhiteSpace(Constants.RevenueCat.ApiKey) && !Constants.RevenueCat.ApiKey.StartsWith("YOUR_", StringComparison.Ordinal);

    public async Task LogInAsync(string taldaToId)
    {
        _appUserId = taldaToId;
        try { await RefreshAsync().ConfigureAwait(false); }
        catch (Exception ex) { DiagnosticLogBuffer.Shared.Warn("entitlement", "login refresh failed", ex); }
    }

    public Task LogOutAsync()
    {
        _appUserId = null;
        return Task.CompletedTask;
    }

    /// <summary>Throws when the read fails, after reporting the failure.</summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        if (!IsKeyConfigured || _appUserId is not { } user) return;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{_apiUrl}/subscribers/{Uri.EscapeDataString(user)}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Constants.RevenueCat.ApiKey);
            using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            var active = new List<string>();
            if (doc.RootElement.TryGetProperty("subscriber", out var sub) && sub.TryGetProperty("entitlements", out var ents))
            {
                foreach (var e in ents.EnumerateObject())
                {
                    // A null expiry is a lifetime entitlement.
                    var expires = e.Value.TryGetProperty("expires_date", out var x) && x.ValueKind == JsonValueKind.String
                        ? DateTime.Parse(x.GetString()!, null, System.Globalization.DateTimeStyles.RoundtripKind)
                        : (DateTime?)null;
                    if (expires is null || expires > DateTime.UtcNow) active.Add(e.Name);
                }
            }
            _analytics.Track("entitlement_refreshed", new Dictionary<string, object?>
            {
                ["pro"] = active.Any(a => Constants.RevenueCat.ProEntitlementIds.Contains(a)),
                ["entitlement_count"] = active.Count,
            });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _analytics.Track("entitlement_failed", new Dictionary<string, object?> { ["error"] = ex.GetType().Name });
            throw;
        }
    }
}
