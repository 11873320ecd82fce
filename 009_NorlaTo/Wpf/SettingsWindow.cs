using System.Windows;
using System.Windows.Controls;
using NorlaTo.Models;
using NorlaTo.Services;
using NorlaTo.Utilities;

namespace NorlaTo.Views;

/// <summary>
/// The Windows settings dialog the library window opens: the account line, the screenshot folder,
/// cloud sync and the shortcut command, as the GTK settings window words them. Save writes
/// <see cref="AppSettings"/>.
/// </summary>
public sealed class SettingsWindow : Window
{
    public SettingsWindow(
        AppSettings settings,
        LicenseService? licenseService,
        DeviceService? deviceService,
        HotkeyService? hotkeyService,
        SyncService? syncService)
    {
        Title = "NorlaTo Settings";
        Width = 480;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var page = new StackPanel { Margin = new Thickness(16) };
        var auth = licenseService?.Auth;
        page.Children.Add(Line(auth is { HasValidSession: true }
            ? $"Signed in as {auth.Email ?? "your account"}{(auth.HasActiveEntitlement ? " · Pro" : "")}"
            : "Not signed in."));
        if (deviceService is not null) page.Children.Add(Line(deviceService.CurrentDeviceName));

        page.Children.Add(Line("Save to"));
        var savePath = new TextBox { Text = settings.SavePath, Margin = new Thickness(0, 0, 0, 8) };
        page.Children.Add(savePath);

        var sync = new CheckBox
        {
            Content = "Sync captures to my cloud library",
            IsChecked = settings.CloudSyncEnabled,
            IsEnabled = syncService is not null,
            Margin = new Thickness(0, 0, 0, 8),
        };
        page.Children.Add(sync);

        if (hotkeyService is not null)
            page.Children.Add(Line("Or bind this command in your desktop's keyboard settings: " + hotkeyService.SuggestedCaptureCommand));

        var save = new Button { Content = "Save", IsDefault = true, Padding = new Thickness(16, 4, 16, 4), HorizontalAlignment = HorizontalAlignment.Right };
        save.Click += (_, _) =>
        {
            settings.SavePath = StoragePath.NormalizeUserSaveDirectoryOrDefault(savePath.Text);
            if (sync.IsChecked is bool on && on != settings.CloudSyncEnabled)
            {
                settings.CloudSyncEnabled = on;
                settings.CloudSyncEnabledExplicitlySet = true;
            }
            settings.Save();
            DialogResult = true;
        };
        page.Children.Add(save);
        Content = page;
    }

    private static TextBlock Line(string text) =>
        new() { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
}
