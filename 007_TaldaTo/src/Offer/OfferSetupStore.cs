namespace TaldaTo.Offer;

/// <summary>
/// The account's offer setup as the service last gave it, and the money screens resolved from it. Nothing is asked
/// of the service until the app turns <see cref="Enabled"/> on; a pinned setup is kept and not asked for again.
/// Any failure to read a setup leaves the last one (or the built-in screens) in place.
/// </summary>
public sealed class OfferSetupStore
{
    private readonly Func<CancellationToken, Task<OfferSetupDocument?>> fetch;
    private readonly Func<Onboarding.LanvabexJourney?> journey;

    internal OfferSetupStore(Func<CancellationToken, Task<OfferSetupDocument?>> fetch, Func<Onboarding.LanvabexJourney?> journey)
    {
        this.fetch = fetch;
        this.journey = journey;
    }

    public bool Enabled { get; set; }

    public OfferSetupDocument? Latest { get; private set; }

    /// <summary>The latest setup is pinned to this install: the screens stay as they are.</summary>
    public bool IsPinned => Latest?.Pinned == true;

    public ResolvedOfferScreens ScreensNow(OfferScreensBuiltin builtin)
        => OfferScreens.Resolve(builtin, Enabled ? Latest : null, journey());

    public async Task<ResolvedOfferScreens> ScreensAsync(OfferScreensBuiltin builtin, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(builtin);
        if (Enabled && builtin.OfferSetupsOnDesktop && !IsPinned)
        {
            try { Latest = await fetch(ct).ConfigureAwait(false) ?? Latest; }
            catch (Exception e) when (e is LanvabexApiException or InvalidOperationException or System.Text.Json.JsonException) { }
        }
        return ScreensNow(builtin);
    }
}
