using System.Text.Json;
using TalviDex.Diagnostics;

namespace SayCopyPaste.Services;

/// <summary>
/// The on-disk mirror of the diagnostic ring: one JSON line per (already redacted) entry in
/// <see cref="Constants.LogDir"/>/diagnostics.jsonl, rolled to diagnostics.1.jsonl past 1 MiB,
/// so a report sent after a restart still has the entries from before it. Faults are swallowed.
/// </summary>
public sealed class DiagnosticDiskLog
{
    private const long MaxBytes = 1024 * 1024;
    private readonly object _sync = new();
    private readonly string _path, _rolled;

    public static DiagnosticDiskLog Shared { get; } = new(Constants.LogDir);

    public DiagnosticDiskLog(string directory)
    {
        _path = Path.Combine(directory, "diagnostics.jsonl");
        _rolled = Path.Combine(directory, "diagnostics.1.jsonl");
    }

    public void AddEntry(DiagnosticLogEntry entry)
    {
        try
        {
            lock (_sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                if (File.Exists(_path) && new FileInfo(_path).Length > MaxBytes) File.Move(_path, _rolled, overwrite: true);
                File.AppendAllText(_path, JsonSerializer.Serialize(entry) + "\n");
            }
        }
        catch (Exception) { }
    }

    /// <summary>The newest <paramref name="max"/> entries, oldest first.</summary>
    public IReadOnlyList<DiagnosticLogEntry> ReadNewest(int max)
    {
        var entries = new List<DiagnosticLogEntry>();
        try
        {
            lock (_sync)
            {
                foreach (var file in new[] { _rolled, _path })
                {
                    if (!File.Exists(file)) continue;
                    foreach (var line in File.ReadLines(file))
                    {
                        try { if (JsonSerializer.Deserialize<DiagnosticLogEntry>(line) is { } e) entries.Add(e); }
                        catch (JsonException) { }
                    }
                }
            }
        }
        catch (Exception) { }
        return entries.Skip(Math.Max(0, entries.Count - Math.Max(0, max))).ToList();
    }
}
