namespace SayCopyPaste.Update;

/// <summary>
/// The outcome of a user-initiated update check.
/// </summary>
public readonly record struct UpdateCheckResult(
    UpdateCheckStatus Status,
    string Message,
    string? Version = null);
