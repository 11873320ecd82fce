using System.Text.Json;
using System.Text.Json.Serialization;

namespace Diskaroo.Models;

/// <summary>
/// The app's own preferences (theme, colouring, scanning, duplicates, window, recent scans),
/// kept as JSON beside settings.json in <see cref="Constants.ConfigDir"/>. Load never throws: a
/// missing or unreadable file gives the defaults. Save is best-effort, like SettingsStore.
/// </summary>
public sealed class AppSettings
{
    private const int MaxRecentScans = 10;
    private static readonly object Gate = new();

    /// <summary>Top-level folders of "/" that belong to the OS; they get a lock and can't be collected.</summary>
    private static readonly HashSet<string> CriticalRootNames = new(StringComparer.Ordinal)
    {
        "bin", "boot", "dev", "etc", "lib", "lib32", "lib64", "libx32", "proc", "run", "sbin", "sys", "usr", "var",
    };

    private static string FilePath => Path.Combine(Constants.ConfigDir, "preferences.json");

    public AppAppearance Appearance { get; set; } = AppAppearance.System;
    public TreemapColorMode ColorMode { get; set; } = TreemapColorMode.Folder;
    public bool ShowHiddenFiles { get; set; }
    /// <summary>0 means unlimited.</summary>
    public int MaxScanDepth { get; set; }
    public bool HideSystemRootFolders { get; set; } = true;
    public bool UseTurboScan { get; set; } = true;
    /// <summary>Lifetime bytes freed through the Collector and the duplicate finder.</summary>
    public ulong TotalBytesFreed { get; set; }
    public bool DuplicateExcludeSystemFiles { get; set; } = true;
    public bool DuplicateDifferentNameOnly { get; set; }
    /// <summary>Null (or empty) means every category.</summary>
    public List<FileCategory>? DuplicateIncludedCategories { get; set; }
    public int? WindowWidth { get; set; }
    public int? WindowHeight { get; set; }
    public bool WindowMaximized { get; set; }
    public string? LastScanPath { get; set; }
    /// <summary>Newest first.</summary>
    public List<RecentScan> RecentScans { get; set; } = new();
    // The Windows version's own preferences (onboarding, account flows in progress, Turbo upsell snooze, elevation,
    // tray hint); the Linux app does not read them.
    public bool HasCompletedOnboarding { get; set; }
    public string? PendingAuthState { get; set; }
    public DateTime? PendingAuthStartedAt { get; set; }
    public string? PendingCheckoutState { get; set; }
    /// <summary>The last ownership read, never stored: each launch reads it from the account service.</summary>
    [JsonIgnore] public bool IsPro { get; set; }
    public DateTime? DismissedTurboUpsellAt { get; set; }
    public int ScansSinceTurboUpsellDismiss { get; set; }
    public bool RunAsAdministrator { get; set; }
    public bool WatcharooBackgroundHintShown { get; set; }

    /// <summary>Raised by <see cref="ApplyAppearance"/> with the new theme.</summary>
    public static event EventHandler<AppAppearance>? AppearanceChanged;

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch
        {
            // corrupt or unreadable — defaults
        }
        return new AppSettings();
    }

    public void Save()
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Constants.ConfigDir);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch
            {
                // persistence is best-effort
            }
        }
    }

    /// <summary>Stores <paramref name="appearance"/> and tells every open window.</summary>
    public void ApplyAppearance(AppAppearance appearance)
    {
        Appearance = appearance;
        Save();
        AppearanceChanged?.Invoke(this, appearance);
    }

    /// <summary>Puts <paramref name="path"/> first in <see cref="RecentScans"/>, once, keeping the newest ten.</summary>
    public void AddRecentScan(string path)
    {
        var name = path == "/" ? "/" : Path.GetFileName(path.TrimEnd('/'));
        RecentScans.RemoveAll(r => string.Equals(r.Path, path, StringComparison.Ordinal));
        RecentScans.Insert(0, new RecentScan(path, string.IsNullOrEmpty(name) ? path : name, DateTime.UtcNow));
        if (RecentScans.Count > MaxRecentScans) RecentScans.RemoveRange(MaxRecentScans, RecentScans.Count - MaxRecentScans);
    }

    /// <summary>True for an OS folder directly under a scan of "/", e.g. /usr or /proc.</summary>
    public static bool IsCriticalSystemRoot(FileNode node, FileNode root) =>
        root.Path == "/" && ReferenceEquals(node.Parent, root) && CriticalRootNames.Contains(node.Name);
}
