using System;
using System.Threading;
using System.Threading.Tasks;
using Velopack;
using Velopack.Sources;

namespace NorlaTo.Services.Updates;

/// <summary>
/// Handles app updates via the Velopack framework (Linux AppImage).
/// </summary>
public sealed class VelopackUpdateProvider : IUpdateProvider
{
    private static readonly TimeSpan RecheckInterval = TimeSpan.FromHours(12);

    private readonly UpdateManager _updateManager;
    private Timer? _timer;

    /// <summary>
    /// What the interactive check last found, held between the check and the
    /// button press — cleared at the start of every check so a stale listing
    /// can never be applied.
    /// </summary>
    private UpdateInfo? _pendingUpdate;

    /// <summary>
    /// An update that was already downloaded before this check ran. Kept
    /// separate from <see cref="_pendingUpdate"/> so applying it can skip
    /// the download step.
    /// </summary>
    private VelopackAsset? _pendingDownloaded;

    public VelopackUpdateProvider(string? feedUrl = null, bool beta = false)
    {
        // A blank or whitespace feed argument falls back to the default feed.
        string rawFeed = string.IsNullOrWhiteSpace(feedUrl)
            ? Environment.GetEnvironmentVariable("NORLATO_UPDATE_FEED_URL") ?? "https://downloads.example/appcast/norlato-linux/"
            : feedUrl.Trim();

        var source = new SimpleWebSource(rawFeed);

        // The channel is chosen here and stated on every run, never left to
        // whatever Velopack derives.
        _updateManager = new UpdateManager(
            source,
            new UpdateOptions
            {
                ExplicitChannel = beta ? "linux-beta" : "linux",
                AllowVersionDowngrade = UpdateChannelPolicy.AllowVersionDowngrade
            },
            locator: null);
        // The channel is logged once per provider, so the log shows which feed each run followed.
        Utilities.Log.Info(
            "Velopack: update channel = " + (beta ? "linux-beta" : "linux"), "app");
    }

    /// <summary>
    /// Whether the build on disk is a pre-release. Null when Velopack cannot
    /// tell — for instance in a plain dotnet/dev run where there is no
    /// package to ask.
    /// </summary>
    public static bool? InstalledIsPrerelease()
    {
        try
        {
            // A throwaway manager, used only to read the installed version, so the channel setting
            // does not matter here.
            var probe = new UpdateManager(
                new SimpleWebSource(Environment.GetEnvironmentVariable("NORLATO_UPDATE_FEED_URL") ?? "https://downloads.example/appcast/norlato-linux/"),
                locator: null);
            // A dev run that is not installed yields null, letting the recorded choice or stable
            // decide.
            return probe.IsInstalled ? probe.CurrentVersion?.IsPrerelease : null;
        }
        catch (Exception ex)
        {
            Utilities.Log.Warn("Velopack: could not read the installed version: " + ex.Message, "app");
            return null;
        }
    }
    
    /// <summary>
    /// Starts periodic checks for updates in the background.
    /// </summary>
    public void StartPeriodicChecks()
    {
        // Restarting disposes the old timer first so at most one schedule runs.
        _timer?.Dispose();
        
        // First check after one interval, then repeat at that interval
        _timer = new Timer(
            callback: _ => _ = CheckAndApplyAsync(),
            state: null,
            dueTime: RecheckInterval,
            period: RecheckInterval);
    }
    
    /// <summary>
    /// Stops periodic checking.
    /// </summary>
    public void StopPeriodicChecks()
    {
        _timer?.Dispose();
        _timer = null;
    }
    
    // Falls back to the compiled version when Velopack has none to report.
    private string CurrentVersion() =>
        _updateManager.CurrentVersion?.ToString() ?? Utilities.Constants.Version;

    /// <summary>
    /// Background path: downloads but never applies, so the new build takes effect on the next
    /// restart.
    /// </summary>
    public async Task CheckAndApplyAsync()
    {
        try
        {
            // Updates only make sense for the packaged build; IsInstalled is
            // false when Velopack isn't managing this copy.
            if (!_updateManager.IsInstalled)
            {
                Utilities.Log.Info(
                    "Velopack: not an installed deployment, skipping update check.", "app");
                return;
            }

            // Null means the feed has nothing newer for this channel.
            UpdateInfo? update = await _updateManager.CheckForUpdatesAsync().ConfigureAwait(false);
            if (update is null) return;
            // Velopack may offer the running build under another tag or metadata; SameBase filters
            // that out.
            if (UpdateVersioning.SameBase(CurrentVersion(), update.TargetFullRelease.Version.ToString()))
            {
                // Being offered the build already running is not an update.
                Utilities.Log.Info(
                    "Velopack: offered the same base version already installed — skipping.", "app");
                return;
            }

            Utilities.Log.Info(
                $"Velopack: update found — {update.TargetFullRelease.Version}", "app");

            // A failed download lands in the catch and is retried at the next tick.
            await _updateManager.DownloadUpdatesAsync(update).ConfigureAwait(false);

            Utilities.Log.Info(
                "Velopack: update downloaded, will apply on next restart.", "app");

            // We don't restart immediately to avoid interrupting user work.
        }
        catch (Exception ex)
        {
            Utilities.Log.Warn($"Velopack background check failed: {ex.Message}", "app");
            // Silent failure for background checks - will retry next cycle
        }
    }
    
    /// <summary>
    /// Reads an update the updater has already fetched, if there is one,
    /// without asking the feed and without downloading anything.
    /// </summary>
    private bool TryReadDownloaded(out VelopackAsset? downloaded)
    {
        try
        {
            // Only the property read can throw; a null value still counts as a successful read of
            // "nothing downloaded".
            downloaded = _updateManager.UpdatePendingRestart;
            return true;
        }
        catch (Exception ex)
        {
            // Said out loud rather than swallowed: the caller has to decide
            // whether "nothing startable" really means "nothing there".
            Utilities.Log.Warn(
                "Velopack: could not read the downloaded update: " + ex.Message, "app");
            downloaded = null;
            return false;
        }
    }

    public async Task<UpdateCheckResult> CheckInteractiveAsync()
    {
        string current = CurrentVersion();
        try
        {
            // Whatever this check discovers supersedes anything a previous
            // one armed, including an up-to-date result.
            _pendingUpdate = null;
            _pendingDownloaded = null;

            if (!_updateManager.IsInstalled)
            {
                // Not a Velopack-managed copy: say why instead of
                // "Update check failed".
                return new UpdateCheckResult
                {
                    IsInstalled = false,
                    CurrentVersion = current,
                    Error = "Automatic updates are only available when NorlaTo "
                          + "is installed via the AppImage. Grab the latest build at "
                          + "https://downloads.example/norlato."
                };
            }

            // The feed is asked first; an already-downloaded update is only
            // looked at when the feed offers nothing. The build this answer
            // names is the build the button installs.
            UpdateInfo? update = await _updateManager
                .CheckForUpdatesAsync().ConfigureAwait(false);
            VelopackAsset? downloaded = null;
            // The downloaded update is read only when the feed offered nothing; with a feed answer
            // it stays null and is never armed.
            bool downloadedReadable = update is not null || TryReadDownloaded(out downloaded);

            UpdateCheckDecision decision = UpdateCheckDecision.Decide(
                current,
                update?.TargetFullRelease.Version.ToString(),
                downloadedReadable,
                downloaded?.Version?.ToString());
            Utilities.Log.Info(
                $"Velopack: interactive check {decision.Outcome} {decision.Version} (current {current})",
                "app");

            // Only the two update outcomes arm a pending field; every other outcome returns with
            // both still cleared.
            switch (decision.Outcome)
            {
                case UpdateCheckOutcome.FeedUpdate:
                    _pendingUpdate = update;
                    break;
                case UpdateCheckOutcome.DownloadedUpdate:
                    _pendingDownloaded = downloaded;
                    break;
                case UpdateCheckOutcome.Unknown:
                    return new UpdateCheckResult
                    {
                        IsInstalled = true,
                        CurrentVersion = current,
                        Error = "Couldn't read the downloaded update."
                    };
                default:
                    return new UpdateCheckResult
                    {
                        IsInstalled = true,
                        UpdateAvailable = false,
                        CurrentVersion = current
                    };
            }

            return new UpdateCheckResult
            {
                IsInstalled = true,
                UpdateAvailable = true,
                AvailableVersion = decision.Version,
                CurrentVersion = current
            };
        }
        catch (Exception ex)
        {
            Utilities.Log.Warn($"Velopack interactive check failed: {ex.Message}", "app");
            // IsInstalled stays true here because a not-installed copy already returned above.
            return new UpdateCheckResult
            {
                IsInstalled = true,
                CurrentVersion = current,
                Error = ex.Message
            };
        }
    }

    public async Task<UpdateCheckResult> ApplyPendingUpdateAsync(string expectedVersion)
    {
        string current = CurrentVersion();
        try
        {
            // A build that arrived since the check is deliberately not
            // picked up: installing it here would mean the button means
            // something different from what the line above it says.
            VelopackAsset? downloaded = _pendingDownloaded;
            // The downloaded build is tried first and only when it still names the version the
            // button showed.
            if (downloaded is not null && downloaded.Version?.ToString() == expectedVersion)
            {
                // Re-read rather than trusting the check's answer, which
                // may have been cached a while ago.
                if (!TryReadDownloaded(out VelopackAsset? fresh)
                    || fresh is null
                    || fresh.Version?.ToString() != expectedVersion)
                {
                    // Gone: report nothing to apply rather than restarting
                    // into whatever build remains.
                    return new UpdateCheckResult
                    {
                        IsInstalled = true,
                        UpdateAvailable = false,
                        CurrentVersion = current
                    };
                }

                // This restarts the process, so the result below may never reach the caller.
                _updateManager.ApplyUpdatesAndRestart(fresh);
                return new UpdateCheckResult
                {
                    IsInstalled = true,
                    UpdateAvailable = true,
                    AvailableVersion = expectedVersion,
                    CurrentVersion = current,
                    Applied = true
                };
            }

            UpdateInfo? info = _pendingUpdate;
            // A mismatch means the button was armed by an older check; nothing is applied.
            if (info is null || info.TargetFullRelease.Version.ToString() != expectedVersion)
            {
                return new UpdateCheckResult
                {
                    IsInstalled = true,
                    CurrentVersion = current,
                    UpdateAvailable = false
                };
            }

            // Look the version up before applying, since
            // ApplyUpdatesAndRestart ends the process.
            string version = info.TargetFullRelease.Version.ToString();
            // Downloading again is needed because the interactive check only listed this build.
            await _updateManager.DownloadUpdatesAsync(info).ConfigureAwait(false);
            _updateManager.ApplyUpdatesAndRestart(info);
            return new UpdateCheckResult
            {
                IsInstalled = true,
                UpdateAvailable = true,
                AvailableVersion = version,
                CurrentVersion = current,
                Applied = true
            };
        }
        catch (Exception ex)
        {
            Utilities.Log.Warn($"Velopack apply failed: {ex.Message}", "app");
            return new UpdateCheckResult
            {
                IsInstalled = true,
                CurrentVersion = current,
                Error = ex.Message
            };
        }
    }

    /// <summary>
    /// Runs Velopack's startup hook; a failure is logged and ignored.
    /// </summary>
    public static void HandleStartup()
    {
        try
        {
            // Swallowing the failure lets the app start even when the hook cannot run.
            VelopackApp.Build().Run();
        }
        catch (Exception ex)
        {
            Utilities.Log.Warn($"Velopack startup hook failed: {ex.Message}", "app");
            // Silent failure - Velopack hooks are non-critical for main app operation
        }
    }
}
