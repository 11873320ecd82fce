using System.IO;

namespace Markdly.Services;

/// <summary>The project a folder belongs to: the nearest enclosing folder that marks a project root.</summary>
public sealed record ProjectContext(string RootPath);

/// <summary>
/// Widens a document's folder to its project: walking up from the folder, the first one holding a
/// version-control folder or an agent document (AGENTS.md, CLAUDE.md) is the root.
/// </summary>
public static class ProjectContextResolver
{
    private static readonly string[] Markers = [".git", ".hg", ".svn", "AGENTS.md", "CLAUDE.md"];

    public static ProjectContext? Find(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return null;
        try
        {
            for (var dir = new DirectoryInfo(Path.GetFullPath(folder)); dir is not null; dir = dir.Parent)
            {
                // The home folder (or the file system root) is never taken as a project.
                if (dir.Parent is null || string.Equals(dir.FullName.TrimEnd('/'),
                        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('/'), StringComparison.Ordinal))
                    return null;
                if (Markers.Any(m => Path.Exists(Path.Combine(dir.FullName, m))))
                    return new ProjectContext(dir.FullName);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // An unreadable folder means no project is known.
        }
        return null;
    }
}
