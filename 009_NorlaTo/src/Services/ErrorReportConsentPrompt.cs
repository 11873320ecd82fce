using TaldaTo.Diagnostics;

namespace NorlaTo.Services;

/// <summary>
/// The question, asked once per install, of whether error reports may be sent.
/// </summary>
internal static class ErrorReportConsentPrompt
{
    /// <summary>
    /// Shown when the stored choice exists but cannot be read. The sentence lives here so every
    /// host says the same thing.
    /// </summary>
    public const string AskAgainLine =
        "We couldn't read your earlier choice, so no error reports are being sent. Choose again:";

    /// <summary>What the affirming answer is called.</summary>
    public const string SendLabel = "Send error reports";

    /// <summary>What the other answer is called.</summary>
    public const string DontSendLabel = "Don't send";

    /// <summary>
    /// True when the person's recorded choice exists but cannot be trusted, so the question has
    /// to be asked again.
    /// </summary>
    public static async Task<bool> MustAskAgainAsync(
        ErrorTelemetryConsent consent, CancellationToken ct = default)
        => await consent.IsUnreadableAsync(ct).ConfigureAwait(false);

    /// <summary>
    /// Records the person's answer. Sending enables reports; otherwise the opt-out is confirmed.
    /// </summary>
    public static Task RecordAsync(
        ErrorTelemetryConsent consent, bool send, CancellationToken ct = default)
        => send ? consent.EnableAsync(ct) : consent.ConfirmOptOutAsync(ct);
}
