namespace Markdly.Services;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using JsonSerializer = System.Text.Json.JsonSerializer;

/// <summary>
/// Per-<c>TerminateReason</c> hourly upload throttle. A given reason uploads at most once per
/// hour; reasons are independent. The last upload time per reason is persisted in
/// <c>diagnostic-throttle.json</c>.
/// </summary>
public sealed class DiagnosticThrottle
{
    public const string ThrottleFileName = "diagnostic-throttle.json";
    public static readonly TimeSpan Window = TimeSpan.FromHours(1);

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    private readonly object sync = new();
    private readonly string filePath;
    private readonly Action<string, string> writeFile;
    private readonly Func<string, string?> readFile;
    private readonly Func<DateTimeOffset> now;

    private Dictionary<string, long>? cache;

    public DiagnosticThrottle(
        string? filePath = null,
        Action<string, string>? writeFile = null,
        Func<string, string?>? readFile = null,
        Func<DateTimeOffset>? now = null)
    {
        this.filePath = filePath ?? DefaultThrottlePath();
        this.writeFile = writeFile ?? DefaultWrite;
        this.readFile = readFile ?? DefaultRead;
        this.now = now ?? (() => DateTimeOffset.UtcNow);
    }

    private static string DefaultThrottlePath()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localAppData, "Markdly", ThrottleFileName);
    }

    private static string? DefaultRead(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch
        {
            return null;
        }
    }

    private static void DefaultWrite(string path, string content)
    {
        try
        {
            string? directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(path, content);
        }
        catch
        {
            // Throttle bookkeeping is best-effort and must never break the caller.
        }
    }

    private Dictionary<string, long> Load()
    {
        // The file is read once per instance; later calls use the cache, so edits to the file by
        // another process are not seen until a new instance loads it.
        if (cache is not null)
        {
            return cache;
        }

        string? json = readFile(filePath);
        if (string.IsNullOrWhiteSpace(json))
        {
            cache = new Dictionary<string, long>(StringComparer.Ordinal);
            return cache;
        }

        try
        {
            // A deserialized map uses the default comparer, which for string keys is also ordinal,
            // so reason matching stays case-sensitive either way.
            cache = JsonSerializer.Deserialize<Dictionary<string, long>>(json, JsonOptions)
                    ?? new Dictionary<string, long>(StringComparer.Ordinal);
        }
        catch
        {
            // A corrupted throttle file resets rather than wedging the caller.
            cache = new Dictionary<string, long>(StringComparer.Ordinal);
        }

        return cache;
    }

    private void Persist(Dictionary<string, long> map)
    {
        // The cache is replaced before writing, so a failed write still throttles for the rest of
        // this process even though the file is stale.
        cache = map;
        try
        {
            string json = JsonSerializer.Serialize(map, JsonOptions);
            writeFile(filePath, json);
        }
        catch
        {
            // Persistence failure keeps the in-memory map (cache) for this process.
        }
    }

    /// <summary>True when no upload for <paramref name="terminateReason"/> within <see cref="Window"/>.</summary>
    public bool ShouldUpload(string terminateReason)
    {
        lock (sync)
        {
            // An unknown reason, or an empty or corrupt file, means no recorded upload, so the
            // first call for any reason is allowed.
            if (!Load().TryGetValue(terminateReason, out long lastUnix))
            {
                return true;
            }

            // Stored values are whole Unix seconds, so the window is measured at one-second
            // resolution.
            var elapsed = now() - DateTimeOffset.FromUnixTimeSeconds(lastUnix);
            // A negative elapsed time means the stored moment lies in the future (clock moved
            // back), so the upload is allowed instead of being blocked until the clock catches up.
            return elapsed < TimeSpan.Zero || elapsed >= Window;
        }
    }

    /// <summary>Records the current moment as the last upload for <paramref name="terminateReason"/>.</summary>
    public void RecordUpload(string terminateReason)
    {
        lock (sync)
        {
            var map = Load();
            // Recording overwrites the previous moment for this reason only; other reasons keep
            // their own timestamps.
            map[terminateReason] = now().ToUnixTimeSeconds();
            Persist(map);
        }
    }
}
