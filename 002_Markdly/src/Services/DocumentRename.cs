using System.IO;

namespace Markdly.Services;

/// <summary>
/// The rename rules shared by the tab editor and the cloud library: the typed name is trimmed,
/// checked for characters a file name can't hold, given the current extension when it has none,
/// and checked against the folder's other entries.
/// </summary>
public static class DocumentRename
{
    public sealed record Outcome(RenameStatus Status, string? Name, string? Message);

    private static readonly char[] Forbidden = ['/', '\\', ':', '*', '?', '"', '<', '>', '|', '\0'];

    /// <summary>
    /// <paramref name="siblings"/> are the folder's entry names (null when there is no folder);
    /// <paramref name="extension"/>, when given, is the extension every name must end with.
    /// </summary>
    public static Outcome Sanitize(string? typed, string currentName, IEnumerable<string>? siblings, string? extension)
    {
        var name = (typed ?? string.Empty).Trim();
        if (name.Length == 0 || name == "." || name == "..")
            return new Outcome(RenameStatus.Invalid, null, "Enter a name.");
        if (name.IndexOfAny(Forbidden) >= 0)
            return new Outcome(RenameStatus.Invalid, null, "A name can't contain / \\ : * ? \" < > or |.");

        // A name typed without an extension keeps the document's own.
        var keep = extension ?? Path.GetExtension(currentName ?? string.Empty);
        if (!string.IsNullOrEmpty(keep) && !name.EndsWith(keep, StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrEmpty(Path.GetExtension(name)))
            name += keep;

        if (string.Equals(name, currentName, StringComparison.Ordinal))
            return new Outcome(RenameStatus.Unchanged, name, null);

        // A change of letter case only is the same entry on a case-insensitive disk, not a collision.
        if (siblings is not null && siblings.Any(s =>
                string.Equals(s, name, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(s, currentName, StringComparison.OrdinalIgnoreCase)))
            return new Outcome(RenameStatus.Invalid, null, $"There's already a file named {name} in this folder.");

        return new Outcome(RenameStatus.Ok, name, null);
    }

    /// <summary>The length of the name without its last extension, the part selected for editing.</summary>
    public static int StemLength(string? name)
    {
        if (string.IsNullOrEmpty(name)) return 0;
        var dot = name.LastIndexOf('.');
        return dot > 0 ? dot : name.Length;
    }

    /// <summary>
    /// The cloud copy takes the new title at once only when its content is the document's current
    /// content; otherwise the title goes up with the next update of the content.
    /// </summary>
    public static bool ShouldPushTitleOnRename(string? storedSha256, string currentSha256) =>
        !string.IsNullOrEmpty(storedSha256) && string.Equals(storedSha256, currentSha256, StringComparison.OrdinalIgnoreCase);
}
