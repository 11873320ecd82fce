namespace Diskaroo.Services.Updates;

/// <summary>
/// NotInstalled means the running build is not managed by the updater.
/// </summary>
public enum UpdateCheckStatus
{
    UpdateAvailable,
    UpToDate,
    NotInstalled,
    Failed,
}

/// <summary>
/// Version is only set together with UpdateAvailable.
/// </summary>
public readonly record struct UpdateCheckResult(UpdateCheckStatus Status, string Message, string? Version = null);
