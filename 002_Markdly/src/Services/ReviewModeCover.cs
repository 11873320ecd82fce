using System.Linq;
using TaldaTo.ReviewMode;

namespace Markdly.Services;

/// <remarks>
/// The cover rule and the context lines, as pure functions over primitives, so
/// the screen a tester judges from is reproducible in a unit test.
/// </remarks>
public static class ReviewModeCover
{
    /// <summary>
    /// Covered until the launch gate has routed, and while a money surface,
    /// first run, hard block or full screen stands.
    /// </summary>
    public static bool IsCovered(bool launchGateRouted,
        bool moneySurfaceStanding, bool firstRunUnderway, bool hardBlocked, bool fullScreen) =>
        !launchGateRouted || moneySurfaceStanding || firstRunUnderway || hardBlocked || fullScreen;

    /// <summary>
    /// The context lines sent beside a review's observations. Name the
    /// document, never its words: this text travels off-device with the
    /// observation and is shown to the reviewer beside them.
    /// </summary>
    public static IReadOnlyList<ReviewContextLine> ContextLines(
        string? viewMode, string? fileName, string title, bool workspaceOpen, bool outlineOpen)
    {
        var lines = new List<ReviewContextLine>();
        var view = ViewModeLabel(viewMode);
        if (view != null) lines.Add(new("View mode", view));
        var document = DocumentName(fileName, title);
        if (document != null) lines.Add(new("Document", document));
        // Sidebar is always sent, as it never returns null, unlike the other two lines.
        lines.Add(new("Sidebar", Sidebar(workspaceOpen, outlineOpen)));
        return lines;
    }

    /// <summary>
    /// Unrecognised or null modes give null, and ContextLines then omits the line rather than
    /// sending a raw value.
    /// </summary>
    public static string? ViewModeLabel(string? viewMode) => viewMode?.Trim().ToLowerInvariant() switch
    {
        "preview" => "Visual",
        "editor" => "Markdown",
        "split" => "Split",
        _ => null
    };

    /// <summary>
    /// The last path segment of the file name, falling back to the title,
    /// then to nothing.
    /// </summary>
    public static string? DocumentName(string? fileName, string? title)
    {
        // A whitespace-only file name counts as absent, so the title is used.
        var raw = string.IsNullOrWhiteSpace(fileName) ? title : fileName;
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Trailing separators are trimmed first, so "notes/" yields "notes" rather than an empty
        // name.
        var name = raw.TrimEnd('/', '\\');
        var slash = name.LastIndexOfAny(['/', '\\']);
        if (slash >= 0) name = name[(slash + 1)..];
        return name.Length > 0 ? name : null;
    }

    public static string Sidebar(bool workspaceOpen, bool outlineOpen) => (workspaceOpen, outlineOpen) switch
    {
        (true, true) => "AI Workspace and Outline",
        (true, false) => "AI Workspace",
        (false, true) => "Outline",
        _ => "Closed"
    };

    public static string Channel(bool betaUpdatesEnabled) => betaUpdatesEnabled ? "beta" : "stable";

    public static bool HeadingNamesAFile(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var trimmed = text.Trim();
        // Any slash counts as a path, whatever the extension.
        if (trimmed.Contains('/') || trimmed.Contains('\\')) return true;
        return MarkdownExtensions.Any(ext => trimmed.EndsWith(ext, StringComparison.OrdinalIgnoreCase));
    }

    public static readonly IReadOnlySet<string> PrivateIdentifiers = new HashSet<string>(StringComparer.Ordinal)
    {
        "EditorTextBox",
        "VisualEditor",
        "PreviewWebView",
        "OutlinePane",
        "WorkspacePane",
        "WorkspaceSidebar",
        "TabStrip",
        "StatusText",
        "OpenRecentMenu"
    };

    /// <summary>
    /// The heading set is the general set plus one extra name; the two share ordinal,
    /// case-sensitive matching.
    /// </summary>
    public static readonly IReadOnlySet<string> PrivateHeadingIdentifiers =
        new HashSet<string>(PrivateIdentifiers.Append("FolderNameText"), StringComparer.Ordinal);

    private static readonly string[] MarkdownExtensions = [".md", ".markdown", ".mdown", ".mkd", ".txt", ".mdx"];
}
