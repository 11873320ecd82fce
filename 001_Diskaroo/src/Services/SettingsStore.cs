using System.Text.Json;
using Diskaroo.Services.Updates;

namespace Diskaroo.Services;

/// <summary>
/// Tiny synchronous key/value store backing <c>settings.json</c> in the
/// config directory. All access is blocking by design —
/// these values are read at startup and written rarely.
/// </summary>
public static class SettingsStore
{
    private static readonly object Gate = new();

    /// <summary>Telemetry kill-switch key (frozen on-disk format).</summary>
    public const string TelemetryOptOutKey = "telemetryOptOut";
    /// <summary>Beta update channel switch key (frozen on-disk format).</summary>
    public const string BetaUpdatesKey = "betaUpdates";
    /// <summary>Diagnostics master switch key (frozen on-disk format).</summary>
    public const string DiagnosticsEnabledKey = "diagnosticsEnabled";
    /// <summary>Verbose diagnostics switch key (frozen on-disk format).</summary>
    public const string VerboseDiagnosticsKey = "verboseDiagnostics";
    /// <summary>Verbose diagnostics enable-timestamp key (frozen on-disk format).</summary>
    public const string VerboseDiagnosticsEnabledAtKey = "verboseDiagnosticsEnabledAt";
    /// <summary>Error telemetry switch key (frozen on-disk format).</summary>
    public const string ErrorTelemetryEnabledKey = "errorTelemetryEnabled";

    /// <summary>
    /// Resolve the <see cref="BetaUpdatesKey"/> setting through
    /// <see cref="UpdateChannelPolicy"/>, storing the resolved value when
    /// nothing was stored yet.
    /// </summary>
    public static bool ResolveBetaUpdates(bool? installedIsPrerelease)
    {
        // Load, resolve and save run under one lock so a concurrent setter can't be lost between
        // read and write.
        lock (Gate)
        {
            var map = Load();
            // A stored value that doesn't parse as a bool counts as unset and is overwritten
            // below.
            bool? stored = map.TryGetValue(BetaUpdatesKey, out var v) && bool.TryParse(v, out var b)
                ? b
                : null;
            var resolution = UpdateChannelPolicy.Resolve(stored, installedIsPrerelease);
            // A null resolution returns false and persists nothing.
            if (resolution is null) return false;
            var effective = resolution.Value;
            if (stored is null)
            {
                map[BetaUpdatesKey] = effective ? "true" : "false";
                Save(map);
            }

            return effective;
        }
    }

    private static string FilePath => Path.Combine(Constants.ConfigDir, "settings.json");

    /// <summary>
    /// No lock here: this is a plain read of the whole file on every call.
    /// </summary>
    public static bool GetBool(string key, bool fallback)
    {
        var map = Load();
        return map.TryGetValue(key, out var v) && bool.TryParse(v, out var b) ? b : fallback;
    }

    public static void SetBool(string key, bool value)
    {
        lock (Gate)
        {
            var map = Load();
            // bool.TryParse is case-insensitive, so these lowercase strings read back in GetBool.
            map[key] = value ? "true" : "false";
            Save(map);
        }
    }

    public static string? GetString(string key, string? fallback = null)
    {
        var map = Load();
        return map.TryGetValue(key, out var v) ? v : fallback;
    }

    public static void SetString(string key, string value)
    {
        lock (Gate)
        {
            var map = Load();
            map[key] = value;
            Save(map);
        }
    }

    /// <summary>
    /// Any read or parse failure, including a non-string JSON value, yields an empty map. The next
    /// save then replaces the file and every earlier key is lost.
    /// </summary>
    private static Dictionary<string, string> Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var json = File.ReadAllText(FilePath);
                var loaded = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                if (loaded is not null) return loaded;
            }
        }
        catch
        {
            // corrupt or unreadable — start fresh
        }

        return new Dictionary<string, string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Failures are swallowed, so setters return normally even when nothing reached disk.
    /// </summary>
    private static void Save(Dictionary<string, string> map)
    {
        try
        {
            Directory.CreateDirectory(Constants.ConfigDir);
            var json = JsonSerializer.Serialize(map, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(FilePath, json);
        }
        catch
        {
            // persistence is best-effort
        }
    }
}
