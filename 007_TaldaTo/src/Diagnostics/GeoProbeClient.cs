using System.Text.Json;

namespace TaldaTo.Diagnostics;

/// <summary>Asks the account service where this machine is (GET /api/geo), to pick the error-report default.</summary>
public sealed class GeoProbeClient(HttpClient? http = null)
{
    public async Task<GeoResult> ProbeAsync(CancellationToken ct = default)
    {
        var client = http ?? ErrorFirehoseClient.DefaultHttp;
        var uri = new Uri(LanvabexConfig.ServerBase(LanvabexConfig.ProductionHost), "/api/geo");
        using var document = JsonDocument.Parse(await client.GetStringAsync(uri, ct).ConfigureAwait(false));
        var root = document.RootElement;
        return new GeoResult(
            root.TryGetProperty("country", out var country) ? country.GetString() ?? "" : "",
            root.TryGetProperty("eu", out var eu) && eu.ValueKind == JsonValueKind.True);
    }
}
