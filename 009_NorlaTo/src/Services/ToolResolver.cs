using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace NorlaTo.Services;

/// <summary>
/// Find a bundled helper binary before trusting PATH, which matters once
/// the app is packaged as an AppImage.
/// </summary>
public static class ToolResolver
{
    /// <summary>
    /// Keyed by the bare tool name; the first answer sticks for the process, so a helper added or
    /// made executable later is not seen until restart.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> ResolvedCache = new();

    private static IEnumerable<string> CandidateDirs()
    {
        // An AppImage unpacks itself somewhere under /tmp whose path changes
        // every run, so a tool packaged into that tree has to be found
        // relative to the running binary.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (string root in AppRoots())
        {
            if (string.IsNullOrEmpty(root)) continue;
            // The tools subfolder is searched before the root itself, so a helper there shadows
            // one of the same name beside the binary.
            foreach (string dir in new[]
                     {
                         Path.Combine(root, "tools"),
                         root
                     })
            {
                // A directory reached through both roots is offered once, in the order first met.
                if (seen.Add(dir)) yield return dir;
            }
        }

        // AppDir isn't always derivable from the running binary, so fall
        // back to the environment too.
        string appDir = Environment.GetEnvironmentVariable("APPDIR") ?? "";
        if (!string.IsNullOrEmpty(appDir))
        {
            foreach (string dir in new[]
                     {
                         Path.Combine(appDir, "usr", "bin", "tools"),
                         Path.Combine(appDir, "usr", "bin"),
                         Path.Combine(appDir, "tools")
                     })
            {
                if (seen.Add(dir)) yield return dir;
            }
        }
    }

    /// <summary>
    /// The apphost and AppContext.BaseDirectory usually agree, but either
    /// one may be the directory that actually holds the bundled helpers.
    /// </summary>
    private static IEnumerable<string> AppRoots()
    {
        yield return AppContext.BaseDirectory;
        string? processPath = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(processPath))
        {
            // A process path with no directory part yields an empty root, which the caller skips.
            yield return Path.GetDirectoryName(processPath) ?? "";
        }
    }

    /// <summary>
    /// Returns the first bundled copy of <paramref name="tool"/> that is, or
    /// can be made, executable; otherwise the bare name, so the caller's
    /// launch goes through PATH. The answer is cached per tool.
    /// </summary>
    public static string Resolve(string tool)
    {
        // The factory may run more than once when two threads resolve the same tool together; only
        // one result is kept.
        return ResolvedCache.GetOrAdd(tool, static t =>
        {
            foreach (string dir in CandidateDirs())
            {
                string candidate = Path.Combine(dir, t);
                if (IsExecutableFile(candidate))
                {
                    EnsureExecutable(candidate);
                    return candidate;
                }
            }
            // Returning the bare name leaves the lookup to PATH when the process is started.
            return t;
        });
    }

    public static bool IsAvailable(string tool)
    {
        // A rooted result means a bundled copy was found; otherwise the PATH scan decides.
        return Path.IsPathRooted(Resolve(tool)) || OnPath(tool);
    }

    /// <summary>
    /// True when <paramref name="path"/> is an existing file with an execute
    /// bit, or one whose user execute bit could be set. Never true on
    /// Windows, where bundled tools are not used.
    /// </summary>
    private static bool IsExecutableFile(string path)
    {
        if (OperatingSystem.IsWindows()) return false;
        try
        {
            if (!File.Exists(path)) return false;
            // A file with no execute bit still counts if the user bit can be added, so this check
            // can change the file's mode as a side effect.
            return (File.GetUnixFileMode(path) &
                    (UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute))
                   != 0
                || CanFixPermissions(path);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Tries to add the user execute bit to the file and reports whether
    /// that succeeded.
    /// </summary>
    private static bool CanFixPermissions(string path)
    {
        if (OperatingSystem.IsWindows()) return false;
        try
        {
            UnixFileMode mode = File.GetUnixFileMode(path);
            File.SetUnixFileMode(path, mode | UnixFileMode.UserExecute);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Restores a missing user execute bit on the bundled binary in place.
    /// Best-effort: a file that can't be changed is left as it is.
    /// </summary>
    private static void EnsureExecutable(string path)
    {
        if (OperatingSystem.IsWindows()) return;
        try
        {
            UnixFileMode mode = File.GetUnixFileMode(path);
            UnixFileMode fixedMode = mode | UnixFileMode.UserExecute;
            if (mode != fixedMode)
            {
                File.SetUnixFileMode(path, fixedMode);
            }
        }
        catch
        {
            // Fall through to the unfixed path and let the caller report
            // the real failure if it can't be run.
        }
    }

    /// <summary>
    /// True when the tool, given as a path or found in a PATH directory, is
    /// a file with an execute bit.
    /// </summary>
    private static bool OnPath(string tool)
    {
        try
        {
            // A name with a separator is checked as a path and never searched on PATH.
            if (tool.Contains(Path.DirectorySeparatorChar))
            {
                return HasExecutableBit(tool);
            }

            string? path = Environment.GetEnvironmentVariable("PATH");
            if (string.IsNullOrEmpty(path)) return false;

            foreach (string dir in path.Split(Path.PathSeparator))
            {
                // Empty PATH entries, as from "a::b", are skipped rather than read as the current
                // directory.
                if (string.IsNullOrEmpty(dir)) continue;
                if (HasExecutableBit(Path.Combine(dir, tool))) return true;
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// True when the file exists and has any execute bit set.
    /// </summary>
    private static bool HasExecutableBit(string path)
    {
        if (OperatingSystem.IsWindows()) return false;
        try
        {
            if (!File.Exists(path)) return false;
            return (File.GetUnixFileMode(path) &
                    (UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute))
                   != 0;
        }
        catch
        {
            return false;
        }
    }

}
