using Velopack;
using Stickily.Models;
using Stickily.Utilities;

namespace Stickily.Services;

/// <summary>
/// Updates through Velopack (Linux AppImage). The feed is <c>STICKILY_UPDATE_FEED_URL</c> (a URL
/// or a local folder) when set. A copy Velopack does not manage (a dev or plain dotnet run)
/// checks nothing and says so.
/// </summary>
public sealed class VelopackUpdateProvider : IUpdateProvider
{
    private static readonly TimeSpan RecheckInterval = TimeSpan.FromHours(12);

    private static string FeedUrl =>
        Environment.GetEnvironmentVariable("STICKILY_UPDATE_FEED_URL") is { Length: > 0 } feed
            ? feed.Trim()
            : "https://downloads.example/appcast/stickily-linux/";

    private readonly AppSettings _settings;
    private readonly UpdateManager _updateManager;
    private Timer? _timer;

    public VelopackUpdateProvider(AppSettings settings)
        : this(settings, ResolvedBeta(settings))
    {
    }

    /// <summary>The Windows App's form: the channel its caller read, over the settings the app holds.</summary>
    public VelopackUpdateProvider(bool betaUpdatesEnabled)
        : this(AppSettings.Loaded ?? AppSettings.Load(), betaUpdatesEnabled)
    {
    }

    private VelopackUpdateProvider(AppSettings settings, bool betaUpdatesEnabled)
    {
        _settings = settings;
        // The channel is stated on every run and a downgrade is never allowed.
        var channel = betaUpdatesEnabled ? "linux-beta" : "linux";
        _updateManager = new UpdateManager(FeedUrl, new UpdateOptions
        {
            ExplicitChannel = channel,
            AllowVersionDowngrade = UpdateChannelPolicy.AllowVersionDowngrade,
        });
        Log("info", "Update channel = " + channel);
    }

    /// <summary>The installed build's own channel seeds an undecided beta choice.</summary>
    private static bool ResolvedBeta(AppSettings settings)
    {
        settings.ResolveBetaUpdates(InstalledIsPrerelease());
        return settings.BetaUpdatesEnabled;
    }

    /// <summary>Velopack's install/update hooks; a failure is logged and startup goes on.</summary>
    public static void HandleStartup(string[] args)
    {
        try
        {
            VelopackApp.Build().SetArgs(args).Run();
        }
        catch (Exception ex)
        {
            Log("warn", "Velopack startup hook failed.", ex);
        }
    }

    /// <summary>Whether the installed build is a prerelease; null when Velopack cannot tell (not installed).</summary>
    public static bool? InstalledIsPrerelease()
    {
        try
        {
            var probe = new UpdateManager(FeedUrl);
            return probe.IsInstalled ? probe.CurrentVersion?.IsPrerelease : null;
        }
        catch (Exception ex)
        {
            Log("warn", "Could not read the installed version.", ex);
            return null;
        }
    }

    /// <summary>Reports a staged update's install under this device's id.</summary>
    public void TrackInstalledUpdateIfNeeded(AppSettings settings) => TrackInstalledUpdateIfNeeded(settings, settings.DeviceId ?? "");

    /// <summary>
    /// Reports the update staged before this start once the running build is it, attributed to
    /// <paramref name="distinctId"/>; a marker the running build has moved past without reaching is dropped.
    /// </summary>
    public static void TrackInstalledUpdateIfNeeded(AppSettings settings, string distinctId)
    {
        if (settings.StagedUpdateToVersion is not { } to) return;
        var from = settings.StagedUpdateFromVersion ?? "";
        if (UpdateVersions.IsSameBuild(Constants.Version, to))
        {
            Analytics.Track(distinctId, "update_installed", new Dictionary<string, object?>
            {
                ["from_version"] = from,
                ["to_version"] = to,
                ["install_channel"] = "velopack",
            });
        }
        // Still on the build it was staged from: the update has not been applied yet.
        else if (UpdateVersions.IsSameBuild(Constants.Version, from))
        {
            return;
        }
        settings.StagedUpdateFromVersion = null;
        settings.StagedUpdateToVersion = null;
        settings.Save();
    }

    public void StartPeriodicChecks()
    {
        _timer?.Dispose();
        // The first tick comes one interval after start; the launch check runs separately.
        _timer = new Timer(_ => _ = CheckAndApplyAsync(), null, RecheckInterval, RecheckInterval);
    }

    public void StopPeriodicChecks()
    {
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>Background path: downloads a newer build, which Velopack applies at the next start.</summary>
    public async Task CheckAndApplyAsync()
    {
        try
        {
            if (!_updateManager.IsInstalled)
            {
                Log("info", "Not an installed deployment; skipping the update check.");
                return;
            }
            var update = await _updateManager.CheckForUpdatesAsync().ConfigureAwait(false);
            if (update is null || IsRunning(update.TargetFullRelease.Version.ToString())) return;
            await StageAsync(update).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Retried at the next tick.
            Log("warn", "Background update check failed.", ex);
        }
    }

    public async Task<UpdateCheckResult> CheckInteractiveAsync()
    {
        if (!_updateManager.IsInstalled)
        {
            return new UpdateCheckResult.Error(
                "Automatic updates are only available when Sticki.ly is installed from the AppImage. " +
                "Grab the latest build at https://downloads.example/stickily.");
        }
        try
        {
            var update = await _updateManager.CheckForUpdatesAsync().ConfigureAwait(false);
            if (update is not null)
            {
                var version = update.TargetFullRelease.Version.ToString();
                if (IsRunning(version)) return new UpdateCheckResult.UpToDate(Constants.Version);
                return new UpdateCheckResult.UpdateReady(version, async () =>
                {
                    await StageAsync(update).ConfigureAwait(false);
                    _updateManager.ApplyUpdatesAndRestart(update.TargetFullRelease);
                    return true;
                });
            }

            // Nothing newer on the feed, but a background check may have downloaded one already.
            if (_updateManager.UpdatePendingRestart is { } staged && !IsRunning(staged.Version.ToString()))
            {
                var version = staged.Version.ToString();
                return new UpdateCheckResult.UpdateReady(version, () =>
                {
                    // Gone or replaced since the check: nothing of that version to install.
                    if (_updateManager.UpdatePendingRestart is not { } now || now.Version.ToString() != version)
                        return Task.FromResult(false);
                    _updateManager.ApplyUpdatesAndRestart(now);
                    return Task.FromResult(true);
                });
            }
            return new UpdateCheckResult.UpToDate(Constants.Version);
        }
        catch (Exception ex)
        {
            Log("warn", "Interactive update check failed.", ex);
            return new UpdateCheckResult.Error("Couldn't check for updates right now. Please try again later.");
        }
    }

    /// <summary>Downloads the update and records it, so the next start can report the install.</summary>
    private async Task StageAsync(UpdateInfo update)
    {
        await _updateManager.DownloadUpdatesAsync(update).ConfigureAwait(false);
        _settings.StagedUpdateFromVersion = Constants.Version;
        _settings.StagedUpdateToVersion = update.TargetFullRelease.Version.ToString();
        _settings.Save();
        Log("info", $"Update {_settings.StagedUpdateToVersion} staged; it applies at the next start.");
    }

    /// <summary>The running build offered again (another channel's twin) is not an update.</summary>
    private static bool IsRunning(string version) => UpdateVersions.IsSameBuild(Constants.Version, version);

    private static void Log(string level, string message, Exception? ex = null)
        => DiagnosticLogBuffer.Shared.Add(level, "update", message, ex);
}
