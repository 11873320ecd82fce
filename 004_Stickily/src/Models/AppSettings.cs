using System.Text.Json;
using Stickily.Services;
using Stickily.Utilities;

namespace Stickily.Models;

/// <summary>
/// The app's persisted preferences, kept as JSON in <see cref="AppPaths.SettingsFile"/>.
/// A missing or unreadable file gives the defaults.
/// </summary>
public sealed class AppSettings
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static readonly object SaveSync = new();

    public string? DeviceId { get; set; }
    public bool HasCompletedOnboarding { get; set; }
    public bool HasSeenFirstStickiDemo { get; set; }
    /// <summary>The Windows screens' once-only welcome (the GTK welcome is kept under the account).</summary>
    public bool HasSeenWelcomeScreen { get; set; }
    public string? PayFirstPendingClaimToken { get; set; }
    /// <summary>The wire name of the slot a pay-first purchase bought (GSO, FRONT_LTV…).</summary>
    public string? PayFirstPendingOfferSlot { get; set; }
    public string? LastKnownVersion { get; set; }

    public bool CloudSyncEnabled { get; set; }
    public bool CloudSyncEnabledExplicitlySet { get; set; }
    public DateTimeOffset? LastSyncDate { get; set; }

    public bool AnalyticsOptOut { get; set; }
    public bool DiagnosticsEnabled { get; set; }
    public bool VerboseDiagnosticsEnabled { get; set; }
    public DateTimeOffset? VerboseEnabledAt { get; set; }
    /// <summary>When each diagnostic kind was last sent, for <see cref="DiagnosticThrottle"/>.</summary>
    public Dictionary<string, DateTimeOffset> DiagnosticLastSent { get; set; } = new();

    public bool BetaUpdatesEnabled { get; set; }
    public bool BetaUpdatesDecided { get; set; }
    /// <summary>The update staged for the next start (from → to), until that start reports it.</summary>
    public string? StagedUpdateFromVersion { get; set; }
    public string? StagedUpdateToVersion { get; set; }

    public bool AutoStickiEnabled { get; set; }
    public HotKeyBinding AutoStickiCopyHotKey { get; set; } = HotKeyBinding.AltCopyDefault();
    public HotKeyBinding AutoStickiPasteHotKey { get; set; } = HotKeyBinding.AltPasteDefault();
    public HotKeyBinding AutoStickiOpenHotKey { get; set; } = HotKeyBinding.OpenPanelDefault();

    public int? SettingsWindowX { get; set; }
    public int? SettingsWindowY { get; set; }
    public int? AutoStickiWindowX { get; set; }
    public int? AutoStickiWindowY { get; set; }

    /// <summary>The open note's height scale (1 = the base height).</summary>
    public double NoteHeightScale { get; set; } = 1.0;

    /// <summary>The settings the running app last loaded from its file: the copy it holds and saves.</summary>
    public static AppSettings? Loaded { get; private set; }

    public static AppSettings Load() => Loaded = Load(AppPaths.SettingsFile);

    internal static AppSettings Load(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), JsonOptions);
                if (loaded is not null)
                {
                    loaded.FilePath = path;
                    // A hotkey that no longer parses falls back to its default.
                    loaded.AutoStickiCopyHotKey ??= HotKeyBinding.AltCopyDefault();
                    loaded.AutoStickiPasteHotKey ??= HotKeyBinding.AltPasteDefault();
                    loaded.AutoStickiOpenHotKey ??= HotKeyBinding.OpenPanelDefault();
                    return loaded;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            DiagnosticFailureLog.Persist("settings_load", ex);
        }
        return new AppSettings { FilePath = path };
    }

    [System.Text.Json.Serialization.JsonIgnore]
    internal string FilePath { get; private set; } = AppPaths.SettingsFile;

    /// <summary>Writes the settings through a temporary file, so a crash never leaves half a file.</summary>
    public void Save()
    {
        lock (SaveSync)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOptions));
                AppPaths.TryRestrictFileMode(tmp);
                File.Move(tmp, FilePath, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                DiagnosticFailureLog.Persist("settings_save", ex);
            }
        }
    }

    /// <summary>
    /// Settles the beta channel against the installed build (<see cref="UpdateChannelPolicy.Settle"/>)
    /// and saves when the installed build seeded the choice.
    /// </summary>
    public void ResolveBetaUpdates(bool? installedIsPrerelease)
    {
        var settled = UpdateChannelPolicy.Settle(BetaUpdatesEnabled, BetaUpdatesDecided, installedIsPrerelease);
        if (!settled.Changed) return;
        BetaUpdatesEnabled = settled.Setting;
        BetaUpdatesDecided = settled.Decided;
        Save();
    }
}
