using System.Text.RegularExpressions;

namespace Markdly.Services;

/// <summary>
/// Scrubs the raw HTML Markdig lets through before it reaches a webview: script-capable elements
/// are removed with their content, event-handler attributes are dropped, and javascript:/vbscript:
/// URLs are neutralised. Everything else (tables, images, details…) passes unchanged.
/// </summary>
public static class HtmlSanitizer
{
    private static readonly Regex DangerousBlocks = new(
        @"<(script|iframe|object|embed|applet|frame|frameset|noscript)\b[^>]*>[\s\S]*?</\1\s*>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex DangerousTags = new(
        @"</?(script|iframe|object|embed|applet|frame|frameset|noscript|base|meta|link)\b[^>]*>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex EventAttributes = new(
        @"\s+on[a-z]+\s*=\s*(""[^""]*""|'[^']*'|[^\s>]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex ScriptUrls = new(
        @"(\s(?:href|src|action|formaction|xlink:href)\s*=\s*[""']?)\s*(?:javascript|vbscript|data:text/html)\s*:?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static string Sanitize(string? html)
    {
        if (string.IsNullOrEmpty(html)) return string.Empty;
        var clean = DangerousBlocks.Replace(html, string.Empty);
        clean = DangerousTags.Replace(clean, string.Empty);
        clean = EventAttributes.Replace(clean, string.Empty);
        // The attribute stays with a harmless target, so the markup around it is unchanged.
        return ScriptUrls.Replace(clean, "$1about:blank#");
    }
}
