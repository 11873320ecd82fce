using System.Text.Json;
using System.Text.Json.Serialization;

namespace Markdly.Services.Editor;

/// <summary>
/// The Visual editor's contract with the pane's script, as pure text: message shapes,
/// the scripts the host runs, and the path policy for the pane's URL scheme handler.
/// No Gtk/WebKit here, so it can be tested on its own.
/// </summary>
internal static class VisualEditorBridge
{
    /// <summary>WebKit script message handler name: the page posts to webkit.messageHandlers.markdly.</summary>
    public const string HandlerName = "markdly";

    /// <summary>The editor pane's URL scheme.</summary>
    public const string AppScheme = "markdly-app";

    /// <summary>The host of image asset requests.</summary>
    public const string AssetHost = "asset";

    public const string PageUri = "markdly-app://editor/index.html";

    public const string AssetBase = "markdly-app://asset/";

    public const string Platform = "linux";

    public const string FocusScript = "window.markdly.focus()";
    public const string UndoScript = "window.markdly.undo()";
    public const string RedoScript = "window.markdly.redo()";

    public const string FlushScript = "window.markdly.flush()";

    public const string GetTextScript = "window.markdly.getText()";

    /// <summary>
    /// Only this one options instance is used, so scripts and message parsing share the same
    /// escaping and null rules.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        // Default encoder: HTML-sensitive and non-ASCII characters are escaped, so any
        // serialized string is a safe script literal.
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Default,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>A JSON literal for a script argument.</summary>
    public static string Js(object? value) => JsonSerializer.Serialize(value, Json);

    /// <summary>
    /// The page's boot script: calls window.markdly.init with the config as a JSON literal
    /// and evaluates to the returned version.
    /// </summary>
    public static string InitScript(VisualEditorConfig config)
    {
        // Null text becomes an empty string, so the page always gets a text field.
        var payload = new Dictionary<string, object?>
        {
            ["text"] = config.Text ?? string.Empty,
            ["mode"] = config.Mode,
            ["platform"] = Platform,
            ["theme"] = config.Theme,
            ["readOnly"] = config.ReadOnly,
            ["spellcheck"] = config.Spellcheck,
            ["assetBase"] = AssetBase,
            ["features"] = new Dictionary<string, bool> { ["extended"] = true }
        };
        // FontSize and Placeholder are left out when unset, so the page falls back to its own
        // defaults instead of getting null.
        if (config.FontSize is { } px) payload["fontSize"] = px;
        if (!string.IsNullOrEmpty(config.Placeholder)) payload["placeholder"] = config.Placeholder;
        // The whole expression evaluates to init's version, so the caller receives it from running
        // the script.
        return $"window.markdly.init({Js(payload)}).version";
    }

    /// <summary>
    /// A null argument is sent as an empty string, never as JSON null.
    /// </summary>
    public static string SetTextScript(string text) => $"window.markdly.setText({Js(text ?? string.Empty)})";

    /// <summary>action must be a bridge action name, i.e. FormatActionName()'s output.</summary>
    public static string FormatScript(string action) => $"window.markdly.format({Js(action)})";

    public static string SetThemeScript(object theme) => $"window.markdly.setTheme({Js(theme)})";

    public static string SetFontSizeScript(double px) => $"window.markdly.setFontSize({Js(px)})";

    public static string SetReadOnlyScript(bool readOnly) => $"window.markdly.setReadOnly({Js(readOnly)})";

    /// <summary>
    /// Both offsets are passed as they are; no ordering or range check is made here.
    /// </summary>
    public static string SelectRangeScript(int from, int to) => $"window.markdly.selectRange({Js(from)}, {Js(to)})";

    /// <summary>Scroll the given line into view.</summary>
    public static string ScrollToLineScript(int line) => $"window.markdly.scrollToLine({Js(line)})";

    /// <summary>
    /// Scroll so the 1-based source line, a fraction of it scrolled away, sits at the top.
    /// </summary>
    public static string ScrollToTopLineScript(int line, double fraction) =>
        $"window.markdly.scrollToTopLine({Js(Math.Max(1, line))}, {Js(Math.Round(Math.Clamp(fraction, 0.0, 1.0), 4))})";

    /// <summary>Search in the page; a null or empty query calls find without an argument.</summary>
    public static string FindScript(string? query) => !string.IsNullOrEmpty(query)
        ? $"window.markdly.find({Js(query)})"
        : "window.markdly.find()";

    /// <summary>The bridge's wire name for a formatting action — it is not MarkdownFormatAction's ToString.</summary>
    public static string FormatActionName(MarkdownFormatAction action) => action switch
    {
        MarkdownFormatAction.Bold => "bold",
        MarkdownFormatAction.Italic => "italic",
        MarkdownFormatAction.Code => "code",
        MarkdownFormatAction.Link => "link",
        MarkdownFormatAction.Heading1 => "heading1",
        MarkdownFormatAction.Heading2 => "heading2",
        MarkdownFormatAction.Heading3 => "heading3",
        MarkdownFormatAction.Table => "table",
        MarkdownFormatAction.CodeBlock => "codeBlock",
        MarkdownFormatAction.Blockquote => "blockquote",
        MarkdownFormatAction.BulletList => "bulletList",
        MarkdownFormatAction.NumberedList => "numberedList",
        MarkdownFormatAction.TaskList => "taskList",
        MarkdownFormatAction.HorizontalRule => "horizontalRule",
        MarkdownFormatAction.PageBreak => "pageBreak",
        _ => throw new ArgumentOutOfRangeException(nameof(action), action, "no bridge name")
    };

    /// <summary>
    /// One script-message body. Anything that is not an object with a type — an empty
    /// body, a bare value, malformed JSON — collapses to null.
    /// </summary>
    public static VisualEditorMessage? Parse(string? json)
    {
        // A null or empty body never reaches the deserializer.
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            var message = JsonSerializer.Deserialize<VisualEditorMessage>(json, Json);
            // A body that parses but has no type, or parses to JSON null, is treated the same as
            // malformed JSON.
            return string.IsNullOrEmpty(message?.Type) ? null : message;
        }
        catch (JsonException)
        {
            // Only JsonException is caught; any other exception still reaches the caller.
            return null;
        }
    }

    /// <summary>
    /// The extension lookup ignores case, so ".PNG" and ".png" both map to image/png.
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
        [".tif"] = "image/tiff",
        [".tiff"] = "image/tiff"
    };

    /// <summary>
    /// An allowlisted app asset as a manifest resource name and its MIME type, or null
    /// for anything else.
    /// </summary>
    public static (string Resource, string MimeType)? AppResource(string? path)
    {
        // Leading slashes are removed and an empty path means the page itself, so "/", "" and null
        // all serve index.html.
        var p = (path ?? string.Empty).TrimStart('/');
        if (p.Length == 0) p = "index.html";
        return p switch
        {
            "index.html" => ("Markdly.VisualEditor.index.html", "text/html"),
            "markdly-editor.js" => ("Markdly.VisualEditor.markdly-editor.js", "text/javascript"),
            "markdly-editor.css" => ("Markdly.VisualEditor.markdly-editor.css", "text/css"),
            "vendor/katex/katex.min.css" => (".katex.katex.min.css", "text/css"),
            "vendor/katex/katex.min.js" => (".katex.katex.min.js", "text/javascript"),
            "vendor/katex/auto-render.min.js" => (".katex.auto-render.min.js",
                "text/javascript"),
            "vendor/mermaid/mermaid.min.js" => (".mermaid.mermaid.min.js",
                "text/javascript"),
            _ => null
        };
    }

    /// <summary>
    /// The prefix check ignores case, so an upper-case scheme or host still counts as an asset
    /// request.
    /// </summary>
    public static bool IsAssetRequest(string? uri) =>
        uri is not null && uri.StartsWith(AssetBase, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An asset request's <c>path=</c> query parameter decoded and resolved against the
    /// document folder, or null when the URI has no query, decoding fails or
    /// <see cref="ResolveImage"/> rejects the path.
    /// </summary>
    public static (string FilePath, string MimeType)? AssetFile(string? uri, string? documentFolder)
    {
        if (string.IsNullOrEmpty(uri)) return null;
        var q = uri.IndexOf('?');
        // A URI with no query has no path parameter and is refused here.
        if (q < 0) return null;
        string? raw = null;
        foreach (var pair in uri[(q + 1)..].Split('&'))
            if (pair.StartsWith("path=", StringComparison.Ordinal))
            {
                // UnescapeDataString leaves '+' alone; the query convention decodes it as a space.
                try
                {
                    // Plus signs become spaces before percent-decoding, so "a+b%2Bc" decodes to "a
                    // b+c".
                    raw = Uri.UnescapeDataString(pair[5..].Replace('+', ' '));
                }
                catch (UriFormatException)
                {
                    return null;
                }
                // Only the first path parameter is used; later ones are ignored.
                break;
            }
        // If no path parameter was found, raw stays null and ResolveImage returns null.
        return ResolveImage(documentFolder, raw);
    }

    /// <summary>
    /// An image path resolved against the open document: rooted, ~/ and file:// paths are
    /// taken as they are, anything else is relative to the document's folder. A relative
    /// path with no document folder, a failed normalisation or a non-image extension
    /// yields null. The MIME type comes from the normalised path's extension.
    /// </summary>
    public static (string FilePath, string MimeType)? ResolveImage(string? documentFolder, string? rawPath)
    {
        var path = rawPath?.Trim();
        if (string.IsNullOrEmpty(path)) return null;

        // A file:// reference becomes its local path.
        if (path.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            try
            {
                // LocalPath also decodes percent escapes in the file URI.
                path = new Uri(path).LocalPath;
            }
            catch (UriFormatException)
            {
                return null;
            }

        string target;
        // Rooted paths are used as given and do not need a document folder.
        if (path.StartsWith('/'))
            target = path;
        else if (path.StartsWith("~/", StringComparison.Ordinal))
            target = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), path[2..]);
        else
        {
            // A relative path needs a folder to resolve against; without one it is refused and not
            // resolved against the working directory.
            if (string.IsNullOrEmpty(documentFolder)) return null;
            target = Path.Combine(documentFolder, path);
        }

        // Normalise before the extension lookup.
        string resolved;
        try
        {
            // GetFullPath collapses ".." and "." segments, so the extension is checked on the
            // final path.
            resolved = Path.GetFullPath(target);
        }
        catch (Exception)
        {
            return null;
        }

        // Only the listed image extensions pass; any other file, or a path with no extension,
        // yields null.
        return ImageTypes.TryGetValue(Path.GetExtension(resolved), out var type) ? (resolved, type) : null;
    }
}

/// <summary>Everything the page boot script needs: document text plus the pane state.</summary>
/// <param name="Theme">The theme value passed to the page.</param>
/// <param name="Mode">The editor mode; "visual" by default.</param>
/// <param name="Spellcheck">Whether the page enables spellchecking.</param>
/// <param name="Placeholder">The empty-document hint, page-side.</param>
internal sealed record VisualEditorConfig(
    string Text,
    object Theme,
    double? FontSize,
    bool ReadOnly,
    string Mode = "visual",
    bool Spellcheck = true,
    string? Placeholder = null);
