using System.Windows;
using System.Windows.Controls;
using TaldaTo.Offer;

namespace GalviRex;

/// <summary>
/// The in-trial nudge (the WPF twin of 003's LanvabexTrialNudge): the time left, the Nudge cards, and Keep trying
/// for free. When first shown it reports itself to the journey with the trial's age and time left.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class LanvabexTrialNudge : LanvabexOfferView
{
    private readonly TextBlock remainingLabel = new() { FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center };
    private TimeSpan remaining;
    private bool shown;

    public event EventHandler? KeepTryingRequested;

    public LanvabexTrialNudge()
    {
        Column.Children.Insert(1, remainingLabel);
        // The footer (Restore purchases, Sign out) is the column's last row; no nudge caller answers it, so it is not shown.
        Column.Children[Column.Children.Count - 1].Visibility = Visibility.Collapsed;
        Column.Children.Add(Link("Keep trying for free", () =>
        {
            Journey?.Emit("trial_nudge_choice", ("choice", "keep_trying"));
            KeepTryingRequested?.Invoke(this, EventArgs.Empty);
        }));
        Loaded += (_, _) =>
        {
            if (shown) return;
            shown = true;
            Journey?.EmitTrialNudgeShown(TrialAge, Remaining);
        };
    }

    public TimeSpan TrialAge { get; set; }

    public TimeSpan Remaining
    {
        get => remaining;
        set { remaining = value; remainingLabel.Text = $"{LeftText(value)} left in your trial"; }
    }

    public void ApplyOfferScreens(ResolvedOfferScreens screens, IReadOnlyList<ResolvedOfferCard> nudge) => Apply(screens.Nudge.Headline, screens.Nudge.Body, nudge);

    private static string LeftText(TimeSpan left)
    {
        static string Count(double n, string unit) => $"{n:0} {unit}{(n == 1 ? "" : "s")}";
        if (left.TotalDays >= 1) return Count(Math.Ceiling(left.TotalDays), "day");
        if (left.TotalHours >= 1) return Count(Math.Ceiling(left.TotalHours), "hour");
        return Count(Math.Max(1, Math.Ceiling(left.TotalMinutes)), "minute");
    }
}
