using System.Collections.Generic;
using TaldaTo.Offer;

namespace TalviDex;

/// <summary>The hard wall once the trial is over: the Final cards, with no way back; Quit is always offered.</summary>
public sealed class LanvabexFinalPaywall : LanvabexOfferView
{
    public LanvabexFinalPaywall(OfferTheme theme) : base(theme)
    {
        ShowQuit = true;
        GtkUi.OnFirstMap(this, () => Journey?.Emit("final_wall_shown"));
    }

    public void ApplyOfferScreens(ResolvedOfferScreens screens, IReadOnlyList<ResolvedOfferCard> final) => Apply(screens.Final.Headline, screens.Final.Body, final);
}
