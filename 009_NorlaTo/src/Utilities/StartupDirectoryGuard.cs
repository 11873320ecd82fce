using System;
using System.IO;

namespace NorlaTo.Utilities;

/// <summary>
/// Guards the working directory of a Linux launch: a process started from a
/// shell whose current directory has since been removed inherits a CWD that
/// no longer exists, which breaks anything that resolves relative paths.
/// </summary>
internal static class StartupDirectoryGuard
{
    /// <summary>
    /// Rebinds the process CWD to a live directory when the one inherited from the
    /// launching shell no longer exists, returning the new CWD (null when nothing
    /// was rebound).
    /// </summary>
    public static string? Apply()
    {
        // Only Linux is handled; elsewhere the inherited CWD is left untouched.
        if (!OperatingSystem.IsLinux())
        {
            return null;
        }

        string? current = null;
        try
        {
            current = Directory.GetCurrentDirectory();
        }
        catch (Exception)
        {
            // The CWD is gone (or unreadable).
        }

        // GetCurrentDirectory can still return a path for a deleted directory, so existence is
        // checked separately.
        if (current is not null && Directory.Exists(current))
        {
            return null;
        }

        var home = Environment.GetEnvironmentVariable("HOME");
        // HOME is used only if it exists, otherwise "/", which is always present.
        // SetCurrentDirectory is not wrapped, so a failure here propagates to the caller.
        var target = !string.IsNullOrEmpty(home) && Directory.Exists(home) ? home : "/";
        Directory.SetCurrentDirectory(target);
        return target;
    }
}
