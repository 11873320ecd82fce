using TaldaTo.Offer;

namespace GalviRex;

/// <summary>The hard wall once the trial is over (the WPF twin of 003's LanvabexFinalPaywall): the Final cards,
/// with no way back; Quit is always offered.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class LanvabexFinalPaywall : LanvabexOfferView
{
    private bool shown;

    public LanvabexFinalPaywall()
    {
        ShowQuit = true;
        Loaded += (_, _) =>
        {
            if (shown) return;
            shown = true;
            Journey?.Emit("final_wall_shown");
        };
    }

    public void ApplyOfferScreens(ResolvedOfferScreens screens, IReadOnlyList<ResolvedOfferCard> final) => Apply(screens.Final.Headline, screens.Final.Body, final);
}
