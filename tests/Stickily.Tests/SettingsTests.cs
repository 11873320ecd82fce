using Stickily.Models;
using Stickily.Services;
using Stickily.Utilities;
using Stickily.ViewModels;

namespace Stickily.Tests;

/// <summary>The settings window's switches, as SettingsWindow binds them, read back by the next start.</summary>
[Collection("stickily")]
public sealed class SettingsTests
{
    [Fact]
    public async Task Switches_are_kept_for_the_next_start_and_launch_at_login_writes_the_autostart_file()
    {
        var (settings, license, sync, store) = await SignedIn.OpenAsync();
        var diagnostics = new DiagnosticUploader(license.GetBasAsync, () => settings.DiagnosticsEnabled,
            () => new Dictionary<string, object?>(), new DiagnosticThrottle(settings), (_, _) => { });
        var vm = new SettingsWindowViewModel(settings, license, sync, store, new VelopackUpdateProvider(settings), diagnostics);

        vm.CloudSyncEnabled = false;
        vm.AnalyticsOptOut = true;
        vm.BetaUpdatesEnabled = true;
        vm.VerboseDiagnosticsEnabled = true;
        vm.LaunchAtLoginEnabled = true;
        var autostart = File.ReadAllText(AppPaths.AutostartDesktopFile);
        var next = AppSettings.Load();
        vm.LaunchAtLoginEnabled = false;
        await license.SignOutAsync();

        Assert.Equal((false, true, true, true), (next.CloudSyncEnabled, next.AnalyticsOptOut, next.BetaUpdatesEnabled, next.VerboseDiagnosticsEnabled));
        Assert.Contains("Exec=", autostart);
        Assert.False(File.Exists(AppPaths.AutostartDesktopFile));
    }
}
