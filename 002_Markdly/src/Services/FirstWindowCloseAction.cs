namespace Markdly.Services;

/// <summary>
/// What closing the app's ONLY window does, as a named outcome the
/// window plugins act on.
/// <list type="bullet">
///   <item><see cref="Quit"/> — it closes, the app quits.</item>
///   <item><see cref="StepAside"/> — step aside to Settings; the app keeps running.</item>
///   <item><see cref="LeaveSettingsThenStepAside"/> — leave Settings first, then step aside.</item>
///   <item><see cref="Ask"/> — put the question first.</item>
///   <item><see cref="BackToEditorThenAsk"/> — go back to the editor, then ask.</item>
///   <item><see cref="QuitKeepingUnsaved"/> — quit and leave unsaved work to recovery.</item>
/// </list>
/// </summary>
public enum FirstWindowCloseAction
{
    /// <summary>Close the window and exit, the way every window closes elsewhere.</summary>
    Quit,

    /// <summary>Step aside to Settings and keep the app running.</summary>
    StepAside,

    /// <summary>Step aside from Settings back to an editor window, then step aside.</summary>
    LeaveSettingsThenStepAside,

    /// <summary>Ask first before closing.</summary>
    Ask,

    /// <summary>Walk back from Settings to the editor, then ask.</summary>
    BackToEditorThenAsk,

    /// <summary>Quit while documents are unsaved, leaving them to autosave recovery.</summary>
    QuitKeepingUnsaved,
}
