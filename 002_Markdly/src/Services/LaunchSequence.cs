using System;
using System.Threading;
using System.Threading.Tasks;
using TaldaTo;
using TaldaTo.Onboarding;
using Markdly.Onboarding;

namespace Markdly.Services;

/// <summary>
/// Account-first startup/route orchestration boundary.
///
/// <see cref="MarkdlyLaunch.RouteFor"/> owns route precedence; this owns the ordered launch
/// procedure around it: acquire single-instance ownership, initialize the host-managed account,
/// bind its environment/account before access/messaging/analytics behavior starts, then compute
/// the single route decision. Every external dependency is injected, so tests prove the sequence
/// without constructing WPF windows or starting a real account SDK.
/// </summary>
public static class LaunchSequence
{
    /// <summary>Result of the SDK's mandatory startup account work.</summary>
    public sealed record AccountStart(RestoreResult Restore, string AccountId);

    /// <summary>The one launch decision (at most one UI flow per launch).</summary>
    public sealed record Plan(AccountStart Account, OnboardingState Onboarding, LaunchRoute Route);

    /// <summary>The explicit responsibilities of startup.</summary>
    public sealed class Steps
    {
        public required Func<bool> AcquireSingleInstance { get; init; }
        public required Func<CancellationToken, Task<AccountStart>> StartAccountAsync { get; init; }
        public required Func<AccountStart, CancellationToken, Task> InitializeInstallAsync { get; init; }
        public required Func<string, CancellationToken, Task<OnboardingState>> BindOnboardingAccountAsync { get; init; }
        public required Func<TaldaTo.Onboarding.AccessState> ReadAccess { get; init; }
    }

    /// <returns>The launch decision, or <c>null</c> when another live instance owns this user
    /// scope (this instance must hand off and terminate).</returns>
    public static async Task<Plan?> RunAsync(Steps steps, bool hasExperienceSteps, CancellationToken ct = default)
    {
        // The null check sits above the single-instance step so a bad call never takes ownership.
        ArgumentNullException.ThrowIfNull(steps);

        // 1. Single-instance authority before any account/UI work.
        if (!steps.AcquireSingleInstance())
        {
            // Returning before any account work means a second instance never starts the SDK.
            return null;
        }

        // 2. Account location/discovery/verification + host-managed SDK entitlements.
        var account = await steps.StartAccountAsync(ct).ConfigureAwait(true);

        // 3. Install the SDK environment/account before anything reads the
        //    access posture.
        await steps.InitializeInstallAsync(account, ct).ConfigureAwait(true);

        // 4. Adopt/bind onboarding to the SDK's AccountId, then read the single access posture.
        var onboarding = await steps.BindOnboardingAccountAsync(account.AccountId, ct).ConfigureAwait(true);
        // ReadAccess is called only here, after install binding, so the route never sees access
        // state from before the account is bound.
        var route = MarkdlyLaunch.RouteFor(account.Restore, steps.ReadAccess(), onboarding, hasExperienceSteps);

        return new Plan(account, onboarding, route);
    }
}
