// Stands in for the WPF application (src/App.xaml, App.xaml.cs: left out, they build on the main window whose
// main half is not in the repository): only the members the compiled screens read, as App.xaml.cs declares them.
using System.Windows;
using Lanvabex.Paywall;
using Lanvabex.Updates;
using Markdly.Models;
using Markdly.Onboarding;
using Markdly.Services;
using TaldaTo;

namespace Markdly;

public partial class App : Application
{
    private OnboardingRuntime? _onboarding;

    internal AppSettings Settings { get; } = AppSettings.Load();

    /// <summary>Purchase/entitlement lifecycle; App.xaml.cs builds it at startup.</summary>
    internal IPaywallProvider? Paywall { get; init; }

    internal SubscriptionService? SubscriptionService { get; init; }

    internal SnippetService? SnippetService { get; init; }

    internal ThemeService? ThemeService { get; init; }

    internal TaldaToObserver? TaldaToObserver { get; init; }

    internal OnboardingRuntime Onboarding => _onboarding ??= OnboardingRuntime.Create(Settings, TaldaToObserver);

    /// <summary>A snapshot of the account manager's state for the account stage.</summary>
    internal AccountFacts AccountFactsNow()
    {
        var manager = TaldaToObserver?.Manager;
        return new AccountFacts(
            HasAccountService: manager is not null,
            RestoreAnswered: TaldaToObserver?.LaunchRestore is not null,
            SessionState: manager?.CurrentState ?? default,
            SessionStorage: manager?.SessionStorageStatus ?? StorageReadStatus.Missing,
            Access: manager != null ? manager.AccessState.Kind : TaldaTo.Onboarding.AccessStateKind.Unknown);
    }

    /// <summary>The account stage's Retry: the onboarding state is bound again to the current account.</summary>
    internal async Task<AccountFacts> RetryAccountAsync()
    {
        if (TaldaToObserver is { } observer)
            await Onboarding.BindAsync(observer.Manager.Account?.TaldaToId);
        return AccountFactsNow();
    }

    /// <summary>A provider for the current update channel.</summary>
    internal IUpdateProvider RecreateUpdateProvider()
        => new VelopackUpdateProvider(Settings.ResolveBetaUpdates(VelopackUpdateProvider.InstalledIsPrerelease()));

    internal Task CheckForUpdatesInteractiveAsync() => RecreateUpdateProvider().CheckInteractiveAsync();
}
