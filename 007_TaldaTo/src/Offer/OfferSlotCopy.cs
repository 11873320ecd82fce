namespace TaldaTo.Offer;

/// <summary>What one offer card shows: its slot and card, the store product it buys, and its text.</summary>
public sealed record OfferSlotCopy(
    OfferSlot Slot,
    string CardId,
    string? OfferProduct,
    string Title,
    string? Badge,
    string? Tagline,
    string Price,
    string? PriceUnit,
    IReadOnlyList<string> Bullets,
    string Cta);
