namespace Stickily.Services;

/// <summary>
/// Decides which release stream the client follows. Kept separate from the update
/// glue so the rules can be unit-tested without an installed build or a network.
/// </summary>
public static class UpdateChannelPolicy
{
    /// <summary>
    /// Version downgrades are never allowed.
    /// </summary>
    public const bool AllowVersionDowngrade = false;

    /// <summary>
    /// Resolves whether the feed should return prereleases.
    /// Recorded choice first; installed-build semantics second;
    /// nothing known = null.
    /// </summary>
    public static bool? Resolve(bool? recordedChoice, bool? installedIsPrerelease)
        => recordedChoice is { } c ? c : installedIsPrerelease;

    /// <summary>
    /// Until a channel choice is decided, the installed build's own channel seeds the
    /// setting. The last tuple element reports that the seed was applied.
    /// </summary>
    public static (bool Effective, bool Setting, bool Decided, bool Changed) Settle(
        bool enabled, bool decided, bool? installedIsPrerelease)
    {
        // An undecided false counts as no choice, letting the installed build seed it; an
        // undecided true stands.
        var setting = decided || enabled ? (bool?)enabled : null;
        var effective = Resolve(setting, installedIsPrerelease);
        // Nothing known: follow stable and leave the setting undecided so a later call can still
        // seed it.
        if (effective is not { } eff) return (false, enabled, decided, false);
        // Seeding marks the choice decided, so later calls passing that flag do not seed again.
        return decided
            ? (eff, enabled, decided, false)
            : (eff, eff, true, true);
    }

    /// <summary>
    /// SemVer prerelease flag. Build metadata ('+' and after) is ignored; a '-' that is
    /// neither the first nor the last character marks a prerelease.
    /// Null / empty / whitespace = unknown.
    /// </summary>
    public static bool? IsPrerelease(string version)
    {
        if (string.IsNullOrWhiteSpace(version)) return null;
        var v = version.Trim();
        var plus = v.IndexOf('+');
        // "2.1.0-beta+sha" becomes "2.1.0-beta", dash at index 5, so prerelease; "2.1.0-" is not.
        if (plus >= 0) v = v[..plus];
        var dash = v.IndexOf('-');
        return dash > 0 && dash < v.Length - 1;
    }
}
