/*
 * Builds the JavaScript snippets the native shell evaluates in the WebView2 editor page. It also
 * reads back the JSON messages and script results the page returns, and maps virtual-host URIs
 * onto embedded resources and local image files. String arguments pass through Literal, and theme
 * and boot settings are written as JSON objects, so every value reaches the page as a valid
 * JavaScript literal. Incoming data is read leniently: blank, malformed or wrongly typed input
 * becomes null and never throws. The class holds no mutable state, and Origin drives both the
 * bases sent in InitScript and the prefix checks used for routing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Markdly.Services;

/// <summary>
/// Pure contract between the native shell and the canonical editor frontend:
/// the JavaScript handoff on open and the typed messages coming back. Text is
/// always a raw UTF-16 string.
/// </summary>
public static class VisualEditorBridge
{
    /// <summary>Virtual host the WebView2 local-resource handler answers for.
    /// The page loads on this origin, and only this origin may reach it or
    /// the native markdown action bridge.</summary>
    public const string Origin = "https://markdly-editor.example";
    /// <summary>
    /// IsAllowedNavigation matches by prefix on this URL, so the page with a query string or
    /// fragment still counts as the editor page.
    /// </summary>
    public const string PageUrl = Origin + "/editor/index.html";
    /// <summary>
    /// Sent to the page as vendorBase in InitScript; PageResource serves the files under this path.
    /// </summary>
    public const string VendorBase = Origin + "/vendor/";
    /// <summary>Prefix for document-relative asset loads. The referring document
    /// path travels as the <c>path</c> query parameter.</summary>
    public const string AssetBase = Origin + "/asset/doc";

    /// <summary>
    /// Each constant is a complete expression, and the value it evaluates to is what the script
    /// evaluation returns.
    /// </summary>
    public const string GetTextScript = "window.markdly.getText()";
    public const string FlushScript = "window.markdly.flush()";
    public const string FocusScript = "window.markdly.focus()";
    public const string UndoScript = "window.markdly.undo()";
    public const string RedoScript = "window.markdly.redo()";
    /// <summary>
    /// JavaScript string length counts UTF-16 code units, the same units as the shell's text, so
    /// this range covers the whole document.
    /// </summary>
    public const string SelectAllScript = "window.markdly.selectRange(0, window.markdly.getText().length)";
    /// <summary>
    /// Returns null for no selection or a collapsed one; min and max normalise a backward
    /// selection, so from 10 to 4 slices characters 4 to 10.
    /// </summary>
    public const string SelectedTextScript =
        "(function(){var s=window.markdly.getSelection();if(!s||s.from===s.to)return null;return window.markdly.getText().slice(Math.min(s.from,s.to),Math.max(s.from,s.to));})()";

    public static string Literal(string value)
    {
        return JsonSerializer.Serialize(value ?? string.Empty, Json);
    }

    public static string ActionName(MarkdownFormatAction action)
    {
        // Any enum value without a case here throws, so FormatScript never builds a call with an
        // unknown action name.
        return action switch
        {
            MarkdownFormatAction.Bold => "bold",
            MarkdownFormatAction.Italic => "italic",
            MarkdownFormatAction.Code => "code",
            MarkdownFormatAction.Link => "link",
            MarkdownFormatAction.Table => "table",
            MarkdownFormatAction.CodeBlock => "codeBlock",
            MarkdownFormatAction.Heading1 => "heading1",
            MarkdownFormatAction.Heading2 => "heading2",
            MarkdownFormatAction.Heading3 => "heading3",
            MarkdownFormatAction.Blockquote => "blockquote",
            MarkdownFormatAction.BulletList => "bulletList",
            MarkdownFormatAction.NumberedList => "numberedList",
            MarkdownFormatAction.TaskList => "taskList",
            MarkdownFormatAction.HorizontalRule => "horizontalRule",
            MarkdownFormatAction.PageBreak => "pageBreak",
            _ => throw new ArgumentOutOfRangeException(nameof(action), action, "no editor action"),
        };
    }

    public static readonly IReadOnlyList<string> FormatActions =
    [
        "bold", "italic", "strikethrough", "code", "link",
        "heading1", "heading2", "heading3", "table", "codeBlock",
        "blockquote", "bulletList", "numberedList", "taskList",
        "horizontalRule", "pageBreak",
    ];

    /// <summary>Script that boots the editor; evaluates to the frontend version.</summary>
    public static string InitScript(VisualEditorConfig config)
    {
        // The writer buffers its output, so the buffer is read only after the using block has
        // disposed the writer and flushed it.
        var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Encoder = JavaScriptEncoder.Default }))
        {
            writer.WriteStartObject();
            // A null text boots an empty document instead of sending JSON null.
            writer.WriteString("text", config.Text ?? string.Empty);
            writer.WriteString("mode", config.Mode);
            writer.WriteString("platform", "windows");
            writer.WritePropertyName("theme");
            WriteTheme(writer, config.Theme);
            writer.WriteBoolean("readOnly", config.ReadOnly);
            writer.WriteBoolean("spellcheck", config.Spellcheck);
            // Utf8JsonWriter always writes numbers with a dot, whatever the current culture.
            writer.WriteNumber("fontSize", config.FontSize);
            writer.WriteString("assetBase", AssetBase);
            writer.WriteString("vendorBase", VendorBase);
            writer.WritePropertyName("features");
            writer.WriteStartObject();
            writer.WriteBoolean("extended", true);
            writer.WriteEndObject();
            // The placeholder property is left out entirely when it is null or empty.
            if (!string.IsNullOrEmpty(config.Placeholder))
            {
                writer.WriteString("placeholder", config.Placeholder);
            }
            writer.WriteEndObject();
        }
        // The script evaluates to the version property of whatever init returns, so the evaluation
        // result carries the frontend version.
        return "window.markdly.init("
            + System.Text.Encoding.UTF8.GetString(buffer.ToArray())
            + ").version";
    }

    public static string SetTextScript(string text) => "window.markdly.setText(" + Literal(text) + ")";

    /// <summary>
    /// ActionName throws for an unmapped action before any script text exists.
    /// </summary>
    public static string FormatScript(MarkdownFormatAction action) =>
        "window.markdly.format(" + Literal(ActionName(action)) + ")";

    /// <summary>
    /// Reuses WriteTheme, so a live theme change sends the same object shape as the theme property
    /// in InitScript.
    /// </summary>
    public static string SetThemeScript(VisualEditorTheme theme)
    {
        var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Encoder = JavaScriptEncoder.Default }))
        {
            WriteTheme(writer, theme);
        }
        return "window.markdly.setTheme(" + System.Text.Encoding.UTF8.GetString(buffer.ToArray()) + ")";
    }

    /// <summary>
    /// Invariant culture keeps 14.5 as "14.5"; a comma-decimal culture would emit "14,5", which
    /// JavaScript reads as two arguments.
    /// </summary>
    public static string SetFontSizeScript(double px) =>
        "window.markdly.setFontSize(" + px.ToString(CultureInfo.InvariantCulture) + ")";

    public static string SetReadOnlyScript(bool readOnly) =>
        "window.markdly.setReadOnly(" + (readOnly ? "true" : "false") + ")";

    /// <summary>
    /// Focus comes first because execCommand insertText acts on the focused editable element.
    /// </summary>
    public static string InsertTextScript(string text) =>
        "window.markdly.focus();document.execCommand('insertText',false," + Literal(text) + ")";

    /// <summary>
    /// Only null calls find() with no argument; an empty string is passed as the literal "".
    /// </summary>
    public static string FindScript(string query = null) =>
        query is null ? "window.markdly.find()" : "window.markdly.find(" + Literal(query) + ")";

    /// <summary>
    /// Lines clamp to at least 1, so 0 or -5 both become scrollToLine(1).
    /// </summary>
    public static string ScrollToLineScript(int line) =>
        $"window.markdly.scrollToLine({Math.Max(1, line)})";

    /// <summary>
    /// Invariant formatting keeps the fraction's decimal separator a dot inside the argument list.
    /// </summary>
    public static string ScrollToTopLineScript(int line, double fraction) =>
        FormattableString.Invariant(
            $"window.markdly.scrollToTopLine({Math.Max(1, line)}, {SplitScrollSync.RoundFraction(fraction)})");

    /// <summary>
    /// JSON.stringify makes the evaluation yield a string, so ParseScriptString unwraps it to the
    /// rect's JSON text.
    /// </summary>
    public static string RectForRangeScript(int from, int to) =>
        $"JSON.stringify(window.markdly.rectForRange({from}, {to}))";

    /// <summary>
    /// Returns null for blank input, malformed JSON, a non-object root, or a missing or non-string
    /// type. Each other field is looked up on its own and is null when absent or of the wrong kind,
    /// so {"type":"change","revision":"3"} gives a null revision.
    /// </summary>
    public static VisualEditorMessage Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            // The document is disposed at the end of the scope; GetString copies the values out
            // into new strings first.
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("type", out var typeElement)
                || typeElement.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            // Property names are matched exactly and case-sensitively by TryGetProperty.
            return new VisualEditorMessage(
                typeElement.GetString(),
                Str(root, "text"),
                Int(root, "revision"),
                Int(root, "from"),
                Int(root, "to"),
                Bool(root, "focused"),
                Str(root, "href"),
                Str(root, "modifier"),
                Bool(root, "canUndo"),
                Bool(root, "canRedo"),
                Str(root, "message"),
                Int(root, "line"),
                Dbl(root, "fraction"));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Result of a WebView2 script evaluation as an int, or null.</summary>
    public static int? ParseScriptInt(string result)
    {
        // Leading and trailing whitespace is trimmed and a sign is accepted. "3.0", a quoted
        // "\"3\"" or a value beyond Int32 range all give null.
        if (string.IsNullOrWhiteSpace(result))
        {
            return null;
        }

        return int.TryParse(result.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : (int?)null;
    }

    /// <summary>Result of a WebView2 script evaluation as a string, or null.
    /// The evaluation result is JSON; only a JSON string yields a value.</summary>
    public static string ParseScriptString(string result)
    {
        // For example "\"abc\"" yields abc, while "null" or "42" yield null because their root is
        // not a JSON string.
        if (string.IsNullOrWhiteSpace(result))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(result);
            return document.RootElement.ValueKind == JsonValueKind.String
                ? document.RootElement.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null unless the property exists and is a JSON string; a JSON null is treated as
    /// absent.
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    /// <summary>
    /// TryGetInt32 fails for 1.5 or for numbers outside Int32 range, and both give null.
    /// </summary>
    private static int? Int(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var v) ? v : (int?)null;

    /// <summary>
    /// Accepts any JSON number that fits in a double, integers included.
    /// </summary>
    private static double? Dbl(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetDouble(out var v) ? v : (double?)null;

    /// <summary>
    /// Only the literals true and false count; "true" as a string or 1 gives null.
    /// </summary>
    private static bool? Bool(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && (p.ValueKind == JsonValueKind.True || p.ValueKind == JsonValueKind.False) ? p.GetBoolean() : (bool?)null;

    /// <summary>
    /// Shared by Literal so escaping matches the Utf8JsonWriter output used for object arguments.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        Encoder = JavaScriptEncoder.Default,
        WriteIndented = false,
    };

    /// <summary>Maps the app's theme names onto the theme the page stylesheet
    /// defines. <paramref name="backgroundHex"/> is the level-raised surface the
    /// shell uses, so the page body can sit on the same raised background.</summary>
    public static VisualEditorTheme Theme(string selectedProTheme, bool dark, string backgroundHex)
    {
        // Matching is exact and case-sensitive; null or any other name, such as "serif pro", falls
        // back to standard.
        var name = selectedProTheme switch
        {
            "Serif Pro" => "serif-pro",
            "Mono" => "mono",
            "Minimal" => "minimal",
            _ => "standard",
        };

        // Only standard and minimal get the Segoe font stack for body and headings. For serif-pro
        // and mono those fonts are null, so WriteTheme omits them. The code font is always set.
        var windows = name == "standard" || name == "minimal";
        return new VisualEditorTheme(
            name,
            dark ? "dark" : "light",
            string.IsNullOrWhiteSpace(backgroundHex) ? null : backgroundHex,
            windows ? WindowsSans : null,
            windows ? WindowsSans : null,
            WindowsCode);
    }

    public const string WindowsSans =
        "\"Segoe UI Variable Text\", \"Segoe UI Variable\", \"Segoe UI\", sans-serif";
    public const string WindowsCode =
        "\"Cascadia Code\", \"Cascadia Mono\", Consolas, monospace";

    /// <summary>
    /// Name and colorScheme are always written, as JSON null if they are null; the four optional
    /// properties are dropped when null.
    /// </summary>
    private static void WriteTheme(Utf8JsonWriter w, VisualEditorTheme theme)
    {
        w.WriteStartObject();
        w.WriteString("name", theme.Name);
        w.WriteString("colorScheme", theme.ColorScheme);
        if (theme.Background != null) w.WriteString("background", theme.Background);
        if (theme.BodyFont != null) w.WriteString("bodyFont", theme.BodyFont);
        if (theme.HeadingFont != null) w.WriteString("headingFont", theme.HeadingFont);
        if (theme.CodeFont != null) w.WriteString("codeFont", theme.CodeFont);
        w.WriteEndObject();
    }

    /// <summary>
    /// Resolves an image reference, relative to the document like any markdown
    /// renderer, onto the local file asset server. Returns null when the path
    /// does not name a servable image type.
    /// </summary>
    public static (string Path, string ContentType)? ResolveImage(string documentFolder, string rawPath)
    {
        if (string.IsNullOrWhiteSpace(rawPath))
        {
            return null;
        }

        // Absolute paths are only normalised. A relative path needs a document folder and is
        // combined with it; GetFullPath collapses "..", so img/../a.png under C:\docs becomes
        // C:\docs\a.png.
        var path = rawPath.Trim();
        string full;
        string type;
        try
        {
            if (System.IO.Path.IsPathFullyQualified(path))
            {
                full = System.IO.Path.GetFullPath(path);
            }
            else if (string.IsNullOrEmpty(documentFolder))
            {
                return null;
            }
            else
            {
                full = System.IO.Path.GetFullPath(System.IO.Path.Combine(documentFolder, path));
            }

            // The extension lookup ignores case, so .PNG matches; a path with no extension or with
            // an unlisted one yields null.
            return !ImageTypes.TryGetValue(System.IO.Path.GetExtension(full), out type) ? null : (full, type);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>The document-relative path carried by an asset URI, or null.</summary>
    public static string AssetPathFromUri(string uri)
    {
        // The prefix check ignores case. The query is split on '&', and the first pair whose key
        // is exactly "path" wins; a pair with an empty key is skipped.
        if (string.IsNullOrEmpty(uri) || !uri.StartsWith(AssetBase, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var query = uri.IndexOf('?');
        if (query < 0)
        {
            return null;
        }

        foreach (var pair in uri[(query + 1)..].Split('&'))
        {
            var equals = pair.IndexOf('=');
            if (equals > 0 && string.Equals(pair[..equals], "path", StringComparison.Ordinal))
            {
                // '+' becomes a space before unescaping, so a literal plus must arrive as %2B; for
                // example path=img%2Fa+b.png yields "img/a b.png".
                return Uri.UnescapeDataString(pair[(equals + 1)..].Replace('+', ' '));
            }
        }

        return null;
    }

    /// <summary>The embedded resource and content type served for a page or
    /// vendor URI on the virtual host, or null when the URI names none.</summary>
    public static (string Resource, string ContentType)? PageResource(string uri)
    {
        // The origin prefix ignores case, but the path after it must match exactly. The query and
        // fragment are cut first, so Origin + "/editor/index.html?x=1#y" maps to the index page.
        if (string.IsNullOrEmpty(uri) || !uri.StartsWith(Origin + "/", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var path = uri[Origin.Length..];
        var end = path.IndexOfAny(new[] { '?', '#' });
        if (end >= 0)
        {
            path = path[..end];
        }

        return path switch
        {
            "/editor/index.html" => ("Markdly.Editor.index.html", "text/html; charset=utf-8"),
            "/editor/markdly-editor.js" => ("Markdly.Editor.markdly-editor.js", "text/javascript; charset=utf-8"),
            "/editor/markdly-editor.css" => ("Markdly.Editor.markdly-editor.css", "text/css; charset=utf-8"),
            "/vendor/katex/katex.min.js" => ("Markdly.Resources.katex.katex.min.js", "text/javascript; charset=utf-8"),
            "/vendor/katex/katex.min.css" => ("Markdly.Resources.katex.katex.min.css", "text/css; charset=utf-8"),
            "/vendor/katex/auto-render.min.js" => ("Markdly.Resources.katex.auto-render.min.js", "text/javascript; charset=utf-8"),
            "/vendor/mermaid/mermaid.min.js" => ("Markdly.Resources.mermaid.mermaid.min.js", "text/javascript; charset=utf-8"),
            _ => null,
        };
    }

    /// <summary>Whether a navigation stays on the editor page.</summary>
    public static bool IsAllowedNavigation(string uri) =>
        !string.IsNullOrEmpty(uri) && uri.StartsWith(PageUrl, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Keys include the leading dot because Path.GetExtension returns it.
    /// </summary>
    private static readonly Dictionary<string, string> ImageTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image/png",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".gif"] = "image/gif",
        [".webp"] = "image/webp",
        [".svg"] = "image/svg+xml",
        [".bmp"] = "image/bmp",
        [".ico"] = "image/x-icon",
        [".avif"] = "image/avif",
    };
}
