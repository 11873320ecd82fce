namespace TaldaTo.Internal;

/// <summary>The shape an install token must have before it is sent.</summary>
internal static class InstallTokenRules
{
    /// <summary>The token trimmed, or null when it is empty, too long or holds whitespace or control characters.</summary>
    internal static string? Normalize(string token)
    {
        var trimmed = token.Trim();
        if (trimmed.Length is 0 or > 256 || trimmed.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
            return null;
        return trimmed;
    }
}
