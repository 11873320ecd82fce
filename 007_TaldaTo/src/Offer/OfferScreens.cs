using TaldaTo.Onboarding;
using static TaldaTo.Offer.ResolvedOfferScreens;

namespace TaldaTo.Offer;

/// <summary>Resolves the money screens from an app's built-in screens and the service's offer setup.</summary>
public static class OfferScreens
{
    /// <summary>
    /// This order is the order of the cards on the offers screen.
    /// </summary>
    private static readonly OfferSlot[] Slots = [OfferSlot.Hook, OfferSlot.Gso, OfferSlot.FrontLtv];

    /// <summary>
    /// The built-in screens, with the setup's text, prices, products and cadence laid over them where it has any
    /// (only when the app uses setups on desktop). A setup that opens the offers directly takes the chooser's
    /// try-now door away. The journey, when given, is told which setup the screens came from.
    /// </summary>
    public static ResolvedOfferScreens Resolve(OfferScreensBuiltin builtin, OfferSetupDocument? setup, LanvabexJourney? journey = null)
    {
        ArgumentNullException.ThrowIfNull(builtin);
        // Without desktop setups, every text, price, product, cadence and door comes from the
        // built-in screens, and the screens report "builtin" as their source.
        if (!builtin.OfferSetupsOnDesktop)
            setup = null;
        var name = builtin.AppName;
        // A copy entry that is present but empty still falls back, so a setup cannot blank out a
        // field by sending "".
        string Text(string key, string fallback) => setup?.Copy?.GetValueOrDefault(key) is { Length: > 0 } text ? text : fallback;
        // The copy key is the screen plus the door kind, e.g. Open("expiry", DoorKind.Extend, ...)
        // looks up "expiry.extend".
        Door Open(string screen, DoorKind kind, string label)
            => new(kind, Text($"{screen}.{kind switch { DoorKind.TryNow => "try_now", DoorKind.Extend => "extend", _ => "see_offers" }}", label));

        var chooserDoors = new List<Door> { Open("chooser", DoorKind.SeeOffers, "See offers") };
        // "!= true" also adds the try-now door when there is no setup at all.
        if (setup?.OffersDirectly != true)
            chooserDoors.Add(Open("chooser", DoorKind.TryNow, "Try it free"));
        var cadence = NudgeCadence.Builtin;
        // A negative hour count means unset, and each value replaces only its own half. For
        // example, first = 2 and every = -1 nudges first after 2 h and then at the built-in
        // interval. 0 is accepted.
        if (setup is { NudgeFirstAfterHours: >= 0 } or { NudgeEveryHours: >= 0 })
            cadence = new(setup.NudgeFirstAfterHours is >= 0 and var first ? TimeSpan.FromHours(first) : cadence.FirstAfter,
                setup.NudgeEveryHours is >= 0 and var every ? TimeSpan.FromHours(every) : cadence.Every);

        // A slot is dropped when the rejection callback gives a reason. With no callback, all
        // three cards stay.
        var cards = Slots.Where(slot => builtin.RejectionReason?.Invoke(slot) is null)
            .Select(slot => Card(builtin, setup, slot, Text)).ToList();
        // A journey built from the built-in screens is still told, with a null offer_setup.
        if (journey is not null)
            journey.OfferSetupContext = new Dictionary<string, string?> { ["offer_setup"] = setup?.Id };
        return new ResolvedOfferScreens(
            setup is null ? "builtin" : "setup:" + setup.Id,
            new DoorScreen(Text("chooser.headline", $"How would you like to start with {name}?"), Text("chooser.body", builtin.Intro ?? ""),
                chooserDoors),
            new DoorScreen(Text("expiry.headline", "Your free trial has ended"), Text("expiry.body", ""),
                [Open("expiry", DoorKind.SeeOffers, "See offers"), Open("expiry", DoorKind.Extend, "Extend my trial")]),
            new Screen(Text("offers.headline", $"Unlock {name}"), Text("offers.body", "")),
            new Screen(Text("final.headline", "Your free trial has ended"), Text("final.body", $"Choose a plan to keep using {name}.")),
            new NudgeScreen(Text("nudge.headline", $"Enjoying {name}?"), Text("nudge.body", "Choose a plan before your trial ends."))
            {
                Cadence = cadence,
            },
            new ChipLine(Text("chip.label", "Free trial: {remaining} left"), Text("chip.cta", "See offers")))
        {
            Cards = cards,
        };
    }

    private static ResolvedOfferCard Card(OfferScreensBuiltin builtin, OfferSetupDocument? setup, OfferSlot slot,
        Func<string, string, string> text)
    {
        var wire = slot.WireValue();
        var title = text($"card.{wire}.title", slot switch
        {
            OfferSlot.Gso => "Premium Annual",
            OfferSlot.FrontLtv => "Premium Lifetime",
            _ => builtin.AppName + " Pro",
        });
        var tagline = text($"card.{wire}.tagline", slot switch
        {
            OfferSlot.Gso => "Every app, billed yearly",
            OfferSlot.FrontLtv => "Every app, paid once",
            _ => "One-time purchase",
        });
        // The setup's price is looked up by wire value, then the built-in price by slot, and else
        // it is "" rather than null.
        var price = setup?.Prices?.GetValueOrDefault(wire) ?? builtin.Prices?.GetValueOrDefault(slot) ?? "";
        var bullets = builtin.ShowGuarantee ? new[] { text("card.guarantee", "Money-back guarantee") } : [];
        var id = slot.TelemetryValue();
        // An empty badge or price unit becomes null. The store id is null when the setup names
        // none.
        return new ResolvedOfferCard(id, new OfferSlotCopy(slot, id, setup?.StoreIds?.GetValueOrDefault(wire), title,
            text($"card.{wire}.badge", "") is { Length: > 0 } badge ? badge : null, tagline, price,
            text($"card.{wire}.price_unit", "") is { Length: > 0 } unit ? unit : null, bullets, text($"card.{wire}.cta", "Choose " + title)));
    }
}
