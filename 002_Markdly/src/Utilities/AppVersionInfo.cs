using System;
using System.Reflection;

namespace Markdly.Utilities;

/// <summary>
/// User-visible version text. SignPath may append a source hash to
/// <see cref="AssemblyInformationalVersionAttribute"/> after the <c>+</c>.
/// Display must show only the release segment (e.g. <c>1.15.24</c>), never the hash.
/// </summary>
public static class AppVersionInfo
{
    /// <summary>
    /// Resolved once, on first use, and cached for the life of the process.
    /// </summary>
    private static readonly Lazy<string> CachedDisplay =
        new(ResolveFromAssembly);

    /// <summary>Release version for UI — strips SignPath source-hash metadata after <c>+</c>.</summary>
    public static string Display => CachedDisplay.Value;

    /// <summary>Strip <c>+&lt;hash&gt;</c> and trim trailing whitespace for display.</summary>
    public static string ForDisplay(string? rawVersion)
    {
        // Null, empty or all-whitespace input yields an empty string. "1.2.3+abc" yields "1.2.3".
        var trimmed = rawVersion?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return string.Empty;
        }

        var plusIndex = trimmed.IndexOf('+');
        return plusIndex >= 0
            ? trimmed[..plusIndex].TrimEnd()
            : trimmed;
    }

    /// <summary>Resolve display version from assembly metadata with a numeric fallback.</summary>
    public static string Resolve(string? informationalVersion, Version? assemblyVersion)
    {
        var info = ForDisplay(informationalVersion);
        if (!string.IsNullOrEmpty(info))
        {
            return info;
        }

        return assemblyVersion is not null
            ? $"{assemblyVersion.Major}.{assemblyVersion.Minor}.{assemblyVersion.Build}"
            : string.Empty;
    }

    /// <summary>
    /// Any exception while reading attributes degrades to an empty string; the caller supplies a
    /// default.
    /// </summary>
    private static string ResolveFromAssembly()
    {
        try
        {
            var asm = typeof(AppVersionInfo).Assembly;
            if (asm is null)
            {
                return string.Empty;
            }

            return Resolve(
                asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                    ?.InformationalVersion,
                asm.GetName().Version);
        }
        catch
        {
            // A malformed assembly attribute should degrade to an empty display
            // string, not take the settings panel down.
            return string.Empty;
        }
    }
}
