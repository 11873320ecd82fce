/*
 * Checks a web update feed for newer releases, downloads them in the background and applies them
 * on restart. Work runs on a 12-hour timer, on a user-triggered check, or after a channel switch.
 * When a download is staged, a JSON marker file records the from and to versions. On a later
 * launch, TrackInstalledUpdateIfNeeded reports that upgrade to analytics once the installed
 * version matches the marker. The channel is linux or linux-beta, resolved from settings and from
 * whether the installed build is a prerelease. Changing it needs RecreateOnChannel, which rebuilds
 * the UpdateManager.
 */
using Velopack;
using Velopack.Sources;

using VelopackVersionInfo = Velopack.UpdateInfo;
using VelopackUpdateOptions = Velopack.UpdateOptions;

namespace SayCopyPaste.Update;

public sealed class UpdateService
{
    /// <summary>
    /// Used as both the first delay and the period, so the first timer check comes 12 hours after
    /// StartBackgroundChecks; the immediate check is a separate Task.Run.
    /// </summary>
    static readonly TimeSpan BackgroundInterval = TimeSpan.FromHours(12);

    /// <summary>
    /// JSON shape of the marker file, which persists across the restart between staging and
    /// installing.
    /// </summary>
    sealed class PendingUpdateMarker
    {
        public string? FromVersion { get; set; }
        public string? ToVersion { get; set; }
    }

    static string UpdateLogPath => Path.Combine(Constants.ConfigDir, "update.log");
    static string UpdateMarkerPath => Path.Combine(Constants.ConfigDir, "pending-update.json");

    /// <summary>
    /// Replaced by RecreateOnChannel, so callers must not keep their own reference to a manager.
    /// </summary>
    UpdateManager _updateManager;
    bool _beta;
    System.Threading.Timer? _periodicTimer;

    /// <summary>
    /// Raised when a download is staged and when an interactive check finds one already pending;
    /// the background path that finds an existing pending update returns its info without raising
    /// this.
    /// </summary>
    public event EventHandler<UpdateInfo>? UpdateAvailable;

    public UpdateService()
    {
        // Computed once, so settings can default the beta choice to the installed build's kind; a
        // later channel switch reuses this value.
        InstalledIsPrerelease = ProbeInstalledIsPrerelease();
        _beta = SayCopyPaste.Services.SettingsService.Instance.ResolveBetaUpdates(InstalledIsPrerelease);
        _updateManager = BuildManager(_beta);

        Log($"Update channel = {ChannelSlug(_beta)}");
    }

    public bool? InstalledIsPrerelease { get; }

    /// <summary>
    /// Uses a throwaway manager with no channel options only to read the installed version. It
    /// returns null when the app is not installed or the read throws, which leaves
    /// ResolveBetaUpdates without a hint.
    /// </summary>
    static bool? ProbeInstalledIsPrerelease()
    {
        try
        {
            var probe = new UpdateManager(
                new SimpleWebSource(ResolveFeedUri()));
            return probe.IsInstalled ? probe.CurrentVersion?.IsPrerelease : null;
        }
        catch (Exception ex)
        {
            Log("Could not read the installed version.", ex);
            return null;
        }
    }

    public bool IsInstalled => _updateManager.IsInstalled;

    public string InstalledVersionString()
    {
        // Falls back to the compiled-in version when the updater reports no current version, e.g.
        // a non-installed run.
        return _updateManager.CurrentVersion?.ToString() ?? Constants.Version;
    }

    /// <summary>
    /// Optional host hook for an orderly shutdown after an update is scheduled; when unset,
    /// ScheduleApplyAndQuit ends the process with Environment.Exit.
    /// </summary>
    public Action? QuitForUpdateRestart { get; set; }

    public bool IsBeta => _beta;

    public string? PendingRestartVersion
    {
        get
        {
            // Both a failed read and "nothing pending" yield null here, unlike
            // TryGetPendingRestart, which keeps the two apart.
            if (!TryGetPendingRestart(out var pending))
                return null;
            return pending?.Version?.ToString();
        }
    }

    string InstalledSemVer()
    {
        // Unlike InstalledVersionString, this also swallows exceptions from the updater so
        // IsSameRelease always gets a string.
        try { return _updateManager.CurrentVersion?.ToString() ?? Constants.Version; }
        catch { return Constants.Version; }
    }

    static UpdateManager BuildManager(bool beta)
    {
        var options = new VelopackUpdateOptions
        {
            ExplicitChannel = beta ? "linux-beta" : "linux",
            AllowVersionDowngrade = false
        };

        return new UpdateManager(
            new SimpleWebSource(ResolveFeedUri()),
            options);
    }

    public void StartBackgroundChecks(CancellationToken cancellationToken = default)
    {
        // The token is passed only to Task.Run, so it can stop this first check from starting but
        // is not forwarded into the check itself.
        _ = Task.Run(() => CheckAndStageAsync(), cancellationToken);

        // Disposing any previous timer makes repeated calls safe and avoids two timers firing.
        _periodicTimer?.Dispose();
        _periodicTimer = new System.Threading.Timer(
            _ => _ = CheckAndStageAsync(),
            null,
            BackgroundInterval,
            BackgroundInterval);
    }

    public void StopBackgroundChecks()
    {
        _periodicTimer?.Dispose();
        _periodicTimer = null;
    }

    /// <summary>
    /// Returns false only when reading the state throws; true with a null asset means nothing is
    /// staged.
    /// </summary>
    bool TryGetPendingRestart(out VelopackAsset? pending)
    {
        try
        {
            pending = _updateManager.UpdatePendingRestart;
            return true;
        }
        catch (Exception ex)
        {
            Log("Could not read the pending-restart state.", ex);
            pending = null;
            return false;
        }
    }

    public Task<UpdateInfo?> CheckAsync(
        CancellationToken cancellationToken = default)
        => CheckAndStageAsync(cancellationToken);

    async Task<UpdateInfo?> CheckAndStageAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            if (!_updateManager.IsInstalled)
            {
                Log("Not installed via the updater — skipping update check.");
                return null;
            }

            // A null result means the feed has nothing newer than the installed version, though an
            // earlier download may still be waiting.
            var feedResult = await _updateManager.CheckForUpdatesAsync().ConfigureAwait(false);

            if (feedResult == null)
            {
                if (!TryGetPendingRestart(out var pendingNoNew))
                {
                    Log("Feed had nothing newer and the pending-restart state could not be read.");
                    return null;
                }

                if (pendingNoNew != null)
                {
                    Log($"Update {pendingNoNew.Version} already downloaded, waiting for restart.");
                    return Pending(pendingNoNew);
                }

                Log("No update available.");
                return null;
            }

            // The marker and log use the compiled-in version as "from", while the comparison below
            // uses the updater's installed version.
            var currentVersion = Constants.Version;
            var nextVersion = feedResult.TargetFullRelease.Version.ToString();

            // Stops a prerelease from being re-staged over its own base release. For example,
            // installed 1.4.0 and feed 1.4.0-beta.2 share core 1.4.0 and one side has no
            // prerelease tag, so nothing is staged. An unparsable version counts as different and
            // proceeds.
            if (IsSameRelease(InstalledSemVer(), nextVersion))
            {
                Log($"On latest release {currentVersion}; feed offered same-base {nextVersion} — not staging.");
                return null;
            }

            Log($"Update found - {nextVersion}");

            try
            {
                await _updateManager.DownloadUpdatesAsync(
                    feedResult, progress: null, cancelToken: cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the check quietly, without logging a failure.
                return null;
            }
            catch (Exception ex)
            {
                Log("Background update download failed.", ex);
                return null;
            }

            // Written only after a successful download so the next launch can match ToVersion
            // against the installed version.
            WritePendingUpdateMarker(fromVersion: currentVersion, toVersion: nextVersion);

            Log("Update staged, waiting for restart apply.");

            var availableInfo = new UpdateInfo { Version = nextVersion, Channel = ChannelSlug(_beta) };
            UpdateAvailable?.Invoke(this, availableInfo);
            return availableInfo;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception ex)
        {
            Log("Background update check failed.", ex);
            return null;
        }
    }

    public async Task<UpdateCheckResult> CheckInteractiveAsync()
    {
        try
        {
            if (!_updateManager.IsInstalled)
            {
                return new UpdateCheckResult(
                    UpdateCheckStatus.NotInstalled,
                    "Automatic updates are available when SayCopyPaste is installed from the official build. Grab the latest build to enable in-app updates.");
            }

            // Kept in its own try block so a feed failure returns Failed with a specific log
            // message instead of hitting the outer handler.
            VelopackVersionInfo? feedResult;
            try
            {
                feedResult = await _updateManager.CheckForUpdatesAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log("Interactive update check failed.", ex);
                return new UpdateCheckResult(
                    UpdateCheckStatus.Failed,
                    "Couldn't check for updates right now. Please try again later.");
            }

            var currentVersion = Constants.Version;
            // Null when the feed has nothing newer; IsSameRelease treats null as unparsable and
            // returns false, so only the feedResult check matters then.
            var newVersion = feedResult?.TargetFullRelease.Version.ToString();

            // The same-base case is handled like "nothing newer", so an already staged build is
            // still reported instead of UpToDate.
            if (feedResult == null || IsSameRelease(InstalledSemVer(), newVersion))
            {
                if (!TryGetPendingRestart(out var pending))
                {
                    // A failed read is reported separately so the user is not told they are up to
                    // date when that is uncertain.
                    return new UpdateCheckResult(
                        UpdateCheckStatus.PendingUnknown,
                        "Couldn't confirm whether an update is waiting to install. Please try again later.");
                }

                if (pending != null)
                {
                    var pendingVersion = pending.Version?.ToString();
                    var versionText = pendingVersion ?? "the downloaded build";
                    // Raises the event even though nothing new was downloaded, so listeners can
                    // show the restart prompt.
                    RaiseAvailable(pendingVersion);
                    return new UpdateCheckResult(
                        UpdateCheckStatus.AlreadyPending,
                        $"Update {versionText} is downloaded — restart SayCopyPaste to finish installing it.",
                        pendingVersion);
                }
                return new UpdateCheckResult(
                    UpdateCheckStatus.UpToDate,
                    $"You're on the latest version ({currentVersion}).");
            }

            try
            {
                // No cancellation token here; an interactive download runs until it finishes or
                // throws.
                await _updateManager.DownloadUpdatesAsync(feedResult).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log("Interactive update download failed.", ex);
                return new UpdateCheckResult(
                    UpdateCheckStatus.InstallFailed,
                    $"Update {newVersion} was found but couldn't be downloaded. Please try again later.");
            }

            WritePendingUpdateMarker(fromVersion: currentVersion, toVersion: newVersion);
            Log($"Interactive update staged - {currentVersion} -> {newVersion}");
            RaiseAvailable(newVersion);
            return new UpdateCheckResult(
                UpdateCheckStatus.UpdateStaged,
                $"Update {newVersion} downloaded — restart SayCopyPaste to finish installing it.",
                newVersion);
        }
        catch (Exception ex)
        {
            Log("Interactive update check failed unexpectedly.", ex);
            return new UpdateCheckResult(
                UpdateCheckStatus.Failed,
                "Couldn't check for updates right now. Please try again later.");
        }
    }

    public bool ApplyStagedAndRestart()
    {
        try
        {
            // Read directly, not through TryGetPendingRestart, because a read failure should make
            // this call return false via the catch.
            var pending = _updateManager.UpdatePendingRestart;
            if (pending == null)
            {
                Log("Restart-to-update requested with nothing staged.");
                return false;
            }

            ScheduleApplyAndQuit(pending);
            // True means the apply was scheduled; the process is usually already quitting by the
            // time the caller sees it.
            return true;
        }
        catch (Exception ex)
        {
            Log("Applying the staged update failed.", ex);
            return false;
        }
    }

    public async Task RecreateOnChannel()
    {
        try
        {
            // Stops the timer so it cannot check against the old manager while the new one is
            // built.
            StopBackgroundChecks();

            _beta = SayCopyPaste.Services.SettingsService.Instance.ResolveBetaUpdates(InstalledIsPrerelease);
            _updateManager = BuildManager(_beta);
            Log($"Recreated update manager on channel {ChannelSlug(_beta)}");

            // Runs a full check on the new channel, which may download and stage a build; its
            // result is discarded, but listeners hear of it via UpdateAvailable.
            await CheckInteractiveAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log("Channel recreate failed.", ex);
        }
        finally
        {
            // Runs even when rebuilding or checking fails, so background checks always restart,
            // immediately and then every 12 hours.
            StartBackgroundChecks();
        }
    }

    void ScheduleApplyAndQuit(VelopackAsset asset)
    {
        // Must come before quitting so the updater is waiting for this process to exit, then
        // applies the asset and restarts the app.
        _updateManager.WaitExitThenApplyUpdates(asset, silent: false, restart: true);

        Log($"Update {asset.Version} applies on exit — requesting orderly quit.");

        if (QuitForUpdateRestart is { } quit)
        {
            quit();
            return;
        }

        Environment.Exit(0);
    }

    public static void HandleStartup(string[] args)
    {
        try
        {
            // Velopack's startup hook; any exception is logged and swallowed so the app still
            // starts.
            VelopackApp.Build().Run();
        }
        catch (Exception ex)
        {
            Log("Startup hook failed.", ex);
        }
    }

    public void TrackInstalledUpdateIfNeeded()
    {
        try
        {
            if (!File.Exists(UpdateMarkerPath))
                return;

            var json = File.ReadAllText(UpdateMarkerPath);
            var marker = System.Text.Json.JsonSerializer.Deserialize<PendingUpdateMarker>(json);
            var installedNow = InstalledVersionString();

            // A null or unreadable marker, or one whose target differs from the installed version,
            // leaves the file in place for a later launch to check again.
            if (marker?.ToVersion != installedNow)
                return;

            Services.Analytics.Track("update_installed", new Dictionary<string, object?>
            {
                ["from_version"] = marker.FromVersion ?? "",
                ["to_version"] = marker.ToVersion ?? installedNow,
                ["install_channel"] = "velopack"
            });

            Services.Analytics.Track("app_updated", new Dictionary<string, object?>
            {
                ["prior_version"] = marker.FromVersion ?? "",
                ["new_version"] = marker.ToVersion ?? installedNow,
                ["install_channel"] = "velopack"
            });

            // Deleted only after both events are sent, so each completed upgrade is reported once;
            // if tracking throws, the marker stays and is retried.
            File.Delete(UpdateMarkerPath);
            Log($"Tracked installed update {marker.FromVersion} -> {marker.ToVersion}");
        }
        catch (Exception ex)
        {
            Log("Update marker read failed.", ex);
        }
    }

    /// <summary>
    /// Compares only the numeric core and prerelease tag, ignoring build metadata. If either side
    /// has no prerelease tag, matching cores count as the same release. For example, 2.0.0 and
    /// 2.0.0-rc.1 match, 2.0.0-rc.1 and 2.0.0-rc.2 do not, and 2.0.0+abc matches 2.0.0.
    /// </summary>
    internal static bool IsSameRelease(string a, string b)
    {
        if (!TryParseVersion(a, out var coreA, out var pa)) return false;
        if (!TryParseVersion(b, out var coreB, out var pb)) return false;
        if (coreA != coreB) return false;
        if (pa == null || pb == null) return true;
        return pa == pb;
    }

    static bool TryParseVersion(string? version, out string core, out string? prerelease)
    {
        core = string.Empty;
        prerelease = null;
        if (string.IsNullOrWhiteSpace(version)) return false;

        var v = version.Trim();

        // Build metadata after '+' is validated and then dropped, so it never affects the
        // comparison.
        var plus = v.IndexOf('+');
        if (plus >= 0)
        {
            if (!IsSemverIdentifierSet(v[(plus + 1)..]))
                return false;
            v = v[..plus];
        }

        // Runs after the '+' split, so the first hyphen marks the prerelease start and later
        // hyphens stay inside the tag, e.g. 1.0.0-rc-1 gives prerelease "rc-1".
        var hyphen = v.IndexOf('-');
        if (hyphen >= 0)
        {
            prerelease = v[(hyphen + 1)..];
            v = v[..hyphen];
            if (!IsSemverIdentifierSet(prerelease))
                return false;
        }

        var parts = v.Split('.');
        if (parts.Length != 3) return false;
        foreach (var part in parts)
        {
            if (part.Length == 0) return false;
            // Leading zeros are rejected, so "01.2.3" fails while "0.2.3" passes.
            if (part.Length > 1 && part[0] == '0') return false;
            if (!int.TryParse(part, out _)) return false;
        }

        core = v;
        return true;
    }

    static bool IsSemverIdentifierSet(string s)
    {
        // An empty set, such as a trailing '-' or '+', fails, and so does an empty identifier such
        // as in "rc..1".
        if (s.Length == 0) return false;
        foreach (var identifier in s.Split('.'))
        {
            if (identifier.Length == 0) return false;
            foreach (var c in identifier)
            {
                if (!char.IsAsciiLetterOrDigit(c) && c != '-')
                    return false;
            }
        }
        return true;
    }

    void RaiseAvailable(string? version)
    {
        UpdateAvailable?.Invoke(this, new UpdateInfo
        {
            Version = version ?? Constants.Version,
            Channel = ChannelSlug(_beta)
        });
    }

    UpdateInfo Pending(VelopackAsset staged) => new()
    {
        Version = staged.Version?.ToString() ?? Constants.Version,
        Channel = ChannelSlug(_beta)
    };

    static string ChannelSlug(bool beta) => beta ? "linux-beta" : "linux";

    static Uri ResolveFeedUri()
    {
        const string environmentVariable = "SAYCOPYPASTE_UPDATE_FEED_URL";
        const string defaultFeedUrl = "https://updates.example/appcast/saycopypaste-linux/";

        var overrideUrl = Environment.GetEnvironmentVariable(environmentVariable);
        // An override must be an absolute http or https URI; anything else is logged and the
        // built-in feed is used instead.
        if (!string.IsNullOrWhiteSpace(overrideUrl))
        {
            overrideUrl = overrideUrl.Trim();
            if (Uri.TryCreate(overrideUrl, UriKind.Absolute, out var uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                Log($"Using feed override from {environmentVariable}: {uri}");
                return uri;
            }

            Log($"Invalid {environmentVariable} value '{overrideUrl}', using default feed.");
        }

        // Both the prerelease probe and BuildManager call this, so an override is logged on each
        // call.
        return new Uri(defaultFeedUrl);
    }

    static void WritePendingUpdateMarker(string fromVersion, string toVersion)
    {
        try
        {
            // The config directory may not exist yet on a first update, so it is created before
            // writing.
            Directory.CreateDirectory(Constants.ConfigDir);

            var marker = new PendingUpdateMarker
            {
                FromVersion = fromVersion,
                ToVersion = toVersion
            };

            // Overwrites any earlier marker, so only the most recently staged target is tracked.
            File.WriteAllText(
                UpdateMarkerPath,
                System.Text.Json.JsonSerializer.Serialize(marker));

            Log($"Wrote pending update marker {fromVersion} -> {toVersion}");
        }
        catch (Exception ex)
        {
            Log("Update marker write failed.", ex);
        }
    }

    static void Log(string message, Exception? ex = null)
    {
        // The round-trip "O" format gives a sortable UTC timestamp for each file line.
        var line = $"{DateTime.UtcNow:O} [SayCopyPaste.UpdateService] {message}";

        // The in-memory diagnostic buffer always gets the entry, even when the file write below
        // fails.
        SayCopyPaste.Services.DiagnosticLogBuffer.Shared.Add(
            level: "info",
            category: "update",
            msg: message,
            exception: ex);

        try
        {
            Directory.CreateDirectory(Constants.ConfigDir);
            File.AppendAllText(UpdateLogPath, line + Environment.NewLine);
            if (ex != null)
                File.AppendAllText(UpdateLogPath, ex + Environment.NewLine);
        }
        catch
        {
        }
    }
}
