using System.IO;
using System.Text.RegularExpressions;

namespace Markdly.Services;

/// <summary>
/// The file name a save dialog offers: the current file's name when there is one, otherwise a
/// name taken from the document's first heading or first line, otherwise "Untitled".
/// </summary>
public static class SuggestedDocumentFilename
{
    private const int MaxStemLength = 60;

    /// <summary>
    /// With a current file its name is kept; <paramref name="preserveExtension"/> keeps every
    /// extension ("notes.md.mrkds"), otherwise a Markdown save gets ".md" on the stem.
    /// </summary>
    public static string ForSaveAs(string? currentPath, string text, bool markdown, bool preserveExtension = false)
    {
        var extension = markdown ? ".md" : ".txt";
        if (!string.IsNullOrEmpty(currentPath))
        {
            var name = Path.GetFileName(currentPath);
            if (preserveExtension) return name;
            return StemOf(name) + extension;
        }
        return StemFromText(text) + extension;
    }

    /// <summary>An encrypted document's name: the stem from the text (or the given title) plus ".md.mrkds".</summary>
    public static string ForEncryptedMarkdown(string text, string? title) =>
        (string.IsNullOrWhiteSpace(title) ? StemFromText(text) : Clean(title)) + ".md" + EncryptionService.Extension;

    /// <summary>The name without its extensions; "notes.md.mrkds" gives "notes".</summary>
    private static string StemOf(string name)
    {
        var dot = name.IndexOf('.', 1);
        return dot > 0 ? name[..dot] : name;
    }

    /// <summary>The first non-blank line with its heading marks removed, made safe for a file name.</summary>
    private static string StemFromText(string? text)
    {
        foreach (var raw in (text ?? string.Empty).Split('\n'))
        {
            var line = raw.Trim().TrimStart('#').Trim();
            if (line.Length == 0 || line == "---") continue;
            var stem = Clean(line);
            if (stem.Length > 0) return stem;
        }
        return "Untitled";
    }

    private static string Clean(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var chars = value.Select(c => Array.IndexOf(invalid, c) >= 0 || c is '\\' or ':' or '*' or '?' or '"' or '<' or '>' or '|' ? ' ' : c).ToArray();
        var stem = Regex.Replace(new string(chars), @"\s+", " ").Trim().Trim('.');
        return stem.Length > MaxStemLength ? stem[..MaxStemLength].TrimEnd() : stem;
    }
}
