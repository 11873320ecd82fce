using System;

namespace SayCopyPaste.Platform;

public interface ITrayController : IDisposable
{
    event EventHandler OpenSettingsRequested;
    event EventHandler CheckForUpdatesRequested;
    event EventHandler CopyLastTranscriptionRequested;
    event EventHandler QuitRequested;

    event EventHandler SeeOffersRequested;

    void Start();
    void SetState(TrayState state);
    void ShowTooltip(string text);
    void SetDictationContext(string hotkeyLabel, string lastTranscription);

    /// <summary>
    /// Titles the trial-days chip from a lifetime-trial subscription;
    /// null clears it and hides the chip.
    /// </summary>
    void SetTrialChip(TimeSpan? remaining);
}

/// <summary>
/// TrayState has only four states; OrchestratorState's Completed and Failed need explicit mapping.
/// </summary>
public enum TrayState
{
    Idle,
    Recording,
    Transcribing,
    Error,
}
