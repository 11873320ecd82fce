using Diskaroo.Utilities;

namespace Diskaroo.Models;

/// <summary>
/// One file, folder or link of a scanned tree. A folder's size is the sum of its children's
/// sizes; the path doubles as the node's id, since it is unique within a tree.
/// </summary>
public sealed class FileNode
{
    public FileNode(string name, string path, FileKind kind, long sizeBytes = 0, FileNode? parent = null)
    {
        Name = name;
        Path = path;
        Kind = kind;
        SizeBytes = sizeBytes;
        Parent = parent;
        // Only files carry an extension; "archive.tar.gz" gives "gz", a dotfile like ".bashrc" gives "bashrc".
        Extension = kind == FileKind.File ? System.IO.Path.GetExtension(name).TrimStart('.') : "";
        Category = kind == FileKind.File ? FileCategoryMap.CategoryFor(Extension) : FileCategory.Other;
    }

    public string Id => Path;
    public string Name { get; }
    public string Path { get; }
    public string Extension { get; }
    public FileKind Kind { get; }
    public FileCategory Category { get; }
    public long SizeBytes { get; set; }
    /// <summary>Last write time (UTC) of a file or link, read by the scan; null for folders.</summary>
    public DateTime? ModifiedAt { get; init; }
    public FileNode? Parent { get; internal set; }
    public List<FileNode> Children { get; } = new();

    public string FormattedSize => SizeFormatter.Format(SizeBytes);

    /// <summary>Share of the parent's size, 0..1; a root (or an empty parent) counts as 1.</summary>
    public double FractionOfParent =>
        Parent is null || Parent.SizeBytes <= 0 ? 1.0 : (double)SizeBytes / Parent.SizeBytes;

    /// <summary>This node, then every descendant, parents before children.</summary>
    public IEnumerable<FileNode> WalkDepthFirst()
    {
        var stack = new Stack<FileNode>();
        stack.Push(this);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            yield return node;
            for (var i = node.Children.Count - 1; i >= 0; i--) stack.Push(node.Children[i]);
        }
    }
}
