namespace SayCopyPaste.Services;

/// <summary>
/// Privacy-bounded email mask for settings: first local char + "****" + "@domain".
/// </summary>
internal static class EmailMasking
{
    public static string Mask(string? email)
    {
        // Null, empty and whitespace-only input all show the same placeholder.
        if (string.IsNullOrWhiteSpace(email)) return "(unknown)";
        var trimmed = email.Trim();
        var at = trimmed.IndexOf('@');
        // No '@', a leading '@' or a trailing '@' gives no local part or domain to keep, so
        // everything is masked.
        if (at <= 0 || at == trimmed.Length - 1) return "****";

        var local = trimmed[..at];
        var domain = trimmed[(at + 1)..];
        var firstChar = local[0];

        return $"{firstChar}****@{domain}";
    }
}
