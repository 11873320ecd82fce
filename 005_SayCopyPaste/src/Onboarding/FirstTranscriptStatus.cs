namespace SayCopyPaste.Onboarding;

/// <summary>
/// Read model for the first-run transcript demo.
/// </summary>
internal enum FirstTranscriptStatus
{
    /// <summary>
    /// Same member names in the same order as OrchestratorState.
    /// </summary>
    Idle,
    Recording,
    Transcribing,
    Completed,
    Failed,
}
