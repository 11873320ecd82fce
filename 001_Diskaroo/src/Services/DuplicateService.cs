using System.Security.Cryptography;
using Diskaroo.Models;

namespace Diskaroo.Services;

/// <summary>
/// Finds files with identical content in a scanned tree: files are grouped by size, candidates
/// are hashed on their first 64 KB, and files whose quick hashes match are compared in full
/// (SHA-256 of the whole content). Empty files and links are never duplicates.
/// </summary>
public sealed class DuplicateService
{
    private const int QuickHashBytes = 64 * 1024;

    /// <summary>Top-level folders of a "/" scan whose files count as system files.</summary>
    private static readonly string[] SystemPrefixes = { "/bin/", "/boot/", "/etc/", "/lib", "/opt/", "/sbin/", "/usr/", "/var/" };

    public event EventHandler<DuplicateScanProgress>? ProgressChanged;

    public Task<IReadOnlyList<DuplicateGroup>> FindDuplicatesAsync(FileNode root, DuplicateFilter filter, CancellationToken ct) =>
        Task.Run<IReadOnlyList<DuplicateGroup>>(() =>
        {
            var candidates = root.WalkDepthFirst()
                .Where(n => n.Kind == FileKind.File && n.SizeBytes > 0 && Included(n, filter))
                .GroupBy(n => n.SizeBytes)
                .Where(g => g.Count() > 1)
                .ToList();
            var toExamine = candidates.Sum(g => g.Count());
            var examined = 0;
            var groups = new List<DuplicateGroup>();
            long wasted = 0;

            var quickMatches = new List<List<FileNode>>();
            foreach (var sameSize in candidates)
            {
                foreach (var byQuick in sameSize.GroupBy(n => Hash(n.Path, QuickHashBytes, ct) ?? n.Path))
                {
                    var list = byQuick.ToList();
                    if (list.Count > 1) quickMatches.Add(list);
                }
                examined += sameSize.Count();
                Report(examined, toExamine, groups.Count, wasted, DuplicateScanPhase.QuickHash);
            }

            foreach (var match in quickMatches)
            {
                ct.ThrowIfCancellationRequested();
                // Files small enough to be read whole by the quick hash need no second read.
                var sameContent = match[0].SizeBytes <= QuickHashBytes
                    ? new[] { match }.AsEnumerable()
                    : match.GroupBy(n => Hash(n.Path, long.MaxValue, ct) ?? n.Path).Select(g => g.ToList());
                foreach (var files in sameContent.Where(f => f.Count > 1))
                {
                    var names = files.Select(f => f.Name).Distinct(StringComparer.Ordinal).Count();
                    var group = new DuplicateGroup(files[0].Path, files[0].SizeBytes, files, names > 1);
                    groups.Add(group);
                    wasted += group.BytesWasted;
                    Report(examined, toExamine, groups.Count, wasted, DuplicateScanPhase.ComparingContents);
                }
            }
            return groups.OrderByDescending(g => g.BytesWasted).ToList();
        }, ct);

    private static bool Included(FileNode node, DuplicateFilter filter)
    {
        if (filter.Categories is { } categories && !categories.Contains(node.Category)) return false;
        if (!filter.ExcludeSystemFiles) return true;
        return node.Category != FileCategory.System
            && !SystemPrefixes.Any(p => node.Path.StartsWith(p, StringComparison.Ordinal));
    }

    /// <summary>SHA-256 of the first <paramref name="limit"/> bytes, or null when the file can't be read.</summary>
    private static string? Hash(string path, long limit, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 81920);
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[81920];
            long remaining = limit;
            int read;
            while (remaining > 0 && (read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining))) > 0)
            {
                sha.AppendData(buffer, 0, read);
                remaining -= read;
                ct.ThrowIfCancellationRequested();
            }
            return Convert.ToHexString(sha.GetHashAndReset());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private void Report(int examined, int toExamine, int groups, long wasted, DuplicateScanPhase phase) =>
        ProgressChanged?.Invoke(this, new DuplicateScanProgress(examined, toExamine, groups, wasted, phase));
}
