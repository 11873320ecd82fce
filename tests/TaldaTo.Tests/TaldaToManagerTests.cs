using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using TaldaTo.Diagnostics;
using TaldaTo.Onboarding;
using TaldaTo.ReviewMode;

namespace TaldaTo.Tests;

public sealed class TaldaToManagerTests(StandInServer server) : IClassFixture<StandInServer>
{
    private static string NewEmail() => $"t{Guid.NewGuid():N}@lanvabex.test";

    private async Task<TaldaToManager> SignedInAsync(string email, ILanvabexStorage? storage = null)
    {
        var manager = await TaldaToManager.CreateAsync(server.Config(email), storage);
        await manager.SignInAsync("test", default, OAuthClient.ProviderHint.Email);
        return manager;
    }

    [Fact]
    public async Task SignsInThroughTheLoopbackAndReadsUnpaidAccess()
    {
        var email = NewEmail();
        await using var manager = await SignedInAsync(email);

        Assert.Equal(TaldaToManager.State.SignedIn, manager.CurrentState);
        Assert.Equal(email, manager.Account!.Email);
        var access = await manager.GetAccessStateAsync(LanvabexEntitlementReadKind.Fresh);
        Assert.Equal(AccessStateKind.Unentitled, access.Kind);
        Assert.False(access.IsUsable);
        Assert.True(manager.HasResolvedAccessVerdict);
    }

    [Fact]
    public async Task AccessIsPaidOnlyAfterTheTestCall()
    {
        var email = NewEmail();
        await using var manager = await SignedInAsync(email);
        var changes = 0;
        // Counts only the events that report premium as active.
        manager.EntitlementsChanged += (_, e) => changes += e.IsPremiumActive ? 1 : 0;
        var named = new List<string?>();
        manager.PropertyChanged += (_, e) => named.Add(e.PropertyName);
        Assert.Equal(AccessStateKind.Unentitled, (await manager.GetAccessStateAsync()).Kind);

        // Paid state flips on the server. The forced refresh below is the read that must pick it
        // up.
        await server.SetPaidAsync(email, "markdly", true);
        var access = await manager.GetAccessStateAsync(LanvabexEntitlementReadKind.ForceRefresh);

        Assert.True(access.IsPurchased);
        Assert.Equal("markdly_pro", access.Entitlement!.LookupKey);
        // Exactly one premium change is raised for the switch to paid.
        Assert.Equal(1, changes);
        Assert.Contains(nameof(TaldaToManager.Entitlements), named);
        // The token source caps the wait at 5000 ms.
        Assert.True(await manager.WaitForActivationAsync("markdly_pro", new CancellationTokenSource(5000).Token));
    }

    [Fact]
    public async Task CheckoutGivesAUrlAndLeavesTheAccountUnpaid()
    {
        await using var manager = await SignedInAsync(NewEmail());
        var changes = new List<string?>();
        manager.PropertyChanged += (_, e) => changes.Add(e.PropertyName);

        var url = await manager.OpenCheckoutAsync(new PaddlePlan { Plan = "monthly" });
        var poll = await manager.ReadForActivationPollAsync();
        // Opening checkout and polling change ActivationState exactly once between them.
        Assert.Single(changes, nameof(TaldaToManager.ActivationState));

        Assert.StartsWith(new Uri(server.BaseUrl, "/checkout/").ToString(), url);
        Assert.Equal(ActivationPollOutcome.Pending, poll.Outcome);
        Assert.False((await manager.GetAccessStateAsync()).IsPurchased);
        Assert.EndsWith("/portal", await manager.GetSubscriptionPortalUrlAsync());
    }

    [Fact]
    public async Task TrialsAndClaimsAreRefused()
    {
        await using var manager = await SignedInAsync(NewEmail());

        var trial = await manager.StartTrialAsync(LanvabexTrialKind.NoCardPremium24h, "marker-1", "linux", "install-1");
        var claim = await manager.ConsumeClaimAsync("claim-1");
        var gift = await manager.ClaimOfferAsync("gift_diskaroo", "linux", "install-1");

        Assert.Equal((false, "trial_unavailable"), (trial.Granted, trial.RefusedReason));
        Assert.False(claim.Bound);
        Assert.Equal(Offer.OfferClaimOutcome.Unavailable, gift.Outcome);
        Assert.Equal(AccessStateKind.Unentitled, (await manager.GetAccessStateAsync()).Kind);
    }

    [Fact]
    public async Task SessionIsRestoredFromStorage()
    {
        var email = NewEmail();
        var storage = new MemoryStorage();
        // Disposing the manager leaves the session in storage for the next one.
        await (await SignedInAsync(email, storage)).DisposeAsync();

        await using var restored = await TaldaToManager.CreateAsync(server.Config(email), storage);
        var result = await restored.RestoreWithResultAsync();

        Assert.Equal(RestoreOutcome.SignedIn, result.Outcome);
        Assert.Equal(email, restored.Account!.Email);
        Assert.True(restored.HasPersistedSession);
        Assert.True(result.AccessResolved);
    }

    [Fact]
    public async Task SignOutEndsTheSessionHereAndAtTheService()
    {
        var email = NewEmail();
        var storage = new MemoryStorage();
        await using var manager = await SignedInAsync(email, storage);
        // The access token is captured before sign-out, to check afterwards that the service no
        // longer accepts it.
        var bas = Encoding.UTF8.GetString(storage.Values["bas.v1"]);

        await manager.SignOutAsync();

        Assert.Equal(TaldaToManager.State.SignedOut, manager.CurrentState);
        Assert.Equal(AccessStateKind.Unknown, manager.AccessState.Kind);
        await using var next = await TaldaToManager.CreateAsync(server.Config(email), storage);
        Assert.Equal(RestoreOutcome.NoSession, (await next.RestoreWithResultAsync()).Outcome);
        using var whoami = new HttpRequestMessage(HttpMethod.Get, new Uri(server.BaseUrl, "/api/whoami"));
        whoami.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bas);
        // Unauthorized here shows the session was ended at the service, not only removed from
        // storage.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Http.SendAsync(whoami)).StatusCode);
    }

    [Fact]
    public async Task OfflineRestoreUsesTheVerifiedCacheAndRejectsATamperedOne()
    {
        var email = NewEmail();
        var storage = new MemoryStorage();
        await using (var manager = await SignedInAsync(email, storage))
            await manager.GetAccessStateAsync();
        var offline = new Uri("http://127.0.0.1:9/");

        await using (var intact = await TaldaToManager.CreateAsync(server.Config(email, offline), storage))
        {
            Assert.Equal(RestoreOutcome.SignedInOffline, (await intact.RestoreWithResultAsync()).Outcome);
            Assert.Equal(AccessStateKind.Unentitled, intact.AccessState.Kind);
            // Access comes from the cache, not from a resolved read.
            Assert.False(intact.LastEntitlementReadResolved);
        }

        // A payload granting pro, written without the key: its MAC no longer matches.
        using var record = JsonDocument.Parse(storage.Values["entitlement_cache.v1"]);
        var payload = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(
            Convert.FromBase64String(record.RootElement.GetProperty("payload").GetString()!))!;
        // Grants pro but keeps the old MAC. The record now fails verification.
        payload["Entitlements"] = JsonSerializer.SerializeToElement(new[] { new Entitlement("markdly_pro", "markdly", "paddle", true) });
        storage.Values["entitlement_cache.v1"] = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string>
        {
            ["payload"] = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(payload)),
            ["mac"] = record.RootElement.GetProperty("mac").GetString()!,
        });
        await using var tampered = await TaldaToManager.CreateAsync(server.Config(email, offline), storage);
        await tampered.RestoreWithResultAsync();

        // A rejected cache yields Unknown, not the forged pro and not Unentitled.
        Assert.Equal(AccessStateKind.Unknown, tampered.AccessState.Kind);
        Assert.False(tampered.AccessState.IsUsable);
    }

    [Fact]
    public async Task ErrorsReachTheFirehoseOnlyWithConsent()
    {
        Environment.SetEnvironmentVariable(LanvabexConfig.ServerUrlVariable, server.BaseUrl.ToString());
        var marker = Guid.NewGuid().ToString("N");
        await ErrorFirehoseClient.InitializeSharedAsync(new MemoryStorage(), "install-1", "markdly", "linux", "1.2.3", "Debian 12");
        var client = ErrorFirehoseClient.Shared!;

        // A German region needs the EU opt-in note. Consent is off until enabled.
        Assert.Equal(ConsentToggleResult.NeedsEuOptInNote, await client.Consent.ResolveRegionAsync(new GeoResult("DE", true)));
        // Observed before consent, so it must not reach the log.
        client.Observe("error", "test", "dropped-" + marker);
        await client.Consent.EnableAsync();
        client.Observe("error", "test", "kept-" + marker, new InvalidOperationException("boom"));
        // Flushes so the kept entry is on the server before the log is read.
        await client.FlushAsync(default);

        var log = await server.Http.GetStringAsync(new Uri(server.BaseUrl, "/test/log/firehose"));
        Assert.Contains("kept-" + marker, log);
        Assert.DoesNotContain("dropped-" + marker, log);
        // Opt-out needs a confirmation step, and consent stays on until ConfirmOptOutAsync.
        Assert.Equal(ConsentToggleResult.ConfirmationRequired, await client.Consent.TryRequestOptOutAsync());
        Assert.True(await client.Consent.IsEnabledAsync());
        await client.Consent.ConfirmOptOutAsync();
        Assert.False(await client.Consent.IsEnabledAsync());
    }

    [Fact]
    public async Task ReviewIsFiledAtTheStandIn()
    {
        await using var manager = await SignedInAsync(NewEmail());
        var service = new ReviewModeService(new TaldaToReviewTransport(manager), null);
        service.AccountDidChange(manager.Account!.TaldaToId);
        await service.WaitForCheckAsync();

        var filed = await service.SubmitAsync(new ReviewSubmission
        {
            Body = "Bold does nothing",
            App = "markdly",
            Version = "1.2.3",
            Channel = "stable",
            System = "Debian GNU/Linux 12",
            Attachments = [new ReviewAttachment("window.png", "image/png", [137, 80, 78, 71])],
        });

        Assert.True(service.IsEligible);
        Assert.True(filed.Number > 0);
        Assert.Equal(1, filed.Attached);
    }

    [Fact]
    public async Task JourneyEventsReachTheAppEventsEndpoint()
    {
        await using var manager = await SignedInAsync(NewEmail());
        var marker = Guid.NewGuid().ToString("N");

        manager.Journey.Emit("trial_chooser_choice", ("choice", marker));

        // Emit returns before delivery, so this polls up to 50 times at 100 ms, about 5 s.
        for (var i = 0; i < 50 && !(await server.Http.GetStringAsync(new Uri(server.BaseUrl, "/test/log/app-events"))).Contains(marker); i++)
            await Task.Delay(100);
        var log = await server.Http.GetStringAsync(new Uri(server.BaseUrl, "/test/log/app-events"));
        Assert.Contains(marker, log);
        Assert.Contains("trial_chooser_choice", log);
    }

    [Fact]
    public async Task OnboardingStateIsKeptPerAccountInTheAppStorage()
    {
        var storage = new MemoryStorage();
        var store = new LanvabexOnboardingStateStore(storage);
        await store.SetAccountAsync("acct-a");
        await store.SaveAsync(OnboardingState.Empty with { FirstRunCompleted = true, CompletedStepIds = ["bold"] });

        // Another account sees empty state. A second store over the same storage reads acct-a's
        // state back.
        await store.SetAccountAsync("acct-b");
        Assert.Equal(OnboardingState.Empty, await store.LoadAsync());
        var again = new LanvabexOnboardingStateStore(storage);
        await again.SetAccountAsync("acct-a");
        Assert.Equal(OnboardingState.Empty with { FirstRunCompleted = true, CompletedStepIds = ["bold"] }, await again.LoadAsync());
    }

    [Fact]
    public async Task UnreadableStorageHoldsTheAccountInsteadOfSigningOut()
    {
        // LockedStorage throws on every read, write and remove.
        await using var manager = await TaldaToManager.CreateAsync(server.Config(NewEmail()), new LockedStorage());

        var result = await manager.RestoreWithResultAsync();

        Assert.Equal(RestoreOutcome.StorageUnavailable, result.Outcome);
        Assert.Equal(TaldaToManager.State.SessionStorageUnavailable, manager.CurrentState);
        Assert.Equal(StorageReadStatus.Unavailable, manager.SessionStorageStatus);
        // Unreadable storage gives Unknown access rather than Unentitled or a sign-out.
        Assert.Equal(AccessStateKind.Unknown, (await manager.GetAccessStateAsync()).Kind);
    }

    [Fact]
    public async Task StoredSessionIsReadWithoutAManager()
    {
        var storage = new MemoryStorage();
        await using var manager = await SignedInAsync(NewEmail(), storage);

        // Reads the session straight from storage. The token must match the manager's.
        var read = await SessionTokenReader.ReadAsync(storage);
        Assert.Equal(DiagnosticsSessionStatus.Present, read.Status);
        Assert.Equal((await manager.ReadDiagnosticsSessionAsync()).Token, read.Token);

        await manager.SignOutAsync();
        Assert.Equal(DiagnosticsSessionStatus.SignedOut, (await SessionTokenReader.ReadAsync(storage)).Status);
        // Locked storage reads as Unavailable, not as signed out.
        Assert.Equal(DiagnosticsSessionStatus.Unavailable, (await SessionTokenReader.ReadAsync(new LockedStorage())).Status);
    }

    private sealed class LockedStorage : ILanvabexStorage
    {
        public Task SetSecretAsync(string key, byte[] value, CancellationToken ct = default) => throw new LanvabexStorageUnavailableException();

        public Task<byte[]?> GetSecretAsync(string key, CancellationToken ct = default) => throw new LanvabexStorageUnavailableException();

        public Task RemoveSecretAsync(string key, CancellationToken ct = default) => throw new LanvabexStorageUnavailableException();
    }

    [Fact]
    public void TrialCountsOnlyWhileRunningWithAKind()
    {
        var now = DateTimeOffset.UtcNow;
        // Started an hour ago, expires in five minutes.
        var running = new TrialStatus(true, LanvabexTrialKind.NoCardPremium24h, now.AddHours(-1), now.AddMinutes(5));

        Assert.True(TaldaToManager.IsTrialActiveAt(running, now));
        // At exactly ExpiresAt the trial is no longer active; the end is exclusive.
        Assert.False(TaldaToManager.IsTrialActiveAt(running, now.AddMinutes(5)));
        // Running with kind None, inactive, or with no expiry: each alone makes it not count.
        Assert.False(TaldaToManager.IsTrialActiveAt(running with { KindValue = LanvabexTrialKind.None }, now));
        Assert.False(TaldaToManager.IsTrialActiveAt(running with { Active = false }, now));
        Assert.False(TaldaToManager.IsTrialActiveAt(running with { ExpiresAt = null }, now));
    }

    [Fact]
    public async Task DeprecationNoticeCarriesTheSunsetOnceAndOnlyForAnOlderLibrary()
    {
        var notices = new List<LibVersionPolicy>();
        // LibVersion 0.1.6 is below the server minimum of 0.2.0.
        var config = new LanvabexConfig("markdly", "1.0.0", "0.1.6", new Uri("http://127.0.0.1:9/"));
        await using var manager = await TaldaToManager.CreateAsync(config, null, new HttpClient(new DeprecatingHandler("0.2.0")));
        manager.DeprecationNoticeReceived += (_, policy) => notices.Add(policy);

        // Both sign-ins get the deprecation headers, yet only one notice is raised.
        for (var i = 0; i < 2; i++)
            await Assert.ThrowsAsync<LanvabexInstallTokenRejectedException>(() => manager.SignInWithInstallTokenAsync("tok"));

        var notice = Assert.Single(notices);
        Assert.Equal("0.2.0", notice.MinVersion);
        // The Sunset header is parsed as an HTTP date in UTC.
        Assert.Equal(new DateTimeOffset(2027, 7, 1, 0, 0, 0, TimeSpan.Zero), notice.Sunset);

        await using var current = await TaldaToManager.CreateAsync(config with { LibVersion = "0.2.0" }, null,
            new HttpClient(new DeprecatingHandler("0.2.0")));
        current.DeprecationNoticeReceived += (_, policy) => notices.Add(policy);
        await Assert.ThrowsAsync<LanvabexInstallTokenRejectedException>(() => current.SignInWithInstallTokenAsync("tok"));
        // A library already at the minimum version gets no notice.
        Assert.Single(notices);
    }

    private sealed class DeprecatingHandler(string minVersion) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var answer = new HttpResponseMessage(HttpStatusCode.BadRequest)
            {
                Content = new StringContent("{\"error\":\"invalid_install_token\"}", Encoding.UTF8, "application/json"),
            };
            // These headers come on a 400 answer; the notice is read even from a failed request.
            answer.Headers.Add("X-Lanvabex-Min-Lib-Version", minVersion);
            answer.Headers.Add("Sunset", "Thu, 01 Jul 2027 00:00:00 GMT");
            return Task.FromResult(answer);
        }
    }
}
