namespace Diskaroo.Services.Updates;

/// <summary>Result status of an update check.</summary>
public enum UpdateCheckStatus
{
    /// <summary>
    /// NotInstalled and Failed are reported separately from UpToDate. NotInstalled means the
    /// running build is not managed by the updater.
    /// </summary>
    UpToDate,
    UpdateAvailable,
    NotInstalled,
    Failed,
}
