using TaldaTo.Diagnostics;

namespace Markdly.Services;

/// <summary>
/// The Settings switch for error reports: on enables at once; off asks the consent record, which
/// may want the person to confirm through the opt-out note first.
/// </summary>
internal static class ErrorReportSwitch
{
    public const string NoteTitle = "Turn off error reports?";
    public const string NoteBody =
        "Error reports tell us when Markdly crashes or fails, with no document text in them. " +
        "Turning them off means problems you hit may go unnoticed.";
    public const string KeepText = "Keep Sending";
    public const string TurnOffText = "Turn Off";

    public static async Task<ErrorReportSwitchOutcome> FlipAsync(IErrorReportConsent consent, bool enabled)
    {
        if (enabled)
        {
            await consent.EnableAsync().ConfigureAwait(false);
            return ErrorReportSwitchOutcome.On;
        }
        var result = await consent.TryRequestOptOutAsync().ConfigureAwait(false);
        if (result == ConsentToggleResult.ConfirmationRequired) return ErrorReportSwitchOutcome.NeedsOptOutNote;
        return await ReadAsync(consent).ConfigureAwait(false) ? ErrorReportSwitchOutcome.On : ErrorReportSwitchOutcome.Off;
    }

    /// <summary>The note's answer: turning off confirms the opt-out, keeping re-enables. Returns the switch's state.</summary>
    public static async Task<bool> AnswerNoteAsync(IErrorReportConsent consent, bool turnOff)
    {
        if (turnOff) await consent.ConfirmOptOutAsync().ConfigureAwait(false);
        else await consent.EnableAsync().ConfigureAwait(false);
        return await ReadAsync(consent).ConfigureAwait(false);
    }

    /// <summary>On only when the record is readable and enabled.</summary>
    public static async Task<bool> ReadAsync(IErrorReportConsent consent) =>
        !await consent.IsUnreadableAsync().ConfigureAwait(false) && await consent.IsEnabledAsync().ConfigureAwait(false);
}
