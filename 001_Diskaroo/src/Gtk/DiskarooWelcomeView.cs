using Gtk;
using TalviDex;
using TaldaTo.Offer;
using Diskaroo.Services;
using Diskaroo.ViewModels;

namespace Diskaroo.Gtk;

/// <summary>
/// The first-launch welcome, built on the shared fullscreen
/// LanvabexWelcomeScreen template; the app icon, name, promise and the
/// privacy / terms links are the app-specific inputs.
/// </summary>
internal sealed class DiskarooWelcomeView : Box
{
    /// <summary>
    /// Only the view-model and the account service are taken in; the icon, links and theme key are
    /// fixed for this app.
    /// </summary>
    public DiskarooWelcomeView(WelcomeViewModel vm, TaldaToService account)
        : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        Hexpand = true;
        Vexpand = true;

        var welcome = new LanvabexWelcomeScreen(TaldaTo.Offer.OfferTheme.For("diskaroo"))
        {
            Hexpand = true,
            Vexpand = true,
            AppName = vm.AppName,
            Promise = vm.Promise,
            AppIcon = DiskarooUi.LoadAppIcon(),
            PrivacyUri = "https://vendor.example/privacy/diskaroo",
            TermsUri = "https://vendor.example/terms/diskaroo",
            Journey = account.Journey,
        };
        // The welcome screen only raises the request; the view-model decides what happens next.
        welcome.GetStartedRequested += (_, _) => vm.GetStarted();
        Append(welcome);
    }
}
