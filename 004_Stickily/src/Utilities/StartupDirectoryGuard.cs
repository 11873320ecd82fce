namespace Stickily.Utilities;

/// <summary>
/// Repairs a process whose inherited current directory no longer exists.
///
/// Resource lookups relative to a working directory that cannot be resolved
/// fail, so the process moves to <c>$HOME</c> (or <c>/</c>) before the UI
/// starts.
///
/// Linux-only guard: on other operating systems the call is a no-op.
/// </summary>
internal static class StartupDirectoryGuard
{
    /// <returns>The directory restored to the process, or null if nothing changed.</returns>
    public static string? Apply()
    {
        if (!OperatingSystem.IsLinux())
            return null;

        string? current = null;
        try
        {
            // GetCurrentDirectory can throw when the directory was deleted; current then stays
            // null.
            current = Directory.GetCurrentDirectory();
        }
        catch (Exception)
        {
            // Cannot even ask for the cwd - treat it the same as a deleted cwd.
        }

        if (current != null && Directory.Exists(current))
            return null;

        var fallback = Environment.GetEnvironmentVariable("HOME");
        // $HOME is used only if it exists; otherwise "/" always exists on Linux.
        var target = !string.IsNullOrEmpty(fallback) && Directory.Exists(fallback) ? fallback : "/";
        // May throw if the target is unreadable; that exception is not caught here.
        Directory.SetCurrentDirectory(target);
        return target;
    }
}
