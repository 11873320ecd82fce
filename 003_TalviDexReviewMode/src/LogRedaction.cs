using System.Text.RegularExpressions;

namespace TalviDex.Diagnostics;

/// <summary>
/// Belt-and-suspenders pass that scrubs known leak shapes from every line
/// written to the rolling log file. We never log
/// the body of an encrypted API key, but a future bug could plausibly
/// stringify an exception that contains one — redacting at the sink keeps
/// that from leaking on a bug report.
///
/// Patterns:
///  - Keyed secrets (token=, password:, authorization: …) keep the key and
///    get their value replaced.
///  - JWT-shaped strings (three base64url segments separated by dots)
///    get fully redacted.
///  - E-mail addresses keep their first char and domain.
///  - IPv4 / IPv6 addresses and long opaque blobs get fully redacted.
///  - Windows / POSIX paths under the user's home directory get masked
///    so a bug report doesn't leak the user's account name.
///
/// Anything not matching these stays as-is. Use the same call from the
/// log sink only — don't run it on every UI render.
/// </summary>
public static partial class LogRedaction
{
    // Each pattern matching a known secret shape; the reject-list semantics
    // are documented in the class summary.

    [GeneratedRegex(@"(?i)\b(bearer|authorization|token|cookie|secret|password|apikey|api_key|refresh_token|access_token|set-cookie)\b\s*[:=]\s*(?:(?:bearer|basic|digest|negotiate|token)\s+)?\S+")]
    private static partial Regex KeyedSecretRegex();

    /// <summary>
    /// Matches three dot-joined segments of at least eight characters each; it runs before the
    /// e-mail rule so a token is labelled as a token rather than partly masked.
    /// </summary>
    [GeneratedRegex(@"\b[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\b")]
    private static partial Regex JwtRegex();

    /// <summary>
    /// Twenty-four or more base64 characters; this also catches long hex ids or hashes, which are
    /// redacted too.
    /// </summary>
    [GeneratedRegex(@"\b[A-Za-z0-9+/_-]{24,}={0,2}\b")]
    private static partial Regex OpaqueBlobRegex();

    [GeneratedRegex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}")]
    private static partial Regex EmailRegex();

    [GeneratedRegex(@"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}(:\d{1,5})?\b")]
    private static partial Regex Ipv4Regex();

    [GeneratedRegex(@"\b(?:[A-Fa-f0-9]{1,4}:){2,}[A-Fa-f0-9]{1,4}\b")]
    private static partial Regex Ipv6Regex();

    /// <summary>
    /// The user name segment stops at a backslash, whitespace, colon or quote; the rest of the path
    /// up to whitespace goes with it.
    /// </summary>
    [GeneratedRegex(@"(?i)[A-Z]:\\Users\\[^\\\s:""']+(?:\\[^\s:""']*)?")]
    private static partial Regex WinUserPathRegex();

    /// <summary>
    /// The lookbehind skips matches preceded by a word character, dot or slash, so a path like
    /// /var/home is not treated as a home directory.
    /// </summary>
    [GeneratedRegex(@"(?<![\w./])/(?:home|Users|root)(?:/[^\s:""']*)?")]
    private static partial Regex PosixUserPathRegex();

    /// <summary>
    /// Run every redaction rule against one formatted log line. Returns the
    /// same string when no rule matches — most lines pass through
    /// unchanged. Callers should add this only at the sink; do not run it
    /// against every <see cref="DiagnosticLogBuffer"/> entry.
    /// </summary>
    public static string Redact(string line)
    {
        // Null also comes back as an empty string, never null.
        if (string.IsNullOrEmpty(line)) return string.Empty;

        var result = line;

        // Named secret keys must be checked before opaque blobs, otherwise
        // a long token/header value matches the base64url rule first.
        result = KeyedSecretRegex().Replace(result, match =>
        {
            // Keeps only the key text before the first separator and always rewrites it with "=",
            // so "password: x" becomes "password=<redacted>".
            var key = match.Value.Split([':', '='], 2)[0].TrimEnd();
            return $"{key}=<redacted>";
        });

        result = JwtRegex().Replace(result, "<redacted-token>");
        result = EmailRegex().Replace(result, match => MaskEmail(match.Value));
        result = Ipv4Regex().Replace(result, "<redacted-ip>");
        // Runs after the IPv4 rule; two or more colon groups of hex also match clock-like text
        // such as 12:34:56 in a message, not the leading timestamp, which has no word boundary
        // pattern for three groups.
        result = Ipv6Regex().Replace(result, "<redacted-ip>");

        // Catch-all for unknown/future diagnostic fields. This deliberately
        // comes after the keyed-secret and JWT rules above so their labels
        // remain useful while unexpected secret shapes are still removed.
        result = OpaqueBlobRegex().Replace(result, "<redacted>");

        // Windows absolute path containing a `\Users\…` segment.
        result = WinUserPathRegex().Replace(result, "<redacted-path>");

        // POSIX `/home/<user>/…`, `/Users/…` (macOS), `/root/…` — covers Linux,
        // macOS, and the rare WSL path leaking through a file-watcher event.
        result = PosixUserPathRegex().Replace(result, "<redacted-path>");

        return result;
    }

    private static string MaskEmail(string email)
    {
        var at = email.IndexOf('@');
        if (at <= 0 || at == email.Length - 1) return "****";
        return $"{email[0]}****@{email[(at + 1)..]}";
    }
}
