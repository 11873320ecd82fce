/*
 * Keeps a case-insensitive dictionary from full local file paths to cloud IDs. It is loaded once,
 * when the store is constructed, from a JSON file in the user's local application data folder, and
 * the whole file is rewritten after every change. Each public method first normalizes its path
 * with Path.GetFullPath, so relative and absolute spellings of one file share an entry. Empty or
 * unresolvable paths make a method return null or do nothing. Lookups and changes take a single
 * lock, and saving happens inside it, so one instance never writes the file twice at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using NorlaTo.Utilities;

namespace NorlaTo.Services
{
    /// <summary>
    /// Persists the mapping between local screenshot paths and cloud screenshot IDs.
    /// </summary>
    public class CloudMappingStore
    {
        /// <summary>
        /// Keys compare ignoring case, so "C:\Shots\a.png" and "c:\shots\A.png" hit one entry; when
        /// loading, file keys differing only by case collapse and the later one wins.
        /// </summary>
        private readonly Dictionary<string, string> _mapping = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _lock = new();

        public CloudMappingStore()
        {
            var appDataFolder = StoragePath.CombineUnderRoot(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "NorlaTo");
            // Created here because Save writes into this folder without creating it; Load runs
            // afterwards, so a first run finds no file and starts with an empty map.
            Directory.CreateDirectory(appDataFolder);
            Load();
        }

        public string? CloudId(string localPath)
        {
            if (string.IsNullOrEmpty(localPath))
                return null;

            if (!TryNormalizeKey(localPath, out var normalizedPath))
                return null;

            lock (_lock)
            {
                return _mapping.TryGetValue(normalizedPath, out var cloudId) ? cloudId : null;
            }
        }

        public void SetCloudId(string localPath, string cloudId)
        {
            if (string.IsNullOrEmpty(localPath) || string.IsNullOrEmpty(cloudId))
                return;

            if (!TryNormalizeKey(localPath, out var normalizedPath))
                return;

            lock (_lock)
            {
                _mapping[normalizedPath] = cloudId;
                // Saved while still holding the lock so the file written reflects the dictionary
                // right after this change; the entire map is serialized each time, not just the
                // new entry.
                Save();
            }
        }

        public void RemoveMapping(string localPath)
        {
            if (string.IsNullOrEmpty(localPath))
                return;

            if (!TryNormalizeKey(localPath, out var normalizedPath))
                return;

            lock (_lock)
            {
                // Only removing a key that was actually present causes a write, so unknown paths
                // cost no disk access.
                if (_mapping.Remove(normalizedPath))
                {
                    Save();
                }
            }
        }

        /// <summary>
        /// Relative paths resolve against the current working directory, e.g. "shots\a.png" with
        /// working directory C:\x becomes C:\x\shots\a.png; a path GetFullPath rejects returns
        /// false, and callers then treat it as having no mapping.
        /// </summary>
        private static bool TryNormalizeKey(string path, out string normalizedPath)
        {
            try
            {
                // Keep mapping keys stable across mixed relative/absolute inputs.
                normalizedPath = Path.GetFullPath(path);
                return true;
            }
            catch
            {
                normalizedPath = string.Empty;
                return false;
            }
        }

        private void Load()
        {
            try
            {
                var mappingFile = GetMappingFilePath();
                if (!File.Exists(mappingFile))
                    return;

                var json = File.ReadAllText(mappingFile);
                var data = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                // A file containing the JSON literal null deserializes to null and leaves the map
                // empty.
                if (data == null)
                    return;

                foreach (var pair in data)
                {
                    // Keys are copied as stored, without passing through TryNormalizeKey, so they
                    // match lookups only if they were saved already normalized.
                    _mapping[pair.Key] = pair.Value;
                }
            }
            catch (Exception)
            {
                // Best-effort: corrupted mapping files should not crash the app.
            }
        }

        private void Save()
        {
            try
            {
                var mappingFile = GetMappingFilePath();
                var json = JsonSerializer.Serialize(_mapping, new JsonSerializerOptions { WriteIndented = true });
                // Replaces the previous file contents completely; a failure here leaves the
                // in-memory change in place and is only reported to analytics.
                File.WriteAllText(mappingFile, json);
            }
            catch (Exception ex)
            {
                // Best-effort: silently log failure.
                try
                {
                    Analytics.Track("error_cloud_mapping_save", new Dictionary<string, object>
                    {
                        ["error"] = ex.GetType().Name,
                        ["message"] = ex.Message
                    });
                }
                catch { }
            }
        }

        private static string GetMappingFilePath()
        {
            var appDataFolder = StoragePath.CombineUnderRoot(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "NorlaTo");
            // Points into the same folder the constructor creates, under a fixed file name.
            return StoragePath.CombineUnderDirectory(appDataFolder, "cloud-mapping.json", "cloud-mapping.json");
        }
    }
}
