namespace SayCopyPaste.Update;

/// <summary>
/// One rule: a recorded choice wins; otherwise a prerelease version picks the Beta feed.
/// </summary>
public static class UpdateChannelPolicy
{
    /// <summary>
    /// Kept at false even under prerelease.
    /// </summary>
    public const bool AllowVersionDowngrade = false;

    public static bool? Resolve(bool? recordedChoice, bool? installedIsPrerelease) =>
        recordedChoice ?? installedIsPrerelease;

    /// <summary>
    /// Folds a recorded choice and the installed version's prerelease state into
    /// whether to offer Beta and what choice to keep on record.
    /// </summary>
    /// <param name="enabled">The choice currently on file.</param>
    /// <param name="decided">True when the user chose.</param>
    /// <param name="installedIsPrerelease">
    /// Whether the installed version is a prerelease; null when the version is unreadable.
    /// </param>
    /// <returns>
    /// Whether to offer Beta, the choice on record, whether it counts as decided, and whether
    /// that record should be saved.
    /// </returns>
    public static (bool Enabled, bool ChoiceEnabled, bool ChoiceDecided, bool Persist) Settle(
        bool enabled, bool decided, bool? installedIsPrerelease)
    {
        // An undecided false counts as no choice, so the installed version decides. An undecided
        // true still counts as a choice.
        var resolved = Resolve(decided || enabled ? enabled : null, installedIsPrerelease);
        // Unreadable version and no choice: offer stable, keep the record as is, save nothing.
        if (resolved is not { } wantsPrerelease)
            return (false, enabled, decided, false);

        // An undecided result is saved as decided so later runs keep it. Example: (false, false,
        // true) gives (true, true, true, true).
        return decided
            ? (wantsPrerelease, enabled, decided, false)
            : (wantsPrerelease, wantsPrerelease, true, true);
    }

    /// <summary>
    /// Whether a version reads as prerelease. <c>-alpha</c>, <c>-beta.2</c>,
    /// <c>-dev.3</c> count; build metadata after '+' never does. Null when it
    /// cannot be read at all.
    /// </summary>
    public static bool? IsPrerelease(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
            return null;

        var core = version.Trim();

        // Build metadata can never make a version prerelease.
        var build = core.IndexOf('+');
        if (build >= 0)
            core = core[..build];

        var hyphen = core.IndexOf('-');
        // The hyphen must be neither first nor last, so "-1" and "1.0-" are not prerelease.
        return hyphen > 0 && hyphen < core.Length - 1;
    }
}
