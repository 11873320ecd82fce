namespace NorlaTo.Services.Updates;

/// <summary>
/// The outcome of an interactive update check — shared by every surface
/// that shows update state so they can never drift.
/// </summary>
public sealed class UpdateCheckResult
{
    public bool IsInstalled { get; init; }
    public bool UpdateAvailable { get; init; }
    public string? AvailableVersion { get; init; }
    public string? CurrentVersion { get; init; }

    /// <summary>
    /// True when the update was applied and the app is restarting. The
    /// caller must then skip the normal "Restart to upgrade" path and take
    /// a plain close — the restart is already underway.
    /// </summary>
    public bool Applied { get; init; }

    /// <summary>
    /// A user-facing reason the check could not run.
    /// </summary>
    public string? Error { get; init; }
}

/// <summary>
/// Decides whether the beta update channel is followed. Everything that
/// consumes the choice goes through this one resolver so the surfaces
/// cannot disagree.
/// </summary>
public static class UpdateChannelPolicy
{
    /// <summary>
    /// A recorded choice always wins; null only when neither the choice nor the installed build
    /// gives an answer.
    /// </summary>
    public static bool? Resolve(bool? recordedChoice, bool? installedIsPrerelease) =>
        recordedChoice ?? installedIsPrerelease;

    /// <summary>
    /// Combines the recorded channel settings with what the installed build
    /// says about itself, returning the channel to follow, the settings to
    /// store, and whether the user should be told about the choice now.
    /// </summary>
    public static (bool Beta, bool Enabled, bool Decided, bool OfferNow) Settle(
        bool enabled, bool decided, bool? installedIsPrerelease)
    {
        // The settings count as a recorded choice when the user decided or enabled beta; enabled
        // without decided is still treated as a beta choice.
        bool? choice = Resolve(decided || enabled ? enabled : null, installedIsPrerelease);
        // With no information at all the stable channel is used and the stored settings are left
        // unchanged.
        if (choice is not { } beta) return (false, enabled, decided, false);
        // The user's own answer wins.
        if (decided) return (beta, enabled, decided, false);
        // No recorded choice: adopt the installed build's channel, record it
        // as decided, and say so.
        return (beta, beta, true, true);
    }

    /// <summary>
    /// The updater never installs a build older than the one running.
    /// </summary>
    public const bool AllowVersionDowngrade = false;

    /// <summary>
    /// Null for a blank string; otherwise true only for a non-empty tag after a hyphen that is not
    /// first, with "+build" metadata removed first.
    /// </summary>
    public static bool? IsPrerelease(string? version)
    {
        if (string.IsNullOrWhiteSpace(version)) return null;
        string comparable = version.Trim();
        int build = comparable.IndexOf('+');
        if (build >= 0) comparable = comparable[..build];
        int pre = comparable.IndexOf('-');
        // "1.2.0-beta.1+abc" gives true; "1.2.0-" and "-beta" give false.
        return pre > 0 && pre < comparable.Length - 1;
    }
}
