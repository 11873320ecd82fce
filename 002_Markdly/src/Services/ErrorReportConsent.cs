using TaldaTo.Diagnostics;

namespace Markdly.Services;

/// <summary>The error firehose's consent record behind <see cref="IErrorReportConsent"/>.</summary>
internal sealed class ErrorReportConsent : IErrorReportConsent
{
    private readonly ErrorTelemetryConsent _consent;

    private ErrorReportConsent(ErrorTelemetryConsent consent) => _consent = consent;

    /// <summary>The shared client's consent; null until error reporting has started.</summary>
    public static IErrorReportConsent? Current =>
        ErrorFirehoseClient.Shared?.Consent is { } consent ? new ErrorReportConsent(consent) : null;

    public Task<bool> IsUnreadableAsync() => _consent.IsUnreadableAsync(CancellationToken.None);

    public Task<bool> IsEnabledAsync() => _consent.IsEnabledAsync(CancellationToken.None);

    public Task EnableAsync() => _consent.EnableAsync(CancellationToken.None);

    public Task<ConsentToggleResult> TryRequestOptOutAsync() => _consent.TryRequestOptOutAsync(CancellationToken.None);

    public Task ConfirmOptOutAsync() => _consent.ConfirmOptOutAsync(CancellationToken.None);
}
