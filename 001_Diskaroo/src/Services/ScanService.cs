using System.Diagnostics;
using Diskaroo.Models;
using Diskaroo.Services.Scanning;

namespace Diskaroo.Services;

/// <summary>
/// The classic scanner: walks a folder tree one folder at a time into a <see cref="FileNode"/>
/// tree whose folder sizes are the sums of their contents. Symlinks are recorded, never followed;
/// unreadable entries are skipped; the kernel's pseudo filesystems (/proc, /sys...) are left out.
/// </summary>
public class ScanService
{
    public event EventHandler<ScanProgress>? ProgressChanged;

    /// <summary>Returns null when the root is not a folder that can be entered.</summary>
    public Task<FileNode?> ScanAsync(string rootPath, ScanOptions options, CancellationToken ct) =>
        Task.Run(() =>
        {
            var root = CreateRoot(rootPath);
            if (root is null) return null;
            var counters = new ScanCounters(options, p => ProgressChanged?.Invoke(this, p));
            Walk(root, 0, options, counters, ct);
            counters.Report(root.Path, force: true);
            return root;
        }, ct);

    internal static FileNode? CreateRoot(string rootPath)
    {
        var full = Path.GetFullPath(rootPath);
        if (full.Length > 1) full = full.TrimEnd('/');
        try
        {
            // Reading one entry proves the folder can be entered.
            using var probe = Directory.EnumerateFileSystemEntries(full).GetEnumerator();
            probe.MoveNext();
        }
        catch (Exception) { return null; }
        var name = full == "/" ? "/" : Path.GetFileName(full);
        return new FileNode(name, full, FileKind.Directory);
    }

    /// <summary>
    /// Reads <paramref name="dir"/> and everything below it (only its own entries when
    /// <paramref name="descend"/> is false), then sums the folder sizes.
    /// </summary>
    internal static void Walk(FileNode dir, int depth, ScanOptions options, ScanCounters counters, CancellationToken ct, bool descend = true)
    {
        var folders = new List<FileNode>();
        var stack = new Stack<(FileNode Node, int Depth)>();
        stack.Push((dir, depth));
        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var (node, level) = stack.Pop();
            folders.Add(node);
            counters.AddFolder(node.Path);
            // A folder at the depth limit keeps its real size but gets no child nodes.
            if (options.MaxDepth > 0 && level >= options.MaxDepth)
            {
                node.SizeBytes = SizeOfContents(node.Path, options, counters, ct);
                continue;
            }
            foreach (var info in Entries(node.Path, options, recurse: false))
            {
                if (info is DirectoryInfo && info.LinkTarget is null)
                {
                    if (LinuxVolumeService.PseudoFilesystemRoots.Contains(info.FullName)) continue;
                    var child = new FileNode(info.Name, info.FullName, FileKind.Directory, 0, node);
                    node.Children.Add(child);
                    if (descend) stack.Push((child, level + 1));
                }
                else
                {
                    var isLink = info.LinkTarget is not null;
                    var size = !isLink && info is FileInfo file ? file.Length : 0;
                    node.Children.Add(new FileNode(info.Name, info.FullName, isLink ? FileKind.Symlink : FileKind.File, size, node) { ModifiedAt = info.LastWriteTimeUtc });
                    if (!isLink) counters.AddFile(size);
                }
            }
        }
        // Children were added after their parents, so summing in reverse settles each folder
        // before its own parent reads it.
        for (var i = folders.Count - 1; i >= 0; i--)
        {
            var folder = folders[i];
            if (folder.Children.Count > 0) folder.SizeBytes = folder.Children.Sum(c => c.SizeBytes);
        }
    }

    private static long SizeOfContents(string path, ScanOptions options, ScanCounters counters, CancellationToken ct)
    {
        long total = 0;
        foreach (var info in Entries(path, options, recurse: true, ct))
        {
            ct.ThrowIfCancellationRequested();
            if (info is FileInfo file && info.LinkTarget is null)
            {
                total += file.Length;
                counters.AddFile(file.Length);
            }
        }
        return total;
    }

    private static IEnumerable<FileSystemInfo> Entries(string path, ScanOptions options, bool recurse, CancellationToken ct = default)
    {
        var enumeration = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            RecurseSubdirectories = recurse,
            ReturnSpecialDirectories = false,
            // .NET marks dot-files as Hidden on Linux.
            // A link is counted as the link (nothing), never followed, so a loop of links cannot grow the list.
            AttributesToSkip = (options.IncludeHidden ? 0 : FileAttributes.Hidden) | (recurse ? FileAttributes.ReparsePoint : 0),
        };
        try
        {
            // Cancel stops the list growing; the caller's loop then throws.
            return new DirectoryInfo(path).EnumerateFileSystemInfos("*", enumeration).TakeWhile(_ => !ct.IsCancellationRequested).ToList();
        }
        catch (Exception) { return Array.Empty<FileSystemInfo>(); }
    }
}

/// <summary>Thread-safe running totals for one scan, reported at most every SnapshotIntervalMs.</summary>
internal sealed class ScanCounters
{
    private readonly ScanOptions _options;
    private readonly Action<ScanProgress> _report;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private long _files, _folders, _bytes, _lastReportMs = -1;

    public ScanCounters(ScanOptions options, Action<ScanProgress> report)
    {
        _options = options;
        _report = report;
    }

    public long Files => Interlocked.Read(ref _files);
    public long Folders => Interlocked.Read(ref _folders);
    public long Bytes => Interlocked.Read(ref _bytes);

    public void AddFile(long size)
    {
        Interlocked.Increment(ref _files);
        Interlocked.Add(ref _bytes, size);
    }

    public void AddFolder(string path)
    {
        Interlocked.Increment(ref _folders);
        Report(path, force: false);
    }

    public void Report(string path, bool force)
    {
        var now = _clock.ElapsedMilliseconds;
        var last = Interlocked.Read(ref _lastReportMs);
        if (!force && last >= 0 && now - last < _options.SnapshotIntervalMs) return;
        // Only the thread that moves the stamp reports, so parallel walkers never report twice.
        if (Interlocked.CompareExchange(ref _lastReportMs, now, last) != last && !force) return;
        _report(new ScanProgress(Files, Folders, Bytes, path));
    }
}
