using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using SayCopyPaste.Platform;
using SayCopyPaste.Update;

namespace SayCopyPaste.Services;

public sealed class SettingsService
{
    private static SettingsService? _instance;
    public static SettingsService Instance => _instance ??= new();

    public Settings Current { get; private set; } = new();

    private static string SettingsFile => Path.Combine(Constants.ConfigDir, "settings.json");

    /// <summary>
    /// Settings are read from disk when the instance is first touched, so Current is never the bare
    /// default object once a file exists.
    /// </summary>
    private SettingsService() => Load();

    public void Load()
    {
        EnsureConfigDir();
        try
        {
            if (File.Exists(SettingsFile))
            {
                // A file containing JSON null deserializes to null and leaves the defaults in
                // place.
                var loaded = JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsFile), Json);
                if (loaded != null)
                {
                    // The whole object is replaced. A reference to the old Current held across
                    // Load is no longer the one Save writes.
                    Current = loaded;
                }
            }
        }
        catch (Exception ex)
        {
            // Corrupt settings file: fall back to defaults, but record why so it is
            // diagnosable.
            DiagnosticLogBuffer.Shared.Add("warn", "persist", "settings_load_failed", ex);
        }
        // This also runs after a failed load, so a corrupt file gets overwritten by defaults plus
        // a new DeviceId on this Save. Saving right away keeps the id stable across launches.
        if (string.IsNullOrWhiteSpace(Current.DeviceId))
        {
            Current.DeviceId = Guid.NewGuid().ToString();
            Save();
        }
    }

    /// <summary>
    /// Applies the once-per-install record of the user's choice, persisting it the first time it is
    /// written. Returns the wire value to send. See <see cref="Settings.RecordBetaUpdatesDefault"/>
    /// for why an installed-app default cannot be marshalled into the first launch's settings.
    /// </summary>
    public bool ResolveBetaUpdates(bool? installedIsPrerelease)
    {
        // The file is written only on the call that records the default. Later calls return the
        // stored value without saving.
        if (Current.RecordBetaUpdatesDefault(installedIsPrerelease, out var value))
        {
            Save();
        }
        return value;
    }

    public void Save()
    {
        try
        {
            EnsureConfigDir();
            // Full payload: a privacy-critical field (AnalyticsOptOut) must survive a save.
            var json = JsonSerializer.Serialize(Current, Json);
            File.WriteAllText(SettingsFile, json);
        }
        catch (Exception ex)
        {
            // Do not let best-effort persistence crash the host.
            DiagnosticLogBuffer.Shared.Add("warn", "persist", "settings_save_failed", ex);
        }
    }

    private static void EnsureConfigDir()
    {
        // A failure is swallowed here. The read or write that follows reports its own error.
        try { Directory.CreateDirectory(Constants.ConfigDir); }
        catch { /* best-effort directory prepare */ }
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        // Enum settings (the hotkey key/mode) must round-trip by NAME, not number: an integer would
        // let one frontend silently re-purpose another's setting if two member orders ever differed.
        Converters = { new JsonStringEnumConverter() },
    };

    public sealed class Settings
    {
        /// <summary>
        /// An empty value means "not assigned yet". Load fills it and saves.
        /// </summary>
        public string DeviceId { get; set; } = "";
        public HotkeyChoice Hotkey { get; set; } = HotkeyChoice.RightAlt;
        public string? PreferredInputDevice { get; set; }
        public bool SaveDictationsEnabled { get; set; } = true;
        public bool DiagnosticsEnabled { get; set; } = true;
        public bool AnalyticsOptOut { get; set; } = false;
        public bool HasCompletedOnboarding { get; set; } = false;
        public bool HasCompletedRecordOnceDemo { get; set; } = false;
        /// <summary>Whether SayCopyPaste starts when you log in (user opt-in autostart).</summary>
        public bool LaunchAtLogin { get; set; } = false;
        public bool DidBackfillSync { get; set; } = false;
        public string? LastSyncFetchAtIso { get; set; }
        // Beta updates (wire codes contract §updates): install the newest release INCLUDING beta
        // builds. Client-only opt-in; NOT an entitlement. Decided in UpdateChannelPolicy, which
        // documents why the deferred once-per-install record below is what makes this an intent.
        public bool BetaUpdatesEnabled { get; set; } = false;
        public bool BetaUpdatesDecided { get; set; } = false;

        /// <summary>
        /// Records the once-per-install default the first time anything is about to be written,
        /// and reports whether this call was that first write.
        /// </summary>
        /// <remarks>
        /// The default cannot be applied in <c>Load</c>: a fresh install has no
        /// <c>settings.json</c> yet, so writing the prerelease default there would materialise the
        /// file with the other defaults and make the install indistinguishable from an upgrade.
        /// The default therefore lives here, with the first real write, where the file being
        /// absent still means "this install must decide once".
        /// </remarks>
        public bool RecordBetaUpdatesDefault(bool? installedIsPrerelease, out bool value)
        {
            // The three results are copied back onto this object. Recorded tells the caller
            // whether a save is needed.
            var settled = UpdateChannelPolicy.Settle(BetaUpdatesEnabled, BetaUpdatesDecided, installedIsPrerelease);
            value = settled.Enabled;
            BetaUpdatesEnabled = settled.ChoiceEnabled;
            BetaUpdatesDecided = settled.ChoiceDecided;
            return settled.Persist;
        }
        // §8 pay-first recovery: a capture waiting for an account, persisted so a
        // restart in that window cannot lose it. Separate from TaldaTo's own
        // claim queue.
        public string? PayFirstPendingClaimToken { get; set; }
        public string? PayFirstPendingProvisionalId { get; set; }
        public string? PayFirstPendingOfferSlot { get; set; }
        /// <summary>Set the moment <c>app_first_opened</c> has been recorded: the first-use funnel anchor,
        /// so re-runs fold onto one cohort.</summary>
        public bool HasFiredAppFirstOpened { get; set; } = false;
        /// <summary>The diagnostic buffer's persisted <c>key=expiry</c> lines. Substance-free by the
        /// same contract the buffer already enforces: no transcripts, keys, tokens, or credentials.</summary>
        public string? DiagnosticThrottle { get; set; }
        /// <summary>Whether verbose diagnostic logging was switched on locally;
        /// <see cref="VerboseDiagnosticsEnabledUntilIso"/> bounds how long it lasts.</summary>
        public bool VerboseDiagnosticsEnabled { get; set; }
        /// <summary>The instant until which the persisted verbose-logging intent survives a restart.</summary>
        public string? VerboseDiagnosticsEnabledUntilIso { get; set; }
    }
}
