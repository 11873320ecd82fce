using System.IO;

namespace Markdly.Services;

/// <summary>One entry of the workspace tree: a folder with its children, or a Markdown file.</summary>
public sealed record AgentFileNode(string Path, string Name, bool IsDirectory, bool IsAgentDoc, IReadOnlyList<AgentFileNode> Children);

/// <summary>
/// The AI workspace: the Markdown files of a project folder as a tree, agent documents
/// (AGENTS.md, CLAUDE.md) first, heavyweight folders skipped and the walk capped.
/// </summary>
public sealed class AgentWorkspaceService
{
    private const int MaxNodes = 6000;

    private static readonly HashSet<string> ExcludedDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", "node_modules", ".build", "build", "dist", "out", "Pods",
        ".next", ".svelte-kit", ".nuxt", ".venv", "venv", "target",
        ".idea", ".vscode", "DerivedData", ".cache", ".gradle", "bin", "obj",
        ".turbo", "vendor",
    };

    private static readonly HashSet<string> MarkdownExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".md", ".markdown", ".mdown", ".mkd", ".mkdn", ".mdx",
    };

    private static readonly HashSet<string> AgentDocNames = new(StringComparer.OrdinalIgnoreCase) { "agents.md", "claude.md" };

    private readonly AnalyticsService? _analytics;
    private int _nodes;

    public AgentWorkspaceService(AnalyticsService? analytics) => _analytics = analytics;

    public string? RootPath { get; private set; }

    public string? RootDisplayName => string.IsNullOrEmpty(RootPath) ? null : Path.GetFileName(RootPath.TrimEnd(Path.DirectorySeparatorChar));

    public IReadOnlyList<AgentFileNode> Tree { get; private set; } = [];

    public int FileCount { get; private set; }

    /// <summary>True when the walk stopped at the node cap.</summary>
    public bool Truncated { get; private set; }

    public event EventHandler? Changed;

    /// <summary>Walks <paramref name="root"/> again; a new root is reported to analytics.</summary>
    public void Scan(string root)
    {
        var full = Path.GetFullPath(root);
        if (!string.Equals(full, RootPath, StringComparison.Ordinal)) _analytics?.Track("agent_workspace_set");
        RootPath = full;
        _nodes = 0;
        FileCount = 0;
        Truncated = false;
        Tree = Directory.Exists(full) ? Children(full) : [];
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public static bool IsAgentDoc(string path) => AgentDocNames.Contains(Path.GetFileName(path));

    /// <summary>Agent documents, then folders, then files, each by name; folders without Markdown are left out.</summary>
    private List<AgentFileNode> Children(string dir)
    {
        var result = new List<AgentFileNode>();
        string[] dirs, files;
        try
        {
            dirs = Directory.GetDirectories(dir);
            files = Directory.GetFiles(dir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return result;
        }
        foreach (var f in files.Where(f => MarkdownExtensions.Contains(Path.GetExtension(f))).Order(StringComparer.OrdinalIgnoreCase))
        {
            if (++_nodes > MaxNodes) { Truncated = true; break; }
            FileCount++;
            result.Add(new AgentFileNode(f, Path.GetFileName(f), false, IsAgentDoc(f), []));
        }
        foreach (var d in dirs.Order(StringComparer.OrdinalIgnoreCase))
        {
            var name = Path.GetFileName(d);
            if (Truncated || ExcludedDirs.Contains(name) || name.StartsWith('.')) continue;
            var children = Children(d);
            if (children.Count > 0) result.Add(new AgentFileNode(d, name, true, false, children));
        }
        return result.OrderByDescending(n => n.IsAgentDoc).ThenBy(n => n.IsDirectory).ToList();
    }
}
