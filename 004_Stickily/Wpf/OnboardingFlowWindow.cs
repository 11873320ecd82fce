using System.Windows;
using System.Windows.Automation;
using Stickily.Models;
using Stickily.Onboarding;
using Stickily.Services;
using TaldaTo.Offer;

namespace Stickily.Views;

/// <summary>
/// The onboarding gate: sign-in, the first-Sticki demo (once), then the offer for an account that
/// is not Pro. <see cref="Entitled"/> fires when the offer unlocks Pro; <see cref="Completed"/>
/// when the person may go on into the app (only an entitled account gets there). A verify step
/// ("signin", "first_sticki", "offer") opens on that step.
/// </summary>
public sealed class OnboardingFlowWindow : Window
{
    private readonly AppSettings _settings;
    private readonly LicenseService _licenseService;
    private readonly DeviceService _deviceService;
    private readonly PayFirstOnboardingState _payFirstState;
    private readonly StickiStore _store;
    private readonly string _analyticsId;
    private readonly string _source;
    private OfferPanel? _offer;

    public event Action? Entitled;
    public event Action? Completed;

    public OnboardingFlowWindow(
        AppSettings settings,
        LicenseService licenseService,
        DeviceService deviceService,
        PayFirstOnboardingState payFirstState,
        StickiStore store,
        string analyticsId,
        string source,
        bool startAtOffer,
        string? verifyStartStep)
    {
        _settings = settings;
        _licenseService = licenseService;
        _deviceService = deviceService;
        _payFirstState = payFirstState;
        _store = store;
        _analyticsId = analyticsId;
        _source = source;
        Title = "Sticki.ly";
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = StickiTheme.CreamBrush;
        AutomationProperties.SetAutomationId(this, "OnboardingFlowWindow");
        // Sized for the offer step whatever step opens first, so the window does not resize when
        // the flow reaches the offer.
        var size = LanvabexOfferWindowSizer.Preferred(SystemParameters.WorkArea.Width, SystemParameters.WorkArea.Height, OfferWindowStep.Offer);
        Width = size.Width;
        Height = size.Height;
        // Activation and closing are forwarded to the current offer panel. Both are skipped while
        // no offer has been shown.
        Activated += (_, _) => _offer?.OnHostActivated();
        Closed += (_, _) => _offer?.Teardown();

        // A verify step wins over startAtOffer. An unknown step falls back to sign-in.
        switch (verifyStartStep ?? (startAtOffer ? "offer" : "signin"))
        {
            case "offer": ShowOffer(); break;
            case "first_sticki": ShowFirstSticki(); break;
            default: ShowSignIn(); break;
        }
    }

    private void ShowSignIn()
    {
        var panel = new SignInPanel(_settings, _licenseService, _deviceService, _source);
        panel.SignedIn += (_, _) => AfterSignIn();
        Content = panel;
    }

    private void AfterSignIn()
    {
        // The demo is shown only while the settings say it has not been seen.
        if (!_settings.HasSeenFirstStickiDemo) ShowFirstSticki();
        else AfterDemo();
    }

    private void ShowFirstSticki()
    {
        var panel = new FirstStickiPanel(_settings, _store, _analyticsId);
        panel.Finished += AfterDemo;
        Content = panel;
    }

    private void AfterDemo()
    {
        // An account already Pro skips the offer and completes straight away.
        if (_licenseService.IsPro) Completed?.Invoke();
        else ShowOffer();
    }

    private void ShowOffer()
    {
        // The previous panel is torn down first, so only one OfferPanel is the one Activated and
        // Closed reach.
        _offer?.Teardown();
        _offer = new OfferPanel(_settings, _licenseService, _payFirstState, _source);
        _offer.Entitled += () =>
        {
            // Entitled fires before Completed, so listeners see Pro unlocked before the window
            // hands over to the app.
            Entitled?.Invoke();
            Completed?.Invoke();
        };
        // Signing out from the offer returns to sign-in. Signing in again then goes through the
        // demo check and the Pro check once more.
        _offer.SignedOut += ShowSignIn;
        Content = _offer;
    }
}
