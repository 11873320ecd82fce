using SayCopyPaste.Core;

namespace SayCopyPaste.Onboarding;

/// <summary>
/// The first-run dictation explainer's copy and state logic, in one place so the window, the
/// tests and every retry path agree on the same words.
/// </summary>
internal static class FirstTranscriptInstructions
{
    /// <summary>
    /// The one-line ask: what this step is, without selling it. Identical on every run of the
    /// window and every retry path.
    /// </summary>
    public const string HowTo = "Click Record and say a sentence, then click Stop. "
        + "Your words land on your clipboard, ready to paste.";

    /// <summary>
    /// The line about the global key. When the key is known not to be ready, the line says what
    /// it takes to make it work instead of telling someone to hold a key that cannot fire.
    /// </summary>
    /// <remarks>
    /// Null means the key's readiness is not known yet; that case gets the same wording as a
    /// ready key.
    /// </remarks>
    public static string KeyLine(bool? hotkeyReady) => hotkeyReady != false
        ? "Hold it in any app to dictate there too."
        : "Works in any app once your user is in the `input` group and you have logged out and back in.";

    /// <summary>The window's status caption while each state plays out.</summary>
    public static string StatusLine(FirstTranscriptStatus status) => status switch
    {
        FirstTranscriptStatus.Recording => "Listening… click Stop when you are done.",
        FirstTranscriptStatus.Transcribing => "Transcribing…",
        FirstTranscriptStatus.Completed => "On your clipboard.",
        FirstTranscriptStatus.Failed => "That one did not come through. Click Record to try again.",
        _ => "Waiting for you to click Record…",
    };

    /// <summary>
    /// Maps the engine's own state onto the window vocabulary. Every state without its own
    /// window counterpart reads as <see cref="FirstTranscriptStatus.Idle"/>; <see cref="Next"/>
    /// decides what that means for a step that already finished.
    /// </summary>
    public static FirstTranscriptStatus StatusFor(OrchestratorState state) => state switch
    {
        OrchestratorState.Recording => FirstTranscriptStatus.Recording,
        OrchestratorState.Transcribing => FirstTranscriptStatus.Transcribing,
        OrchestratorState.Completed => FirstTranscriptStatus.Completed,
        OrchestratorState.Failed => FirstTranscriptStatus.Failed,
        _ => FirstTranscriptStatus.Idle,
    };

    /// <summary>
    /// What the window should show given where the step stands and what the session just
    /// reported. An idle report must not undo a transcript that already finished.
    /// </summary>
    public static FirstTranscriptStatus Next(FirstTranscriptStatus current, FirstTranscriptStatus reported)
        => reported == FirstTranscriptStatus.Idle && current == FirstTranscriptStatus.Completed
            ? current
            : reported;

    /// <summary>
    /// The width in characters that fits every caption the window can show, derived from
    /// <see cref="StatusLine"/> rather than maintained as a second list, so a reworded line
    /// cannot outgrow the column that sizes around it.
    /// </summary>
    public static int StatusLineWidthChars { get; } = Enum
        .GetValues<FirstTranscriptStatus>()
        .Max(status => StatusLine(status).Length);
}
