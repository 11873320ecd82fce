using System.Text.Json;
using Velopack;
using Velopack.Sources;

namespace Diskaroo.Services.Updates;

public sealed class VelopackUpdateProvider
{
    private static readonly TimeSpan RecheckInterval = TimeSpan.FromHours(12);

    private readonly UpdateManager _updateManager;
    private Timer? _periodicTimer;
    private UpdateInfo? _foundUpdate;

    private static string UpdateLogPath => Path.Combine(Constants.ConfigDir, "update.log");
    private static string UpdateMarkerPath => Path.Combine(Constants.ConfigDir, "pending-update.json");

    public VelopackUpdateProvider()
    {
        // ResolveBetaUpdates needs the installed-channel check, which reads the
        // installed version from a bootstrap UpdateManager built without a channel override.
        var source = new SimpleWebSource(ResolveFeedUri());
        // The channel is fixed for this instance's lifetime; a changed setting takes effect only
        // with a new provider.
        bool beta = SettingsStore.ResolveBetaUpdates(InstalledIsPrerelease(source));

        // Pin BOTH the channel and the downgrade guard: the setting (and, through it, the
        // INSTALLED build's own channel) owns the channel, and a version downgrade is never allowed.
        var options = new UpdateOptions
        {
            ExplicitChannel = beta ? "linux-beta" : "linux",
            AllowVersionDowngrade = UpdateChannelPolicy.AllowVersionDowngrade,
        };
        _updateManager = new UpdateManager(source, options);
        Log("Update channel = " + (beta ? "linux-beta" : "linux"));
    }

    /// <summary>
    /// True when the INSTALLED version is a prerelease (e.g. "1.4.0-beta.2"), false when it is a
    /// stable release, null when it cannot be determined (not installed / no version / lookup
    /// failure). Lets the channel pin match what the installed build actually is, so a prerelease
    /// install stays on the prerelease channel and stable users never see a downgrade prompt.
    /// </summary>
    public static bool? InstalledIsPrerelease(SimpleWebSource? source = null)
    {
        // Any failure or a non-installed run yields null, letting ResolveBetaUpdates fall back to
        // the recorded setting or its default.
        try
        {
            var manager = new UpdateManager(source ?? new SimpleWebSource(ResolveFeedUri()));
            if (!manager.IsInstalled)
            {
                return null;
            }

            return manager.CurrentVersion?.IsPrerelease;
        }
        catch (Exception ex)
        {
            Log("Could not read the installed version.", ex);
            return null;
        }
    }

    public bool IsInstalled => _updateManager.IsInstalled;

    public string? PendingRestartVersion
    {
        get
        {
            // A read failure is reported as no pending restart instead of throwing to the UI.
            if (!TryGetPendingRestart(out var pending))
            {
                return null;
            }

            return pending?.Version?.ToString();
        }
    }

    public void StartPeriodicChecks()
    {
        // Disposing the previous timer keeps repeated calls from stacking several timers.
        _periodicTimer?.Dispose();
        // The first tick fires only after a full 12-hour interval. The returned task is discarded,
        // so CheckAndApplyAsync must swallow its own exceptions.
        _periodicTimer = new Timer(_ => _ = CheckAndApplyAsync(), null, RecheckInterval, RecheckInterval);
    }

    public void StopPeriodicChecks()
    {
        _periodicTimer?.Dispose();
        _periodicTimer = null;
    }

    public async Task CheckAndApplyAsync()
    {
        try
        {
            await CheckAndStageAsync();
        }
        catch (Exception ex)
        {
            Log("Background update check failed.", ex);
        }
    }

    private bool TryGetPendingRestart(out Velopack.VelopackAsset? pending)
    {
        try
        {
            pending = _updateManager.UpdatePendingRestart;
            return true;
        }
        catch (Exception ex)
        {
            Log("Could not read pending-restart state.", ex);
            pending = null;
            return false;
        }
    }

    public async Task<string?> CheckAndStageAsync()
    {
        // Non-installed runs return before any network request.
        if (!_updateManager.IsInstalled)
        {
            Log("Not installed via the updater — skipping update check.");
            return null;
        }

        var updateInfo = await _updateManager.CheckForUpdatesAsync();
        if (updateInfo == null)
        {
            // No feed-offered update — but is a previously downloaded update
            // already staged and waiting for a restart? Report that as pending so
            // the in-app banner can prompt Restart. Locally-tracked state (no
            // network), so this stays accurate after a restart too.
            if (!TryGetPendingRestart(out var pending))
            {
                return null;
            }

            if (pending != null)
            {
                string? pendingVersion = pending.Version?.ToString();
                Log($"Update {pendingVersion} already staged, waiting for restart apply.");
                return pendingVersion;
            }

            Log("No update available.");
            return null;
        }

        var currentVersion = CurrentVersionString();
        var nextVersion = updateInfo.TargetFullRelease.Version.ToString();
        Log($"Update found - {nextVersion}");

        // If the download throws, no marker is written and the exception reaches the caller.
        await _updateManager.DownloadUpdatesAsync(updateInfo);
        // The marker records the running version as From; on the next start
        // TrackInstalledUpdateIfNeeded uses it to report the install.
        WritePendingUpdateMarker(currentVersion, nextVersion);
        Log("Update staged, waiting for restart apply.");

        return nextVersion;
    }

    public async Task<UpdateCheckResult> CheckInteractiveAsync()
    {
        if (!_updateManager.IsInstalled)
        {
            // Cleared so a later ApplyPendingUpdateAsync cannot apply a stale result.
            _foundUpdate = null;
            return new UpdateCheckResult(
                UpdateCheckStatus.NotInstalled,
                "Automatic updates are available when Diskaroo is installed from the official build. Grab the latest build to enable in-app updates.");
        }

        Velopack.UpdateInfo? updateInfo;
        try
        {
            updateInfo = await _updateManager.CheckForUpdatesAsync();
        }
        catch (Exception ex)
        {
            Log("Interactive update check failed.", ex);
            _foundUpdate = null;
            return new UpdateCheckResult(
                UpdateCheckStatus.Failed,
                "Couldn't check for updates right now. Please try again later.");
        }

        if (updateInfo == null)
        {
            // The feed offers no newer full release — but is a previously
            // downloaded update already staged on disk and ready to install
            // (UpdatePendingRestart)? CheckForUpdatesAsync returns null either way,
            // so report the staged update as available; applying it then goes
            // through ApplyPendingUpdateAsync.
            _foundUpdate = null;
            if (!TryGetPendingRestart(out var pending))
            {
                // An unreadable pending state is reported as Failed, not UpToDate, so the user is
                // not told nothing is waiting.
                return new UpdateCheckResult(
                    UpdateCheckStatus.Failed,
                    "Couldn't confirm whether an update is waiting to install. Please try again later.");
            }

            if (pending != null)
            {
                string? pendingVersion = pending.Version?.ToString();
                // Worked example: running 1.4.0-beta.2 with 1.4.0 staged gives the same base
                // "1.4.0", so it is not offered.
                if (IsEqualBaseTwin(pendingVersion))
                {
                    // Equal-base staged update from another channel: not a real update.
                    return new UpdateCheckResult(
                        UpdateCheckStatus.UpToDate,
                        $"You're on the latest version ({CurrentVersionString()}).");
                }

                Log($"Interactive check found {pendingVersion} already downloaded (awaiting user confirm).");
                return new UpdateCheckResult(
                    UpdateCheckStatus.UpdateAvailable,
                    $"Diskaroo {pendingVersion ?? "the latest build"} is ready to install.",
                    pendingVersion);
            }

            return new UpdateCheckResult(
                UpdateCheckStatus.UpToDate,
                $"You're on the latest version ({CurrentVersionString()}).");
        }

        string version = updateInfo.TargetFullRelease.Version.ToString();
        // Same twin rule for a feed result: a same-base release from the other channel counts as
        // up to date.
        if (IsEqualBaseTwin(version))
        {
            _foundUpdate = null;
            return new UpdateCheckResult(
                UpdateCheckStatus.UpToDate,
                $"You're on the latest version ({CurrentVersionString()}).");
        }

        // Track the found update but do NOT download — the caller decides on user confirmation.
        _foundUpdate = updateInfo;
        Log($"Interactive check found {version} (awaiting user confirm).");
        return new UpdateCheckResult(
            UpdateCheckStatus.UpdateAvailable,
            $"Diskaroo {version} is available.",
            version);
    }

    public async Task<bool> ApplyPendingUpdateAsync()
    {
        // An interactively found update takes precedence over one staged by a background check.
        var info = _foundUpdate;
        if (info is not null)
        {
            var currentVersion = CurrentVersionString();
            var newVersion = info.TargetFullRelease.Version.ToString();

            // Downloading waits until the user confirms; the marker follows only after a
            // successful download.
            await _updateManager.DownloadUpdatesAsync(info);
            WritePendingUpdateMarker(currentVersion, newVersion);
            Log($"Applying user-confirmed update {currentVersion} -> {newVersion}.");

            // Restarts the app into the new version. Returns only in exceptional cases.
            _updateManager.ApplyUpdatesAndRestart(info);
            // Reached only if ApplyUpdatesAndRestart returns instead of restarting.
            return true;
        }

        // No interactively found update — but a background check may already have
        // downloaded and staged one that is waiting for a restart. Apply that instead
        // of silently doing nothing.
        if (TryGetPendingRestart(out var pending) && pending is not null)
        {
            Log($"Applying already-staged update {pending.Version} on user confirm.");
            _updateManager.ApplyUpdatesAndRestart(pending);
            return true;
        }

        Log("ApplyPendingUpdate called with nothing staged.");
        return false;
    }

    public static void HandleStartup(string[] args)
    {
        try
        {
            // Failures are logged and startup continues without the update hooks.
            VelopackApp.Build().Run();
        }
        catch (Exception ex)
        {
            Log("Startup hook failed.", ex);
        }
    }

    public static void TrackInstalledUpdateIfNeeded(AnalyticsService analytics)
    {
        try
        {
            if (!File.Exists(UpdateMarkerPath))
            {
                return;
            }

            var marker = JsonSerializer.Deserialize<PendingUpdateMarker>(File.ReadAllText(UpdateMarkerPath));
            string currentVersion = CurrentVersionString();

            // Match on the BASE version so a cross-channel install is still recognized as the
            // version we marked; the full SemVer string includes the channel suffix.
            string baseMarked = BaseVersion(marker?.ToVersion);
            // Worked example: marker ToVersion "1.5.0-beta.1" and running "1.5.0" both reduce to
            // "1.5.0" and match. An empty base never matches.
            if (!string.IsNullOrEmpty(baseMarked) && baseMarked == BaseVersion(currentVersion))
            {
                analytics.Track("update_installed", new Dictionary<string, object>
                {
                    ["from_version"] = marker!.FromVersion ?? "",
                    ["to_version"] = marker.ToVersion ?? currentVersion,
                    ["install_channel"] = "velopack",
                });
                File.Delete(UpdateMarkerPath);
                Log($"Tracked installed update {marker.FromVersion} -> {marker.ToVersion}");
                return;
            }

            // Keep a marker whose FromVersion base still equals the running version — the update
            // has not been installed yet. Delete only when the base differs (already advanced past it).
            if (BaseVersion(marker?.FromVersion) != BaseVersion(currentVersion))
            {
                // A null marker has an empty From base, so it is deleted whenever the running
                // version has a base.
                File.Delete(UpdateMarkerPath);
                Log($"Cleared stale update marker (current {currentVersion}, marker {marker?.FromVersion}->{marker?.ToVersion}).");
            }
        }
        catch (Exception ex)
        {
            Log("Update marker read failed.", ex);
        }
    }

    public static string CurrentVersionString() => Constants.Version;

    /// <summary>Channel-neutral major.minor.patch prefix (strip pre-release and build-metadata) so
    /// versions from different release channels can be compared for the same release.</summary>
    private static string BaseVersion(string? v)
    {
        if (string.IsNullOrWhiteSpace(v))
        {
            return string.Empty;
        }
        // "1.4.0-beta.2" and "1.4.0+sha" both give "1.4.0"; a string with neither separator is
        // returned unchanged.
        int cut = v.IndexOfAny(new[] { '-', '+' });
        return cut < 0 ? v : v.Substring(0, cut);
    }

    /// <summary>True when the candidate version has the same base version as the running build —
    /// a cross-channel twin rather than a genuine update.</summary>
    private static bool IsEqualBaseTwin(string? candidateVersion)
    {
        string candidate = BaseVersion(candidateVersion);
        // An empty candidate base never counts as a twin, so an unknown version is never hidden as
        // up to date.
        return candidate.Length > 0 && candidate == BaseVersion(CurrentVersionString());
    }

    private static Uri ResolveFeedUri()
    {
        string? configured = Environment.GetEnvironmentVariable("DISKAROO_UPDATE_FEED_URL");
        if (!string.IsNullOrWhiteSpace(configured))
        {
            configured = configured.Trim();
            // Only absolute http or https URIs are accepted; anything else is logged and the
            // default feed is used.
            if (Uri.TryCreate(configured, UriKind.Absolute, out var customUri)
                && (customUri.Scheme == Uri.UriSchemeHttp || customUri.Scheme == Uri.UriSchemeHttps))
            {
                Log($"Using feed override from DISKAROO_UPDATE_FEED_URL: {customUri}");
                return customUri;
            }

            Log($"Invalid DISKAROO_UPDATE_FEED_URL value '{configured}', using default feed.");
        }

        return new Uri("https://updates.example/appcast/diskaroo-linux");
    }

    private sealed class PendingUpdateMarker
    {
        public string? FromVersion { get; set; }
        public string? ToVersion { get; set; }
    }

    private static void WritePendingUpdateMarker(string fromVersion, string toVersion)
    {
        try
        {
            Directory.CreateDirectory(Constants.ConfigDir);
            var marker = new PendingUpdateMarker
            {
                FromVersion = fromVersion,
                ToVersion = toVersion,
            };

            // Overwrites any earlier marker, so only the most recent from/to pair is kept.
            File.WriteAllText(UpdateMarkerPath, JsonSerializer.Serialize(marker));
            Log($"Wrote pending update marker {fromVersion} -> {toVersion}");
        }
        catch (Exception ex)
        {
            // A failed marker write does not stop the update; only the later install tracking is
            // lost.
            Log("Update marker write failed.", ex);
        }
    }

    private static void Log(string message, Exception? ex = null)
    {
        // UTC round-trip timestamps keep entries sortable across time zones.
        string fullMessage = $"{DateTime.UtcNow:O} {message}";

        try
        {
            // Creating the directory here lets logging work on first run, before anything else has
            // written to the config directory.
            Directory.CreateDirectory(Constants.ConfigDir);
            File.AppendAllText(UpdateLogPath, fullMessage + Environment.NewLine);
            if (ex is not null)
            {
                File.AppendAllText(UpdateLogPath, ex + Environment.NewLine);
            }
        }
        catch
        {
            // Silently ignore logging failures — updates shouldn't fail because logs can't be written.
        }
    }
}
