using System;
using System.IO;

namespace Diskaroo.Services;

/// <summary>
/// The app-owned data directory and the log-file paths under it (explicit <c>XDG_DATA_HOME</c>
/// → <c>~/.local/share</c>).
/// </summary>
internal static class DiagnosticPaths
{
    /// <summary>The Diskaroo data directory: <c>$XDG_DATA_HOME/Diskaroo</c>, or the standard
    /// <c>~/.local/share/Diskaroo</c> fallback.</summary>
    public static string DataDir
    {
        // Evaluated on every access, so later reads see changes to the environment. No directory
        // is created here.
        get
        {
            var xdgDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // An empty or whitespace-only XDG_DATA_HOME is treated as unset.
            var dataRoot = string.IsNullOrWhiteSpace(xdgDataHome)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share")
                : xdgDataHome;
            return Path.Combine(dataRoot, "Diskaroo");
        }
    }

    /// <summary>The log directory: <c>logs</c> under <see cref="DataDir"/>.</summary>
    public static string LogsDirectory => Path.Combine(DataDir, "logs");

    /// <summary>The auth-failure JSONL sink (<see cref="DiagnosticFailureLog"/>), one JSON object
    /// per line, in <see cref="LogsDirectory"/>.</summary>
    public static string AuthFailuresLogFile => Path.Combine(LogsDirectory, "auth-failures.jsonl");
}
