using System.Text.Json;
using TaldaTo.Offer;

namespace TaldaTo;

/// <summary>The offer setup behind the money screens, read from GET /api/offers/setup.</summary>
public sealed partial class TaldaToManager
{
    private OfferSetupStore? offerSetup;

    public OfferSetupStore OfferSetup
        => LazyInitializer.EnsureInitialized(ref offerSetup, () => new OfferSetupStore(ReadOfferSetupAsync, () => Journey));

    /// <summary>The app's pro entitlement, the one a purchase must activate.</summary>
    internal string ProLookupKey => config.AppSlug + "_pro";

    /// <summary>The setup for this app; null when the service has none for it (404) or answers with no id.</summary>
    private async Task<OfferSetupDocument?> ReadOfferSetupAsync(CancellationToken ct)
    {
        JsonElement answer;
        try
        {
            answer = await CallAsync(HttpMethod.Get, "/api/offers/setup?app=" + Uri.EscapeDataString(config.AppSlug), null, ct)
                .ConfigureAwait(false);
        }
        catch (LanvabexApiException e) when (e.StatusCode == 404)
        {
            return null;
        }
        return answer.ValueKind == JsonValueKind.Object && answer.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String
            ? answer.Deserialize<OfferSetupDocument>(LanvabexAuthClient.Json)
            : null;
    }
}
