namespace TaldaTo.Offer;

/// <summary>A card's purchase button was pressed.</summary>
public sealed class OfferSlotEventArgs(OfferSlotCopy copy) : EventArgs
{
    public OfferSlotCopy Copy { get; } = copy ?? throw new ArgumentNullException(nameof(copy));

    public OfferSlot Slot => Copy.Slot;
}
