/*
 * Backs the welcome page with a fixed app name, promise text and the theme looked up for
 * "markdly"; CompleteWelcome only raises GetStarted, leaving navigation to the subscriber.
 */
using TaldaTo.Offer;
using TaldaTo.Onboarding;

namespace Markdly.ViewModels;

/// <summary>The first-launch welcome page: promise → Get started.</summary>
public sealed class WelcomeViewModel : ViewModelBase
{
    private readonly LanvabexJourney journey;

    public WelcomeViewModel(LanvabexJourney journey) => this.journey = journey;

    public event System.Action? GetStarted;

    public string AppName => "Markdly";
    public string Promise => "Markdown, beautifully. Everywhere you write.";

    public OfferTheme Theme => OfferTheme.For("markdly");

    public LanvabexJourney Journey => journey;

    public void CompleteWelcome() => GetStarted?.Invoke();
}
