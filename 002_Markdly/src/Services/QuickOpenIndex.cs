/*
 * Builds a list of markdown files for quick opening by walking a folder tree and merging in recent
 * paths, then narrows that list by search terms. Build adds the files EnumerateMarkdown finds
 * under the root first and the recent paths second. A shared case-insensitive set drops
 * duplicates, so a file found in both sources appears once. Results are sorted newest first, and
 * cancellation stops the work early while still returning what was already gathered.
 */
using System.IO;

namespace Markdly.Services;

public sealed record QuickOpenEntry(string Path, string Name, string Directory, DateTime LastWriteUtc);

/// <summary>
/// In-memory index of openable markdown files used by the Command Palette (⌘P).
/// Entries come from the recent files list plus the files currently
/// reachable in the open folder, newest first.
/// </summary>
public static class QuickOpenIndex
{
    /// <summary>
    /// The extension is compared case-insensitively, so ".MD" also matches.
    /// </summary>
    private static readonly HashSet<string> MarkdownExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".md", ".markdown", ".mdown", ".mkd", ".mkdn"
    };

    /// <summary>
    /// Each entry is checked against a folder's own name, so a folder with one of these names is
    /// skipped at any depth.
    /// </summary>
    private static readonly HashSet<string> ExcludedDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", "node_modules", ".build", "dist", "Pods", ".next", ".svelte-kit"
    };

    public static List<QuickOpenEntry> Build(string? root, IEnumerable<string>? recentPaths, CancellationToken ct)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var entries = new List<QuickOpenEntry>();

        void TryAdd(string path)
        {
            if (ct.IsCancellationRequested) return;
            if (string.IsNullOrWhiteSpace(path)) return;
            if (!MarkdownExtensions.Contains(Path.GetExtension(path))) return;
            // The path is marked as seen before the existence check, so a missing path is not
            // tried again later in the same build.
            if (!seen.Add(path)) return;

            try
            {
                // Recent paths can point to files that no longer exist.
                if (!File.Exists(path)) return;
                var info = new FileInfo(path);
                entries.Add(new QuickOpenEntry(
                    path,
                    Path.GetFileName(path),
                    Path.GetDirectoryName(path) ?? "",
                    info.LastWriteTimeUtc));
            }
            catch
            {
                // Ignore broken paths silently; the list refreshes next time.
            }
        }

        if (!string.IsNullOrEmpty(root) && Directory.Exists(root))
        {
            foreach (var file in EnumerateMarkdown(root, ct))
                TryAdd(file);
        }

        if (recentPaths is not null)
        {
            foreach (var p in recentPaths)
                TryAdd(p);
        }

        // OrderByDescending is stable, so entries with equal times keep their order, with folder
        // files ahead of recent ones.
        return entries.OrderByDescending(e => e.LastWriteUtc).ToList();
    }

    /// <summary>The folder's index built off the calling thread.</summary>
    public static Task<List<QuickOpenEntry>> BuildAsync(string? root, CancellationToken ct) =>
        Task.Run(() => Build(root, null, ct), ct);

    public static List<QuickOpenEntry> Filter(IReadOnlyList<QuickOpenEntry> entries, string? query)
    {
        if (entries is null) return [];
        // A blank query returns a copy of every entry.
        if (string.IsNullOrWhiteSpace(query)) return entries.ToList();

        // Every whitespace-separated term must appear in the name or directory.
        var terms = query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return entries.Where(e =>
                      {
                          var haystack = e.Name + "/" + e.Directory;
                          return terms.All(t => haystack.Contains(t, StringComparison.OrdinalIgnoreCase));
                      })
                      .ToList();
    }

    private static IEnumerable<string> EnumerateMarkdown(string root, CancellationToken ct)
    {
        // An explicit stack walks the tree depth-first without recursion.
        var stack = new Stack<string>();
        stack.Push(root);

        while (stack.Count > 0)
        {
            if (ct.IsCancellationRequested) yield break;
            var dir = stack.Pop();

            string[] subs;
            // An unreadable directory is treated as empty, and the walk continues with the rest of
            // the tree.
            try { subs = Directory.GetDirectories(dir); }
            catch { subs = []; }
            foreach (var sub in subs)
            {
                var name = Path.GetFileName(sub);
                // Any folder whose name starts with a dot is skipped as well.
                if (ExcludedDirs.Contains(name) || name.StartsWith(".", StringComparison.Ordinal)) continue;
                stack.Push(sub);
            }

            string[] files;
            try { files = Directory.GetFiles(dir); }
            catch { files = []; }
            foreach (var f in files)
                if (MarkdownExtensions.Contains(Path.GetExtension(f))) yield return f;
        }
    }
}
