using System.Text;
using TaldaTo.Internal;
using TaldaTo.Offer;

namespace TaldaTo.Onboarding;

/// <summary>The onboarding journey's events (welcome, login screen, trial chooser, nudge, app landed...), each with the
/// app, platform, version and device, handed to the sink (the manager sends them to the app-events endpoint).</summary>
public sealed class LanvabexJourney
{
    internal const string ClaimOnceKey = "journey_claims.v1";

    private readonly IJourneySink? sink;
    private readonly Dictionary<string, object> common;

    public LanvabexJourney(IJourneySink? sink, string app, string platform, string version, string minPeerVersion, string? device)
    {
        this.sink = sink;
        common = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["app"] = app,
            ["platform"] = platform,
            ["version"] = version,
            ["min_peer_version"] = minPeerVersion,
        };
        if (device is not null)
            common["device"] = device;
    }

    /// <summary>Which offer setup the money screens were drawn from (e.g. <c>offer_setup</c> → its id).</summary>
    public IReadOnlyDictionary<string, string?> OfferSetupContext { get; set; } = new Dictionary<string, string?>();

    public void Emit(string step, params (string Key, object? Value)[] props)
    {
        var all = new Dictionary<string, object>(common, StringComparer.Ordinal);
        foreach (var (key, value) in OfferSetupContext)
            if (value is not null)
                all[key] = value;
        foreach (var (key, value) in props)
            if (value is not null)
                all[key] = value;
        sink?.Capture(step, all);
    }

    public void EmitTrialChooserShown(bool giftOffered) => Emit("trial_chooser_shown", ("gift_offered", giftOffered));

    public void EmitLoginScreenShown() => Emit("login_screen_shown");

    public void EmitAppLanded(AccessState access) => Emit("app_landed", ("access", access.Kind.ToString()));

    public void EmitSlotViewed(ResolvedOfferCard card) => EmitSlot("slot_viewed", card);

    public void EmitSlotSelected(ResolvedOfferCard card) => EmitSlot("slot_selected", card);

    private void EmitSlot(string step, ResolvedOfferCard card)
    {
        ArgumentNullException.ThrowIfNull(card);
        Emit(step, ("slot", card.Slot.WireValue()), ("offer_slot", card.Slot.TelemetryValue()), ("card", card.Id),
            ("plan", card.Product.StoreId));
    }

    public void EmitTrialNudgeShown(TimeSpan trialAge, TimeSpan trialRemaining)
        => Emit("trial_nudge_shown", ("trial_age_s", (long)trialAge.TotalSeconds), ("trial_remaining_s", (long)trialRemaining.TotalSeconds));

    /// <summary>Claims a once-per-install event; false when it was claimed before or the claim cannot be stored.</summary>
    internal static async Task<bool> ClaimOnceAsync(ILanvabexStorage storage, string name, CancellationToken ct)
    {
        var lane = new StorageLane(storage, TaldaToManager.DefaultStorageTimeout);
        var read = await lane.ReadSecretAsync(ClaimOnceKey, ct).ConfigureAwait(false);
        if (read.Status is not (StorageReadStatus.Found or StorageReadStatus.Missing))
            return false;
        var claimed = read.Value is null ? [] : Encoding.UTF8.GetString(read.Value).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        return !claimed.Contains(name)
            && await lane.WriteSecretAsync(ClaimOnceKey, Encoding.UTF8.GetBytes(string.Join('\n', claimed.Append(name))), ct)
                .ConfigureAwait(false);
    }

    /// <summary>Forgets every once-per-install claim, so those events may be sent again.</summary>
    public Task ResetClaimOnceAsync(ILanvabexStorage storage, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(storage);
        return storage.RemoveSecretAsync(ClaimOnceKey, ct);
    }
}
