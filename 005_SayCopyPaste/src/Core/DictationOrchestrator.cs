using System.Diagnostics;
using SayCopyPaste.Platform;
using SayCopyPaste.Services;
using SayCopyPaste.UI;

namespace SayCopyPaste.Core;

/// <summary>
/// The dictation engine: hotkey → record → transcribe → clipboard → history → sync.
/// Hold the hotkey and release to finish, or tap it (release within
/// <see cref="Constants.Audio.MinimumHoldSeconds"/>) to keep recording until the next press.
/// Ctrl held at the press appends the new text to the active chain and copies the whole chain;
/// Esc cancels a recording or a transcription in flight. A plain dictation starts a new chain and
/// files the previous multi-part chain under the recent (saved) chains.
/// </summary>
public sealed class DictationOrchestrator : IDisposable
{
    public sealed record Segment(Guid Id, string Text, bool IsAppended);

    private const int MaxSavedChains = 5;
    private readonly IHotkeyMonitor _hotkey;
    private readonly IAudioCapture _audio;
    private readonly IClipboardWriter _clipboard;
    private readonly TranscriptionService _transcription;
    private readonly DiagnosticUploader? _diagnosticUploader;
    private readonly object _sync = new();
    private readonly List<Segment> _chain = [];
    private readonly List<IReadOnlyList<Segment>> _saved = [];
    private readonly Stopwatch _held = new();
    private CancellationTokenSource? _cts;
    private bool _latched;

    public DictationOrchestrator(IHotkeyMonitor hotkey, IAudioCapture audio, IClipboardWriter clipboard,
        TranscriptionService transcription, DiagnosticUploader? diagnosticUploader = null)
    {
        _hotkey = hotkey;
        _audio = audio;
        _clipboard = clipboard;
        _transcription = transcription;
        _diagnosticUploader = diagnosticUploader;
    }

    public event Action<OrchestratorState>? StateChanged;
    /// <summary>Raised with the reason when dictation needs a subscription.</summary>
    public event Action<string>? UpsellRequested;

    public OrchestratorState State { get; private set; } = OrchestratorState.Idle;
    public string? LastError { get; private set; }
    /// <summary>The last transcription delivered to the clipboard.</summary>
    public string? LastResultText { get; private set; }
    /// <summary>True while the recording in progress will be appended to the active chain.</summary>
    public bool IsAppendingCurrent { get; private set; }

    public void UpdateHotkey(HotkeyChoice choice) => _hotkey.Hotkey = choice;

    public void Start()
    {
        _hotkey.HotkeyDown += OnHotkeyDown;
        _hotkey.HotkeyUp += OnHotkeyUp;
        _hotkey.CancelKeyPressed += OnCancel;
        _hotkey.Start();
    }

    /// <summary>The first-run Record/Stop button: a press that latches like a tap, so the next press stops.</summary>
    public void ToggleRecording()
    {
        OnHotkeyDown(this, new HotkeyDownEventArgs(false));
        lock (_sync) if (State == OrchestratorState.Recording) _latched = true;
    }

    private void OnHotkeyDown(object? sender, HotkeyDownEventArgs e)
    {
        lock (_sync)
        {
            if (State == OrchestratorState.Recording)
            {
                // The press that ends a tap-latched recording.
                if (_latched) _ = FinishAsync();
                return;
            }
            if (State == OrchestratorState.Transcribing) return;
            if (!SubscriptionService.Instance.CanDictate())
            {
                UpsellRequested?.Invoke("dictation_requires_pro");
                return;
            }
            IsAppendingCurrent = e.AppendAugmenterHeld && _chain.Count > 0;
            _audio.Start();
            if (!_audio.IsRecording)
            {
                Fail(string.IsNullOrWhiteSpace(_audio.LastCaptureFailureDetail) ? "Couldn't open the microphone." : _audio.LastCaptureFailureDetail, "capture_failed");
                return;
            }
            _latched = false;
            _held.Restart();
            SetState(OrchestratorState.Recording);
        }
        Analytics.Track(Analytics.Event.DictationStarted, new() { ["append"] = IsAppendingCurrent });
    }

    private void OnHotkeyUp(object? sender, EventArgs e)
    {
        lock (_sync)
        {
            if (State != OrchestratorState.Recording || _latched) return;
            if (_held.Elapsed.TotalSeconds < Constants.Audio.MinimumHoldSeconds)
            {
                // A tap: keep recording until the next press.
                _latched = true;
                Analytics.Track(Analytics.Event.TapToggledOn);
                return;
            }
            _ = FinishAsync();
        }
    }

    private void OnCancel(object? sender, EventArgs e)
    {
        lock (_sync)
        {
            if (State == OrchestratorState.Recording) _ = _audio.StopAsync();
            else if (State == OrchestratorState.Transcribing) _cts?.Cancel();
            else return;
            SetState(OrchestratorState.Idle);
        }
        Analytics.Track(Analytics.Event.Canceled);
    }

    /// <summary>Runs with _sync held by the caller up to its first await.</summary>
    private async Task FinishAsync()
    {
        var cts = _cts = new CancellationTokenSource();
        var append = IsAppendingCurrent;
        SetState(OrchestratorState.Transcribing);
        try
        {
            var capture = await _audio.StopAsync(cts.Token).ConfigureAwait(false);
            if (!capture.Succeeded)
            {
                Fail(string.IsNullOrWhiteSpace(_audio.LastCaptureFailureDetail) ? "No sound came from the microphone." : _audio.LastCaptureFailureDetail, "capture_failed");
                return;
            }
            // Too short to be speech: a bumped key costs no transcription.
            if (capture.DurationSeconds < Constants.Audio.MinimumHoldSeconds)
            {
                SetState(OrchestratorState.Idle);
                return;
            }
            var result = await _transcription.TranscribeAsync(capture.Wav, cts.Token).ConfigureAwait(false);
            SubscriptionService.Instance.ApplyServerState(result.IsPaidPro);
            var text = VocabularyStore.Instance.Apply((result.Text ?? "").Trim());
            if (text.Length == 0)
            {
                Fail("Didn't catch any words — try again a little closer to the microphone.", null);
                return;
            }
            string clip;
            lock (_sync)
            {
                if (cts.IsCancellationRequested) return;
                if (!append) { SaveChain(); _chain.Clear(); }
                _chain.Add(new Segment(Guid.NewGuid(), text, append));
                clip = append ? JoinChainText(_chain) : text;
            }
            LastResultText = text;
            var item = TranscriptHistory.Instance.Add(text, capture.DurationSeconds, capture.DeviceLabel);
            if (item is not null) _ = DictationSyncService.Instance.UploadAsync(item);
            if (!await _clipboard.WriteAsync(clip, cts.Token).ConfigureAwait(false))
            {
                Fail("Couldn't copy to the clipboard — it's saved in History.", "clipboard_failed");
                return;
            }
            Analytics.Track(Analytics.Event.DictationCompleted, new() { ["append"] = append, ["duration_s"] = Math.Round(capture.DurationSeconds, 1) });
            Analytics.Track(Analytics.Event.ClipboardWritten);
            LastError = null;
            SetState(OrchestratorState.Completed);
            SetState(OrchestratorState.Idle);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Esc: OnCancel already returned to Idle.
        }
        catch (SubscriptionRequiredException ex)
        {
            // The refusal is the server's word that the account is not paid Pro, as a success's IsPaidPro is.
            SubscriptionService.Instance.ApplyServerState(false);
            Fail(ex.Message, null, "dictation_requires_pro");
            UpsellRequested?.Invoke(ex.Message);
        }
        catch (ServiceUnavailableException ex)
        {
            Fail(ex.Message, "transcription_unavailable");
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "dictation", "dictation_failed", ex);
            Fail(ex.Message, "dictation_failed");
        }
    }

    /// <summary>Failed, then straight back to Idle (the HUD holds the failure sign itself).</summary>
    private void Fail(string message, string? diagnosticReason, string reason = "no_speech")
    {
        LastError = message;
        Analytics.Track(Analytics.Event.DictationFailed, new() { ["reason"] = diagnosticReason ?? reason });
        if (diagnosticReason is not null) _ = _diagnosticUploader?.UploadAutoAsync(diagnosticReason);
        SetState(OrchestratorState.Failed);
        SetState(OrchestratorState.Idle);
    }

    private void SetState(OrchestratorState state)
    {
        State = state;
        StateChanged?.Invoke(state);
    }

    // ---- chains (header menu) ----

    public int CurrentChainCount { get { lock (_sync) return _chain.Count; } }
    public IReadOnlyList<Segment> CurrentChainSnapshot() { lock (_sync) return _chain.ToList(); }
    public IReadOnlyList<IReadOnlyList<Segment>> SavedChainsSnapshot() { lock (_sync) return _saved.ToList(); }

    public static string JoinChainText(IEnumerable<Segment> chain) => AppendCopyFormatter.Join(chain.Select(s => s.Text));

    public void CopyCurrentChain() => CopyChainText(CurrentChainSnapshot());
    public void CopyChainText(IReadOnlyList<Segment> chain)
    {
        var text = JoinChainText(chain);
        if (text.Length > 0) _ = _clipboard.WriteAsync(text);
    }

    public void ClearCurrentChain() { lock (_sync) _chain.Clear(); }

    public void RemoveSegment(Guid id)
    {
        lock (_sync) _chain.RemoveAll(s => s.Id == id);
        CopyCurrentChain();
    }

    /// <summary>Adds a saved chain's parts to the end of the active chain and copies the result.</summary>
    public void AppendChainToCurrent(IReadOnlyList<Segment> chain)
    {
        lock (_sync) _chain.AddRange(chain.Select(s => s with { Id = Guid.NewGuid(), IsAppended = _chain.Count > 0 || s.IsAppended }));
        CopyCurrentChain();
    }

    /// <summary>Makes a saved chain the active one (filing the active one) and copies it.</summary>
    public void RestoreChain(IReadOnlyList<Segment> chain)
    {
        lock (_sync)
        {
            _saved.Remove(chain);
            SaveChain();
            _chain.Clear();
            _chain.AddRange(chain);
        }
        CopyCurrentChain();
    }

    public void DeleteSavedChain(IReadOnlyList<Segment> chain) { lock (_sync) _saved.Remove(chain); }

    /// <summary>Files the active chain under the recent chains when it has more than one part.</summary>
    private void SaveChain()
    {
        if (_chain.Count < 2) return;
        _saved.Insert(0, _chain.ToList());
        if (_saved.Count > MaxSavedChains) _saved.RemoveAt(_saved.Count - 1);
    }

    public void Dispose()
    {
        _hotkey.HotkeyDown -= OnHotkeyDown;
        _hotkey.HotkeyUp -= OnHotkeyUp;
        _hotkey.CancelKeyPressed -= OnCancel;
        _cts?.Cancel();
        if (_audio.IsRecording) _ = _audio.StopAsync();
    }
}
