using System;

namespace NorlaTo.Utilities;

/// <summary>
/// Produces the masked diagnostics copy of an email address — the one
/// convention used across the support surface (<c>j****@example.com</c>).
/// A single implementation keeps the support bundle, the failure log, and the
/// UI's visible masking in agreement (support bundle reference, §8.1.2): the
/// first character of the local part is kept for identification, everything
/// else is starred, and the domain is kept whole for provider support. An empty
/// or malformed input yields a fixed non-identifying placeholder rather than
/// echoing the raw string back.
/// </summary>
internal static class EmailMasking
{
    /// <summary>
    /// Masked copy of <paramref name="email"/>: <c>j****@example.com</c>. An
    /// empty or address-less input yields <c>(unknown)</c> (nothing to mask,
    /// and empty is never a valid value on an identifying field).
    /// </summary>
    public static string Mask(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return "(unknown)";
        }

        // The trimmed copy drives every index below, so a leading space never becomes the kept
        // first character.
        var value = email.Trim();
        var at = value.IndexOf('@');
        // No local part / bare domain-less string → fixed placeholder.
        if (at <= 0 || at == value.Length - 1)
        {
            return "****";
        }

        var local = value.Substring(0, at);
        var domain = value.Substring(at + 1);
        var first = local[0];
        return $"{first}****@{domain}";
    }

    /// <summary>
    /// Masked copy of <paramref name="email"/> for free-text fields; <c>null</c>
    /// when <paramref name="email"/> is blank (the mechanic for optional
    /// support-bundle fields per support bundle reference, §3.9).
    /// </summary>
    public static string MaskForTransport(string email)
    {
        // Blank input yields null, not "(unknown)", so callers can omit the field entirely.
        if (string.IsNullOrWhiteSpace(email))
        {
            return null;
        }
        return Mask(email);
    }
}
