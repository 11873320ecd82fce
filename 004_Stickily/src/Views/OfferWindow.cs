/*
 * Hosts the offer panel in a centered, resizable window sized from the screen work area, relaying
 * host activation and close to the panel. It forwards the panel's Entitled once and closes itself
 * on entitlement or sign-out only when it has an Owner; an ownerless window stays open and the
 * Entitled subscriber decides what happens.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using TaldaTo.Offer;
using Stickily.Models;
using Stickily.Onboarding;
using Stickily.Services;
using Stickily.Utilities;

namespace Stickily.Views;

/// <summary>
/// Hosts <see cref="OfferPanel"/> as the pre-activation offer window.
/// </summary>
public sealed class OfferWindow : Window
{
  private readonly OfferPanel _panel;
  private bool _entitledRaised;

  public event Action? Entitled;

  public OfferWindow(
      AppSettings settings,
      LicenseService licenseService,
      PayFirstOnboardingState state,
      string source)
  {
    Title = "Sticki.ly";
    WindowStartupLocation = WindowStartupLocation.CenterScreen;
    Background = StickiTheme.CreamBrush;
    ResizeMode = ResizeMode.CanResize;
    MinWidth = 640;
    MinHeight = 480;
    AutomationProperties.SetAutomationId(this, "OfferWindow");
    ApplyPreferredSize();

    _panel = new OfferPanel(settings, licenseService, state, source);
    _panel.Entitled += OnPanelEntitled;
    _panel.SignedOut += OnPanelSignedOut;
    Content = _panel;

    // Each activation, such as returning from the browser checkout, lets the panel resume its
    // confirmation poll.
    Activated += (_, _) => _panel.OnHostActivated();
    // Teardown drops the panel's manager subscription and stops any running poll.
    Closed += (_, _) => _panel.Teardown();
  }

  private void ApplyPreferredSize()
  {
    var size = LanvabexOfferWindowSizer.Preferred(
        SystemParameters.WorkArea.Width,
        SystemParameters.WorkArea.Height,
        OfferWindowStep.Offer);
    Width = size.Width;
    Height = size.Height;
  }

  private void OnPanelEntitled()
  {
    // Second guard on top of the panel's own latch, so subscribers here see Entitled at most once.
    if (_entitledRaised)
    {
      return;
    }

    _entitledRaised = true;
    Entitled?.Invoke();
    if (Owner is not null)
    {
      Close();
    }
  }

  private void OnPanelSignedOut()
  {
    if (Owner is not null)
    {
      Close();
    }
  }
}
