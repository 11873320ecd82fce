using System.Net.Http.Json;
using Diskaroo.Services;
using Diskaroo.ViewModels;
using TalviDex;

namespace Diskaroo.Tests;

/// <summary>Routing through the shell as Program.Main joins it: welcome, sign-in through the browser stand-in and the
/// loopback, the gift screen for an unpaid account (the stand-in refuses the claim), and Main only after the
/// stand-in's test-only call has set the account paid and the user syncs purchases.</summary>
[Collection("app")]
public sealed class RoutingTests(StandInServer server)
{
    [Fact]
    public void An_unpaid_account_lands_on_the_gift_screen_and_reaches_main_once_paid()
    {
        server.UseFreshHome();
        UiDispatcher.Initialize(action => GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT_IDLE, () => { action(); return false; }));
        var app = global::Gtk.Application.New("dev.lanvabex.diskaroo", Gio.ApplicationFlags.NonUnique);
        MainWindowViewModel vm = null!;
        // Each flag starts at the opposite of what is asserted, so a step that never ran fails the
        // test.
        bool proInTour = true, proOnGift = true, proOnMain = false;
        string? claimError = null;
        Exception? failure = null;
        app.OnActivate += (_, _) =>
        {
            vm = new MainWindowViewModel();
            // Until puts this text into its timeout message, to show where the shell stopped.
            Describe = () => $"{vm.Screen} {vm.StatusBanner} {vm.CurrentViewModel}";
            var shell = new Diskaroo.Gtk.MainWindow(app, vm);
            shell.Present();
            // The steps wait off the GTK thread so the main loop keeps running; every touch of the
            // view model goes through UiDispatcher.
            _ = Task.Run(async () =>
            {
                try
                {
                    // The outer await waits for the dispatch, the inner one for InitializeAsync
                    // itself to finish.
                    await await UiDispatcher.InvokeAsync(vm.InitializeAsync);
                    await Until(() => vm.Screen == ShellScreen.Welcome);
                    await UiDispatcher.InvokeAsync(() => ((WelcomeViewModel)vm.CurrentViewModel!).GetStarted());
                    await Until(() => vm.Screen == ShellScreen.SignIn);
                    // The sign-in task is discarded so the UI callback returns at once; Until then
                    // polls for the Main screen.
                    await UiDispatcher.InvokeAsync(() => _ = ((SignInViewModel)vm.CurrentViewModel!).SignInAsync(AuthProvider.Google));
                    // A new account first gets the tour on the Scan page (first scan, first drill-down), still unpaid.
                    await Until(() => vm.Screen == ShellScreen.Main);
                    var scan = (ScanViewModel)vm.CurrentViewModel!;
                    proInTour = vm.IsPro;
                    var folder = Directory.CreateTempSubdirectory("diskaroo-tour").FullName;
                    File.WriteAllBytes(Path.Combine(folder, "a.bin"), new byte[10_000]);
                    await await UiDispatcher.InvokeAsync(() => scan.ScanPathAsync(folder));
                    // Selecting a node counts as the first drill-down, which ends the tour and
                    // leads to the gift screen.
                    await UiDispatcher.InvokeAsync(() => scan.NotifyNodeSelected(scan.ScanRoot!.Children.First()));
                    await Until(() => vm.Screen == ShellScreen.Gift);
                    var gift = (GiftViewModel)vm.CurrentViewModel!;
                    proOnGift = vm.IsPro;
                    await UiDispatcher.InvokeAsync(() => gift.ClaimCommand.Execute(null));
                    await Until(() => gift.ErrorMessage is not null);
                    claimError = gift.ErrorMessage;
                    // The account is set paid on the server before the purchases are synced, so
                    // the sync finds it paid.
                    await SetPaidAsync(true);
                    await UiDispatcher.InvokeAsync(() => gift.SyncPurchasesCommand.Execute(null));
                    await Until(() => vm.Screen == ShellScreen.Main);
                    proOnMain = vm.IsPro;
                }
                catch (Exception ex) { failure = ex; }
                finally { UiDispatcher.Post(() => { shell.Destroy(); app.Quit(); }); }
            });
        };
        // The reset runs even when the run fails, so later tests in the "app" collection start
        // with an unpaid account.
        try { app.RunWithSynchronizationContext(null); }
        finally { SetPaidAsync(false).GetAwaiter().GetResult(); }

        Assert.Null(failure);
        Assert.False(proInTour);
        Assert.False(proOnGift);
        Assert.NotNull(claimError);
        Assert.True(proOnMain);
    }

    private async Task SetPaidAsync(bool paid)
    {
        using var http = new HttpClient { BaseAddress = server.BaseUrl };
        (await http.PostAsJsonAsync("/test/entitlements", new { email = "tester@lanvabex.test", app = "diskaroo", paid }))
            .EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Null until the shell is activated; the timeout message then shows no state.
    /// </summary>
    private static Func<string>? Describe;

    private static async Task Until(Func<bool> condition)
    {
        // Polled every 100 ms, so a condition gets about 300 checks before the timeout.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"the shell did not get there in 30 s: {Describe?.Invoke()}");
            await Task.Delay(100);
        }
    }
}
