using System.Text.Json;
using System.Text.Json.Nodes;

namespace Markdly.Services;

// Each build's update channel decision.
public static class UpdateChannelPolicy
{
    // Updates never move to an older version.
    public const bool AllowVersionDowngrade = false;

    // A recorded choice wins; without one, the channel follows whether the installed build is a
    // prerelease. Null when neither is known.
    public static bool? Resolve(bool? recordedChoice, bool? installedIsPrerelease)
    {
        return recordedChoice ?? installedIsPrerelease;
    }

    // The channel a launch-time check acts on, together with the settings to store. A build with
    // no recorded decision takes the resolved channel as its decision and reports that it was
    // settled now.
    public static (bool Beta, bool Enabled, bool Decided, bool SettledNow) Settle(
        bool enabled, bool decided, bool? installedIsPrerelease)
    {
        // An enabled flag counts as a recorded choice even when not marked decided; only undecided
        // and disabled falls back to the installed build. For example, decided false, enabled
        // false and a prerelease build give Beta, Enabled and Decided all true and SettledNow
        // true.
        bool? channel = Resolve(decided || enabled ? enabled : null, installedIsPrerelease);

        if (channel is not bool resolved)
        {
            // With nothing known, the check uses the stable channel and the stored settings stay
            // as they were.
            return (Beta: false, Enabled: enabled, Decided: decided, SettledNow: false);
        }

        // A decided setting is returned unchanged, so a launch never overwrites the user's choice.
        return decided
            ? (Beta: resolved, Enabled: enabled, Decided: decided, SettledNow: false)
            : (Beta: resolved, Enabled: resolved, Decided: true, SettledNow: true);
    }

    // Settings for a fresh installation, rewritten to carry no recorded decision about the
    // release channel and no enabled beta channel. Returns null when there is nothing to change
    // or the content is not a JSON object.
    public static string? ForgetChannelOnFreshInstall(string settingsJson)
    {
        JsonNode? document;
        try
        {
            // Empty or malformed text throws JsonException; the literal null parses to a null node
            // and is rejected below.
            document = JsonNode.Parse(settingsJson);
        }
        catch (JsonException)
        {
            return null;
        }

        if (document is not JsonObject root)
        {
            return null;
        }

        // Remove reports true only when the key was present, so a file that lacks it does not
        // count as changed.
        bool changed = root.Remove(nameof(Models.AppSettings.BetaUpdatesDecided));

        // A stored `true` is reset to `false`.
        if (root[nameof(Models.AppSettings.BetaUpdatesEnabled)] is JsonValue value
            && value.TryGetValue(out bool enabled) && enabled)
        {
            root[nameof(Models.AppSettings.BetaUpdatesEnabled)] = false;
            changed = true;
        }

        // Null tells the caller there is nothing to write back.
        return changed ? root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) : null;
    }

    // Whether a version string names a prerelease. Null when there is no version.
    public static bool? IsPrerelease(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return null;
        }

        string coreVersion = version.Trim();

        // Build metadata follows a `+`; only the part before it is examined.
        int build = coreVersion.IndexOf('+');
        if (build >= 0)
        {
            coreVersion = coreVersion[..build];
        }

        // SemVer 2: a prerelease separator, and real text behind it. `1.15.21-` is malformed, not a prerelease.
        int separator = coreVersion.IndexOf('-');
        // A leading '-' does not count. For example, "1.2.0-beta.1+abc" is a prerelease, while
        // "1.2.0+build-5" is not, because the build part is cut off first.
        return separator is > 0 && separator < coreVersion.Length - 1;
    }
}
