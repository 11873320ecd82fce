using System.Collections.Generic;

namespace Markdly.Utilities;

/// <summary>
/// The view mode IDs, and the words around them. A user sees one of the three views.
/// </summary>
internal static class ViewModeNames
{
    /// <summary>
    /// These ids differ from their labels ("preview" for Visual, "editor" for Markdown). Any stored
    /// value keeps using the id.
    /// </summary>
    public const string Visual = "preview";
    public const string Markdown = "editor";
    public const string Split = "split";

    /// <summary>Display order everywhere the three are listed.</summary>
    public static readonly IReadOnlyList<string> Order = [Visual, Markdown, Split];

    /// <summary>
    /// Any id that is not Visual or Markdown, an unknown one included, falls through to Split.
    /// </summary>
    public static string Label(string mode) => mode switch
    {
        Visual => "Visual",
        Markdown => "Markdown",
        _ => "Split",
    };

    /// <summary>
    /// The backslash is escaped, so the tooltip shows the shortcut as Ctrl+\.
    /// </summary>
    public static string Tooltip(string mode) => mode switch
    {
        Visual => "Visual: the formatted document, and you can write in it",
        Markdown => "Markdown: the markdown source",
        _ => "Split: Markdown and Visual side by side, both editable (Ctrl+\\)",
    };

    /// <summary>
    /// One line stating what the three buttons mean, shown where someone might expect a per-language
    /// toggle and so need the model named plainly.
    /// </summary>
    public const string SettingsCaption =
        "Every view edits: Visual shows the formatted document, Markdown the source, and Split both side by side.";
}
