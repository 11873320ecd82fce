using TaldaTo.Offer;
using TaldaTo.Onboarding;
using DoorKind = TaldaTo.Offer.ResolvedOfferScreens.DoorKind;

namespace TaldaTo.Tests;

public sealed class OffersTests(StandInServer server) : IClassFixture<StandInServer>
{
    /// <summary>
    /// Shared by every test; variants are derived with `with`, so this instance stays unchanged.
    /// </summary>
    private static readonly OfferScreensBuiltin Builtin =
        OfferScreensBuiltin.Desktop("Markdly", "markdly", AppValueType.Rva, true, null, null, null, true);

    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    [Fact]
    public void NudgeWaitsForTheTrialToAgeAndKeepsItsInterval()
    {
        // First nudge no earlier than 1 h into the trial, then at most once a day.
        var cadence = new ResolvedOfferScreens.NudgeCadence(TimeSpan.FromHours(1), TimeSpan.FromDays(1));
        // Trial only 30 min old: too early.
        Assert.False(NudgePolicy.ShouldShow(Now, Now.AddMinutes(-30), null, false, cadence));
        Assert.True(NudgePolicy.ShouldShow(Now, Now.AddHours(-2), null, false, cadence));
        // The fourth argument set to true suppresses the nudge even when the timing allows it.
        Assert.False(NudgePolicy.ShouldShow(Now, Now.AddHours(-2), null, true, cadence));
        // Last shown 5 h ago, under the daily interval.
        Assert.False(NudgePolicy.ShouldShow(Now, Now.AddDays(-2), Now.AddHours(-5), false, cadence));
        Assert.True(NudgePolicy.ShouldShow(Now, Now.AddDays(-2), Now.AddDays(-1), false, cadence));
        // With no trial start there is never a nudge.
        Assert.False(NudgePolicy.ShouldShow(Now, null, null, false, cadence));
    }

    [Fact]
    public async Task FlowShowsTheNudgeOnceASessionAndRemembersIt()
    {
        // An in-memory store, so the test can read back what the flow recorded.
        var store = new InMemoryOnboardingStateStore();
        var flow = new OnboardingFlow(new OnboardingConfig(), new NoHost(), new OnboardingSignals(),
            new LanvabexJourney(null, "markdly", "linux", "1", "0", null), store, new MemoryStorage());

        Assert.True(await flow.ShouldShowTrialNudgeAsync(Now.AddDays(-1), ResolvedOfferScreens.NudgeCadence.Builtin));
        Assert.NotNull((await store.LoadAsync()).LastNudgeAt);
        // The same flow says no a second time; the first call stored LastNudgeAt.
        Assert.False(await flow.ShouldShowTrialNudgeAsync(Now.AddDays(-1), ResolvedOfferScreens.NudgeCadence.Builtin));
    }

    [Fact]
    public void BuiltinScreensOfferBothDoorsAndTheThreeSlots()
    {
        var journey = new LanvabexJourney(null, "markdly", "linux", "1", "0", null);
        var screens = OfferScreens.Resolve(Builtin, null, journey);
        var cards = OfferCards.Build(screens);

        Assert.Equal("builtin", screens.Source);
        // The builtin chooser offers both doors, in this order, and does not jump straight to the
        // offers.
        Assert.Equal([DoorKind.SeeOffers, DoorKind.TryNow], screens.Chooser.Doors.Select(d => d.Kind));
        Assert.False(MoneySurfaceRouter.OpensOffersDirectly(MoneySurface.TrialChooser, screens));
        // Three cards, in this order of store ids.
        Assert.Equal(["onetime", "premium_annual", "premium_lifetime"], cards.Offers.Select(c => c.Product.StoreId));
        var copy = OfferCardSet.Copies(cards.Final)[1];
        // The second copy in the final set maps back to the Gso card, whose wire value is "GSO".
        Assert.Equal(OfferSlot.Gso, cards.CardFor(copy)!.Slot);
        Assert.Equal("GSO", copy.Slot.WireValue());
        // Builtin resolution leaves no offer setup in the journey context.
        Assert.Null(journey.OfferSetupContext["offer_setup"]);
    }

    [Fact]
    public void SetupOverlaysTheBuiltinOnlyWhereItSaysSomething()
    {
        // Copy, price and store-id keys address a slot by its wire value, as in "card.GSO.title"
        // and "GSO".
        var setup = new OfferSetupDocument("s7")
        {
            Copy = new Dictionary<string, string> { ["chooser.headline"] = "Pick a plan", ["card.GSO.title"] = "Yearly" },
            Prices = new Dictionary<string, string> { ["GSO"] = "$36" },
            StoreIds = new Dictionary<string, string> { ["GSO"] = "pri_annual" },
            OffersDirectly = true,
            NudgeEveryHours = 48,
        };
        var screens = OfferScreens.Resolve(Builtin, setup);
        var annual = screens.Cards.Single(c => c.Slot == OfferSlot.Gso);

        // The source records which setup applied, as "setup:s7".
        Assert.Equal("setup:s7", screens.Source);
        Assert.Equal("Pick a plan", screens.Chooser.Headline);
        Assert.Equal(("Yearly", "$36", "pri_annual"), (annual.Copy.Title, annual.Copy.Price, annual.Product.StoreId));
        Assert.True(MoneySurfaceRouter.OpensOffersDirectly(MoneySurface.TrialChooser, screens));
        Assert.Equal(TimeSpan.FromHours(48), screens.Nudge.Cadence.Every);
        // Keys the setup does not give keep their builtin values, such as the expiry headline.
        Assert.Equal(OfferScreens.Resolve(Builtin, null).Expiry.Headline, screens.Expiry.Headline);

        // With setups off on desktop the setup is ignored, and a slot given a rejection reason is
        // dropped from the cards.
        var noSetups = Builtin with { OfferSetupsOnDesktop = false, RejectionReason = s => s == OfferSlot.Hook ? "store only" : null };
        var plain = OfferScreens.Resolve(noSetups, setup);
        Assert.Equal("builtin", plain.Source);
        Assert.DoesNotContain(plain.Cards, c => c.Slot == OfferSlot.Hook);
    }

    [Fact]
    public void SetupAnswerIsReadWithItsCopyPricesAndCadence()
    {
        // Snake-case keys are read with the auth client's serializer options.
        var setup = System.Text.Json.JsonSerializer.Deserialize<OfferSetupDocument>(
            """{"id":"s9","pinned":true,"copy":{"offers.headline":"Go Pro"},"prices":{"HOOK":"$19.99"},"offers_directly":true,"nudge_first_after_hours":6}""",
            LanvabexAuthClient.Json)!;
        var screens = OfferScreens.Resolve(Builtin, setup);

        Assert.True(setup.Pinned);
        // The "HOOK" price lands on the first card.
        Assert.Equal(("Go Pro", "$19.99"), (screens.Offers.Headline, screens.Cards[0].Copy.Price));
        Assert.Equal(TimeSpan.FromHours(6), screens.Nudge.Cadence.FirstAfter);
        // With this setup, only the See Offers door remains.
        Assert.Equal([DoorKind.SeeOffers], screens.Chooser.Doors.Select(d => d.Kind));
    }

    [Fact]
    public async Task OfferSetupFallsBackToTheBuiltinWhenTheServiceHasNone()
    {
        await using var manager = await SignedInAsync(NewEmail());
        manager.OfferSetup.Enabled = true;

        var screens = await manager.OfferSetup.ScreensAsync(Builtin);

        Assert.Equal("builtin", screens.Source);
        Assert.Null(manager.OfferSetup.Latest);
        Assert.False(manager.OfferSetup.IsPinned);
    }

    [Fact]
    public async Task UnpaidPurchaseStaysPendingAfterTheCheckoutOpens()
    {
        await using var manager = await SignedInAsync(NewEmail());
        var card = OfferCards.Build(OfferScreens.Resolve(Builtin, null)).Offers[1];
        Uri? opened = null;
        // The browser opener only captures the URL. ActivationWait bounds how long the runner
        // waits for the account to become paid before answering Pending.
        var runner = new OfferPurchaseRunner(manager, (uri, _) => { opened = uri; return Task.CompletedTask; })
        {
            ActivationWait = TimeSpan.FromSeconds(2),
        };
        var announced = 0;
        runner.CheckoutOpened += (_, _) => announced++;

        var outcome = await runner.RunAsync(card);

        Assert.IsType<OfferPurchaseOutcome.Pending>(outcome);
        Assert.Equal(1, announced);
        Assert.Contains("/checkout/", opened!.AbsolutePath);
        // ForceRefresh asks the service again, so cached access cannot mask that the account is
        // still unpaid.
        Assert.False((await manager.GetAccessStateAsync(LanvabexEntitlementReadKind.ForceRefresh)).IsUsable);
    }

    [Fact]
    public async Task PurchaseCompletesOnlyOnceTheAccountIsPaid()
    {
        var email = NewEmail();
        await using var manager = await SignedInAsync(email);
        var card = OfferCards.Build(OfferScreens.Resolve(Builtin, null)).Offers[0];
        var runner = new OfferPurchaseRunner(manager, (_, _) => Task.CompletedTask) { ActivationWait = TimeSpan.FromSeconds(20) };
        runner.CheckoutOpened += (_, _) => _ = server.SetPaidAsync(email, "markdly", true);

        Assert.IsType<OfferPurchaseOutcome.Purchased>(await runner.RunAsync(card));
        Assert.True(manager.AccessState.IsPurchased);
    }

    [Fact]
    public async Task PurchaseFailsWhenTheBrowserCannotOpenOrNoOneIsSignedIn()
    {
        await using var manager = await SignedInAsync(NewEmail());
        var card = OfferCards.Build(OfferScreens.Resolve(Builtin, null)).Offers[0];
        // An opener that throws yields Failed.
        var broken = new OfferPurchaseRunner(manager, (_, _) => throw new InvalidOperationException("no browser"));
        Assert.IsType<OfferPurchaseOutcome.Failed>(await broken.RunAsync(card));

        // A manager that never signed in fails with StoreError.
        await using var signedOut = await TaldaToManager.CreateAsync(server.Config(NewEmail()));
        var outcome = await new OfferPurchaseRunner(signedOut, (_, _) => Task.CompletedTask).RunAsync(card);
        Assert.Equal(OfferPurchaseFailure.StoreError, Assert.IsType<OfferPurchaseOutcome.Failed>(outcome).Reason);
    }

    [Fact]
    public void TrialExtensionKeepsTheDoorOpenOnlyWhenNoAnswerCame()
    {
        Assert.True(TrialExtendInteraction.Started().IsBusy);
        // A granted extension closes the door, and so does a refusal. Only a thrown error, where
        // no answer came, keeps it open and shows FailedText.
        var extended = TrialExtendInteraction.Resolve(new TrialExtensionResult(true, null, null), null);
        Assert.Equal((true, false), (extended.Extended, extended.ExtensionAvailable));
        Assert.False(TrialExtendInteraction.Resolve(new TrialExtensionResult(false, null, "trial_unavailable"), null).ExtensionAvailable);
        var failed = TrialExtendInteraction.Resolve(null, new HttpRequestException());
        Assert.Equal((true, TrialExtendInteraction.FailedText), (failed.ExtensionAvailable, failed.ErrorMessage));
    }

    [Fact]
    public void SpotlightCardAvoidsTheHoleAndKeepClearFrames()
    {
        // A 200×60 hole near the bottom of an 800×600 area; the 300×100 card is placed wholly
        // above it.
        var hole = new AnchorRect(100, 500, 200, 60);
        var below = GuidedSpotlightGeometry.PlaceCard(800, 600, 300, 100, hole, null, 12, 12);
        Assert.True(below.Fits);
        Assert.True(below.Y + 100 <= hole.Y);

        // A clear frame over the top 480 rows pushes the card to the right of the hole.
        var blocked = GuidedSpotlightGeometry.PlaceCard(800, 600, 300, 100, hole, [new AnchorRect(0, 0, 800, 480)], 12, 12);
        Assert.True(blocked.Fits);
        Assert.True(blocked.X >= hole.Right);
        // An area 200 wide cannot hold a card 300 wide.
        Assert.False(GuidedSpotlightGeometry.PlaceCard(200, 100, 300, 100, hole, null, 12, 12).Fits);
    }

    private static string NewEmail() => $"o{Guid.NewGuid():N}@lanvabex.test";

    private async Task<TaldaToManager> SignedInAsync(string email)
    {
        var manager = await TaldaToManager.CreateAsync(server.Config(email));
        await manager.SignInAsync("test", default, OAuthClient.ProviderHint.Email);
        return manager;
    }

    /// <summary>
    /// Host that shows nothing: every step is skipped and no anchor is found.
    /// </summary>
    private sealed class NoHost : IOnboardingHost
    {
        public void Resize(OnboardingStepSize size) { }

        public Task<ExperienceStepOutcome> PresentAsync(ExperienceStepContext context, CancellationToken ct)
            => Task.FromResult(ExperienceStepOutcome.Skipped);

        public Task ShowSuccessBeatAsync(ExperienceStepContext context, CancellationToken ct) => Task.CompletedTask;

        public AnchorRect? AnchorFrame(AnchorRef anchor) => null;

        public void Dismiss() { }
    }
}
