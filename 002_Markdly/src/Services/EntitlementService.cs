using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Markdly.Utilities;

namespace Markdly.Services;

/// <summary>
/// The RevenueCat entitlement memo for the signed-in account: after log-in and on each refresh it
/// reads the subscriber's active entitlements, reports them to analytics and says when they
/// changed. Access decisions never come from here (they come from the account service); while
/// the key is the placeholder every call is a no-op.
/// </summary>
public sealed class EntitlementService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private static string ApiUrl => (Environment.GetEnvironmentVariable("MARKDLY_REVENUECAT_URL") is { Length: > 0 } url
        ? url : "https://api.revenuecat.com/v1").TrimEnd('/');

    private readonly AnalyticsService _analytics;
    private string? _appUserId;
    private IReadOnlyList<string> _active = [];

    public EntitlementService(AnalyticsService analytics)
    {
        _analytics = analytics;
    }

    /// <summary>Raised after a read whose active entitlements differ from the last one.</summary>
    public event Action? EntitlementChanged;

    /// <summary>Raised with the failing stage ("login" or "refresh") when a read fails.</summary>
    public event Action<string>? RefreshFailed;

    public bool IsKeyConfigured =>
        !string.IsNullOrWhiteSpace(Constants.RevenueCatApiKey) && !Constants.RevenueCatApiKey.StartsWith("YOUR_", StringComparison.Ordinal);

    public async Task LogInAsync(string? taldaToId, CancellationToken ct = default)
    {
        _appUserId = string.IsNullOrWhiteSpace(taldaToId) ? null : taldaToId;
        try { await ReadAsync("login", ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            DiagnosticLogBuffer.Shared.Warn("entitlement", "login refresh failed", ex);
        }
    }

    public Task LogOutAsync(CancellationToken ct = default)
    {
        _appUserId = null;
        if (_active.Count > 0)
        {
            _active = [];
            EntitlementChanged?.Invoke();
        }
        return Task.CompletedTask;
    }

    /// <summary>Throws when the read fails, after reporting the failure.</summary>
    public Task RefreshAsync(CancellationToken ct = default) => ReadAsync("refresh", ct);

    private async Task ReadAsync(string stage, CancellationToken ct)
    {
        if (!IsKeyConfigured || _appUserId is not { } user) return;
        try
        {
            var active = await ReadActiveAsync(user, ct).ConfigureAwait(false);
            _analytics.Track("entitlement_refreshed", new Dictionary<string, object>
            {
                ["pro"] = active.Contains(Constants.ProEntitlement) || active.Contains(Constants.BundleEntitlement),
                ["entitlement_count"] = active.Count,
            });
            var changed = !active.SequenceEqual(_active);
            _active = active;
            if (changed) EntitlementChanged?.Invoke();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _analytics.Track("entitlement_failed", new Dictionary<string, object> { ["stage"] = stage, ["error"] = ex.GetType().Name });
            RefreshFailed?.Invoke(stage);
            throw;
        }
    }

    /// <summary>The subscriber's active entitlements, read from RevenueCat; throws when the read fails.</summary>
    internal static async Task<List<string>> ReadActiveAsync(string appUserId, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{ApiUrl}/subscribers/{Uri.EscapeDataString(appUserId)}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Constants.RevenueCatApiKey);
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
        return active;
    }
}
