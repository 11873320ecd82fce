using Markdly.Services;
using Markdly.ViewModels;
using TaldaTo.Onboarding;

namespace Markdly.Tests;

/// <summary>The money surface as MainWindowViewModel.ShowMoney builds it for offers opened from inside the app.</summary>
[Collection("app")]
public sealed class MoneyTests(StandInServer server)
{
    [Fact]
    public async Task Back_from_offers_opened_in_the_app_goes_back_to_the_app()
    {
        var analytics = new AnalyticsService("", server.BaseUrl.ToString());
        var entitlements = new EntitlementService(analytics);
        var account = await TaldaToService.CreateAsync(default);
        var vm = new MoneySurfaceViewModel(account, entitlements, analytics,
            new AccessStateService(account, entitlements, analytics), null, MoneyStep.TrialChooser);
        var continued = false;
        vm.ContinueToApp += () => continued = true;

        // For offers opened in the app, Back must raise ContinueToApp and move off the trial
        // chooser instead of returning to it.
        vm.ShowOffers(OffersOrigin.InApp);
        vm.OffersBack();

        Assert.True(continued);
        Assert.NotEqual(MoneyStep.TrialChooser, vm.Step);
    }
}
