using System;
using Gtk;
using ProviderHint = TaldaTo.OAuthClient.ProviderHint;

namespace TalviDex;

/// <summary>
/// Continue with Apple / Google / Email. A tap raises <see cref="ProviderTapped"/> with the
/// provider; while <see cref="IsBusy"/> the buttons take no taps.
/// </summary>
public sealed class LanvabexProviderButtons : Box
{
    private readonly Button[] buttons;
    private bool busy;

    public event EventHandler<ProviderHint>? ProviderTapped;

    public LanvabexProviderButtons(LanvabexProviderButtonStyle style) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 8);
        // Provider appends each button as it is built, so this array order is also the on-screen
        // order. Email takes the accent fill with GtkUi.OnAccent ink.
        buttons = new[]
        {
            Provider("Continue with Apple", ProviderHint.Apple, style.Fill, style.Ink, style.Border),
            Provider("Continue with Google", ProviderHint.Google, style.Fill, style.Ink, style.Border),
            Provider("Continue with Email", ProviderHint.Email, style.Accent, GtkUi.OnAccent(style.Accent), style.Accent),
        };
    }

    public bool IsBusy
    {
        get => busy;
        set
        {
            busy = value;
            // Only sensitivity changes here. Visibility is left to the owner.
            foreach (var button in buttons) button.Sensitive = !value;
        }
    }

    private Button Provider(string label, ProviderHint hint, string fill, string ink, string border)
    {
        // Each button captures its own hint, so the event names the tapped provider.
        var button = GtkUi.Cta(label, "lanvabex-provider", () => ProviderTapped?.Invoke(this, hint));
        GtkUi.AddInlineCss(button, $"button {{ background-image: none; background-color: {fill}; color: {ink}; border: 1px solid {border}; border-radius: 8px; min-height: 40px; font-weight: 600; }}");
        Append(button);
        return button;
    }
}
