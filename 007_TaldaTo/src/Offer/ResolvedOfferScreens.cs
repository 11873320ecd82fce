namespace TaldaTo.Offer;

/// <summary>
/// The money screens' copy as resolved for this app: the built-in screens, overlaid with the service's offer setup
/// when there is one. <see cref="Source"/> names where they came from ("builtin" or "setup:&lt;id&gt;"), so a screen
/// can tell whether it needs redrawing.
/// </summary>
public sealed record ResolvedOfferScreens(
    string Source,
    ResolvedOfferScreens.DoorScreen Chooser,
    ResolvedOfferScreens.DoorScreen Expiry,
    ResolvedOfferScreens.Screen Offers,
    ResolvedOfferScreens.Screen Final,
    ResolvedOfferScreens.NudgeScreen Nudge,
    ResolvedOfferScreens.ChipLine Chip)
{
    /// <summary>The offer cards, in the order the screens show them.</summary>
    public IReadOnlyList<ResolvedOfferCard> Cards { get; init; } = [];

    public enum DoorKind { SeeOffers, TryNow, Extend }

    /// <summary>One way out of a chooser, with its button label.</summary>
    public sealed record Door(DoorKind Kind, string Label);

    public record Screen(string Headline, string Body);

    /// <summary>A chooser: its text and the doors it opens.</summary>
    public sealed record DoorScreen(string Headline, string Body, IReadOnlyList<Door> Doors) : Screen(Headline, Body);

    public sealed record NudgeScreen(string Headline, string Body) : Screen(Headline, Body)
    {
        public NudgeCadence Cadence { get; init; } = NudgeCadence.Builtin;
    }

    /// <summary>The in-app trial chip: its line, with a {remaining} place for the time left, and its button.</summary>
    public sealed record ChipLine(string Label, string Cta);

    /// <summary>How often the trial nudge may stand in front of the app: not before the trial is
    /// <see cref="FirstAfter"/> old, then at most once every <see cref="Every"/> (and once a session).</summary>
    public sealed record NudgeCadence(TimeSpan FirstAfter, TimeSpan Every)
    {
        public static NudgeCadence Builtin { get; } = new(TimeSpan.FromHours(1), TimeSpan.FromDays(1));
    }
}
