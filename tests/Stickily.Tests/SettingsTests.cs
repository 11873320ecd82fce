using Gtk;
using Stickily.Gtk;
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

    /// <summary>The WPF App's pay-first state (PayFirstOnboardingState.Load) clears the claim on the settings the App
    /// holds, so the App's next save keeps it cleared.</summary>
    [Fact]
    public void A_cleared_pay_first_claim_stays_cleared_after_the_apps_next_save()
    {
        var settings = AppSettings.Load();
        settings.PayFirstPendingClaimToken = "claim-token";
        settings.Save();

        Onboarding.PayFirstOnboardingState.Load().ClearPendingPurchase();
        settings.Save();

        Assert.Null(AppSettings.Load().PayFirstPendingClaimToken);
    }

    /// <summary>"Reset shortcuts to defaults" clicked in the open settings window: its three shortcut rows read the
    /// defaults at once.</summary>
    [Fact]
    public async Task Resetting_the_shortcuts_shows_the_defaults_in_the_open_window()
    {
        var (settings, license, sync, store) = await SignedIn.OpenAsync();
        var diagnostics = new DiagnosticUploader(license.GetBasAsync, () => settings.DiagnosticsEnabled,
            () => new Dictionary<string, object?>(), new DiagnosticThrottle(settings), (_, _) => { });
        var vm = new SettingsWindowViewModel(settings, license, sync, store, new VelopackUpdateProvider(settings), diagnostics);
        settings.AutoStickiEnabled = true;
        settings.AutoStickiCopyHotKey = HotKeyBinding.Parse("Ctrl+Alt+K")!;
        global::Gtk.Module.Initialize();
        var app = global::Gtk.Application.New("dev.lanvabex.stickily.tests", Gio.ApplicationFlags.NonUnique);
        app.Register(null);
        var window = new SettingsWindow(app, vm);

        window.Present();
        Pump(window.GetMapped);

        var before = Texts(window);
        // A keyboard activation: GTK emits clicked once the press animation ends.
        Descendants(window).OfType<Button>().First(b => b.GetLabel() == "Reset shortcuts to defaults").Activate();
        Pump(() => Texts(window).Contains("Ctrl+Alt+C"));
        var after = Texts(window);
        window.Destroy();
        settings.AutoStickiEnabled = false;
        settings.Save();

        Assert.Contains("Ctrl+Alt+K", before);
        Assert.DoesNotContain("Ctrl+Alt+K", after);
        Assert.Contains("Ctrl+Alt+C", after);
    }

    /// <summary>Runs the default main context until the condition holds or five seconds pass.</summary>
    private static void Pump(Func<bool> until)
    {
        var end = DateTime.UtcNow.AddSeconds(5);
        while (!until() && DateTime.UtcNow < end)
            GLib.MainContext.Default().Iteration(false);
    }

    private static List<string> Texts(Widget root) => Descendants(root).OfType<Label>().Select(l => l.GetText()).ToList();

    private static IEnumerable<Widget> Descendants(Widget root)
    {
        for (var child = root.GetFirstChild(); child is not null; child = child.GetNextSibling())
        {
            yield return child;
            foreach (var inner in Descendants(child)) yield return inner;
        }
    }
}
