using TaldaTo.Offer;

namespace Markdly.Onboarding;

/// <summary>The price lines the WPF screens show, from the plan screens' built-in prices (none: empty).</summary>
internal sealed record OfferPrices(string OneTimeDisplay)
{
    /// <summary>The one-time purchase is the hook slot's product.</summary>
    public static OfferPrices Default { get; } = new(PlanScreens.Builtin.Prices?.GetValueOrDefault(OfferSlot.Hook) ?? "");
}
