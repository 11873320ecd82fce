using System.IO;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using Markdig;
using Markdig.Extensions.AutoIdentifiers;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace Markdly.Services;

/// <summary>
/// Renders Markdown to a standalone HTML document
/// (Markdig ≈ cmark-gfm + autolink/footnote/typography/tasklist/emoji/definitionlist/mathjax).
/// KaTeX and Mermaid scripts are inlined from embedded resources when the text needs them.
/// </summary>
public static class MarkdownRenderer
{
    /// <summary>
    /// Built once and shared; Parse and ToHtml both take this same pipeline, so the extensions that
    /// parsed a node also render it.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = MarkdownGfm.UseGfmBlocks(
        new MarkdownPipelineBuilder()
            .UseAdvancedExtensions()
            .UseAutoIdentifiers(AutoIdentifierOptions.GitHub))
        .Build();

    public static string Render(string markdown)
    {
        // Empty input gives an empty string rather than an error block; RenderDocument still wraps
        // it in a full page.
        if (string.IsNullOrEmpty(markdown))
            return "";
        try
        {
            // Sanitizing happens before the Mermaid rewrite, so the divs that rewrite adds never
            // pass through the sanitizer.
            var document = Markdown.Parse(markdown, Pipeline);
            // Raw-HTML is ALLOWED through the parser for everything else, but every byte of
            // it is scrubbed before it reaches the webview — these panes have no navigation
            // guard, so a `<script>` would run, call `location.href`, and take the editor
            // with it. See HtmlSanitizer.
            return RewriteMermaidBlocks(HtmlSanitizer.Sanitize(Markdown.ToHtml(document, Pipeline)));
        }
        catch (Exception ex)
        {
            // Any parse or render failure becomes a visible block instead of an exception; the
            // message is HTML-encoded so its text cannot turn into markup in the pane.
            return $"<pre style='color:#f87171'>Render error: {WebUtility.HtmlEncode(ex.Message)}</pre>";
        }
    }

    /// <summary>
    /// Render Markdown with document-relative local images inlined as base64 data:
    /// URLs, so the webview needs no file access. Remote images keep their original URL.
    /// <paramref name="documentFolder"/> null → no inlining.
    /// </summary>
    public static string Render(string markdown, string? documentFolder)
    {
        if (string.IsNullOrEmpty(markdown))
            return "";
        try
        {
            // Parsed to an AST first so image URLs can be rewritten before any HTML is produced.
            var document = Markdown.Parse(markdown, Pipeline);
            // Without a folder nothing is inlined and every image reference stays as written.
            if (documentFolder != null)
                InlineLocalImages(document, documentFolder);
            // Same sanitize-then-mermaid order as the zero-arg overload above.
            return RewriteMermaidBlocks(HtmlSanitizer.Sanitize(Markdown.ToHtml(document, Pipeline)));
        }
        catch (Exception ex)
        {
            return $"<pre style='color:#f87171'>Render error: {WebUtility.HtmlEncode(ex.Message)}</pre>";
        }
    }

    /// <summary>
    /// Walk every image link in the AST and replace local targets with inline
    /// data: URLs. Document-relative paths are first resolved on disk by
    /// <see cref="VisualEditorBridge.ResolveImage"/>; absolute paths and file:// URLs
    /// resolve directly.
    /// <para>A ref that resolves to nothing, or a resolved file that exceeds
    /// <see cref="MaxInlinedImageBytes"/> or cannot be read, comes back null and the link is
    /// left exactly as written, which the webview shows as its native broken-image glyph.</para>
    /// </summary>
    private static void InlineLocalImages(MarkdownDocument document, string documentFolder)
    {
        // Descendants walks the whole tree, so images nested inside links, lists or tables are
        // reached too.
        foreach (var link in document.Descendants<LinkInline>())
        {
            // Plain links and images with a blank URL are left alone.
            if (!link.IsImage || string.IsNullOrWhiteSpace(link.Url))
                continue;
            var dataUrl = LocalImageDataUrl(link.Url!, documentFolder);
            // Only a successful lookup replaces the URL; on null the reference keeps its original
            // text.
            if (dataUrl != null)
                link.Url = dataUrl;
        }
    }

    /// <summary>Largest image inlined as base64; above this the reference is left alone.</summary>
    internal const long MaxInlinedImageBytes = 32L * 1024 * 1024;

    /// <summary>
    /// The data: URL for a document-relative image, or null when the ref is remote,
    /// unresolvable, missing, oversized, or unreadable (caller then leaves the reference
    /// untouched, so the webview shows its native broken-image affordance instead).
    /// </summary>
    internal static string? LocalImageDataUrl(string url, string documentFolder)
    {
        var file = LocalImageFile(url, documentFolder);
        // The length is checked before reading, so a file over 32 MiB (33,554,432 bytes, which
        // would become 44,739,244 base64 characters) is never loaded. A null lookup also fails
        // this pattern.
        if (file is not var (path, mime, length) || length > MaxInlinedImageBytes)
            return null;
        try
        {
            // The whole file is read into memory; the size check above bounds it.
            return "data:" + mime + ";base64," + Convert.ToBase64String(File.ReadAllBytes(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors fall back to the untouched reference; any other exception
            // reaches Render's catch and shows the error block.
            return null;
        }
    }

    /// <summary>
    /// The on-disk file behind an <c>img src</c>, with its MIME type and length, or null when
    /// the ref is remote (or another scheme), unresolvable, missing, or an unreadable folder.
    /// Document-relative refs go through <see cref="VisualEditorBridge.ResolveImage"/>.
    /// A <c>file:</c> URL is first reduced to its local path, so the check below is
    /// one code path whatever shape the author wrote — percent-encoded spaces, an escaped
    /// Windows drive colon, or the bare form.
    /// </summary>
    internal static (string Path, string Mime, long Length)? LocalImageFile(string url, string documentFolder)
    {
        // Surrounding whitespace is ignored; an all-blank ref resolves to nothing.
        var candidate = url.Trim();
        if (candidate.Length == 0)
            return null;

        // A scheme that isn't a single letter is a remote or non-file reference.
        if (Uri.TryCreate(candidate, UriKind.Absolute, out var uri)
            && !string.IsNullOrEmpty(uri.Scheme)
            && uri.Scheme.Length > 1)
        {
            // Any non-file scheme, such as http, https or data, is left for the webview to load as
            // written.
            if (!uri.IsFile)
                return null;
            candidate = uri.LocalPath; // percent-decoded, exactly as the author meant it
        }

        // The ref as written first, then the decoded form. An on-disk name genuinely
        // holding a percent-escaped character must still resolve (hence the as-written
        // pass); a doubly-encoded name that only exists decoded, like `100%20pure.png`,
        // resolves on the second pass.
        foreach (var pathRef in new[] { candidate, SafeUnescape(candidate) })
        {
            // Null means the decoded form equals the as-written one, or the ref could not be
            // decoded; either way there is no second pass.
            if (pathRef == null)
                continue;
            // An unresolvable form moves on to the next one rather than failing the whole lookup.
            if (VisualEditorBridge.ResolveImage(documentFolder, pathRef) is not var (path, mime))
                continue;
            try
            {
                var info = new FileInfo(path);
                // A resolved path that is not on disk also falls through to the next form.
                if (!info.Exists)
                    continue;
                return (path, mime, info.Length);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Resolution cannot stat (e.g. an unreadable folder path); try the next form.
                continue;
            }
        }
        // Neither form led to an existing file.
        return null;
    }

    /// <summary>Percent-decode a ref, or null when it cannot be decoded or needs no decoding.</summary>
    private static string? SafeUnescape(string s)
    {
        try
        {
            var decoded = Uri.UnescapeDataString(s);
            // Returning null for an unchanged string avoids resolving the same path twice: "a.png"
            // gives null, "a%20b.png" gives "a b.png".
            return decoded == s ? null : decoded;
        }
        catch (UriFormatException)
        {
            return null; // malformed escape — keep the as-written ref
        }
    }

    /// <summary>
    /// So a diagram written by hand still reaches the Mermaid script: Markdig's HTML backend never
    /// emits a fence's language, only its contents, so "<pre><code class="language-mermaid">" is
    /// the one and only marker that a block IS a diagram. It is rewritten to the class the script
    /// selects, carrying the source unchanged — Mermaid reads it through textContent, which
    /// round-trips every entity Markdig encoded.
    /// </summary>
    private static string RewriteMermaidBlocks(string html) => MermaidFence.Replace(
        html,
        match => $"""<div class="mermaid">{match.Groups["body"].Value}</div>""");

    /// <summary>
    /// The `color-scheme` for a saved appearance mode: "light" for Light, otherwise "dark".
    /// </summary>
    public static string ColorSchemeFor(string appearanceMode)
        => string.Equals((appearanceMode ?? "").Trim(), "light", StringComparison.OrdinalIgnoreCase)
            ? "light"
            : "dark";

    /// <summary>Export/print document always renders light.</summary>
    public static string RenderExportDocument(string markdown) =>
        RenderDocument(markdown, extraCss: null, colorScheme: "light");

    /// <summary>Light export document that carries the caller's theme CSS inside the
    /// returned document.</summary>
    public static string RenderHtmlExport(string markdown, string? documentThemeCss) =>
        RenderDocument(markdown, documentThemeCss, "light");

    /// <summary>HTML / PDF export with document-relative local images inlined as data URLs
    /// (same base64 path as the live preview). <paramref name="documentFolder"/> is the saved
    /// file's directory; null leaves image references as written.</summary>
    public static string RenderExportDocument(string markdown, string? documentFolder) =>
        RenderDocument(markdown, extraCss: null, colorScheme: "light", documentFolder: documentFolder);

    /// <summary>Light export document with the theme CSS, inlined local images and the document's
    /// title in place of "Preview".</summary>
    public static string RenderExportDocument(string markdown, string? extraCss, string? documentFolder, string? title)
    {
        var html = RenderDocument(markdown, extraCss, "light", documentFolder);
        return string.IsNullOrWhiteSpace(title)
            ? html
            : html.Replace("<title>Preview</title>", "<title>" + WebUtility.HtmlEncode(title) + "</title>");
    }

    /// <summary>
    /// Wraps the Markdig-generated body inside a full HTML5 document.
    /// <para><paramref name="extraCss"/>, when given, is emitted in its own style tag inside
    /// the <c>&lt;head&gt;</c>, after the built-in stylesheet.</para>
    /// </summary>
    public static string RenderDocument(string markdown, string? extraCss = null,
        string colorScheme = "dark", string? documentFolder = null)
    {
        // With a null folder this is the plain render, and local images stay as references.
        var html = Render(markdown, documentFolder);
        // Both checks read the Markdown source, not the HTML, and only decide which bundles to
        // embed; a false positive costs document size, not correctness.
        var hasMath = ContainsMath(markdown);
        var hasMermaid = ContainsMermaid(markdown);

        // JS bundles ship as embedded resources; inline them as strings so the document
        // is fully self-contained (preview = print, standalone HTML).
        var katexCss = hasMath ? KatexCss.Value?.Length > 0 ? $"<style id=\"markdly-katex-css\">{KatexCss.Value}</style>" : string.Empty : string.Empty;
        // A bundle whose resource is missing or empty is dropped without error; the page script's
        // typeof checks then skip math rendering.
        var katexScripts = hasMath
            ? (KatexJs.Value?.Length > 0 ? $"<script>{KatexJs.Value}</script>" : string.Empty)
              + (KatexAutoRenderJs.Value?.Length > 0 ? $"<script>{KatexAutoRenderJs.Value}</script>" : string.Empty)
            : string.Empty;
        // Same rule for Mermaid: with no script, the .mermaid divs stay as plain source text.
        var mermaidScript = hasMermaid && MermaidJs.Value?.Length > 0
            ? $"<script>{MermaidJs.Value}</script>"
            : string.Empty;
        // Null or whitespace-only CSS emits no style tag at all.
        var themeCss = string.IsNullOrWhiteSpace(extraCss)
            ? string.Empty
            : $"<style id=\"markdly-theme-css\">{extraCss}</style>";

        // A $$ raw string: single braces in the CSS and JS are literal and only double braces
        // interpolate. Theme CSS follows KaTeX CSS in the head, so at equal specificity the theme
        // wins.
        return $$"""
<!DOCTYPE html>
<html lang="en">
<head>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width, initial-scale=1">
<title>Preview</title>
<style>
  :root {
    color-scheme: {{colorScheme}};
    /* light-dark() pairs (mirrors the Mac themeCSS): the FIRST value is used
       under a light color-scheme, the SECOND under dark. Auto ('light dark')
       lets the OS pick; Light / Dark force one side. Accent is fixed. */
    --bg: light-dark(#ffffff, #18181B);
    --fg: light-dark(#1d1d1f, #FAFAFA);
    --muted: light-dark(#6b6b70, #A1A1AA);
    --border: light-dark(#e2e2e5, #3F3F46);
    --surface: light-dark(#f4f4f5, #27272A);
    /* Two accent values: the brand green is a FILL colour and only reaches 4.02:1
       as ink on a light page, so links take the deeper same-hue ink instead. */
    --accent: #268559;
    --accent-ink: light-dark(#1E6846, #268559);
    --row-alt: light-dark(rgba(0,0,0,0.03), rgba(255,255,255,0.02));
    /* Page-break marker ink and dashed rule (markdly-page-breaks.md §3). */
    --page-break-ink: light-dark(#6e6e73, #8e8e93);
    --page-break-line: light-dark(#c7c7cc, #48484a);
  }
  * { box-sizing: border-box; }
  html, body { margin: 0; padding: 0; background: var(--bg); color: var(--fg);
               font-family: -apple-system, 'Segoe UI', Roboto, sans-serif;
               font-size: 15px; line-height: 1.6; }
  body { padding: 32px 40px; max-width: 860px; margin: 0 auto; }
  h1, h2, h3, h4, h5, h6 { color: var(--fg); margin-top: 1.6em; margin-bottom: 0.6em; font-weight: 600; line-height: 1.25; }
  h1 { font-size: 2em; border-bottom: 1px solid var(--border); padding-bottom: 0.3em; }
  h2 { font-size: 1.5em; border-bottom: 1px solid var(--border); padding-bottom: 0.3em; }
  h3 { font-size: 1.25em; }
  p { margin: 0 0 1em; }
  a { color: var(--accent-ink); text-decoration: none; }
  a:hover { text-decoration: underline; }
  code { background: var(--surface); border-radius: 4px; padding: 0.15em 0.4em;
          font-family: 'JetBrains Mono', 'Cascadia Code', Consolas, monospace;
          font-size: 0.9em; }
  pre { background: var(--surface); border: 1px solid var(--border);
         border-radius: 6px; padding: 14px 16px; overflow-x: auto; }
  pre code { background: transparent; padding: 0; font-size: 0.9em; }
  blockquote { margin: 0 0 1em; padding: 0 1em; color: var(--muted);
                border-left: 4px solid var(--border); }
  ul, ol { margin: 0 0 1em; padding-left: 2em; }
  li { margin: 0.25em 0; }
  table { border-collapse: collapse; margin: 0 0 1em; width: 100%; }
  th, td { border: 1px solid var(--border); padding: 0.5em 0.8em; text-align: left; }
  th { background: var(--surface); font-weight: 600; }
  tr:nth-child(even) td { background: var(--row-alt); }
  img { max-width: 100%; border-radius: 6px; }
  hr { border: 0; border-top: 1px solid var(--border); margin: 2em 0; }
  input[type="checkbox"] { margin-right: 0.5em; }
  /* KaTeX + Mermaid container styling */
  .katex { font-size: 1em; }
  .katex-display { margin: 1em 0; overflow-x: auto; overflow-y: hidden; padding: 0.25em 0; }
  .katex-display > .katex { display: inline-block; text-align: initial; }
  .mermaid { margin: 1em 0; text-align: center; line-height: normal; background: transparent; }
  .mermaid svg { max-width: 100%; height: auto; }
  /* Page breaks (markdly-page-breaks.md §3-4). A forced break is an invisible
     element on screen, so the script below puts this dashed marker BESIDE it;
     paper never shows the marker and splits exactly where the CSS says. */
  .markdly-page-break-marker { display: flex; align-items: center; margin: 1.5em 0;
      color: var(--page-break-ink); font-size: 0.72em; font-weight: 600;
      letter-spacing: 0.08em; text-transform: uppercase;
      -webkit-user-select: none; user-select: none; }
  .markdly-page-break-marker::before,
  .markdly-page-break-marker::after { content: ""; flex: 1;
      border-top: 1px dashed var(--page-break-line); }
  .markdly-page-break-marker > span { padding: 0 10px; }
  @page { margin: 0.75in; }
  @media print {
    /* Paper is a white page with dark ink whatever the app's appearance: the
       light-dark() pairs above take their light side. */
    :root { color-scheme: light; }
    html, body { background: #ffffff !important; }
    body { padding: 0 !important; max-width: none !important;
            -webkit-print-color-adjust: exact; print-color-adjust: exact; }
    .markdly-page-break-marker { display: none !important; }
    /* Every page starts at its margin, the first one included. */
    body > :first-child { margin-top: 0 !important; }
    .markdly-page-break-marker + * { margin-top: 0 !important; }
    h1, h2, h3, h4, h5, h6 { page-break-after: avoid; break-after: avoid; }
    pre, blockquote, table, img, .mermaid, .katex-display {
        page-break-inside: avoid; break-inside: avoid; }
    pre { white-space: pre-wrap; overflow: visible; overflow-wrap: anywhere; }
  }
</style>
{{katexCss}}
{{themeCss}}
</head>
<body>
{{html}}
{{katexScripts}}
{{mermaidScript}}
<script>
(function() {
    var __mermaidInitialized = false;
    function __resolveMermaidTheme() {
        // Respect the forced appearance ('light'/'dark'); 'light dark' (Auto)
        // follows the OS via matchMedia so Mermaid matches the rest of the preview.
        var scheme = '{{colorScheme}}';
        if (scheme === 'light') return 'default';
        if (scheme === 'dark') return 'dark';
        try {
            return (window.matchMedia && window.matchMedia('(prefers-color-scheme: dark)').matches)
                ? 'dark' : 'default';
        } catch (e) { return 'dark'; }
    }
    function __initMermaidOnce() {
        if (__mermaidInitialized) return;
        if (typeof mermaid === 'undefined') return;
        try {
            mermaid.initialize({
                startOnLoad: false,
                securityLevel: 'strict',
                theme: __resolveMermaidTheme()
            });
            __mermaidInitialized = true;
        } catch (e) { /* swallow */ }
    }
    // ── Page breaks (markdly-page-breaks.md §3; ported verbatim from Android) ──
    // A forced break is ordinary CSS on an element, usually the toolbar's
    // <div style="page-break-after: always"></div>, so printing honours it with
    // no help from here. On screen that div is invisible, so each one gets a
    // dashed marker beside it: a SIBLING, never the element itself, added to the
    // DOM after the Markdown is rendered, so the renderer's HTML (the three-client
    // parity contract above) is unchanged. Read through the CSSOM rather than the
    // attribute text, so page-break-after:always and break-after: page both count
    // and page-break-after: avoid does not.
    function isForcedBreak(value) {
        return value === 'always' || value === 'page' || value === 'left' ||
            value === 'right' || value === 'recto' || value === 'verso';
    }
    function pageBreakMarker() {
        var marker = document.createElement('div');
        marker.className = 'markdly-page-break-marker';
        var label = document.createElement('span');
        label.textContent = 'Page break';
        marker.appendChild(label);
        return marker;
    }
    function markPageBreaks(root) {
        var styled = root.querySelectorAll('[style]');
        for (var i = 0; i < styled.length; i++) {
            var el = styled[i];
            if (el.hasAttribute('data-markdly-page-break') || !el.parentNode) continue;
            var s = el.style;
            var before = isForcedBreak(s.breakBefore) || isForcedBreak(s.pageBreakBefore);
            var after = isForcedBreak(s.breakAfter) || isForcedBreak(s.pageBreakAfter);
            if (!before && !after) continue;
            // Marked once, however often the render hook runs over the document.
            el.setAttribute('data-markdly-page-break', '');
            if (before) el.parentNode.insertBefore(pageBreakMarker(), el);
            if (after) el.parentNode.insertBefore(pageBreakMarker(), el.nextSibling);
        }
    }
    function __render() {
        var root = document.body;
        // First, before math: KaTeX output is full of inline styles this need not scan.
        try {
            markPageBreaks(root);
        } catch (e) { /* swallow */ }
        if (typeof renderMathInElement === 'function') {
            try {
                renderMathInElement(root, {
                    delimiters: [
                        { left: '$$', right: '$$', display: true },
                        { left: '\\[', right: '\\]', display: true },
                        { left: '$', right: '$', display: false },
                        { left: '\\(', right: '\\)', display: false }
                    ],
                    throwOnError: false,
                    ignoredTags: ['script', 'noscript', 'style', 'textarea', 'pre', 'code']
                });
            } catch (e) { /* swallow */ }
        }
        if (typeof mermaid !== 'undefined') {
            __initMermaidOnce();
            try {
                var nodes = root.querySelectorAll('.mermaid:not([data-processed="true"])');
                if (nodes.length > 0) {
                    mermaid.run({ nodes: nodes, suppressErrors: true });
                }
            } catch (e) { /* swallow */ }
        }
    }
    if (document.readyState === 'loading') {
        document.addEventListener('DOMContentLoaded', __render);
    } else {
        __render();
    }
})();
</script>
</body>
</html>
""";
    }

    /// <summary>
    /// A heuristic that may say yes for text with no math; it only decides whether KaTeX is
    /// embedded.
    /// </summary>
    private static bool ContainsMath(string markdown)
    {
        if (string.IsNullOrEmpty(markdown))
            return false;
        // $$, \( and \[ are conclusive on their own.
        if (markdown.Contains("$$") || markdown.Contains("\\(") || markdown.Contains("\\["))
            return true;
        // Counts single dollar signs, not pairs: any two anywhere qualify, so "$5 and $10" embeds
        // KaTeX too.
        int pairs = 0;
        foreach (var ch in markdown)
        {
            if (ch == '$')
            {
                pairs++;
                if (pairs >= 2)
                    return true;
            }
        }
        return false;
    }

    private static bool ContainsMermaid(string markdown)
    {
        if (string.IsNullOrEmpty(markdown))
            return false;
        // Multiline and case-insensitive: any line opening with ``` then "mermaid", such as
        // "```Mermaid", counts, wherever it sits in the text.
        return MermaidFenceRegex.IsMatch(markdown);
    }

    /// <summary>
    /// Each resource is read at most once, on first use, and shared across renders; a null result
    /// is cached as well, so a missing resource is not looked up again.
    /// </summary>
    private static readonly Lazy<string?> KatexCss = new(() => LoadResource("katex.min.css"));
    private static readonly Lazy<string?> KatexJs = new(() => LoadResource("katex.min.js"));
    private static readonly Lazy<string?> KatexAutoRenderJs = new(() => LoadResource("auto-render.min.js"));
    private static readonly Lazy<string?> MermaidJs = new(() => LoadResource("mermaid.min.js"));

    private static readonly Regex MermaidFenceRegex = new(
        @"(?im)^\s*```\s*mermaid\b", RegexOptions.Compiled);

    /// <summary>`&lt;pre&gt;&lt;code class="language-mermaid"&gt;…&lt;/code&gt;&lt;/pre&gt;` — only
    /// Markdig's output shape, the one place this runs.</summary>
    private static readonly Regex MermaidFence = new(
        @"<pre><code class=""language-mermaid"">(?<body>[\s\S]*?)</code></pre>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static string? LoadResource(string suffix)
    {
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            // Matched by suffix so the prefix in the manifest name does not matter; the first name
            // ending in the suffix wins.
            var name = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
            if (name == null)
                return null;
            using var stream = asm.GetManifestResourceStream(name);
            if (stream == null)
                return null;
            using var reader = new StreamReader(stream);
            // StreamReader defaults to UTF-8 and honours a byte-order mark.
            return reader.ReadToEnd();
        }
        catch (Exception)
        {
            // Any failure here is treated like an absent resource: the bundle is simply left out.
            return null;
        }
    }
}
