using System.Diagnostics;
using Stickily.Services;

namespace Stickily.Utilities;

/// <summary>Hands URLs and files to the desktop (<c>xdg-open</c>); failures are logged, never thrown.</summary>
public static class ShellActions
{
    public static bool TryOpenUrl(string url, string label)
    {
        // Only absolute http, https and mailto addresses pass; a file: or any other scheme is
        // refused.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != "mailto"))
        {
            DiagnosticLogBuffer.Shared.Add("warn", "shell", $"Refused to open {label}: not a web address.");
            return false;
        }
        // Hands on the parsed, escaped form rather than the raw text.
        return Open(uri.AbsoluteUri, label);
    }

    public static bool TryOpenPath(string? path, string label)
    {
        if (string.IsNullOrEmpty(path) || !(File.Exists(path) || Directory.Exists(path)))
        {
            DiagnosticLogBuffer.Shared.Add("warn", "shell", $"Could not open {label}: the file is missing.");
            return false;
        }
        return Open(path, label);
    }

    private static bool Open(string target, string label)
    {
        try
        {
            // No shell: ArgumentList passes the target as a single argument, so spaces or shell
            // characters in it are not interpreted.
            var start = new ProcessStartInfo("xdg-open") { UseShellExecute = false };
            start.ArgumentList.Add(target);
            using var process = Process.Start(start);
            // True means xdg-open started, not that anything actually opened.
            return process is not null;
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "shell", $"Could not open {label}.", ex);
            return false;
        }
    }
}
