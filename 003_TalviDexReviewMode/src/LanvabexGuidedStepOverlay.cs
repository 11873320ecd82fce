using System;
using Gtk;
using TaldaTo.Onboarding;

namespace TalviDex;

/// <summary>
/// The card of one guided (or card) step, laid on the host's Overlay. It is the callout itself:
/// its margins place it, so only the card takes pointer input and the anchored control beneath
/// stays usable. Beside an anchor it sits below it (above when there is no room), else centred.
/// </summary>
public sealed class LanvabexGuidedStepOverlay : Box
{
    private const int Gap = 12;
    private AnchorRect? anchorFrame;

    public event EventHandler? SkipRequested;
    public event EventHandler? ContinueRequested;

    public LanvabexGuidedStepOverlay(string progress, string title, string text, string? hotkey, bool showSkip, string? continueLabel, GuidedCardPalette palette) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 8);
        WidthRequest = 300;
        GtkUi.AddInlineCss(this, LanvabexGuidedCardCss.Card(palette));
        var progressLabel = Label.New(progress);
        progressLabel.AddCssClass("caption");
        var titleLabel = Label.New(title);
        titleLabel.AddCssClass("heading");
        var body = Label.New(text);
        foreach (var label in new[] { progressLabel, titleLabel, body })
        {
            label.Wrap = true;
            label.Xalign = 0;
            label.MaxWidthChars = 40;
            GtkUi.AddInlineCss(label, LanvabexGuidedCardCss.Card(palette));
            Append(label);
        }
        if (hotkey is not null)
        {
            var pill = Label.New(hotkey);
            pill.Halign = Align.Start;
            GtkUi.AddInlineCss(pill, LanvabexGuidedCardCss.Hotkey(palette));
            Append(pill);
        }
        var footer = GtkUi.Box(Orientation.Horizontal, 8);
        footer.Halign = Align.End;
        if (showSkip)
            footer.Append(GtkUi.Cta("Skip", "flat", () => SkipRequested?.Invoke(this, EventArgs.Empty)));
        if (continueLabel is not null)
        {
            var next = GtkUi.Cta(continueLabel, "cta-default", () => ContinueRequested?.Invoke(this, EventArgs.Empty));
            GtkUi.AddInlineCss(next, LanvabexGuidedCardCss.PrimaryButton(palette), 800);
            footer.Append(next);
        }
        Append(footer);
        AnchorFrame = null;
    }

    /// <summary>The card; its margins are its place in the overlay.</summary>
    public Box Callout => this;

    /// <summary>The anchored control's frame in the overlay's coordinates, or null for a centred card.</summary>
    public AnchorRect? AnchorFrame
    {
        get => anchorFrame;
        set
        {
            anchorFrame = value;
            Halign = Valign = value is null ? Align.Center : Align.Start;
            if (value is not { } a)
            {
                MarginStart = MarginTop = MarginEnd = 0;
                return;
            }
            var parent = GetParent();
            double height = parent?.GetHeight() ?? 0;
            Measure(Orientation.Vertical, WidthRequest, out _, out int measured, out _, out _);
            // The measure counts the margins, which hold the card's last place: they are not its height.
            int cardHeight = measured - MarginTop - MarginBottom;
            bool below = height <= 0 || a.Bottom + Gap + cardHeight <= height;
            MarginStart = (int)Math.Max(Gap, a.X);
            MarginTop = (int)Math.Max(Gap, below ? a.Bottom + Gap : a.Y - Gap - cardHeight);
            MarginEnd = Gap;
        }
    }
}
