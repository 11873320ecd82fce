/*
 * Stores boolean settings as string values in one JSON object that is reread on every call.
 * SetBool rewrites the whole map, so keys it doesn't touch survive, and I/O errors are swallowed
 * rather than thrown.
 */
using System.Text.Json;
using Markdly.Utilities;

namespace Markdly.Services;

/// <summary>
/// Minimal toggle store: one JSON file under the app's per-user config dir,
/// whole-file writes, unknown keys preserved on read.
/// </summary>
public static class SettingsStore
{
    static string FilePath => Path.Combine(Constants.ConfigDir, "runtime-settings.json");

    public const string TelemetryOptOutKey = "telemetryOptOut";

    static readonly object Gate = new();

    public static bool GetBool(string key, bool fallback)
    {
        var map = Load();
        // Falls back when the key is absent or its value is not a bool, such as "yes".
        return map.TryGetValue(key, out var raw) && bool.TryParse(raw, out var value)
            ? value
            : fallback;
    }

    public static void SetBool(string key, bool value)
    {
        // Holding Gate across load and save stops two setters from each writing a map that lacks
        // the other's key.
        lock (Gate)
        {
            var map = Load();
            map[key] = value ? "true" : "false";
            Save(map);
        }
    }

    static Dictionary<string, string> Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var map = JsonSerializer.Deserialize<Dictionary<string, string>>(
                    File.ReadAllText(FilePath));
                if (map is not null) return map;
            }
        }
        catch { }

        // A missing file, an unreadable file, malformed JSON or a JSON null all yield this empty
        // map.
        return new Dictionary<string, string>(StringComparer.Ordinal);
    }

    static void Save(Dictionary<string, string> map)
    {
        try
        {
            // Creating the directory first lets the first save work when the config folder does
            // not exist yet.
            Directory.CreateDirectory(Constants.ConfigDir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(map, new JsonSerializerOptions
            {
                WriteIndented = true
            }));
        }
        catch { }
    }
}
