/*
 * Searches a folder tree for Markdown and plain-text files whose lines contain a query, and groups
 * the hits by file. UpdateRoot sets the folder from the active document's path, and SearchAsync
 * captures that folder and runs Search on a worker thread. Search pulls paths lazily from a
 * stack-based directory walk, filters them by extension and reads each file whole. SearchFile
 * records the hits in each file, and files are then sorted by hit count, most first. Unreadable
 * folders and files are skipped, and cancellation stops the walk with whatever was found so far.
 */
using System.IO;

namespace Markdly.Services;

/// <summary>Searches all Markdown/text files in a workspace folder.</summary>
/// <remarks>
/// Skips common heavyweight directories (.git, node_modules, .build, dist,
/// Pods) and non-text files.
/// </remarks>
public sealed class WorkspaceSearchService
{
    private const int MaxFiles = 2000;
    private const int MaxMatchesPerFile = 20;
    private const int SnippetsPerFile = 3;

    private static readonly HashSet<string> ExcludedDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", "node_modules", ".build", "dist", "Pods", ".next", ".svelte-kit",
    };

    private static readonly HashSet<string> AllowedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".md", ".markdown", ".mdx", ".txt",
    };

    /// <summary>The folder searched: the one holding the document last handed to <see cref="UpdateRoot"/>.</summary>
    public string RootDir { get; private set; } = "";

    /// <summary>Follows the active document; a document without a file keeps the previous folder.</summary>
    public void UpdateRoot(string? documentPath)
    {
        if (string.IsNullOrEmpty(documentPath)) return;
        // GetFullPath resolves a relative path against the current directory, and GetDirectoryName
        // gives null for a drive or share root, in which case the previous folder stays.
        RootDir = Path.GetDirectoryName(Path.GetFullPath(documentPath)) ?? RootDir;
    }

    /// <summary>Searches <see cref="RootDir"/> off the calling thread.</summary>
    public Task<WorkspaceSearchResults> SearchAsync(string query, bool caseSensitive, CancellationToken ct)
    {
        // Read once here, so a later UpdateRoot cannot move a search that has already started.
        var root = RootDir;
        return Task.Run(() => Search(root, query, caseSensitive, ct), ct);
    }

    public WorkspaceSearchResults Search(string root, string query, bool caseSensitive, CancellationToken ct)
    {
        var files = new List<WorkspaceFileSummary>();
        var totalMatches = 0;

        if (string.IsNullOrEmpty(query) || string.IsNullOrEmpty(root) || !Directory.Exists(root))
        {
            return new WorkspaceSearchResults(files, 0);
        }

        var fileCount = 0;

        IEnumerable<string> enumerate;
        try
        {
            enumerate = EnumerateFiles(root, ct);
        }
        catch (Exception)
        {
            return new WorkspaceSearchResults(files, 0);
        }

        foreach (var path in enumerate)
        {
            if (ct.IsCancellationRequested) break;
            if (fileCount > MaxFiles) break;

            var ext = Path.GetExtension(path);
            if (!AllowedExtensions.Contains(ext)) continue;

            fileCount++;

            string text;
            try
            {
                text = File.ReadAllText(path);
            }
            catch
            {
                continue;
            }

            var results = SearchFile(text, query, caseSensitive, path);
            if (results.Count == 0) continue;

            // This counts matching lines rather than occurrences, because SearchFile records one
            // hit per line; only the first SnippetsPerFile hits are kept for display.
            totalMatches += results.Count;
            files.Add(new WorkspaceFileSummary(path, results.Count, results.Take(SnippetsPerFile).ToList()));
        }

        // OrderByDescending is stable, so files with equal counts keep the order in which the walk
        // found them.
        files = files.OrderByDescending(f => f.MatchCount).ToList();
        return new WorkspaceSearchResults(files, totalMatches);
    }

    private static IEnumerable<string> EnumerateFiles(string root, CancellationToken ct)
    {
        var stack = new Stack<string>();
        stack.Push(root);

        while (stack.Count > 0)
        {
            if (ct.IsCancellationRequested) yield break;

            var dir = stack.Pop();

            string[] subDirs;
            try
            {
                subDirs = Directory.GetDirectories(dir);
            }
            catch
            {
                subDirs = Array.Empty<string>();
            }

            foreach (var sub in subDirs)
            {
                var name = Path.GetFileName(sub);
                // Any dot-named folder is skipped here as well as the listed names; subfolders are
                // pushed before this folder's files are yielded, so the walk is depth-first.
                if (!ExcludedDirs.Contains(name) && !name.StartsWith(".", StringComparison.Ordinal))
                {
                    stack.Push(sub);
                }
            }

            string[] files;
            try
            {
                files = Directory.GetFiles(dir);
            }
            catch
            {
                files = Array.Empty<string>();
            }

            foreach (var file in files)
            {
                yield return file;
            }
        }
    }

    private static List<WorkspaceSearchResult> SearchFile(string text, string query, bool caseSensitive, string path)
    {
        var results = new List<WorkspaceSearchResult>();
        var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

        // Splitting on '\n' and trimming '\r' handles both LF and CRLF: for "ab\r\ncd", query "c"
        // gives LineNumber 2 and MatchStart 0.
        var lines = text.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].TrimEnd('\r');
            // Only the first occurrence on each line is recorded.
            var index = line.IndexOf(query, comparison);
            if (index < 0) continue;

            results.Add(new WorkspaceSearchResult(path, i + 1, line, index, query.Length));
            if (results.Count > MaxMatchesPerFile) break;
        }

        return results;
    }
}
