namespace TaldaTo.Offer;

/// <summary>The cards each money screen shows: the offers page, the trial nudge and the final wall.</summary>
public sealed record OfferCardSet(
    IReadOnlyList<ResolvedOfferCard> Offers,
    IReadOnlyList<ResolvedOfferCard> Nudge,
    IReadOnlyList<ResolvedOfferCard> Final)
{
    /// <summary>The card a copy row was made from (same card id and slot), on whichever screen it stands.</summary>
    public ResolvedOfferCard? CardFor(OfferSlotCopy copy)
    {
        ArgumentNullException.ThrowIfNull(copy);
        return Offers.Concat(Nudge).Concat(Final).FirstOrDefault(c => c.Id == copy.CardId && c.Slot == copy.Slot);
    }

    public static IReadOnlyList<OfferSlotCopy> Copies(IReadOnlyList<ResolvedOfferCard> cards)
        => cards.Select(c => c.Copy).ToList();
}
