using Gtk;
using NorlaTo.Gtk;
using NorlaTo.Models;
using NorlaTo.Services;
using NorlaTo.Services.Account;
using NorlaTo.ViewModels;
using TaldaTo.OAuthClient;

namespace NorlaTo.Tests;

/// <summary>The onboarding's trial chooser as LoginFirstWindow builds it, for a signed-in unpaid account.</summary>
[Collection(StandInServer.Collection)]
public sealed class OnboardingTests(StandInServer server)
{
    [Fact]
    public async Task Restore_purchases_with_nothing_bought_says_so_on_the_trial_chooser()
    {
        var account = await TaldaToService.CreateAsync(new LinuxFileStorage("norlato-onboarding-test"), null, default);
        Assert.True(await account.SignInInteractiveAsync(ProviderHint.Email));
        await server.SetPaidAsync(account.Email!, false);   // the stand-in's one account may be left paid by another test
        global::Gtk.Module.Initialize();
        global::Gtk.Functions.Init();
        // As Program does: posted work runs as a one-shot GLib idle source.
        TalviDex.UiDispatcher.Initialize(action => GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT_IDLE, () => { action(); return false; }));
        var vm = new LoginFirstViewModel(account, AppSettings.Load(), LaunchDestination.Experience,
            LoginFirstViewModel.FlowEntry.Route, _ => { });
        var window = Window.New();
        window.SetChild(new NorlaToTrialChooserView(vm));
        window.Present();
        Pump(window.GetMapped);

        // A keyboard activation: GTK emits clicked once the press animation ends.
        Assert.True(FindButton(window, "Restore purchases")!.Activate());
        const string answer = "We couldn't confirm a purchase on this account yet. If you just bought, give it a moment and try again.";
        var shown = Pump(() => !vm.IsBusy && StartTests.Shows(window, answer));
        window.Destroy();

        Assert.True(shown);
    }

    /// <summary>Runs the default main context until the condition holds or ten seconds pass.</summary>
    internal static bool Pump(Func<bool> until)
    {
        var end = DateTime.UtcNow.AddSeconds(10);
        while (!until() && DateTime.UtcNow < end)
            GLib.MainContext.Default().Iteration(false);
        return until();
    }

    private static Button? FindButton(Widget root, string label)
    {
        if (root is Button b && b.GetLabel() == label) return b;
        for (var child = root.GetFirstChild(); child is not null; child = child.GetNextSibling())
            if (FindButton(child, label) is { } found) return found;
        return null;
    }
}
