using System;
using Gtk;
using TaldaTo.Offer;

namespace TalviDex;

/// <summary>
/// The scrim laid over a window while a purchase is being activated: a spinner, a header, a
/// detail line and Continue in background. Hidden until shown.
/// </summary>
public sealed class LanvabexActivationOverlay : Box
{
    private readonly Label header = GtkUi.Text("", "title-2");
    private readonly Label detail = GtkUi.Text("", "muted");

    public event Action? ContinueInBackgroundRequested;

    public LanvabexActivationOverlay(OfferTheme theme) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        Hexpand = Vexpand = true;
        AddCssClass("lanvabex-activation-scrim");
        // 55% black over whatever the overlay covers.
        GtkUi.AddInlineCss(this, ".lanvabex-activation-scrim { background-color: rgba(0,0,0,0.55); }");

        var card = GtkUi.Box(Orientation.Vertical, 12);
        card.AddCssClass("card");
        card.Halign = card.Valign = Align.Center;
        card.Vexpand = true;
        card.WidthRequest = 320;
        card.MarginStart = card.MarginEnd = card.MarginTop = card.MarginBottom = 16;
        var spinner = Spinner.New();
        spinner.SetSizeRequest(32, 32);
        spinner.Start();
        // The spinner takes the offer theme's accent colour.
        GtkUi.AddInlineCss(spinner, $"spinner {{ color: {theme.Accent}; }}");
        card.Append(spinner);
        card.Append(header);
        card.Append(detail);
        // Continue in background only raises the event. The overlay does not hide itself.
        card.Append(GtkUi.Cta("Continue in background", "flat", () => ContinueInBackgroundRequested?.Invoke()));
        Append(card);
        // The detail line stays hidden until Detail is set to a non-empty value.
        detail.Visible = false;
        Visible = false;
    }

    public string Header { get => header.GetText(); set => header.SetText(value); }

    public string? Detail
    {
        get => detail.GetText();
        // Null or empty hides the line. The getter then returns an empty string, not null.
        set { detail.SetText(value ?? ""); detail.Visible = !string.IsNullOrEmpty(value); }
    }
}
