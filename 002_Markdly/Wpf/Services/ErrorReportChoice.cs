namespace Markdly.Services;

/// <summary>
/// Reads and records the person's error-report choice on the install's shared consent record.
/// </summary>
internal static class ErrorReportChoice
{
    /// <summary>An unreadable record is ChooseAgain, never Off.</summary>
    public static async Task<ErrorReportSetting> ReadAsync(IErrorReportConsent consent, CancellationToken ct = default)
    {
        if (await consent.IsUnreadableAsync().ConfigureAwait(false)) return ErrorReportSetting.ChooseAgain;
        return await consent.IsEnabledAsync().ConfigureAwait(false) ? ErrorReportSetting.On : ErrorReportSetting.Off;
    }

    /// <summary>Send enables; Don't send confirms the opt-out; Ask later leaves the record as it is.</summary>
    public static async Task RecordAsync(IErrorReportConsent consent, ErrorReportAnswer answer, CancellationToken ct = default)
    {
        if (answer == ErrorReportAnswer.SendReports)
            await consent.EnableAsync().ConfigureAwait(false);
        else if (answer == ErrorReportAnswer.DontSend)
            await consent.ConfirmOptOutAsync().ConfigureAwait(false);
    }
}
