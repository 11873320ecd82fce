/*
 * Wraps a Velopack UpdateManager bound to the linux or linux-beta channel and a feed URL that an
 * environment variable can override. Background checks run every 12 hours on a timer or on demand,
 * download a newer build and stage it without restarting. The interactive check can additionally
 * ask the user, run a pre-restart callback, then apply and restart. Both paths treat an exact
 * version match, or a beta/stable twin of the installed build, as no update, and both write a
 * from/to marker file after staging. On a later start, TrackInstalledUpdateIfNeeded matches that
 * marker against the installed version to report the install once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Velopack;
using Velopack.Sources;

namespace Markdly.Services.Updates;

public sealed class VelopackUpdateProvider
{
    /// <summary>
    /// Used as both the first due time and the period, so StartPeriodicChecks itself triggers no
    /// immediate check.
    /// </summary>
    private static readonly TimeSpan RecheckInterval = TimeSpan.FromHours(12);

    /// <summary>
    /// Built once in the constructor with the channel options; every instance check, download and
    /// apply goes through it.
    /// </summary>
    private readonly UpdateManager _updateManager;
    private readonly bool _beta;
    /// <summary>
    /// Null until StartPeriodicChecks runs; each start disposes and replaces it, and
    /// StopPeriodicChecks clears it.
    /// </summary>
    private Timer? _periodicTimer;

    private static string UpdateLogPath =>
        Path.Combine(Utilities.Constants.ConfigDir, "update.log");

    private static string UpdateMarkerPath =>
        Path.Combine(Utilities.Constants.ConfigDir, "pending-update.json");

    /// <summary>
    /// Beta selects the linux-beta channel and anything else selects linux. Downgrades are
    /// disallowed in the manager options, yet both check methods still test IsDowngrade themselves.
    /// </summary>
    public VelopackUpdateProvider(bool beta)
    {
        _beta = beta;
        var options = new UpdateOptions
        {
            ExplicitChannel = beta ? "linux-beta" : "linux",
            AllowVersionDowngrade = false,
        };
        var source = new SimpleWebSource(ResolveFeedUri());
        _updateManager = new UpdateManager(
            source,
            options);
        Log($"Update channel = {(beta ? "linux-beta" : "linux")}");
    }

    /// <summary>
    /// Whether the *running* build is a prerelease (has a SemVer suffix), or
    /// null when it cannot be determined because the binary was not installed
    /// by Velopack.
    /// </summary>
    public static bool? InstalledIsPrerelease()
    {
        try
        {
            // A throwaway manager with default options exists only to read install state, which
            // lets this static method run without a provider instance. Any exception from building
            // or reading it yields null.
            var locator = new UpdateManager(new SimpleWebSource(ResolveFeedUri()));
            if (!locator.IsInstalled)
            {
                return null;
            }

            // CurrentVersion can itself be null on an installed build; the null-conditional then
            // returns null too.
            return locator.CurrentVersion?.IsPrerelease;
        }
        catch (Exception ex)
        {
            Log("Could not read the installed version.", ex);
            return null;
        }
    }

    public bool IsInstalled => _updateManager.IsInstalled;

    /// <summary>
    /// Falls back to the compiled version constant when the manager reports no version or throws,
    /// so comparisons always get a string.
    /// </summary>
    private string InstalledSemVer()
    {
        try
        {
            // The manager's own view of the installed version.
            string? current = _updateManager.CurrentVersion?.ToString();
            return current ?? Utilities.Constants.Version;
        }
        catch
        {
            return Utilities.Constants.Version;
        }
    }

    /// <summary>
    /// A release's version with prerelease/build metadata stripped
    /// ("X.Y.Z-beta.N" → "X.Y.Z").
    /// </summary>
    internal static string BaseVersion(string? version)
    {
        // Null becomes empty before trimming. Example: in "1.4.0-beta.2+abc", '-' is at index 5
        // and '+' is at 12, so the cut at 5 gives "1.4.0"; "1.4.0+abc" has no '-' and is cut at
        // the '+'.
        string trimmed = (version ?? string.Empty).Trim();
        int plusIndex = trimmed.IndexOf('+');
        int dashIndex = trimmed.IndexOf('-');
        // The earlier of the two separators wins; with neither present, suffixIndex is -1 and the
        // whole trimmed string is returned.
        int suffixIndex = plusIndex >= 0 && (dashIndex < 0 || plusIndex < dashIndex)
            ? plusIndex
            : dashIndex;
        return suffixIndex >= 0 ? trimmed[..suffixIndex] : trimmed;
    }

    /// <summary>
    /// Whether an offered version is the beta TWIN of the installed one: same
    /// base version, exactly one of the two carrying prerelease metadata.
    /// </summary>
    internal static bool IsPromotedTwin(string? installed, string? target)
    {
        string lhs = (installed ?? string.Empty).Trim();
        string rhs = (target ?? string.Empty).Trim();
        // Empty inputs never pair; identical strings are also rejected here because
        // CompareToInstalled handles them separately.
        if (lhs.Length == 0 || rhs.Length == 0
            || string.Equals(lhs, rhs, StringComparison.Ordinal))
        {
            return false;
        }

        string lhsBase = BaseVersion(lhs);
        string rhsBase = BaseVersion(rhs);
        // An empty base, as from a string starting with '-', never matches, so such values cannot
        // form a twin pair.
        if (lhsBase.Length == 0 || !string.Equals(lhsBase, rhsBase, StringComparison.Ordinal))
        {
            return false;
        }

        // A version counts as stable when stripping changes nothing. Installed "2.1.0" against
        // target "2.1.0-beta.3" returns true. "2.1.0-beta.1" against "2.1.0-beta.2" returns false,
        // since neither is stable.
        bool lhsStable = string.Equals(lhs, lhsBase, StringComparison.Ordinal);
        bool rhsStable = string.Equals(rhs, rhsBase, StringComparison.Ordinal);
        return lhsStable != rhsStable;
    }

    /// <summary>
    /// The compare-to-installed predicate the interactive check uses to decide
    /// "you're up to date" vs "offer this update". AlreadyCurrent covers the
    /// exact same version AND the promoted-twin pair.
    /// </summary>
    internal static UpdateComparison CompareToInstalled(string? installed, string? target)
    {
        string normalizedInstalled = (installed ?? string.Empty).Trim();
        string normalizedTarget = (target ?? string.Empty).Trim();
        // Ordinal equality after trimming; null and empty both become "", so two missing versions
        // count as current.
        if (string.Equals(normalizedInstalled, normalizedTarget, StringComparison.Ordinal))
        {
            return UpdateComparison.AlreadyCurrent;
        }

        if (IsPromotedTwin(normalizedInstalled, normalizedTarget))
        {
            return UpdateComparison.AlreadyCurrent;
        }

        return UpdateComparison.GenuineUpdate;
    }

    /// <summary>
    /// Whether it is safe to restart into a staged update right now: the
    /// caller asked for a restart, the user confirmed, and the pre-restart
    /// step succeeded.
    /// </summary>
    internal static bool MayApplyInteractively(
        bool restartWhenFound, bool userConfirmed, bool snapshotSucceeded) =>
        restartWhenFound && userConfirmed && snapshotSucceeded;

    public bool IsBeta => _beta;

    /// <summary>
    /// Reads the getter directly, so unlike TryGetPendingRestart, any exception it throws reaches
    /// the caller.
    /// </summary>
    public string? PendingRestartVersion => _updateManager.UpdatePendingRestart?.Version?.ToString();

    public void StartPeriodicChecks()
    {
        // Disposing the previous timer first means two calls to StartPeriodicChecks still leave a
        // single schedule.
        _periodicTimer?.Dispose();
        _periodicTimer = new Timer(static state =>
        {
            // The task is discarded; CheckAndApplyAsync catches and logs its own failures, so
            // nothing escapes on the timer callback.
            _ = ((VelopackUpdateProvider)state!).CheckAndApplyAsync();
        }, this, RecheckInterval, RecheckInterval);
    }

    public void StopPeriodicChecks()
    {
        _periodicTimer?.Dispose();
        _periodicTimer = null;
    }

    /// <summary>
    /// Reads UpdatePendingRestart defensively. The getter walks the package
    /// directory and may throw; callers must NOT treat that throw as
    /// "nothing pending".
    /// </summary>
    private bool TryGetPendingRestart(out Velopack.VelopackAsset? pending)
    {
        try
        {
            // True with null means the read worked and nothing is staged; false means the state
            // could not be read, which callers handle separately.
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

    public async Task CheckAndApplyAsync()
    {
        try
        {
            // CheckAndStageAsync can throw from the check or the download; here those exceptions
            // are logged and the returned version is dropped.
            await CheckAndStageAsync();
        }
        catch (Exception ex)
        {
            Log("Background update check failed.", ex);
        }
    }

    /// <summary>
    /// Checks for an update and, if one is found, downloads it so the build is staged but
    /// defers any restart. Returns the staged (or already pending) update's version, or null
    /// if no update is available.
    /// </summary>
    public async Task<string?> CheckAndStageAsync()
    {
        // Without a Velopack install the manager has nothing to update, so the check is skipped
        // and null is returned.
        if (!_updateManager.IsInstalled)
        {
            Log("Not installed via the updater — skipping update check.");
            return null;
        }

        // A null result means no newer release on the channel, so a build staged earlier is then
        // looked up to report its version.
        var updateInfo = await _updateManager.CheckForUpdatesAsync();
        if (updateInfo == null)
        {
            // A failed read is treated the same as finding nothing staged and falls through to the
            // no-update result.
            if (TryGetPendingRestart(out var pending) && pending != null)
            {
                var pendingVer = pending.Version?.ToString();
                Log($"Update {pendingVer ?? "(unknown version)"} already pending restart.");
                return pendingVer;
            }

            Log("No update available.");
            return null;
        }

        string nextVersion = updateInfo.TargetFullRelease.Version.ToString();
        if (updateInfo.IsDowngrade)
        {
            // The background check never stages a downgrade.
            Log($"Background check skipping downgrade offer to {nextVersion}.");
            return null;
        }

        string installedSemVer = InstalledSemVer();
        if (string.Equals(installedSemVer, nextVersion, StringComparison.Ordinal)
            || IsPromotedTwin(installedSemVer, nextVersion))
        {
            // e.g. beta channel currently serves the twin of the release
            // already installed — that is not an update (see BaseVersion).
            Log($"Feed offers {nextVersion}, same build as installed {installedSemVer} — already current.");
            return null;
        }

        // Captured before the download so the marker records the version being left. It comes from
        // the compiled constant, not the manager-reported value used in the comparison above.
        var currentVersion = CurrentVersionString();
        Log($"Update found - {nextVersion}");

        await _updateManager.DownloadUpdatesAsync(updateInfo);
        // The marker is written only after the download completes; a download exception skips it
        // and propagates to the caller.
        WritePendingUpdateMarker(currentVersion, nextVersion);

        Log("Update staged, waiting for restart apply.");
        return nextVersion;
    }

    /// <summary>
    /// Every path, including unexpected exceptions, ends in an UpdateCheckResult with a user-facing
    /// message. When confirmInstallAsync is null the user is never asked and nothing restarts, so a
    /// found update is at most staged.
    /// </summary>
    public async Task<UpdateCheckResult> CheckInteractiveAsync(
        bool restartWhenFound = true,
        Func<Task<bool>>? beforeRestartAsync = null,
        Func<string, Task<bool>>? confirmInstallAsync = null)
    {
        try
        {
            if (!_updateManager.IsInstalled)
            {
                return new UpdateCheckResult(
                    UpdateCheckStatus.NotInstalled,
                    "Automatic updates are available when Markdly is installed from the official build. Grab the latest build to enable in-app updates.");
            }

            UpdateInfo? updateInfo;
            // The check gets its own catch so that a feed failure returns Failed with a retry
            // message, not the generic run-failed text.
            try
            {
                updateInfo = await _updateManager.CheckForUpdatesAsync();
            }
            catch (Exception ex)
            {
                Log("Interactive update check failed.", ex);
                return new UpdateCheckResult(
                    UpdateCheckStatus.Failed,
                    "Couldn't check for updates right now. Please try again in a moment.");
            }

            if (updateInfo == null)
            {
                // CheckForUpdatesAsync only reports versions newer than the
                // installed build, so an update staged earlier has to be
                // looked up here before concluding there is nothing to do.
                if (!TryGetPendingRestart(out var pending))
                {
                    // An unreadable pending state gets its own status instead of claiming up to
                    // date, following TryGetPendingRestart's contract.
                    return new UpdateCheckResult(
                        UpdateCheckStatus.PendingStateUnknown,
                        "Couldn't confirm whether an update is waiting to install. Please try again in a moment.");
                }
                if (pending != null)
                {
                    // An exact version match or a beta/standard twin pair is
                    // already-installed state, never an install to offer.
                    var pendingSemVer = pending.Version?.ToString();
                    var pendingVersion = pendingSemVer ?? "the downloaded build";
                    // Example: installed "3.0.0" with a staged "3.0.0-beta.4" is a twin pair, so
                    // nothing is offered and the user is told they are current.
                    if (CompareToInstalled(InstalledSemVer(), pendingSemVer) == UpdateComparison.AlreadyCurrent)
                    {
                        Log($"Staged {pendingVersion} is the twin/identical of installed {InstalledSemVer()} — already current.");
                        return new UpdateCheckResult(UpdateCheckStatus.UpToDate, $"You're up to date ({CurrentVersionString()}).");
                    }

                    // Short-circuiting sets the order: the prompt runs only when a restart was
                    // requested and a prompt exists, and beforeRestartAsync runs only after
                    // confirmation.
                    bool confirmed = restartWhenFound && confirmInstallAsync != null && await confirmInstallAsync(pendingVersion);
                    bool applied = confirmed && (beforeRestartAsync == null || await beforeRestartAsync());
                    if (MayApplyInteractively(restartWhenFound, confirmed, applied))
                    {
                        Log($"Applying already-staged update {pendingVersion} on user-initiated check.");
                        try
                        {
                            // If ApplyUpdatesAndRestart returns normally instead of ending the
                            // process, the AlreadyPending result below is still built.
                            _updateManager.ApplyUpdatesAndRestart(pending);
                        }
                        catch (Exception applyEx)
                        {
                            Log($"Applying already-staged update {pendingVersion} failed.", applyEx);
                            return new UpdateCheckResult(
                                UpdateCheckStatus.InstallFailed,
                                $"Markdly couldn't install update {pendingVersion} — it'll finish the next time you open Markdly.",
                                pendingSemVer);
                        }
                        return new UpdateCheckResult(
                            UpdateCheckStatus.AlreadyPending,
                            $"Updating Markdly to {pendingVersion}…",
                            pendingSemVer);
                    }
                    // Reached when the prompt is declined or missing, restartWhenFound is false,
                    // or the pre-restart step fails; the staged build waits for the next launch.
                    return new UpdateCheckResult(
                        UpdateCheckStatus.AlreadyPending,
                        $"Update {pendingVersion} is ready — it'll finish the next time you open Markdly.",
                        pendingSemVer);
                }

                return new UpdateCheckResult(UpdateCheckStatus.UpToDate, $"You're up to date ({CurrentVersionString()}).");
            }

            string currentVersion = CurrentVersionString();
            string newVersion = updateInfo.TargetFullRelease.Version.ToString();
            if (CompareToInstalled(InstalledSemVer(), newVersion) == UpdateComparison.AlreadyCurrent)
            {
                // A feed whose current entry is the twin of the installed
                // build (or the same build) is not an update.
                Log($"Feed offers {newVersion}; already current vs installed {InstalledSemVer()} — no update.");
                return new UpdateCheckResult(UpdateCheckStatus.UpToDate, $"You're up to date ({CurrentVersionString()}).");
            }

            // Only true when a restart was requested and the user confirmed. Otherwise a
            // non-downgrade update is downloaded and staged below without restarting.
            bool userApprovedRestart = restartWhenFound && confirmInstallAsync != null && await confirmInstallAsync(newVersion);
            if (!userApprovedRestart)
            {
                if (updateInfo.IsDowngrade)
                {
                    // A deferred downgrade offer stages nothing.
                    Log($"User deferred downgrade to {newVersion}; nothing staged.");
                    return new UpdateCheckResult(UpdateCheckStatus.UpToDate, $"You're up to date ({CurrentVersionString()}).");
                }
                try
                {
                    await _updateManager.DownloadUpdatesAsync(updateInfo);
                }
                catch (Exception ex)
                {
                    Log($"Staging {newVersion} failed.", ex);
                    return new UpdateCheckResult(
                        UpdateCheckStatus.InstallFailed,
                        $"Markdly {newVersion} was found but couldn't be downloaded. Please try again in a moment.");
                }
                // A marker write failure is only logged, so the result still reports staging; the
                // install just will not be tracked on the next start.
                WritePendingUpdateMarker(currentVersion, newVersion);
                Log($"Interactive update staged (not restarting) - {currentVersion} -> {newVersion}");
                return new UpdateCheckResult(
                    UpdateCheckStatus.UpdateStaged,
                    $"Update {newVersion} downloaded — it'll finish the next time you open Markdly.",
                    newVersion);
            }

            try
            {
                // Downloaded only after confirmation; a failure returns InstallFailed before any
                // marker is written or the pre-restart callback runs.
                await _updateManager.DownloadUpdatesAsync(updateInfo);
            }
            catch (Exception ex)
            {
                Log($"Downloading {newVersion} failed.", ex);
                return new UpdateCheckResult(
                    UpdateCheckStatus.InstallFailed,
                    $"Markdly {newVersion} was found but couldn't be downloaded. Please try again in a moment.");
            }

            WritePendingUpdateMarker(currentVersion, newVersion);
            Log($"Interactive update staged - {currentVersion} -> {newVersion}");
            // The callback runs after the download and marker, so a false result leaves the build
            // staged for the next launch.
            bool applyingInteractively = beforeRestartAsync == null || await beforeRestartAsync();
            // restartWhenFound and userApprovedRestart are both already true here, so in effect
            // only the pre-restart step decides.
            if (MayApplyInteractively(restartWhenFound, userApprovedRestart, applyingInteractively))
            {
                try
                {
                    _updateManager.ApplyUpdatesAndRestart(updateInfo);
                }
                catch (Exception ex)
                {
                    Log($"Applying {newVersion} failed.", ex);
                    return new UpdateCheckResult(
                        UpdateCheckStatus.InstallFailed,
                        $"Markdly couldn't install update {newVersion} — it'll finish the next time you open Markdly.",
                        newVersion);
                }
                return new UpdateCheckResult(UpdateCheckStatus.UpdateStaged, $"Updating Markdly to {newVersion}…", newVersion);
            }

            return new UpdateCheckResult(
                UpdateCheckStatus.UpdateStaged,
                $"Update {newVersion} is ready — it'll finish the next time you open Markdly.",
                newVersion);
        }
        catch (Exception ex)
        {
            // Catches anything the inner handlers do not, such as an exception thrown by either
            // caller-supplied callback.
            Log("Interactive update run failed.", ex);
            return new UpdateCheckResult(UpdateCheckStatus.Failed, "Couldn't finish the update. Please try again in a moment.");
        }
    }

    public static void HandleStartup(string[] args)
    {
        try
        {
            VelopackApp.Build().Run();
        }
        catch (Exception ex)
        {
            // Failures of the startup hook are logged and swallowed so that startup continues.
            Log("Startup hook failed.", ex);
        }
    }

    public void TrackInstalledUpdateIfNeeded(AnalyticsService analytics)
    {
        try
        {
            if (!File.Exists(UpdateMarkerPath))
            {
                return;
            }

            // A missing marker body or a ToVersion that differs from the running version returns
            // without deleting, so the marker waits until that version is actually running.
            var marker = JsonSerializer.Deserialize<PendingUpdateMarker>(File.ReadAllText(UpdateMarkerPath));
            string installedSemVer = InstalledSemVer();
            if (marker?.ToVersion != installedSemVer)
            {
                return;
            }

            analytics.Track("update_installed", new Dictionary<string, object?>
            {
                ["from_version"] = marker.FromVersion ?? "",
                ["to_version"] = marker.ToVersion ?? installedSemVer,
                ["install_channel"] = "velopack",
            });

            // Deleting after Track makes the event fire once per update; if Track throws, the
            // delete is skipped and the next start tries again.
            File.Delete(UpdateMarkerPath);
            Log($"Tracked installed update {marker.FromVersion} -> {marker.ToVersion}");
        }
        catch (Exception ex)
        {
            Log("Update marker read failed.", ex);
        }
    }

    /// <summary>
    /// The compiled version constant, not the Velopack-reported version that InstalledSemVer
    /// prefers.
    /// </summary>
    public static string CurrentVersionString() => Utilities.Constants.Version;

    /// <summary>
    /// Serialised and read with default options, so the JSON property names are FromVersion and
    /// ToVersion exactly.
    /// </summary>
    private sealed class PendingUpdateMarker
    {
        public string? FromVersion { get; set; }
        public string? ToVersion { get; set; }
    }

    /// <summary>Whether the running build already is the offered build
    /// (<see cref="CompareToInstalled"/>: exact match or beta/standard twin).</summary>
    internal enum UpdateComparison
    {
        AlreadyCurrent,
        GenuineUpdate,
    }

    /// <summary>
    /// The feed the updater checks. MARKDLY_UPDATE_FEED_URL overrides it when
    /// set to an absolute http(s) URL.
    /// </summary>
    private static Uri ResolveFeedUri()
    {
        const string feedUrlOverrideVariable = "MARKDLY_UPDATE_FEED_URL";
        string? feedUrlOverride = Environment.GetEnvironmentVariable(feedUrlOverrideVariable);
        if (!string.IsNullOrWhiteSpace(feedUrlOverride))
        {
            string candidate = feedUrlOverride.Trim();
            // Only absolute http or https values are accepted; anything else is logged and the
            // default feed is used.
            if (Uri.TryCreate(candidate, UriKind.Absolute, out var candidateUri)
                && (candidateUri.Scheme == Uri.UriSchemeHttp || candidateUri.Scheme == Uri.UriSchemeHttps))
            {
                Log($"Using feed override from {feedUrlOverrideVariable}: {candidateUri}");
                return candidateUri;
            }

            Log($"Invalid {feedUrlOverrideVariable} value '{candidate}', using default feed.");
        }

        return new Uri("https://updates.example/appcast/markdly-linux/");
    }

    private static void WritePendingUpdateMarker(string fromVersion, string toVersion)
    {
        try
        {
            Directory.CreateDirectory(Utilities.Constants.ConfigDir);
            // Overwrites any earlier marker, so only the most recent from/to pair is kept.
            File.WriteAllText(UpdateMarkerPath, JsonSerializer.Serialize(new PendingUpdateMarker
            {
                FromVersion = fromVersion,
                ToVersion = toVersion,
            }));
            Log($"Wrote pending update marker {fromVersion} -> {toVersion}");
        }
        catch (Exception ex)
        {
            Log("Update marker write failed.", ex);
        }
    }

    private static void Log(string message, Exception? ex = null)
    {
        // Each call appends one line with a round-trip UTC timestamp, plus the exception's full
        // text when given. Any I/O failure is swallowed so logging cannot break an update path.
        var line = $"{DateTime.UtcNow:O} {message}";
        try
        {
            Directory.CreateDirectory(Utilities.Constants.ConfigDir);
            File.AppendAllText(UpdateLogPath, line + Environment.NewLine);
            if (ex != null)
            {
                File.AppendAllText(UpdateLogPath, ex + Environment.NewLine);
            }
        }
        catch
        {
        }
    }
}
