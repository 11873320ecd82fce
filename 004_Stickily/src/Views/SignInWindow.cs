/*
 * Hosts a sign-in panel in a window sized by the offer sizer and relays the panel's result. When
 * the panel signs in, the window records whether it was interactive and the provider hint, then
 * either ends as a modal dialog or raises SignedIn for a modeless caller.
 */
using System.Windows;
using System.Windows.Automation;
using TaldaTo.OAuthClient;
using Stickily.Models;
using Stickily.Services;

namespace Stickily.Views;
public sealed class SignInWindow : Window
{
    /// <summary>
    /// Chooses the completion path: dialog mode sets DialogResult, which WPF only allows after
    /// ShowDialog.
    /// </summary>
    private readonly bool _dialogMode;
    private readonly SignInPanel _panel;

    public event Action<bool, ProviderHint?>? SignedIn;

    public bool WasInteractive { get; private set; }
    public ProviderHint? LastProviderHint { get; private set; }

    public SignInWindow(AppSettings settings, LicenseService licenseService,
        DeviceService deviceService, string source, bool dialogMode = false)
    {
        _dialogMode = dialogMode;

        Title = "Sticki.ly";
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = StickiTheme.CreamBrush;
        ResizeMode = ResizeMode.CanResize;
        AutomationProperties.SetAutomationId(this, "SignInWindow");

        ApplyPreferredSize();

        _panel = new SignInPanel(settings, licenseService, deviceService, source);
        _panel.SignedIn += OnPanelSignedIn;
        Content = _panel;
    }

    private void ApplyPreferredSize()
    {
        var size = TaldaTo.Offer.LanvabexOfferWindowSizer.Preferred(
            SystemParameters.WorkArea.Width,
            SystemParameters.WorkArea.Height,
            TaldaTo.Offer.OfferWindowStep.SignIn);
        Width = size.Width;
        Height = size.Height;
        // The minimum equals the preferred size, so the resizable window can grow but never shrink
        // below it.
        MinWidth = size.Width;
        MinHeight = size.Height;
    }

    private void OnPanelSignedIn(bool interactive, ProviderHint? providerHint)
    {
        WasInteractive = interactive;
        LastProviderHint = providerHint;

        if (_dialogMode)
        {
            DialogResult = true;
            Close();
            return;
        }

        // Only reached outside dialog mode; dialog callers read WasInteractive and
        // LastProviderHint instead.
        SignedIn?.Invoke(interactive, providerHint);
    }
}
