using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using ProviderHint = TaldaTo.OAuthClient.ProviderHint;

namespace GalviRex;

/// <summary>
/// Continue with Apple / Google / Email. A tap raises <see cref="ProviderTapped"/> with the
/// provider; while <see cref="IsBusy"/> the buttons take no taps.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class LanvabexProviderButtons : StackPanel
{
    /// <summary>
    /// Each pair ties a button to its provider so Paint can colour it and IsBusy can reach every
    /// button.
    /// </summary>
    private readonly (Button Button, ProviderHint Hint)[] buttons;
    private LanvabexProviderButtonStyle providerStyle = LanvabexProviderButtonStyle.Dark(Color.FromRgb(0x3B, 0x6E, 0xF5));
    private bool busy;

    public event EventHandler<ProviderHint>? ProviderTapped;

    public LanvabexProviderButtons()
    {
        // Provider adds each button to Children as it is built, so this order (Apple, Google,
        // Email) is the order on screen.
        buttons = new[]
        {
            (Provider("Continue with Apple", ProviderHint.Apple), ProviderHint.Apple),
            (Provider("Continue with Google", ProviderHint.Google), ProviderHint.Google),
            (Provider("Continue with Email", ProviderHint.Email), ProviderHint.Email),
        };
        // Runs after the array is built, because Paint walks the buttons.
        Paint();
    }

    public LanvabexProviderButtonStyle ProviderStyle
    {
        get => providerStyle;
        // A null style throws; every accepted style repaints all three buttons at once.
        set { providerStyle = value ?? throw new ArgumentNullException(nameof(value)); Paint(); }
    }

    public bool IsBusy
    {
        get => busy;
        set
        {
            busy = value;
            foreach (var (button, _) in buttons) button.IsEnabled = !value;
        }
    }

    private Button Provider(string label, ProviderHint hint)
    {
        var button = new Button { Content = label, MinHeight = 40, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8), BorderThickness = new Thickness(1) };
        AutomationProperties.SetAutomationId(button, "lanvabex.provider." + hint.ToString().ToLowerInvariant());
        // The busy check also drops a click that arrives while the buttons are disabled.
        button.Click += (_, _) => { if (!busy) ProviderTapped?.Invoke(this, hint); };
        Children.Add(button);
        return button;
    }

    private void Paint()
    {
        foreach (var (button, hint) in buttons)
        {
            // Email carries the app's accent; Apple and Google sit on the neutral fill.
            var email = hint == ProviderHint.Email;
            button.Background = new SolidColorBrush(email ? providerStyle.Accent : providerStyle.Fill);
            button.Foreground = new SolidColorBrush(email ? providerStyle.OnAccent : providerStyle.Ink);
            button.BorderBrush = new SolidColorBrush(email ? providerStyle.Accent : providerStyle.Border);
        }
    }
}
