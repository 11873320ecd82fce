namespace Markdly.Models;

public sealed class SessionDocument
{
    public string Id { get; set; } = "";
    public string? Path { get; set; }
    /// <summary>The title the user gave the tab, if any.</summary>
    public string? AssignedTitle { get; set; }
    /// <summary>Whether the document's source is encrypted.</summary>
    public bool EncryptedSource { get; set; }
    /// <summary>Which window the document belonged to, so a relaunch restores the arrangement.</summary>
    public int Window { get; set; }
}

/// <summary>
/// Which documents are written to the session, and how a restore sorts what
/// it read back into its windows again.
/// </summary>
public static class SessionDocumentRules
{
    /// <summary>
    /// Which tabs are kept on disk. A tab without a path is kept only if it
    /// has a title and its source is not encrypted.
    /// </summary>
    public static List<SessionDocument> ForDisk(
        IEnumerable<(string Id, string? Path, string? AssignedTitle, bool Encrypted)> tabs,
        int window = 0)
    {
        ArgumentNullException.ThrowIfNull(tabs);
        var keep = new List<SessionDocument>();
        foreach (var (id, path, title, encrypted) in tabs)
        {
            var hasPath = !string.IsNullOrEmpty(path);
            // A tab with no path and no title could not be identified on restore, so it is not
            // saved.
            if (!hasPath && string.IsNullOrEmpty(title)) continue;
            // A pathless tab with an encrypted source is never written to the session.
            if (!hasPath && encrypted) continue;
            keep.Add(new SessionDocument { Id = id, Path = path, AssignedTitle = title, EncryptedSource = encrypted, Window = window });
        }
        return keep;
    }

    /// <summary>The saved windows, in order, empty ones dropped.</summary>
    public static List<List<SessionDocument>> ByWindow(IEnumerable<SessionDocument> documents)
    {
        ArgumentNullException.ThrowIfNull(documents);
        // A negative window number is grouped with window 0, and the groups come back sorted by
        // window number.
        return documents.GroupBy(d => Math.Max(0, d.Window))
            .OrderBy(g => g.Key).Select(g => g.ToList()).Where(g => g.Count > 0).ToList();
    }
}
