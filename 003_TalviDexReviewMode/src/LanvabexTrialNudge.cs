using System;
using System.Collections.Generic;
using Gtk;
using TaldaTo.Offer;

namespace TalviDex;

/// <summary>
/// The in-trial nudge: the time left, the Nudge cards, and Keep trying for free. When first shown
/// it reports itself through <see cref="OnShown"/>, or else to the journey with the trial's age and time left.
/// </summary>
public sealed class LanvabexTrialNudge : LanvabexOfferView
{
    private readonly Label remainingLabel = GtkUi.Text("", "accent");
    private TimeSpan remaining;

    public event EventHandler? KeepTryingRequested;

    public LanvabexTrialNudge(OfferTheme theme) : base(theme)
    {
        Content.InsertChildAfter(remainingLabel, Content.GetFirstChild());
        // The footer (Restore purchases, Sign out) is the column's last row; no nudge caller answers it, so it is not shown.
        Content.GetLastChild()!.Visible = false;
        Content.Append(GtkUi.Cta("Keep trying for free", "flat", () =>
        {
            Journey?.Emit("trial_nudge_choice", ("choice", "keep_trying"));
            KeepTryingRequested?.Invoke(this, EventArgs.Empty);
        }));
        GtkUi.OnFirstMap(this, () =>
        {
            if (OnShown is not null) OnShown();
            else Journey?.EmitTrialNudgeShown(TrialAge, Remaining);
        });
    }

    public Action? OnShown { get; set; }

    public TimeSpan TrialAge { get; set; }

    public TimeSpan Remaining
    {
        get => remaining;
        set { remaining = value; remainingLabel.SetText($"{GtkUi.Remaining(value)} left in your trial"); }
    }

    public void ApplyOfferScreens(ResolvedOfferScreens screens, IReadOnlyList<ResolvedOfferCard> nudge) => Apply(screens.Nudge.Headline, screens.Nudge.Body, nudge);
}
