using System;

namespace Markdly.Utilities;

/// <summary>
/// Single source of truth for masking e-mail addresses in any user-visible text
/// ("m****@domain.tld" / "(unknown)"). Masked e-mail is fine to display (e.g. beside
/// "Signed in as"); never a bearer token, refresh token, or full identity. The result
/// never contains the raw local part.
/// </summary>
internal static class EmailMasking
{
    public static string Mask(string? email)
    {
        // Blank or null input shows "(unknown)" rather than an empty label.
        if (string.IsNullOrWhiteSpace(email))
            return "(unknown)";

        var trimmed = email.Trim();
        var at = trimmed.IndexOf('@');
        // No '@', a leading '@' or a trailing '@' all collapse to "****" so nothing of the input
        // leaks.
        if (at <= 0 || at == trimmed.Length - 1)
            return "****";

        var local = trimmed[..at];
        var domain = trimmed[(at + 1)..];
        return $"{local[0]}****@{domain}";
    }
}
