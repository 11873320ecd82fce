using TaldaTo.Diagnostics;

namespace SayCopyPaste.ViewModels;

/// <summary>
/// The reads and writes of the error-sharing consent, each as a delegate.
/// <see cref="From"/> binds them to the shared <see cref="ErrorTelemetryConsent"/>.
/// </summary>
internal sealed record ConsentPort(
    Func<Task<bool>> IsEnabledAsync,
    Func<Task<bool>> IsUnreadableAsync,
    Func<Task> EnableAsync,
    Func<Task> TryRequestOptOutAsync,
    Func<Task> ConfirmOptOutAsync)
{
    /// <summary>
    /// Each delegate calls the bound consent when invoked. The opt-out request is awaited in an
    /// async lambda so that whatever it returns is dropped and the lambda fits Func&lt;Task&gt;.
    /// </summary>
    public static ConsentPort From(ErrorTelemetryConsent consent) => new(
        IsEnabledAsync: () => consent.IsEnabledAsync(),
        IsUnreadableAsync: () => consent.IsUnreadableAsync(),
        EnableAsync: () => consent.EnableAsync(),
        TryRequestOptOutAsync: async () => await consent.TryRequestOptOutAsync().ConfigureAwait(false),
        ConfirmOptOutAsync: () => consent.ConfirmOptOutAsync());
}
