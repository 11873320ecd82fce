using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Stickily.Models;
using Stickily.Services;

namespace Stickily.Views;

/// <summary>
/// The once-only welcome a newly signed-in account sees: the promise, the account it is signed in
/// as and Get started, which closes it. The caller records that it was seen when it closes.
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

        var column = new StackPanel { Margin = new Thickness(28) };
        column.Children.Add(new TextBlock { Text = "Welcome to Sticki.ly", FontFamily = StickiTheme.SansFont, FontSize = 22, FontWeight = FontWeights.Bold, Foreground = StickiTheme.InkBrush });
        column.Children.Add(new TextBlock { Text = "Sticky notes that follow you to every device.", FontFamily = StickiTheme.SansFont, FontSize = 14, Foreground = StickiTheme.InkBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
        if (licenseService.AccountEmail is { Length: > 0 } email)
            column.Children.Add(new TextBlock { Text = $"Signed in as {email}", FontFamily = StickiTheme.SansFont, FontSize = 12, Foreground = StickiTheme.InkBrush, Opacity = 0.65, Margin = new Thickness(0, 12, 0, 0) });
        var getStarted = new Button { Content = "Get started", IsDefault = true, Padding = new Thickness(18, 8, 18, 8), Margin = new Thickness(0, 20, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        getStarted.Click += (_, _) => Close();
        column.Children.Add(getStarted);
        Content = column;

        Analytics.Track(licenseService.AnalyticsId(), "welcome_viewed", new Dictionary<string, object?> { ["app_slug"] = "stickily" });
    }
}
