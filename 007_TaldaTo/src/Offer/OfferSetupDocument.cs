namespace TaldaTo.Offer;

/// <summary>
/// An offer setup from the service (GET /api/offers/setup): its id; whether it is pinned to this install; copy that
/// replaces the built-in text, keyed "&lt;screen&gt;.&lt;field&gt;" (e.g. "chooser.headline", "chip.label",
/// "card.GSO.title"); price lines and store products by slot wire value; whether the chooser opens the offers
/// directly; and the nudge's cadence in hours.
/// </summary>
public sealed record OfferSetupDocument(string Id)
{
    public bool Pinned { get; init; }

    public IReadOnlyDictionary<string, string>? Copy { get; init; }

    public IReadOnlyDictionary<string, string>? Prices { get; init; }

    public IReadOnlyDictionary<string, string>? StoreIds { get; init; }

    public bool OffersDirectly { get; init; }

    public double? NudgeFirstAfterHours { get; init; }

    public double? NudgeEveryHours { get; init; }
}
