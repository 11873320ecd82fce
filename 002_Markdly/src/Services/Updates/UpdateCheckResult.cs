namespace Markdly.Services.Updates;

/// <summary>
/// The full outcome of a platform update check. Version names the available package
/// when the provider can.
/// </summary>
public readonly record struct UpdateCheckResult(
    UpdateCheckStatus Status,
    string Message,
    string? Version = null);
