using System.Text.RegularExpressions;

namespace Stickily.Services;

/// <summary>
/// Scrubs known leak shapes from text bound for logs and diagnostics: keyed secrets keep the key
/// and lose the value, token-shaped strings are redacted, e-mail addresses keep their first
/// character and domain, and the user's home directory is masked.
/// </summary>
public static partial class LogRedaction
{
    [GeneratedRegex(@"(?i)\b(bearer|authorization|token|cookie|secret|password|apikey|api_key|refresh_token|access_token|code_verifier|code)\b(\s*[:=]\s*|\s+)(?!\[redacted\])(?:(?:bearer|basic|digest|negotiate|token)\s+)?[^\s&""',;]+")]
    private static partial Regex KeyedSecretRegex();

    [GeneratedRegex(@"\b[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\b")]
    private static partial Regex JwtRegex();

    [GeneratedRegex(@"\b[A-Za-z0-9+/_-]{32,}={0,2}")]
    private static partial Regex OpaqueBlobRegex();

    [GeneratedRegex(@"([A-Za-z0-9._%+-])[A-Za-z0-9._%+-]*@([A-Za-z0-9.-]+\.[A-Za-z]{2,})")]
    private static partial Regex EmailRegex();

    private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public static string Redact(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
        var result = KeyedSecretRegex().Replace(text, m => m.Groups[1].Value + m.Groups[2].Value + "[redacted]");
        result = JwtRegex().Replace(result, "[redacted-token]");
        result = OpaqueBlobRegex().Replace(result, "[redacted]");
        result = EmailRegex().Replace(result, "$1****@$2");
        if (Home.Length > 1) result = result.Replace(Home, "~", StringComparison.Ordinal);
        return result;
    }
}
