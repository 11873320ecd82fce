using System;
using System.IO;
using Gtk;
using GObject;
using TalviDex;
using NorlaTo.Gtk;
using NorlaTo.Services;

namespace NorlaTo.Views;

/// <summary>
/// Small window shown while Screen Recorder is active. It is the only visible UI for the recording's lifetime.
///
/// Three phases on the same window: Starting -> Recording -> Ended (saved, failed, or aborted before recording began).
/// The window may itself appear in the recording.
/// </summary>
internal sealed class RecordingIndicatorWindow : ApplicationWindow
{
    private const string PauseIcon = "media-playback-pause-symbolic";
    private const string ResumeIcon = "media-playback-start-symbolic";
    private const string StopIcon = "media-playback-stop-symbolic";

    /// <summary>
    /// Shared across every phase; every recorder query and request below goes through
    /// _app.Recording.
    /// </summary>
    private readonly NorlaToApp _app;
    private readonly Label _status;        // visible during Starting and (final) Ended
    private readonly Box _recordRow;       // dot + timer + size + pause + stop — only during Recording
    private readonly Label _dot;
    private readonly Label _elapsed;
    private readonly Label _size;
    private readonly Button _sysChip;      // "mute the call audio" — only visible while that source is being captured
    private readonly Button _micChip;      // "don't hear my voice" — same
    private readonly LevelBar _sysMeter;
    private readonly LevelBar _micMeter;
    /// <summary>
    /// Captured flags are remembered from MarkRecording so ToggleMute can redraw a chip with the
    /// same "active" value it was first drawn with.
    /// </summary>
    private bool _sysCaptured;
    private bool _micCaptured;
    private readonly Button _pauseButton;
    private readonly Button _stopButton;
    private readonly Label _detail;
    private readonly Button _openButton;
    private readonly Button _folderButton;
    private readonly Button _closeButton;

    /// <summary>Ticks once a second while recording and re-reads the elapsed/size off the recorder — keeps the timer
    /// honest about what's actually in the file (so it doesn't stop while paused) instead of incrementing locally.</summary>
    private readonly UiTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>Polls the recorder's audio peak to animate the meters. ~10 Hz is plenty for a level bar.</summary>
    private readonly UiTimer _meterTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// Starts as Starting because the constructor ends in ShowStarting; every click handler and
    /// tick checks this before touching the recorder.
    /// </summary>
    private Phase _phase = Phase.Starting;
    /// <summary>
    /// Set only on a successful save; the Open and Show in Folder handlers read it and do nothing
    /// while it is null.
    /// </summary>
    private string? _savedPath;

    /// <summary>Set once GTK has destroyed the window, so callers can avoid touching a dead wrapper.</summary>
    public bool Destroyed { get; private set; }

    public RecordingIndicatorWindow(NorlaToApp app)
    {
        _app = app;
        Application = app.GtkApplication;
        Title = "Recording";
        SetDefaultSize(430, 96);
        Resizable = false;
        // The 80 and false are passed straight through to ScreenMonitors; the window is placed on
        // the pointer's monitor once it is mapped, not at construction.
        ScreenMonitors.PlaceOnPointerMonitorWhenMapped(this, 80, false);
        AddCssClass("norlato-root");

        var column = GtkUi.Box(Orientation.Vertical, 8);
        column.MarginStart = 14;
        column.MarginEnd = 14;
        column.MarginTop = 12;
        column.MarginBottom = 12;

        // Status line — "Starting recording…" during the warm-up, then the saved/failed result at the end. Hidden
        // while actually recording (the timer row below takes over).
        _status = new Label { Xalign = 0 };
        _status.AddCssClass("h2");
        column.Append(_status);

        // Recording-phase row: dot, elapsed time, growing file size, audio-source chips + level meters (shown only when
        // that source is actually being captured, SYS first), then pause/resume and stop.
        _recordRow = GtkUi.Box(Orientation.Horizontal, 8);

        _dot = new Label();
        _dot.AddCssClass("recording-dot");
        _dot.SetText("●");
        _recordRow.Append(_dot);

        _elapsed = new Label { Xalign = 0 };
        _elapsed.AddCssClass("hud-elapsed");
        _recordRow.Append(_elapsed);

        _size = new Label { Xalign = 0 };
        _size.AddCssClass("hud-size");
        _recordRow.Append(_size);

        // System audio ("SYS") sits before the mic in the recording row, each with its own level meter. Which chips are
        // shown is not known until the recording has actually started, which is after this window is built; see
        // MarkRecording.
        _sysChip = MakeAudioChip("SYS");
        // Both chips and both meters are always appended, hidden; SetChip decides per recording
        // which are shown, so the row layout never changes order.
        _micChip = MakeAudioChip("MIC");
        _sysMeter = MakeMeter();
        _micMeter = MakeMeter();

        // Muting/unmuting works only while actually recording; a chip is inert outside the Recording phase.
        _sysChip.OnClicked += (_, _) => ToggleMute(RecordingAudioSource.System);
        _micChip.OnClicked += (_, _) => ToggleMute(RecordingAudioSource.Microphone);
        _recordRow.Append(_sysChip);
        _recordRow.Append(_sysMeter);
        _recordRow.Append(_micChip);
        _recordRow.Append(_micMeter);

        _meterTimer.Tick += OnMeterTick;

        // Spacer pushes the action buttons to the far right of the recording row.
        var spacer = new Label();
        spacer.Hexpand = true;
        _recordRow.Append(spacer);

        _pauseButton = Button.NewFromIconName(PauseIcon);
        _pauseButton.AddCssClass("hud-icon");
        _pauseButton.TooltipText = "Pause";
        _pauseButton.OnClicked += (_, _) => TogglePauseFromUi();
        _recordRow.Append(_pauseButton);

        _stopButton = Button.NewFromIconName(StopIcon);
        _stopButton.AddCssClass("hud-icon");
        _stopButton.AddCssClass("hud-stop");
        _stopButton.TooltipText = "Stop";
        _stopButton.OnClicked += (_, _) => RequestStopFromUi();
        _recordRow.Append(_stopButton);

        column.Append(_recordRow);

        // Detail line — wraps so a long path / diagnostic message can't stretch the window sideways.
        _detail = new Label { Wrap = true, MaxWidthChars = 48, Xalign = 0 };
        _detail.AddCssClass("muted");
        column.Append(_detail);

        // Ended-phase actions: open the saved file, reveal it, close. Hidden while idle/recording.
        var endedRow = GtkUi.Box(Orientation.Horizontal, 8);

        _openButton = Button.NewWithLabel("Open Recording");
        _openButton.AddCssClass("cta-primary");
        _openButton.Hexpand = true;
        _openButton.SetVisible(false);
        _openButton.OnClicked += (_, _) =>
        {
            var path = _savedPath;
            if (path is not null) FileService.OpenInDefaultApp(path);
        };
        endedRow.Append(_openButton);

        _folderButton = Button.NewWithLabel("Show in Folder");
        _folderButton.AddCssClass("cta-secondary");
        _folderButton.Hexpand = true;
        _folderButton.SetVisible(false);
        _folderButton.OnClicked += (_, _) =>
        {
            var path = _savedPath;
            // GetDirectoryName returns null for a root path, so fall back to opening the path
            // itself rather than nothing.
            if (path is not null) FileService.OpenInDefaultApp(Path.GetDirectoryName(path) ?? path);
        };
        endedRow.Append(_folderButton);

        column.Append(endedRow);

        _closeButton = Button.NewWithLabel("Close");
        _closeButton.AddCssClass("cta-secondary");
        _closeButton.SetVisible(false);
        _closeButton.OnClicked += (_, _) => Close();
        column.Append(_closeButton);

        SetChild(column);

        _timer.Tick += OnTick;

        // Don't let the window close while the recorder is starting or recording.
        OnCloseRequest += (_, _) =>
        {
            // Returning true from close-request keeps the window open; only the Ended phase lets
            // it close.
            switch (_phase)
            {
                case Phase.Starting:
                    // Can't cancel a start that's already under way — it resolves shortly and then flips to Recording,
                    // where Stop is one click away. Swallow the close.
                    return true;
                case Phase.Recording:
                    // Closing while recording is the same as pressing Stop — never silently discard what's been captured.
                    RequestStopFromUi();
                    return true;
            }
            return false; // Ended / let it close normally.
        };

        // Timers are detached and disposed on destroy so a late tick cannot reach widgets GTK has
        // already freed.
        OnDestroy += (_, _) =>
        {
            Destroyed = true;
            _timer.Tick -= OnTick;
            _timer.Dispose();
            _meterTimer.Tick -= OnMeterTick;
            _meterTimer.Dispose();
        };

        ShowStarting();
    }

    /// <summary>Two-state mute chips: "SYS" for the call's audio, "MIC" for your voice. Built hidden; shown per session,
    /// depending on which sources are actually being captured.</summary>
    private static Button MakeAudioChip(string text)
    {
        var b = Button.NewWithLabel(text);
        b.AddCssClass("flat");
        b.AddCssClass("audio-chip");
        b.SetVisible(false);
        return b;
    }

    /// <summary>Live level readout next to its chip — fraction of full scale (0..1).</summary>
    private static LevelBar MakeMeter()
    {
        var meter = LevelBar.NewForInterval(0, 1);
        meter.AddCssClass("audio-meter");
        meter.WidthRequest = 30;
        meter.Valign = Align.Center;
        meter.CanTarget = false; // decorative, not pointer-targetable
        meter.SetVisible(false);
        return meter;
    }

    /// <summary>
    /// Any button that is not the SYS chip counts as the microphone, so this is only meaningful for
    /// the two chip fields.
    /// </summary>
    private RecordingAudioSource SourceOf(Button chip)
        => ReferenceEquals(chip, _sysChip) ? RecordingAudioSource.System : RecordingAudioSource.Microphone;

    /// <summary>Configures one chip/meter pair for the current recording: shows the chip, reflects whether its source is
    /// captured and muted, and disables it when the source can't be muted. The meter is shown only when it can.</summary>
    private void SetChip(Button chip, bool active)
    {
        // The chip is shown even for a source that is not captured; it then reads "not in this
        // recording" and stays insensitive.
        chip.SetVisible(true);
        var source = SourceOf(chip);
        var name = source == RecordingAudioSource.System ? "System audio" : "Microphone";
        // A source that is not captured is never mutable, so muted is false and the meter stays
        // hidden for it.
        var canMute = active && _app.Recording.CanMute(source);
        var muted = canMute && _app.Recording.IsMuted(source);
        // The on and muted classes are exclusive: captured and unmuted gets "on", muted gets
        // "muted", not captured gets neither.
        if (active && !muted) chip.AddCssClass("audio-chip-on"); else chip.RemoveCssClass("audio-chip-on");
        if (muted) chip.AddCssClass("audio-chip-muted"); else chip.RemoveCssClass("audio-chip-muted");
        chip.SetSensitive(canMute);
        chip.TooltipText = !active ? $"{name}: not in this recording"
            : !canMute ? $"{name}: on"
            : muted ? $"{name}: muted. Click to unmute."
            : $"{name}: on. Click to mute.";
        (ReferenceEquals(chip, _sysChip) ? _sysMeter : _micMeter).SetVisible(canMute);
    }

    private void ToggleMute(RecordingAudioSource source)
    {
        // Checked again here because a click can arrive after the phase has left Recording or the
        // source stopped allowing mute.
        if (_phase != Phase.Recording || !_app.Recording.CanMute(source)) return;
        _app.Recording.SetMuted(source, !_app.Recording.IsMuted(source));
        var chip = source == RecordingAudioSource.System ? _sysChip : _micChip;
        // Redraw from the recorder's new state rather than flipping the chip locally, so the chip
        // shows what the recorder reports.
        SetChip(chip, source == RecordingAudioSource.System ? _sysCaptured : _micCaptured);
    }

    /// <summary>~10 Hz: samples the recorder's audio level onto each meter.</summary>
    private void OnMeterTick()
    {
        if (_phase != Phase.Recording) return; // the tick can have a callback queued already when the phase flips
        // Levels are clamped because the meter's interval is 0..1; a reading of 1.3 shows as full
        // and a negative one as empty.
        _sysMeter.SetValue(Math.Clamp(_app.Recording.Level(RecordingAudioSource.System), 0f, 1f));
        _micMeter.SetValue(Math.Clamp(_app.Recording.Level(RecordingAudioSource.Microphone), 0f, 1f));
    }

    /// <summary>Updates the timer + approximate file size while recording. Stopped by ShowEnded and ShowProblem.</summary>
    private void OnTick()
    {
        // The tick can still be queued when a terminal method runs (Stop -> ShowEnded, or a failure -> ShowProblem), and
        // its callback would clobber the just-painted result. Only repaint the metrics mid-recording.
        if (_phase != Phase.Recording) return;

        var elapsed = _app.Recording.Elapsed;
        // A zero elapsed time leaves "00:00" from MarkRecording in place, so the first ticks
        // before the recorder counts do not repaint.
        if (elapsed > TimeSpan.Zero)
        {
            _elapsed.SetText(Format(elapsed));

            // Best-effort: the file may not exist yet in the first second or two.
            var bytes = _app.Recording.CurrentSizeBytes;
            // Zero bytes blanks the size instead of showing "0 B".
            _size.SetText(bytes > 0 ? FormatSize(bytes) : "");
        }
    }

    private static string FormatSize(long bytes)
    {
        // Binary units; for example 1_572_864 bytes gives 1.5 MB, and 1023 bytes stays "1023 B".
        if (bytes >= 1_073_741_824L) return $"{bytes / 1_073_741_824.0:0.0} GB";
        if (bytes >= 1_048_576L) return $"{bytes / 1_048_576.0:0.0} MB";
        if (bytes >= 1024L) return $"{bytes / 1024.0:0.0} KB";
        return $"{bytes} B";
    }

    private void TogglePauseFromUi()
    {
        if (_phase != Phase.Recording) return;
        // The icon and dot follow the state requested here; the recorder's IsPaused is read fresh
        // on every click.
        if (_app.Recording.IsPaused)
        {
            _app.Recording.RequestResume();
            _pauseButton.SetIconName(PauseIcon);
            _pauseButton.TooltipText = "Pause";
            _dot.RemoveCssClass("recording-dot-paused");
        }
        else
        {
            _app.Recording.RequestPause();
            _pauseButton.SetIconName(ResumeIcon);
            _pauseButton.TooltipText = "Resume";
            _dot.AddCssClass("recording-dot-paused");
        }
    }

    private void RequestStopFromUi()
    {
        // Both buttons stay disabled until MarkRecording re-enables them, so Stop can be requested
        // at most once per recording.
        if (_phase != Phase.Recording) return;
        // Disable both immediately so a Stop-then-Pause/Resume double-click can't interfere with finishing the file.
        _pauseButton.SetSensitive(false);
        _stopButton.SetSensitive(false);
        _app.Recording.RequestStop();
    }

    /// <summary>"Starting recording…" — shown until the recording is running (MarkRecording) or failed entirely.</summary>
    public void ShowStarting()
    {
        _phase = Phase.Starting;
        // Clears any path left over from an earlier run so Open cannot reach a stale file.
        _savedPath = null;
        _status.SetVisible(true);
        _status.SetText("Starting recording…");
        _recordRow.SetVisible(false);
        _detail.SetText("Getting the recorder ready.");
        _openButton.SetVisible(false);
        _folderButton.SetVisible(false);
        _closeButton.SetVisible(false);
    }

    /// <summary>The recorder is actually running — switch to the live timer/Pause/Stop row.</summary>
    public void MarkRecording(bool audioDegraded, bool systemAudio, bool mic, string saveDir)
    {
        _phase = Phase.Recording;
        _status.SetVisible(false);
        _recordRow.SetVisible(true);
        // The pause icon, tooltip and dot are reset because the window may have ended the previous
        // recording paused.
        _dot.RemoveCssClass("recording-dot-paused");
        _elapsed.SetText("00:00");
        _size.SetText("");
        _sysCaptured = systemAudio;
        _micCaptured = mic;
        SetChip(_sysChip, systemAudio);
        SetChip(_micChip, mic);
        _meterTimer.Start();
        _pauseButton.SetIconName(PauseIcon);
        _pauseButton.TooltipText = "Pause";
        _pauseButton.SetSensitive(true);
        _stopButton.SetSensitive(true);
        var audioNote = audioDegraded ? "Video only. No audio input found. " : "";
        _detail.SetText(audioNote + "This window may show in the recording.");
        _openButton.SetVisible(false);
        _folderButton.SetVisible(false);
        _closeButton.SetVisible(false);
        _timer.Start();
    }

    /// <summary>Recording just finished, saved or not.</summary>
    public void ShowEnded(RecordingService.RecordingEndResult result)
    {
        // Timers stop before the phase changes; any tick already queued then finds Ended and
        // returns without overwriting the result.
        _timer.Stop();
        _meterTimer.Stop();
        _phase = Phase.Ended;
        _recordRow.SetVisible(false);
        _status.SetVisible(true);
        _closeButton.SetVisible(true);
        // A save counts only when Saved is true and a path is given; any other combination takes
        // the failure branch.
        if (result.Saved && result.FilePath is { } path)
        {
            _savedPath = path;
            _status.SetText("Saved — " + Format(result.Duration));
            var note = result.AudioDegraded ? " (video-only — no audio input was found)" : "";
            _detail.SetText(Path.GetFileName(path) + note);
            _openButton.SetVisible(true);
            _folderButton.SetVisible(true);
        }
        else
        {
            _status.SetText("Recording didn't save");
            _detail.SetText(result.Error ?? "Something went wrong with this recording.");
            _openButton.SetVisible(false);
            _folderButton.SetVisible(false);
        }
    }

    /// <summary>Recording was aborted before it ever became recording — just show why.</summary>
    public void ShowProblem(string title, string reason)
    {
        _timer.Stop();
        _meterTimer.Stop();
        _phase = Phase.Ended;
        _savedPath = null;
        _recordRow.SetVisible(false);
        _status.SetVisible(true);
        _status.SetText(title);
        _detail.SetText(reason);
        _openButton.SetVisible(false);
        _folderButton.SetVisible(false);
        _closeButton.SetVisible(true);
    }

    /// <summary>
    /// Under one hour shows minutes:seconds, e.g. 75 s as "01:15"; from one hour on, 3725 s shows
    /// as "1:02:05".
    /// </summary>
    private static string Format(TimeSpan t) => t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"mm\:ss");

    private enum Phase { Starting, Recording, Ended }
}
