namespace Markdly.Services.Updates;

/// <summary>Possible outcomes of a manual update check.</summary>
public enum UpdateCheckStatus
{
    /// <summary>Already on the feed's latest version.</summary>
    UpToDate,

    /// <summary>A newer release was downloaded and staged; the next launch applies it.</summary>
    UpdateStaged,

    /// <summary>A newer release was already staged; restart Markdly to use it.</summary>
    AlreadyPending,

    /// <summary>Not an installed app (running unpacked), so there is nothing to update.</summary>
    NotInstalled,

    /// <summary>The check or download failed (offline, or the endpoint is unreachable).</summary>
    Failed,

    /// <summary>A newer release downloaded, but applying it (replacing the files) failed.</summary>
    InstallFailed,

    /// <summary>Whether a release is already staged could not be determined.</summary>
    PendingStateUnknown,
}
