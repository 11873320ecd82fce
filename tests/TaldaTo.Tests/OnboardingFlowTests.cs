using TaldaTo.Onboarding;

namespace TaldaTo.Tests;

/// <summary>
/// Each test builds its flows over one shared Config of two steps: a guided step at index 0 that
/// waits for the "markdly_bold" signal, then a card at index 1.
/// </summary>
public sealed class OnboardingFlowTests
{
    private static readonly OnboardingConfig Config = new()
    {
        AppSlug = "markdly",
        AppName = "Markdly",
        Steps =
        [
            ExperienceStep.Guided("bold", "Make a word bold", "Click Bold.", new AnchorRef("bold_button"), "markdly_bold"),
            ExperienceStep.Card("cloud", "Your library", "Documents sync."),
        ],
    };

    /// <summary>
    /// Every call makes a new flow, but tests pass the same store. A later flow therefore starts
    /// from the progress the earlier one saved.
    /// </summary>
    private static OnboardingFlow Flow(FakeHost host, OnboardingSignals signals, IOnboardingStateStore store)
        => new(Config, host, signals, new LanvabexJourney(null, "markdly", "linux", "1.2.3", "0.1.0", null), store, new MemoryStorage());

    [Fact]
    public async Task GuidedStepCompletesOnItsSignalAndProgressIsSaved()
    {
        var signals = new OnboardingSignals();
        var store = new InMemoryOnboardingStateStore();
        // FakeHost has no answer for index 0. Without the signal fired here, the guided step would
        // wait until cancelled and the run would never finish.
        var host = new FakeHost { OnPresent = context => { if (context.Index == 0) signals.Fire("markdly_bold"); } };
        // Skipping the card still lets the run end as Completed, with the card listed under
        // SkippedStepIds.
        host.Answers[1] = ExperienceStepOutcome.Skipped;

        Assert.Equal(OnboardingRunOutcome.Completed, await Flow(host, signals, store).RunAsync());

        var state = await store.LoadAsync();
        Assert.Equal(["bold"], state.CompletedStepIds);
        Assert.Equal(["cloud"], state.SkippedStepIds);
        Assert.True(state.OnboardingCompleted);
        // The anchor is the fixed rectangle returned by FakeHost.AnchorFrame.
        Assert.Equal(new AnchorRect(1, 2, 3, 4), host.Contexts[0].Anchor);
        // Progress text counts from 1: index 1 of two steps reads "Step 2 of 2".
        Assert.Equal("Step 2 of 2", host.Contexts[1].ProgressText);
        // With onboarding marked completed, a fresh flow over the same store has nothing to show
        // and reports Empty.
        Assert.Equal(OnboardingRunOutcome.Empty, await Flow(new FakeHost(), signals, store).RunAsync());
    }

    [Fact]
    public async Task AbortedRunResumesAtTheStepItStoppedOn()
    {
        var store = new InMemoryOnboardingStateStore();
        var first = new FakeHost();
        // The first run skips step 0 and aborts on step 1. Only step 1 is left to resume.
        first.Answers[0] = ExperienceStepOutcome.Skipped;
        first.Answers[1] = ExperienceStepOutcome.Aborted;
        Assert.Equal(OnboardingRunOutcome.Aborted, await Flow(first, new OnboardingSignals(), store).RunAsync());

        var second = new FakeHost();
        // Only index 1 has an answer. If the resumed run showed step 0 again, it would block until
        // cancelled.
        second.Answers[1] = ExperienceStepOutcome.Completed;
        Assert.Equal(OnboardingRunOutcome.Completed, await Flow(second, new OnboardingSignals(), store).RunAsync());

        Assert.Equal(["cloud"], second.Contexts.Select(c => c.Step.Id));
        Assert.False((await store.LoadAsync()).FirstRunCompleted);
    }

    [Fact]
    public async Task EndRunWithdrawsTheStepOnceAndTheRunAborts()
    {
        var store = new InMemoryOnboardingStateStore();
        var flow = Flow(new FakeHost(), new OnboardingSignals(), store);
        // No run has started, so there is no step to withdraw and EndRun reports false.
        Assert.False(flow.EndRun(ExperienceStepOutcome.Aborted));

        var running = flow.RunAsync();
        // Polls until the flow has saved a current step. This makes EndRun land while step 0 is on
        // screen, where FakeHost waits for cancellation.
        while ((await store.LoadAsync()).CurrentStep is null)
            await Task.Delay(10);

        Assert.True(flow.EndRun(ExperienceStepOutcome.Aborted));
        // A second EndRun finds nothing left to withdraw, whatever outcome it passes.
        Assert.False(flow.EndRun(ExperienceStepOutcome.IncompleteNotCounted));
        Assert.Equal(OnboardingRunOutcome.Aborted, await running);
        Assert.False((await store.LoadAsync()).OnboardingCompleted);
    }

    [Fact]
    public async Task AdvanceCompletesTheGuidedStepOnScreenWithoutItsSignal()
    {
        var store = new InMemoryOnboardingStateStore();
        OnboardingFlow? flow = null;
        var advanced = false;
        // Advance runs from inside PresentAsync, so it hits the step on screen. No signal is ever
        // fired. The flow is assigned below, before RunAsync can call this.
        var host = new FakeHost { OnPresent = context => { if (context.Index == 0) advanced = flow!.Advance(); } };
        host.Answers[1] = ExperienceStepOutcome.Skipped;
        flow = Flow(host, new OnboardingSignals(), store);
        // Before the run there is no step to advance.
        Assert.False(flow.Advance());

        Assert.Equal(OnboardingRunOutcome.Completed, await flow.RunAsync());

        Assert.True(advanced);
        Assert.Equal(["bold"], (await store.LoadAsync()).CompletedStepIds);
        // After the run ends, Advance again has nothing on screen.
        Assert.False(flow.Advance());
    }

    [Fact]
    public void DecideHoldsUnknownAccessAndNeverOpensTheAppUnpaid()
    {
        var fresh = OnboardingState.Empty;
        var done = fresh with { OnboardingCompleted = true };
        // Unknown access holds even for a user who has not seen onboarding.
        Assert.Equal(PostAuthDestination.Hold, OnboardingFlow.Decide(AccessState.Unknown, fresh, true));
        // An unpaid user who has not finished onboarding goes to the experience. One who has
        // finished goes to the trial chooser. Only Entitled reaches App.
        Assert.Equal(PostAuthDestination.Experience, OnboardingFlow.Decide(AccessState.Unentitled, fresh, true));
        Assert.Equal(PostAuthDestination.TrialChooser, OnboardingFlow.Decide(AccessState.Unentitled, done, true));
        Assert.Equal(PostAuthDestination.App, OnboardingFlow.Decide(AccessState.Entitled(null), done, true));
    }

    private sealed class FakeHost : IOnboardingHost
    {
        /// <summary>The answer to the step at an index; a step without one waits until the flow cancels it.</summary>
        public Dictionary<int, ExperienceStepOutcome> Answers { get; } = [];

        public List<ExperienceStepContext> Contexts { get; } = [];

        /// <summary>
        /// Runs after the context is recorded and before the answer is looked up. A callback can
        /// therefore fire signals or call Advance mid-step.
        /// </summary>
        public Action<ExperienceStepContext> OnPresent { get; init; } = _ => { };

        public void Resize(OnboardingStepSize size) { }

        public async Task<ExperienceStepOutcome> PresentAsync(ExperienceStepContext context, CancellationToken ct)
        {
            Contexts.Add(context);
            OnPresent(context);
            if (Answers.TryGetValue(context.Index, out var answer))
                return answer;
            // An infinite delay ends only by cancellation, which throws. The flow sees that
            // exception, not the Aborted value returned below.
            await Task.Delay(Timeout.Infinite, ct);
            return ExperienceStepOutcome.Aborted;
        }

        public Task ShowSuccessBeatAsync(ExperienceStepContext context, CancellationToken ct) => Task.CompletedTask;

        /// <summary>
        /// Fixed so tests can compare the anchor a context carries.
        /// </summary>
        public AnchorRect? AnchorFrame(AnchorRef anchor) => new AnchorRect(1, 2, 3, 4);

        public void Dismiss() { }
    }
}
