namespace Stickily.Services;

/// <summary>
/// Display-only masking: derive the first-character-and-domain tip
/// (<c>u****@example.com</c>) from an account's email. Not a security control.
/// </summary>
internal static class EmailMasking
{
    /// <summary>
    /// Returns the masked tip: first character, four asterisks, at, and
    /// the original domain. Falls back to a generic mask when the address
    /// is not a recognizable email.
    /// </summary>
    public static string Mask(string? email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return "(unknown)";
        }

        var trimmed = email.Trim();
        var at = trimmed.IndexOf('@');
        // Rejects a missing local part ("@x.com") and a missing domain ("user@"). With several '@'
        // the split is at the first, so "a@b@c" gives "a****@b@c".
        if (at <= 0 || at == trimmed.Length - 1)
        {
            return "****";
        }

        var local = trimmed[..at];
        var domain = trimmed[(at + 1)..];
        var first = local[0];
        return $"{first}****@{domain}";
    }
}
