using System.Net.Http.Json;
using System.Text.Json;
using SayCopyPaste.Core;
using SayCopyPaste.Platform;
using SayCopyPaste.Services;

namespace SayCopyPaste.Tests;

/// <summary>The dictation engine as Composition wires it (hotkey → capture → transcription through the stand-in →
/// vocabulary → clipboard → history → sync), with the keyboard, microphone and clipboard played by the test.</summary>
[Collection("saycopypaste")]
public sealed class DictationTests(SayCopyPasteFixture fixture) : IAsyncLifetime
{
    /// <summary>
    /// Made once and played for every capture in every test here.
    /// </summary>
    private static readonly byte[] Numbers = SayCopyPasteFixture.SpokenWav("one two three four five");
    private readonly Keys keys = new();
    private readonly Microphone mic = new();
    private readonly Clipboard clipboard = new();
    private DictationOrchestrator orchestrator = null!;

    /// <summary>
    /// Each test gets a new orchestrator over the fake keys, microphone and clipboard.
    /// </summary>
    public Task InitializeAsync()
    {
        orchestrator = new DictationOrchestrator(keys, mic, clipboard, new TranscriptionService());
        orchestrator.Start();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        orchestrator.Dispose();
        // Signing back in unpaid keeps paid access from leaking into the next test of the
        // collection.
        await fixture.SignInAsync(paid: false);
    }

    [Fact]
    public async Task Paid_account_speech_is_transcribed_by_the_stand_in()
    {
        await fixture.SignInAsync(paid: true);

        // This calls the service directly, without the orchestrator.
        var result = await new TranscriptionService().TranscribeAsync(Numbers);

        Assert.True(result.IsPaidPro);
        Assert.Contains("three", result.Text);
    }

    [Fact]
    public async Task Unpaid_account_gets_the_upsell_and_records_nothing()
    {
        await fixture.SignInAsync(paid: false);
        string? upsell = null;
        orchestrator.UpsellRequested += reason => upsell = reason;

        // An unpaid press must raise the upsell with its reason, never start the microphone and
        // stay Idle. The service refuses too.
        keys.Press(ctrl: false);

        Assert.Equal("dictation_requires_pro", upsell);
        Assert.Equal(0, mic.Starts);
        Assert.Equal(OrchestratorState.Idle, orchestrator.State);
        await Assert.ThrowsAsync<SubscriptionRequiredException>(() => new TranscriptionService().TranscribeAsync(Numbers));
    }

    /// <summary>A refusal the service gives mid-dictation (402: the account's purchase ended after access was read)
    /// opens the upsell, goes out under the refusal's reason, not as no speech, and leaves Settings → Account reading
    /// what the account has, not the Pro an earlier dictation's answer recorded.</summary>
    [Fact]
    public async Task A_refusal_during_dictation_opens_the_upsell_is_reported_and_ends_the_pro_reading()
    {
        await fixture.SignInAsync(paid: true);
        // A paid dictation first records Pro from an answer. Then the purchase ends on the server
        // without the client re-reading.
        await DictateAsync(ctrl: false);
        (await fixture.Http.PostAsJsonAsync(fixture.Url + "/test/entitlements", new { email = fixture.Email, app = "saycopypaste", paid = false })).EnsureSuccessStatusCode();
        string? upsell = null;
        orchestrator.UpsellRequested += reason => upsell = reason;
        var failed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Continuations run asynchronously so the test does not resume inside the orchestrator's
        // event.
        orchestrator.StateChanged += s => { if (s == OrchestratorState.Failed) failed.TrySetResult(); };

        keys.Press(ctrl: false);
        await Task.Delay(300);
        keys.Release();
        await failed.Task.WaitAsync(TimeSpan.FromSeconds(60));

        Assert.NotNull(upsell);
        const string refused = "\"reason\":\"dictation_requires_pro\"";
        // Poll the server's capture log for up to five seconds for the refusal's reason.
        for (var i = 0; i < 50 && !(await fixture.Http.GetStringAsync(fixture.Url + "/test/log/capture")).Contains(refused); i++)
            await Task.Delay(100);
        Assert.Contains(refused, await fixture.Http.GetStringAsync(fixture.Url + "/test/log/capture"));
        // The upsell re-reads access; the Account pane then derives its line as MainWindowViewModel does.
        var auth = CentralAuthService.Instance;
        await auth.ReadAccessAsync(TaldaTo.LanvabexEntitlementReadKind.ForceFreshAfterMutation);
        // After the re-read, the pane must say not subscribed and offer the upgrade, despite
        // ServerReportedPro from the earlier answer.
        var pane = ViewModels.MainWindowViewModel.DeriveAccountPane(auth.IsSignedIn, auth.Email, auth.HasActiveEntitlement, SubscriptionService.Instance.ServerReportedPro, SubscriptionService.Instance.TrialActive);
        Assert.EndsWith("· Not subscribed", pane.StatusLine);
        Assert.True(pane.ShowUpgrade);
    }

    [Fact]
    public async Task Ctrl_appends_to_the_chain_esc_cancels_and_a_plain_dictation_files_the_chain()
    {
        await fixture.SignInAsync(paid: true);

        var first = await DictateAsync(ctrl: false);
        // Ctrl appends to the chain, and the microphone plays the same speech each time, so the
        // chain joins two copies of the first text.
        var chained = await DictateAsync(ctrl: true);
        keys.Press(ctrl: false);
        // Esc cancels before any release, so nothing reaches the clipboard: three writes in all.
        keys.Esc();
        Assert.Equal(OrchestratorState.Idle, orchestrator.State);
        // A plain dictation files the two-item chain into the saved chains and starts a new chain
        // of one.
        var afterNew = await DictateAsync(ctrl: false);

        Assert.Equal(orchestrator.LastResultText, afterNew);
        Assert.Equal(DictationOrchestrator.JoinChainText([new(Guid.Empty, first, false), new(Guid.Empty, first, true)]), chained);
        Assert.Equal(3, clipboard.Writes.Count);
        Assert.Single(orchestrator.CurrentChainSnapshot());
        Assert.Equal(2, Assert.Single(orchestrator.SavedChainsSnapshot()).Count);
    }

    [Fact]
    public async Task Vocabulary_corrections_apply_to_the_transcribed_text()
    {
        await fixture.SignInAsync(paid: true);
        var plain = await DictateAsync(ctrl: false);
        // Map the transcript's first word. Only that word may change.
        var misheard = plain.Split(' ')[0];
        VocabularyStore.Instance.Add(misheard, "Lanvabex");
        try
        {
            Assert.Equal("Lanvabex" + plain[misheard.Length..], await DictateAsync(ctrl: false));
        }
        finally
        {
            // The vocabulary store is a shared instance, so the entry is removed even when the
            // assert fails.
            VocabularyStore.Instance.Remove(new VocabularyStore.Entry(misheard, "Lanvabex"));
        }
    }

    [Fact]
    public async Task A_dictation_is_kept_in_history_synced_and_fetched_back()
    {
        await fixture.SignInAsync(paid: true);
        var text = await DictateAsync(ctrl: false);
        var item = TranscriptHistory.Instance.Items.First(i => i.Text == text);
        // The remote id arrives after the sync, polled for up to five seconds. Clearing and
        // fetching must bring back the same id and text.
        for (var i = 0; i < 50 && item.RemoteId is null; i++) await Task.Delay(100);
        Assert.NotNull(item.RemoteId);

        TranscriptHistory.Instance.Clear();
        await DictationSyncService.Instance.FetchAllAsync();

        Assert.Contains(TranscriptHistory.Instance.Items, i => i.RemoteId == item.RemoteId && i.Text == text);
    }

    [Fact]
    public void A_dictation_deleted_in_the_library_leaves_history()
    {
        var history = TranscriptHistory.Instance;
        var remoteId = Guid.NewGuid().ToString("N");
        history.MergeRemote(new TranscriptHistory.Item { RemoteId = remoteId, Text = "deleted on another device", DurationSeconds = 2 });
        Assert.Contains(history.Items, i => i.RemoteId == remoteId);

        // A remote item with empty text for a known id removes the local one.
        history.MergeRemote(new TranscriptHistory.Item { RemoteId = remoteId, Text = "" });

        Assert.DoesNotContain(history.Items, i => i.RemoteId == remoteId);
    }

    /// <summary>Holds the hotkey past the tap threshold, releases it and waits for the clipboard write.</summary>
    private async Task<string> DictateAsync(bool ctrl)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnState(OrchestratorState s) { if (s is OrchestratorState.Completed or OrchestratorState.Failed) done.TrySetResult(); }
        orchestrator.StateChanged += OnState;
        keys.Press(ctrl);
        await Task.Delay(300);
        keys.Release();
        await done.Task.WaitAsync(TimeSpan.FromSeconds(60));
        orchestrator.StateChanged -= OnState;
        // Failed also ends the wait, so a null LastError is what shows the dictation succeeded.
        Assert.Null(orchestrator.LastError);
        return clipboard.Writes[^1];
    }

    private sealed class Keys : IHotkeyMonitor
    {
        public event EventHandler<HotkeyDownEventArgs>? HotkeyDown;
        public event EventHandler? HotkeyUp;
        public event EventHandler? CancelKeyPressed;
        public HotkeyChoice Hotkey { get; set; }
        public bool IsRunning { get; private set; }
        public void Start() => IsRunning = true;
        public void Stop() => IsRunning = false;
        public void Dispose() { }
        /// <summary>
        /// Events are raised synchronously on the caller's thread.
        /// </summary>
        public void Press(bool ctrl) => HotkeyDown?.Invoke(this, new HotkeyDownEventArgs(ctrl));
        public void Release() => HotkeyUp?.Invoke(this, EventArgs.Empty);
        public void Esc() => CancelKeyPressed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Plays the made-up speech as the recording.</summary>
    private sealed class Microphone : IAudioCapture
    {
        public int Starts, Stops;
        public bool IsRecording { get; private set; }
        public void Start() { Starts++; IsRecording = true; }
        public Task<CaptureResult> StopAsync(CancellationToken ct = default)
        {
            Stops++;
            IsRecording = false;
            return Task.FromResult(new CaptureResult(Numbers, (Numbers.Length - 44) / 32000.0, "test microphone"));
        }
        public string LastCaptureFailureDetail => "";
        public string PreferredDeviceId { get; set; } = "";
        public IReadOnlyList<AudioInputDevice> EnumerateInputDevices() => [];
        public double CurrentLevel => 0;
        public bool IsProbing => false;
        public bool StartLevelProbe() => false;
        public void StopLevelProbe() { }
        public void Dispose() { }
    }

    private sealed class Clipboard : IClipboardWriter
    {
        public List<string> Writes { get; } = [];
        public Task<bool> WriteAsync(string text, CancellationToken ct = default)
        {
            lock (Writes) Writes.Add(text);
            return Task.FromResult(true);
        }
    }
}
