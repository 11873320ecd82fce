using System;
using System.Text.RegularExpressions;

namespace Markdly.Utilities;

/// <summary>
/// Secret/PII scrubber applied to log lines before they are written. Pure functions — no I/O.
/// </summary>
public static partial class LogRedaction
{
    /// <summary>
    /// Keeps the key name and drops everything up to the next whitespace, past a scheme word such as
    /// Bearer, e.g. "token=abc" becomes "token=&lt;redacted&gt;".
    /// </summary>
    [GeneratedRegex(@"(?i)\b(bearer|authorization|token|cookie|secret|password|apikey|api_key|refresh_token|access_token|set-cookie)\b\s*[:=]\s*(?:(?:bearer|basic|digest|negotiate|token)\s+)?\S+")]
    private static partial Regex KeyedSecretRegex();

    [GeneratedRegex(@"\b[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\b")]
    private static partial Regex JwtRegex();

    [GeneratedRegex(@"\b[A-Za-z0-9+/_-]{24,}={0,2}\b")]
    private static partial Regex OpaqueBlobRegex();

    [GeneratedRegex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}")]
    private static partial Regex EmailRegex();

    [GeneratedRegex(@"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}(:\d{1,5})?\b")]
    private static partial Regex Ipv4Regex();

    [GeneratedRegex(@"\b(?:[A-Fa-f0-9]{1,4}:){2,}[A-Fa-f0-9]{1,4}\b")]
    private static partial Regex Ipv6Regex();

    // A Linux home directory in a path is an everyday privacy leak. URL paths have a
    // preceding '/', which the negative lookbehind skips.
    [GeneratedRegex(@"(?<![\w./])/(?:home|Users|root|var|tmp|mnt|media|opt|srv)(?:/[^\s:""']*)?")]
    private static partial Regex AbsPathRegex();

    [GeneratedRegex(@"(?i)[A-Z]:\\Users\\[^\\\s:""']+(?:\\[^\s:""']*)?")]
    private static partial Regex WinUserPathRegex();

    public static string Redact(string line)
    {
        if (string.IsNullOrEmpty(line)) return string.Empty;
        var redacted = line;
        // Keyed secrets go first so the later patterns see "<redacted>" instead of the raw value.
        redacted = KeyedSecretRegex().Replace(redacted, m => m.Value.Split(new[] { ':', '=' }, 2)[0] + "=<redacted>");
        // Three dotted segments are replaced whole before the opaque-blob rule could split them
        // up.
        redacted = JwtRegex().Replace(redacted, "<redacted-token>");
        // E-mails are masked before the blob rule so long local parts keep their masked form.
        redacted = EmailRegex().Replace(redacted, m => EmailMasking.Mask(m.Value));
        redacted = Ipv4Regex().Replace(redacted, "<redacted-ip>");
        redacted = Ipv6Regex().Replace(redacted, "<redacted-ip>");
        // Runs late so specific shapes above have already claimed their matches.
        redacted = OpaqueBlobRegex().Replace(redacted, "<redacted>");
        // Windows paths are handled before Unix ones; each pattern stops at whitespace, colons and
        // quotes.
        redacted = WinUserPathRegex().Replace(redacted, "<redacted-path>");
        redacted = AbsPathRegex().Replace(redacted, "<redacted-path>");
        return redacted;
    }
}
