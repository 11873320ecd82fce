namespace TaldaTo.Offer;

/// <summary>A window size in the desktop's units.</summary>
public readonly record struct OfferWindowSize(double Width, double Height);
