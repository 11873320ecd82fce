namespace Markdly.Services.Updates;

/// <summary>Update-channel decisions that need no Velopack runtime.</summary>
public static class UpdateChannelPolicy
{
    public const bool AllowVersionDowngrade = false;

    /// <summary>The recorded choice when there is one, otherwise whether the installed build is a prerelease.</summary>
    public static bool? Resolve(bool? recordedChoice, bool? installedIsPrerelease)
        => recordedChoice ?? installedIsPrerelease;

    /// <summary>Resolves the channel once, then holds it.</summary>
    /// <remarks>
    /// Once decided, the recorded choice is kept and Changed is false. Before that, an enabled
    /// switch counts as the recorded choice; otherwise the installed build type decides, and
    /// while it is unknown nothing is decided.
    /// </remarks>
    public static (bool IsPrerelease, bool Enabled, bool Decided, bool Changed) Settle(
        bool enabled, bool decided, bool? installedIsPrerelease)
    {
        // A switch never decided and still off counts as no choice, so the installed build type
        // decides.
        var answer = Resolve(decided || enabled ? enabled : null, installedIsPrerelease);

        if (answer is not { } isPrerelease)
        {
            return (false, enabled, decided, false);
        }

        // The first decision overwrites Enabled with the resolved channel and reports Changed so
        // the caller can save it; later calls return the stored values unchanged.
        return decided ? (isPrerelease, enabled, decided, false) : (isPrerelease, isPrerelease, true, true);
    }

    /// <summary>Reports whether a release version is a prerelease, or null when it cannot be read.</summary>
    public static bool? IsPrerelease(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return null;
        }

        var core = version.Trim();

        // Build metadata after '+' is cut first, so a hyphen inside it does not count as a
        // prerelease marker.
        var buildSeparator = core.IndexOf('+');
        if (buildSeparator >= 0)
        {
            core = core[..buildSeparator];
        }

        var prereleaseSeparator = core.IndexOf('-');
        // A hyphen must have text on both sides: "1.2.0-beta" is a prerelease, while "-beta" and
        // "1.2.0-" are not.
        return prereleaseSeparator > 0 && prereleaseSeparator < core.Length - 1;
    }
}
