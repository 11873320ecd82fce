using System;
using Gtk;
using TaldaTo.Offer;

namespace TalviDex;

/// <summary>The in-app trial pill: the resolved chip line with the time left, and its See offers button.</summary>
public sealed class LanvabexTrialChip : Box
{
    private readonly Label line = GtkUi.Text("", "muted");
    private readonly Button cta;
    private ResolvedOfferScreens? screens;
    /// <summary>
    /// Zero until the first UpdateRemaining call.
    /// </summary>
    private TimeSpan remaining;

    public event EventHandler? SeeOffersRequested;

    public LanvabexTrialChip(OfferTheme theme) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Horizontal, 8);
        AddCssClass("lanvabex-trial-chip");
        GtkUi.AddInlineCss(this, $".lanvabex-trial-chip {{ border: 1px solid {theme.Accent}; border-radius: 999px; padding: 2px 4px 2px 12px; }}");
        cta = GtkUi.Cta("See offers", "flat", () => SeeOffersRequested?.Invoke(this, EventArgs.Empty));
        GtkUi.AddInlineCss(cta, $"button {{ color: {theme.Accent}; font-weight: 600; }}");
        line.Valign = Align.Center;
        Append(line);
        Append(cta);
        Sync();
    }

    public ResolvedOfferScreens? Screens { get => screens; set { screens = value; Sync(); } }

    public void UpdateRemaining(TimeSpan left)
    {
        remaining = left;
        Sync();
    }

    private void Sync()
    {
        string left = GtkUi.Remaining(remaining);
        // "{remaining}" in the resolved chip label is replaced with the formatted time left. With
        // no screens, the built-in "Free trial: … left" line is used.
        line.SetText(screens?.Chip.Label.Replace("{remaining}", left) ?? $"Free trial: {left} left");
        // With no screens, the button keeps its last label: "See offers", or whatever screens set
        // earlier.
        if (screens is not null) cta.SetLabel(screens.Chip.Cta);
    }
}
