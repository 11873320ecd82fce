using System.Text.Json;
using NorlaTo.Services;
using NorlaTo.Services.Updates;
using NorlaTo.Utilities;

namespace NorlaTo.Models;

/// <summary>
/// The user's settings, kept as JSON in <see cref="Constants.ConfigDir"/>/settings.json. A missing
/// or unreadable file gives the defaults; <see cref="Save"/> writes through a temp file so a crash
/// mid-write never leaves half a file.
/// </summary>
public sealed class AppSettings : AppSettingsLike
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private static readonly object SaveGate = new();

    // Capture
    public string SavePath { get; set; } = StoragePath.DefaultSaveDirectory;
    public string RecordingSavePath { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos) is { Length: > 0 } v
            ? v : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Videos"), "NorlaTo");
    public bool PlaySound { get; set; } = true;
    public bool ShowPreview { get; set; } = true;
    public bool ShowMarkupEditorAfterCapture { get; set; }
    public bool PromptForFileName { get; set; }
    public bool ScreenshotShowCursor { get; set; }
    public bool RecordMicrophone { get; set; } = true;
    public bool LaunchAtStartup { get; set; }

    // Shortcuts (the defaults of ShortcutAction)
    public string HotkeyMain { get; set; } = "Ctrl+Shift+1";
    public string HotkeyCaptureText { get; set; } = "Ctrl+Shift+2";
    public string HotkeyRecordRegion { get; set; } = "Ctrl+Shift+R";
    public string HotkeyRecordFullscreen { get; set; } = "Ctrl+Shift+Alt+R";

    // Account, sync and phone
    public string? TaldaToId { get; set; }
    public string? SignedInEmail { get; set; }
    public bool CloudSyncEnabled { get; set; }
    public bool CloudSyncEnabledExplicitlySet { get; set; }
    public bool SendCapturesToPhone { get; set; }
    public bool ReceiveImagesFromPhone { get; set; } = true;
    public bool DeleteLocalOnCloudDelete { get; set; }
    /// <summary>Bumped whenever delete-following is armed again, so a page read before it drops.</summary>
    public int DeleteLocalEpoch { get; set; }
    /// <summary>Per account: the server time up to which cloud deletes have been followed.</summary>
    public Dictionary<string, long>? DeleteLocalWatermarks { get; set; }

    // Install, telemetry and diagnostics
    public string DeviceId { get; set; } = "";
    public string? LastKnownVersion { get; set; }
    public bool HasCompletedOnboarding { get; set; }
    public bool AppFirstOpenedFired { get; set; }
    public bool AnalyticsOptOut { get; set; }
    public bool DiagnosticsEnabled { get; set; }
    public Dictionary<string, long> DiagnosticThrottle { get; set; } = new();
    public bool VerboseDiagnosticsEnabled { get; set; }
    public long VerboseDiagnosticsEnabledAt { get; set; }

    // Updates
    public bool BetaUpdatesEnabled { get; set; }
    public bool BetaUpdatesDecided { get; set; }

    public static string FilePath => Path.Combine(Constants.ConfigDir, Constants.SettingsFileName);

    public static AppSettings Load()
    {
        var settings = Read();
        // The device id is minted once per install and kept: analytics' anonymous id and the
        // install-id bootstrap read it before anything else could mint it.
        if (string.IsNullOrWhiteSpace(settings.DeviceId))
        {
            settings.DeviceId = $"dev_{Guid.NewGuid():N}";
            settings.Save();
        }
        return settings;
    }

    private static AppSettings Read()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            // A damaged file is kept aside for a look and the defaults are used.
            Log.Warn($"Settings unreadable, using defaults: {ex.Message}", "settings");
            try { File.Copy(FilePath, FilePath + ".bad", overwrite: true); } catch { }
        }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            lock (SaveGate)
            {
                Directory.CreateDirectory(Constants.ConfigDir);
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
                File.Move(tmp, FilePath, overwrite: true);
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Settings save failed: {ex.Message}", "settings");
        }
    }

    /// <summary>
    /// Whether the beta channel is followed: the recorded choice, else the installed build's own
    /// channel, which is then recorded as the choice (<see cref="UpdateChannelPolicy.Settle"/>).
    /// </summary>
    public bool ResolveBetaUpdates(bool? installedIsPrerelease)
    {
        var (beta, enabled, decided, _) =
            UpdateChannelPolicy.Settle(BetaUpdatesEnabled, BetaUpdatesDecided, installedIsPrerelease);
        if (enabled != BetaUpdatesEnabled || decided != BetaUpdatesDecided)
        {
            BetaUpdatesEnabled = enabled;
            BetaUpdatesDecided = decided;
            Save();
        }
        return beta;
    }

    /// <summary>Moves an account's followed-deletes watermark forward, never back.</summary>
    public void RaiseDeleteLocalWatermark(string account, long at)
    {
        DeleteLocalWatermarks ??= new Dictionary<string, long>(StringComparer.Ordinal);
        if (!DeleteLocalWatermarks.TryGetValue(account, out var current) || at > current)
            DeleteLocalWatermarks[account] = at;
    }
}
