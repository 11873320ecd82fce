using System.Text.Json;
using TaldaTo.Offer;

namespace TaldaTo.Onboarding;

/// <summary>
/// Runs the first-run experience through the app's <see cref="IOnboardingHost"/>: each step not yet completed or
/// skipped is presented in order; a guided step completes when its signal fires, any step may come back completed,
/// skipped or aborted. Progress is saved after every step, so an aborted run resumes where it stopped.
/// </summary>
public sealed class OnboardingFlow
{
    private readonly IOnboardingHost host;
    private readonly LanvabexJourney journey;
    private readonly IOnboardingStateStore store;
    private readonly ILanvabexStorage storage;
    private Func<ExperienceStep, bool> optional = _ => false;
    private Func<AccessState> access = () => AccessState.Unknown;
    private Func<CancellationToken, Task> bindAccount = _ => Task.CompletedTask;
    private readonly object runLock = new();
    private CancellationTokenSource? run;
    private TaskCompletionSource? advance;
    private bool runEnded, nudgeShownThisSession;

    public OnboardingFlow(OnboardingConfig config, IOnboardingHost host, OnboardingSignals signals, LanvabexJourney journey,
        IOnboardingStateStore store, ILanvabexStorage storage)
    {
        Config = config ?? throw new ArgumentNullException(nameof(config));
        this.host = host ?? throw new ArgumentNullException(nameof(host));
        Signals = signals ?? throw new ArgumentNullException(nameof(signals));
        this.journey = journey ?? throw new ArgumentNullException(nameof(journey));
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        this.storage = storage ?? throw new ArgumentNullException(nameof(storage));
    }

    /// <summary>A flow whose state is kept per account in <paramref name="storage"/> and whose journey is the manager's.</summary>
    public static async Task<OnboardingFlow> CreateAsync(OnboardingConfig config, IOnboardingHost host, OnboardingSignals signals,
        TaldaToManager manager, ILanvabexStorage storage, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(manager);
        var store = new LanvabexOnboardingStateStore(storage);
        await store.SetAccountAsync(manager.Account?.TaldaToId, ct).ConfigureAwait(false);
        // The state is read and saved under the account signed in when a run starts, not the one at creation.
        return new OnboardingFlow(config, host, signals, manager.Journey, store, storage)
        {
            access = () => manager.AccessState,
            bindAccount = token => store.SetAccountAsync(manager.Account?.TaldaToId, token),
        };
    }

    public OnboardingConfig Config { get; }

    public OnboardingSignals Signals { get; }

    /// <summary>Which steps the person may skip (a skip control is offered); the others wait for their signal.</summary>
    public void StepsOptionalWhen(Func<ExperienceStep, bool> rule) => optional = rule ?? throw new ArgumentNullException(nameof(rule));

    public void StepsOptionalWhen(Func<bool> rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        optional = _ => rule();
    }

    public Task<OnboardingState> LoadStateAsync(CancellationToken ct = default) => store.LoadAsync(ct);

    public async Task MarkFirstRunCompletedAsync(CancellationToken ct = default)
    {
        var state = await store.LoadAsync(ct).ConfigureAwait(false);
        if (!state.FirstRunCompleted)
            await store.SaveAsync(state with { FirstRunCompleted = true }, ct).ConfigureAwait(false);
    }

    /// <summary>Where sign-in leads for this flow's steps and its manager's access (Unknown, so a hold, for a flow
    /// made without a manager).</summary>
    public PostAuthDestination Decide(OnboardingState state) => Decide(access(), state, Config.Steps.Count > 0);

    /// <summary>Where sign-in leads: hold while access is unknown, the experience while it is due, the app for access
    /// that opens it, else the trial chooser.</summary>
    public static PostAuthDestination Decide(AccessState access, OnboardingState state, bool hasExperienceSteps)
    {
        ArgumentNullException.ThrowIfNull(access);
        ArgumentNullException.ThrowIfNull(state);
        if (access.Kind == AccessStateKind.Unknown)
            return PostAuthDestination.Hold;
        if (hasExperienceSteps && !state.OnboardingCompleted)
            return PostAuthDestination.Experience;
        return access.IsUsable ? PostAuthDestination.App : PostAuthDestination.TrialChooser;
    }

    /// <summary>
    /// Ends the running experience from outside (its window closed, a sign-out): the step on screen is withdrawn and
    /// <see cref="RunAsync"/> returns Aborted, its progress saved. The end is sent to the journey unless it is
    /// IncompleteNotCounted. True when this call ended a run; false when none was running or it had already ended.
    /// </summary>
    public bool EndRun(ExperienceStepOutcome outcome)
    {
        lock (runLock)
        {
            if (run is null || runEnded)
                return false;
            runEnded = true;
            run.Cancel();
        }
        if (outcome != ExperienceStepOutcome.IncompleteNotCounted)
            journey.Emit("experience_ended", ("outcome", Snake(outcome)));
        return true;
    }

    public async Task<OnboardingRunOutcome> RunAsync(CancellationToken ct = default)
    {
        using var running = CancellationTokenSource.CreateLinkedTokenSource(ct);
        lock (runLock)
        {
            run = running;
            runEnded = false;
        }
        try
        {
            return await RunStepsAsync(running.Token, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested && runEnded)
        {
            return OnboardingRunOutcome.Aborted;
        }
        finally
        {
            lock (runLock)
                run = null;
        }
    }

    private async Task<OnboardingRunOutcome> RunStepsAsync(CancellationToken ct, CancellationToken outer)
    {
        await bindAccount(outer).ConfigureAwait(false);
        var state = await store.LoadAsync(outer).ConfigureAwait(false);
        var steps = Config.Steps;
        if (steps.Count == 0 || state.OnboardingCompleted)
            return OnboardingRunOutcome.Empty;
        if (state.StartedAt is null)
            await store.SaveAsync(state = state with { StartedAt = DateTimeOffset.UtcNow }, ct).ConfigureAwait(false);
        host.Resize(OnboardingStepSize.Experience);
        for (var index = 0; index < steps.Count; index++)
        {
            var step = steps[index];
            if (state.CompletedStepIds.Contains(step.Id) || state.SkippedStepIds.Contains(step.Id))
                continue;
            await store.SaveAsync(state = state with { CurrentStep = step.Id }, ct).ConfigureAwait(false);
            var guided = step as GuidedExperienceStep;
            var context = new ExperienceStepContext(step, guided is { Anchor.HasValue: true } ? host.AnchorFrame(guided.Anchor) : null,
                [], index, steps.Count, optional(step), guided?.SuccessMessage);
            var outcome = await PresentAsync(context, guided?.CompletionSignal, ct).ConfigureAwait(false);
            if (runEnded)
                return OnboardingRunOutcome.Aborted;
            journey.Emit("experience_step", ("step", step.Id), ("outcome", outcome.ToString().ToLowerInvariant()));
            if (outcome is ExperienceStepOutcome.Aborted or ExperienceStepOutcome.IncompleteNotCounted)
                return OnboardingRunOutcome.Aborted;
            state = outcome == ExperienceStepOutcome.Completed
                ? state with { CompletedStepIds = [.. state.CompletedStepIds, step.Id] }
                : state with { SkippedStepIds = [.. state.SkippedStepIds, step.Id] };
            await store.SaveAsync(state, ct).ConfigureAwait(false);
            if (outcome == ExperienceStepOutcome.Completed)
                await host.ShowSuccessBeatAsync(context, ct).ConfigureAwait(false);
        }
        await store.SaveAsync(state with { OnboardingCompleted = true, CurrentStep = null }, ct).ConfigureAwait(false);
        host.Dismiss();
        return OnboardingRunOutcome.Completed;
    }

    /// <summary>Completes the step on screen, as its signal would (the host's Continue). False when none is waiting.</summary>
    public bool Advance()
    {
        lock (runLock)
            return advance?.TrySetResult() ?? false;
    }

    /// <summary>The host's answer, or Completed as soon as the step's signal fires or <see cref="Advance"/> is called
    /// (the presentation is then cancelled).</summary>
    private async Task<ExperienceStepOutcome> PresentAsync(ExperienceStepContext context, string? signal, CancellationToken ct)
    {
        if (signal is not null && Signals.HasFired(signal))
            return ExperienceStepOutcome.Completed;
        using var presenting = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var advanced = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (runLock)
            advance = advanced;
        try
        {
            var shown = host.PresentAsync(context, presenting.Token);
            var fired = signal is null ? advanced.Task : Task.WhenAny(Signals.WaitAsync(signal, presenting.Token), advanced.Task);
            if (await Task.WhenAny(shown, fired).ConfigureAwait(false) == shown && !advanced.Task.IsCompleted
                && (signal is null || !Signals.HasFired(signal)))
            {
                presenting.Cancel();
                return await shown.ConfigureAwait(false);
            }
            ct.ThrowIfCancellationRequested();
            presenting.Cancel();
            try { await shown.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            return ExperienceStepOutcome.Completed;
        }
        finally
        {
            lock (runLock)
                advance = null;
        }
    }

    /// <summary>Sends app_landed once per install.</summary>
    public async Task<bool> TryEmitAppLandedAsync(AccessState access, CancellationToken ct = default)
    {
        if (!await LanvabexJourney.ClaimOnceAsync(storage, "app_landed", ct).ConfigureAwait(false))
            return false;
        journey.EmitAppLanded(access);
        return true;
    }

    /// <summary>Whether the trial nudge is due now (<see cref="NudgePolicy"/>, once a session for this flow); when it
    /// is, the time is saved as the last nudge.</summary>
    public async Task<bool> ShouldShowTrialNudgeAsync(DateTimeOffset? trialStartedAt, ResolvedOfferScreens.NudgeCadence cadence,
        CancellationToken ct = default)
    {
        var state = await store.LoadAsync(ct).ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow;
        if (!NudgePolicy.ShouldShow(now, trialStartedAt, state.LastNudgeAt, nudgeShownThisSession, cadence))
            return false;
        nudgeShownThisSession = true;
        await store.SaveAsync(state with { LastNudgeAt = now }, ct).ConfigureAwait(false);
        return true;
    }

    public void EmitAppLanded(AccessState access) => journey.EmitAppLanded(access);

    public void EmitWelcomeShown() => journey.Emit("welcome_shown", ("promise", Config.Promise));

    public void EmitLoginScreenShown() => journey.EmitLoginScreenShown();

    public void EmitSignInCompleted(string provider, TimeSpan? elapsed)
        => journey.Emit("sign_in_completed", ("provider", provider), ("elapsed_ms", (long?)elapsed?.TotalMilliseconds));

    public void EmitTrialChooserShown(bool tryNowShown) => journey.Emit("trial_chooser_shown", ("try_now_shown", tryNowShown));

    public void EmitTrialExpiryChooserShown() => journey.Emit("trial_expiry_chooser_shown");

    public void EmitTrialFinalWallShown() => journey.Emit("trial_final_wall_shown");

    public void EmitTrialChooserChoice(TrialChooserChoice choice) => journey.Emit("trial_chooser_choice", ("choice", Snake(choice)));

    public void EmitTrialExpiryChoice(TrialExpiryChoice choice) => journey.Emit("trial_expiry_choice", ("choice", Snake(choice)));

    public void EmitTrialNudgeChoice(TrialNudgeChoice choice) => journey.Emit("trial_nudge_choice", ("choice", Snake(choice)));

    public void EmitOffersShown(OffersOrigin origin) => journey.Emit("offers_shown", ("origin", Snake(origin)));

    public void EmitOffersBack(OffersOrigin origin) => journey.Emit("offers_back", ("origin", Snake(origin)));

    /// <summary>SeeOffers → see_offers, as the screens name their choices.</summary>
    private static string Snake<T>(T value) where T : struct, Enum => JsonNamingPolicy.SnakeCaseLower.ConvertName(value.ToString());

    public void EmitTrialNudgeShown(TimeSpan trialAge, TimeSpan trialRemaining) => journey.EmitTrialNudgeShown(trialAge, trialRemaining);
}
