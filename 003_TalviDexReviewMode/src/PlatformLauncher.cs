using System;
using System.Diagnostics;

namespace TalviDex;

/// <summary>
/// Launches the desktop's own application for a URL or a folder via
/// xdg-open — thrown errors are swallowed so views treat a failed launch
/// as "could not open" by falling back to a visible URL or path.
/// </summary>
public static class PlatformLauncher
{
    /// <summary>
    /// Opens an http/https URL in the default browser. Returns whether the
    /// launch was attempted; a false return lets the caller show the URL as
    /// text instead (locked-down desktop, no handler target).
    /// </summary>
    public static bool OpenUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        // Only http and https reach the launcher, so file:, javascript: or custom schemes are
        // refused and the caller shows text.
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;

        try
        {
            // ArgumentList passes the URL as one argv entry with no shell parsing, so spaces or
            // metacharacters in it cannot split it.
            Process.Start(new ProcessStartInfo
            {
                FileName = "xdg-open",
                ArgumentList = { uri.AbsoluteUri },
                UseShellExecute = false
            });
            // True means the process started, not that a browser actually opened the page.
            return true;
        }
        catch
        {
            try
            {
                // Fallback when xdg-open is missing; shell execute hands the URL to whatever
                // handler .NET finds.
                Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
                return true;
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// Opens a folder in the platform file manager. Returns false when the
    /// folder does not exist, the path is empty, or both handler attempts
    /// fail; callers fall back to displaying the path as text.
    /// </summary>
    public static bool OpenFolder(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // Exists can throw on malformed paths; treated the same as a missing folder.
        try { if (!System.IO.Directory.Exists(path)) return false; }
        catch { return false; }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "xdg-open",
                ArgumentList = { path },
                UseShellExecute = false
            });
            return true;
        }
        catch
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
                return true;
            }
            catch { return false; }
        }
    }
}
