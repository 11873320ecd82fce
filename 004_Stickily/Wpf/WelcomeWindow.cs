using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalviRex;
using Stickily.Models;
using Stickily.Services;
using TaldaTo.Offer;

namespace Stickily.Views;

/// <summary>
/// The once-only welcome a newly signed-in account sees: the shared <see cref="LanvabexWelcomeScreen"/> with
/// Sticki.ly's name, promise, mark and accent; Get started closes it. The caller records that it was seen when it
/// closes.
/// </summary>
public sealed class WelcomeWindow : Window
{
    public WelcomeWindow(LicenseService licenseService, DeviceService? deviceService = null)
    {
        Title = "Welcome to Sticki.ly";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = StickiTheme.CreamBrush;
        AutomationProperties.SetAutomationId(this, "WelcomeWindow");

        var screen = new LanvabexWelcomeScreen
        {
            AppName = "Sticki.ly",
            Promise = "Sticky notes that follow you to every device.",
            AppIcon = LoadAppIcon(),
            AppTheme = OfferTheme.For("stickily"),
            PrivacyUri = new Uri("https://legal.example/privacy/stickily"),
            TermsUri = new Uri("https://legal.example/terms/stickily"),
            Margin = new Thickness(28),
        };
        screen.GetStartedRequested += (_, _) => Close();
        Content = screen;

        Analytics.Track(licenseService.AnalyticsId(), "welcome_viewed", new Dictionary<string, object?> { ["app_slug"] = "stickily" });
    }

    /// <summary>The app mark the GTK project embeds; no mark when it cannot be read.</summary>
    private static ImageSource? LoadAppIcon()
    {
        using var stream = typeof(StickiTheme).Assembly.GetManifestResourceStream("Stickily.Assets.stickily-icon-256.png");
        return stream is null ? null : BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
    }
}
