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
        return new OnboardingFlow(config, host, signals, manager.Journey, store, storage);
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

    public async Task<OnboardingRunOutcome> RunAsync(CancellationToken ct = default)
    {
        var state = await store.LoadAsync(ct).ConfigureAwait(false);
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
            journey.Emit("experience_step", ("step", step.Id), ("outcome", outcome.ToString().ToLowerInvariant()));
            if (outcome == ExperienceStepOutcome.Aborted)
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

    /// <summary>The host's answer, or Completed as soon as the step's signal fires (the presentation is then cancelled).</summary>
    private async Task<ExperienceStepOutcome> PresentAsync(ExperienceStepContext context, string? signal, CancellationToken ct)
    {
        if (signal is not null && Signals.HasFired(signal))
            return ExperienceStepOutcome.Completed;
        using var presenting = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var shown = host.PresentAsync(context, presenting.Token);
        if (signal is null)
            return await shown.ConfigureAwait(false);
        var fired = Signals.WaitAsync(signal, presenting.Token);
        if (await Task.WhenAny(shown, fired).ConfigureAwait(false) == shown && !Signals.HasFired(signal))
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

    /// <summary>Sends app_landed once per install.</summary>
    public async Task<bool> TryEmitAppLandedAsync(AccessState access, CancellationToken ct = default)
    {
        if (!await LanvabexJourney.ClaimOnceAsync(storage, "app_landed", ct).ConfigureAwait(false))
            return false;
        journey.EmitAppLanded(access);
        return true;
    }

    public void EmitWelcomeShown() => journey.Emit("welcome_shown", ("promise", Config.Promise));

    public void EmitTrialNudgeShown(TimeSpan trialAge, TimeSpan trialRemaining) => journey.EmitTrialNudgeShown(trialAge, trialRemaining);
}
