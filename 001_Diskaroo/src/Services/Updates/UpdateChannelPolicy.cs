namespace Diskaroo.Services.Updates;

/// <summary>
/// Pinned update channel policy, kept as PURE functions (no Gtk / no
/// I/O) so the downgrade-guard + channel-resolution invariants are unit-
/// testable on their own:
///   * a prerelease (beta) install must NEVER be offered a downgrade to the
///     stable line — <see cref="VelopackUpdateProvider.InstalledIsPrerelease"/> exists so
///     the app can use the INSTALLED channel instead of a volatile
///     in-process preference.
///   * the update channel must be resolved deterministically from one source
///     of truth: an explicit recorded choice wins, otherwise the installed
///     prerelease state.
/// </summary>
public static class UpdateChannelPolicy
{
    /// <summary>
    /// NEVER allow a version downgrade. This is the client-side half of the
    /// downgrade-guard, centralised here so the pinned-channel decision and
    /// the UpdateManager construction both reference one constant.
    /// </summary>
    public const bool AllowVersionDowngrade = false;

    /// <summary>
    /// Resolves which update channel the app should follow. An explicit recorded
    /// choice (<paramref name="recordedChoice"/>, true = beta/prerelease,
    /// false = stable, null = none recorded) wins; with no recorded choice the
    /// INSTALLED build's own pinned channel
    /// (<paramref name="installedIsPrerelease"/>, from
    /// <see cref="VelopackUpdateProvider.InstalledIsPrerelease"/>) is used; if that is
    /// unknown too, null is returned. Pure + deterministic.
    /// </summary>
    public static bool? Resolve(bool? recordedChoice, bool? installedIsPrerelease) =>
        recordedChoice ?? installedIsPrerelease;

    /// <summary>
    /// Reads an installed app version and reports whether it is a SemVer
    /// PRERELEASE (i.e. its version string carries a prerelease tag, e.g.
    /// "1.4.0-beta.2") rather than a stable release. Returns null when the
    /// version is unknown (null/blank) so a caller can fall back to
    /// stable without re-inventing the parse. Pure + deterministic + no I/O.
    /// </summary>
    public static bool? IsPrerelease(string? version)
    {
        // Null signals "unknown" so the caller picks the fallback channel.
        if (string.IsNullOrWhiteSpace(version))
        {
            return null;
        }

        string value = version.Trim();

        // Strip SemVer build metadata first (everything after '+' is ignored
        // for precedence): "1.4.0+abc-def" has no prerelease tag.
        int plus = value.IndexOf('+');
        if (plus >= 0)
        {
            // Worked example: "1.4.0+abc-def" becomes "1.4.0", so a dash inside build metadata
            // does not count.
            value = value.Substring(0, plus);
        }

        int dash = value.IndexOf('-');
        // The dash needs text on both sides: "1.4.0-beta.2" is true, "1.4.0-" and "-beta" are
        // false.
        return dash > 0 && dash < value.Length - 1;
    }
}
