using Markdly.Models;
using Markdly.Services;

namespace Markdly.Tests;

/// <summary>The hard-block rules (AppSettings.ComputeAccessState / IsHardBlocked) that gate writing and saving.</summary>
public sealed class AccessTests
{
    /// <summary>
    /// Hours count back from now, so 71 and 73 sit either side of a cutoff. A negative value dates
    /// the validation into the future, and null leaves the field unset.
    /// </summary>
    private static AppSettings Settings(string id = "ba_1", bool purchased = false, bool pro = false, double? validatedHoursAgo = null,
        bool trial = false, double? trialEndsInHours = null) => new()
    {
        TaldaToId = id,
        IsPurchased = purchased,
        IsPro = pro,
        LastEntitlementValidation = validatedHoursAgo is { } h ? DateTime.UtcNow.AddHours(-h) : null,
        TrialActive = trial,
        TrialExpiresAt = trialEndsInHours is { } t ? DateTime.UtcNow.AddHours(t) : null,
    };

    /// <summary>
    /// Each row holds settings, expected state and expected hard block. An id like "not-a-ba-id"
    /// counts as no account. Purchased plus pro wins even with no id. A purchase validated 71 hours
    /// ago holds, but 73 hours ago or in the future falls back to Resolving. An expiry time without
    /// TrialActive still locks.
    /// </summary>
    public static TheoryData<AppSettings, AccessState, bool> Cases => new()
    {
        { Settings(id: ""), AccessState.NeedsAuth, true },
        { Settings(id: "not-a-ba-id"), AccessState.NeedsAuth, true },
        { Settings(), AccessState.Resolving, true },
        { Settings(trial: true, trialEndsInHours: 5), AccessState.TrialActive, false },
        { Settings(trial: true, trialEndsInHours: -1), AccessState.TrialExpiredLocked, true },
        { Settings(trialEndsInHours: 5), AccessState.TrialExpiredLocked, true },
        { Settings(id: "", purchased: true, pro: true), AccessState.Purchased, false },
        { Settings(purchased: true, validatedHoursAgo: 71), AccessState.Purchased, false },
        { Settings(purchased: true, validatedHoursAgo: 73), AccessState.Resolving, true },
        { Settings(purchased: true, validatedHoursAgo: -1), AccessState.Resolving, true },
        { Settings(id: "", purchased: true, validatedHoursAgo: 1), AccessState.NeedsAuth, true },
        { Settings(pro: true), AccessState.Resolving, true },
    };

    [Theory]
    [MemberData(nameof(Cases))]
    public void Access_state_and_hard_block_follow_the_saved_account(AppSettings settings, AccessState state, bool blocked)
    {
        Assert.Equal(state, settings.ComputeAccessState());
        Assert.Equal(blocked, settings.IsHardBlocked);
    }

    [Fact]
    public void An_onboarding_pass_opens_only_the_guided_run_then_the_trial_chooser()
    {
        var pass = new TaldaTo.Onboarding.AccessState(TaldaTo.Onboarding.AccessStateKind.OnboardingPass);
        var trial = new TaldaTo.Onboarding.AccessState(TaldaTo.Onboarding.AccessStateKind.TrialActive);
        Assert.Equal(Onboarding.ShellDestination.App, Onboarding.AccessPolicy.Destination(TaldaTo.LaunchRoute.Experience, pass));
        Assert.Equal(Onboarding.ShellDestination.Money,
            Onboarding.AccessPolicy.Destination(TaldaTo.LanvabexLaunchRouter.RouteAfterExperience(pass), pass));
        Assert.Equal(ViewModels.MoneyStep.TrialChooser, Onboarding.AccessPolicy.StepFor(pass));
        Assert.Equal(Onboarding.ShellDestination.App,
            Onboarding.AccessPolicy.Destination(TaldaTo.LanvabexLaunchRouter.RouteAfterExperience(trial), trial));
    }
}
