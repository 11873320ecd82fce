/*
 * Wraps one Velopack UpdateManager that reads a fixed web feed on the beta or stable channel
 * chosen at construction. There are two paths. CheckAndApplyAsync runs silently, by hand or every
 * 12 hours from the timer, and only downloads. CheckInteractiveAsync asks the user, shows a
 * progress window and downloads, then hands over to RestartToInstall. RestartToInstall asks
 * UpdateRestartGate for a yes, keeps open work, and then lets Velopack apply the update and
 * restart. Static state is shared across instances: the interactive-check guard, the current
 * progress window and the update-launch flag set by HandleStartup, which must run before the UI.
 * Failures are logged and shown in dialogs rather than thrown.
 */
namespace Lanvabex.Updates;

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

/// <summary>
/// Velopack-backed update checker for Markdly on Windows.
/// Uses SimpleWebSource to download the update feed directly over HTTP(S).
///
/// While the app keeps running, StartPeriodicChecks schedules a full check-and-download every
/// 12 hours. The app keeps running on the old version; a downloaded update is applied on the
/// next start.
/// </summary>
public sealed class VelopackUpdateProvider : IUpdateProvider
{
    /// <summary>
    /// Used as both the first due time and the period, so the first timed check comes 12 hours
    /// after StartPeriodicChecks, not at once.
    /// </summary>
    private static readonly TimeSpan RecheckInterval = TimeSpan.FromHours(12);
    private readonly UpdateManager _updateManager;
    private readonly bool _beta;
    private Timer? _periodicTimer;
    /// <summary>
    /// Kept as an int so Interlocked can swap it. It is 1 while an interactive check runs in any
    /// instance and 0 otherwise.
    /// </summary>
    private static int s_interactiveActive;
    /// <summary>
    /// The running interactive check's window, so a second request can bring it forward. It is
    /// cleared whenever a download ends or the install hand-off returns.
    /// </summary>
    private static Markdly.Views.UpdateProgressWindow? s_progressWindow;
    /// <summary>
    /// Set by the OnRestarted hook inside HandleStartup and read through IsUpdateLaunch.
    /// </summary>
    private static bool s_updateLaunch;

    static void Log(string message)
    {
        Markdly.Services.MarkdlyDiagnosticLog.Info("updates", message);
        // A console write that throws is ignored, so echoing a message never breaks the caller.
        try { Console.WriteLine(message); } catch { }
    }

    /// <summary>Creates the Velopack update manager. Pass <paramref name="beta"/> to enroll in the beta channel instead of stable.</summary>
    public VelopackUpdateProvider(bool beta)
    {
        _beta = beta;
        // The channel is "beta" or "win". Because downgrades are off, a channel whose newest
        // release is lower than the installed version offers nothing.
        var options = new UpdateOptions
        {
            ExplicitChannel = beta ? "beta" : "win",
            AllowVersionDowngrade = false
        };
        _updateManager = new UpdateManager(new SimpleWebSource(new Uri(FeedUrl)), options);
    }

    internal static string FeedUrl =>
        "https://lanvabex.example/appcast/markdly-win/";

    /// <summary>
    /// Null hands no extra arguments to the restarted process.
    /// </summary>
    static string[]? RestartArgs() => null;

    /// <summary>
    /// True only when running from a Velopack install. Both check paths stop early otherwise.
    /// </summary>
    public bool IsInstallableSource => _updateManager.IsInstalled;

    /// <summary>
    /// Whether the copy Velopack has installed is a pre-release, read from the version its current
    /// release carries. Null when the app is not installed or the version cannot be read.
    /// </summary>
    internal static bool? InstalledIsPrerelease()
    {
        try
        {
            // A fresh manager with default options, because this static method has no instance
            // manager to use.
            var manager = new UpdateManager(new SimpleWebSource(new Uri(FeedUrl)));
            if (!manager.IsInstalled)
            {
                return null;
            }

            // When Velopack reports no current version, this falls back to the built-in version
            // constant as judged by UpdateChannelPolicy.
            return manager.CurrentVersion?.IsPrerelease
                ?? Markdly.Services.UpdateChannelPolicy.IsPrerelease(Markdly.Utilities.Constants.Version);
        }
        catch (Exception ex)
        {
            // Any failure gives null, the same answer as not installed.
            Log($"Updater: could not read the installed version: {ex.Message}");
            return null;
        }
    }

    public void StartPeriodicChecks()
    {
        // The old timer is disposed first, so repeated calls never leave two timers running.
        _periodicTimer?.Dispose();
        _periodicTimer = new Timer(
            _ => _ = CheckAndApplyAsync(),
            null,
            RecheckInterval,
            RecheckInterval);
    }

    public void StopPeriodicChecks()
    {
        _periodicTimer?.Dispose();
        _periodicTimer = null;
    }

    /// <summary>Safe Velopack accessor: reading the pending-restart state may throw, and
    /// that is reported as false instead of blowing up the app.</summary>
    bool TryGetPendingRestart(out VelopackAsset? pending)
    {
        try
        {
            // Returns true with a null asset when nothing waits. Returns false only when the read
            // threw, so callers can tell "nothing pending" from "unknown".
            pending = _updateManager.UpdatePendingRestart;
            return true;
        }
        catch (Exception ex)
        {
            Log($"Auto-updater: could not read pending-restart state — {ex.Message}");
            pending = null;
            return false;
        }
    }

    /// <summary>
    /// Checks for and downloads any pending update. True when an update is downloaded and
    /// waits for a restart.
    /// </summary>
    public async Task<bool> CheckAndApplyAsync(CancellationToken ct = default)
    {
        try
        {
            if (!_updateManager.IsInstalled)
            {
                Log("Auto-updater: not installed via setup, skipping update check.");
                return false;
            }

            // The token is not passed here, so cancellation only affects the download below.
            var info = await _updateManager.CheckForUpdatesAsync().ConfigureAwait(false);
            // Null means nothing newer is on the feed. An update downloaded earlier may still
            // wait, and that still counts as true.
            if (info == null)
            {
                if (TryGetPendingRestart(out var pending) && pending != null)
                {
                    Log($"Auto-updater: update {pending.Version} already downloaded, waiting for restart.");
                    return true;
                }

                Log("Auto-updater: no update available.");
                return false;
            }

            Log($"Auto-updater: update found — {info.TargetFullRelease.Version}");
            await _updateManager.DownloadUpdatesAsync(info, null, ct).ConfigureAwait(false);
            Log("Auto-updater: update downloaded, will apply on next restart.");
            return true;
        }
        catch (Exception ex)
        {
            // Every failure, cancellation included, returns false, so callers cannot tell a
            // failure from "no update".
            Log($"Auto-updater check failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Launcher entry point. A re-check requested while a check already runs is
    /// dropped: the running check's progress window is brought forward instead.
    /// </summary>
    public async Task CheckInteractiveAsync(CancellationToken ct = default)
    {
        // Sets the flag to 1 only when it was 0. Because the flag is static, the guard spans all
        // provider instances.
        if (Interlocked.CompareExchange(ref s_interactiveActive, 1, 0) != 0)
        {
            // The window is null while checking or while a dialog is open, so the second request
            // is then only logged.
            s_progressWindow?.Activate();
            Log("Auto-updater: an interactive check is already running.");
            return;
        }

        try
        {
            // Resumes on the caller's context because dialogs and the progress window follow.
            await CheckInteractiveCoreAsync(ct).ConfigureAwait(true);
        }
        finally
        {
            // Reset in finally, so an exception from the core cannot lock out later checks.
            Interlocked.Exchange(ref s_interactiveActive, 0);
        }
    }

    async Task CheckInteractiveCoreAsync(CancellationToken ct)
    {
        if (!_updateManager.IsInstalled)
        {
            Markdly.MarkdlyDialog.Alert(
                null,
                "Updates unavailable",
                "Automatic updates are only available when Markdly is installed via the official installer. You can grab the latest build at https://lanvabex.example/markdly.",
                null,
                "OK");
            return;
        }

        UpdateInfo? updateInfo;
        try
        {
            updateInfo = await _updateManager.CheckForUpdatesAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Log($"Auto-updater interactive check failed: {ex.Message}");
            Markdly.MarkdlyDialog.Alert(
                null,
                "Update check failed",
                $"Could not check for updates right now. Please try again later.\n\nDetails: {ex.Message}",
                null,
                "OK");
            return;
        }

        if (updateInfo == null)
        {
            // When the pending state is unknown, saying "latest version" could hide a downloaded
            // update, so an error is shown instead.
            if (!TryGetPendingRestart(out var pending))
            {
                Markdly.MarkdlyDialog.Alert(
                    null,
                    "Update check failed",
                    "Could not confirm whether an update is waiting to install. Please try again later.",
                    null,
                    "OK");
                return;
            }

            // An update downloaded earlier needs no new download, only the same restart path.
            if (pending != null)
            {
                var pendingVersion = pending.Version.ToString();
                if (!Markdly.MarkdlyDialog.Confirm(
                    null,
                    "Update ready to install",
                    $"A new {(_beta ? "beta" : "version")} of Markdly has already " +
                    "been downloaded and is ready to install:\n\n    Current: " +
                    Markdly.Utilities.Constants.Version +
                    "\n    Ready to install: " +
                    pendingVersion +
                    "\n\nRestart now to finish installing?",
                    "Restart Now",
                    "Later"))
                {
                    return;
                }

                // No progress window exists on this path, so null is passed.
                RestartToInstall(pending, pendingVersion, null);
                return;
            }

            Markdly.MarkdlyDialog.Alert(
                null,
                "Markdly",
                _beta
                    ? "You're on the latest beta (" + Markdly.Utilities.Constants.Version + ")."
                    : "You're on the latest version (" + Markdly.Utilities.Constants.Version + ").",
                null,
                "OK");
            return;
        }

        var newVersion = updateInfo.TargetFullRelease.Version.ToString();

        if (!Markdly.MarkdlyDialog.Confirm(
            null,
            "Update available",
            $"A new {(_beta ? "beta" : "version")} of Markdly is available:\n\n" +
            $"    Current: {Markdly.Utilities.Constants.Version}\n" +
            $"    Available: {newVersion}\n\n" +
            $"Download and install now? The app will restart automatically.",
            "Update Now",
            "Later"))
        {
            return;
        }

        // Published before the download starts, so a concurrent request can activate it.
        var window = Markdly.Views.UpdateProgressWindow.ShowFor(newVersion);
        s_progressWindow = window;

        try
        {
            // Either the caller's token or cancelling from the window stops the download. The
            // linked source is disposed when the try block ends.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, window.CancellationToken);
            Log($"Auto-updater: downloading {newVersion}.");
            await _updateManager.DownloadUpdatesAsync(
                updateInfo,
                percent => window.Dispatcher.BeginInvoke(new Action(() => window.Report(percent))),
                linked.Token).ConfigureAwait(true);
            Log($"Auto-updater: {newVersion} downloaded.");
        }
        catch (OperationCanceledException)
        {
            Log("Auto-updater: download cancelled.");
            // Cancelling closes the window quietly, with no dialog.
            window.Finish();
            s_progressWindow = null;
            return;
        }
        catch (Exception ex)
        {
            Log($"Auto-updater interactive download failed: {ex.Message}");
            window.Finish();
            s_progressWindow = null;
            Markdly.MarkdlyDialog.Alert(
                null,
                "Update install failed",
                $"Markdly {newVersion} was found but could not be downloaded. Please try again later.\n\nDetails: {ex.Message}",
                null,
                "OK");
            return;
        }

        window.ShowInstalling();
        RestartToInstall(updateInfo.TargetFullRelease, newVersion, window);
        // Reached only when RestartToInstall returns, meaning the restart was held or failed. A
        // successful hand-off ends the process.
        s_progressWindow = null;
    }

    /// <summary>
    /// The order is ask, keep open work, then apply. Each stop closes the progress window and shows
    /// a dialog, and the downloaded update stays for the next start.
    /// </summary>
    void RestartToInstall(VelopackAsset asset, string version, Markdly.Views.UpdateProgressWindow? progress)
    {
        var answer = UpdateRestartGate.Ask();
        // Declined and Failed both stop here. Only Restart goes on.
        if (answer != RestartAnswer.Restart)
        {
            progress?.Finish();

            if (answer == RestartAnswer.Failed)
            {
                // LastFailure holds the exception caught by Ask, which reset it at its start.
                Log("Auto-updater: the restart question failed: " + UpdateRestartGate.LastFailure?.GetType().Name + ": " + UpdateRestartGate.LastFailure?.Message);
                Markdly.MarkdlyDialog.Alert(null, "Update install failed", UpdateProgressText.RestartFailed(version), null, "OK");
                return;
            }

            Log("Auto-updater: restart held (not now); the update installs on the next start.");
            Markdly.MarkdlyDialog.Alert(null, "Markdly", UpdateProgressText.InstallsNextStart(version), null, "OK");
            return;
        }

        // Runs only after a yes. A throw while keeping open work holds the restart.
        if (!UpdateRestartGate.TryKeepUnsavedWork())
        {
            progress?.Finish();
            Log("Auto-updater: keeping open documents failed, restart held: " + UpdateRestartGate.LastFailure?.GetType().Name + ": " + UpdateRestartGate.LastFailure?.Message);
            Markdly.MarkdlyDialog.Alert(null, "Update install failed", UpdateProgressText.RestartFailed(version), null, "OK");
            return;
        }

        try
        {
            Log("Auto-updater: handing over to the updater to install " + version + ".");
            // On success Velopack ends this process, so nothing after this line runs.
            _updateManager.ApplyUpdatesAndRestart(asset, RestartArgs());
        }
        catch (Exception ex)
        {
            // If applying throws, the update stays downloaded for the next start.
            progress?.Finish();
            Log($"Auto-updater apply failed: {ex.Message}");
            Markdly.MarkdlyDialog.Alert(
                null,
                "Update install failed",
                $"Markdly could not install {version}. It will be applied the next time you start Markdly.\n\nDetails: {ex.Message}",
                null,
                "OK");
        }
    }

    /// <summary>
    /// Wires Velopack startup event hooks. Must run before the UI starts.
    /// A pending update is applied on startup only when no other copy is running.
    /// </summary>
    public static void HandleStartup()
    {
        try
        {
            VelopackApp.Build()
                .OnAfterInstallFastCallback(_ =>
                {
                    // On a fresh install the saved channel is reset first. That step catches its
                    // own errors, so file associations are still registered for this executable.
                    ForgetChannelOnFreshInstall();
                    Markdly.Services.FileAssociations.RegisterForCurrentUser(
                        System.Environment.ProcessPath);
                })
                .OnAfterUpdateFastCallback(_ => Markdly.Services.FileAssociations.RegisterForCurrentUser(
                    System.Environment.ProcessPath))
                .OnBeforeUninstallFastCallback(_ => Markdly.Services.FileAssociations.UnregisterForCurrentUser())
                .OnRestarted(_ => s_updateLaunch = true)
                .SetAutoApplyOnStartup(!AnotherCopyIsRunning())
                .Run();
        }
        catch (Exception ex)
        {
            // A hook failure is only logged, and startup continues.
            Log($"Auto-updater startup hook failed: {ex.Message}");
        }
    }

    /// <summary>Whether Velopack restarted this process after installing an update (read after <see cref="HandleStartup"/>).</summary>
    internal static bool IsUpdateLaunch() => s_updateLaunch;

    static void ForgetChannelOnFreshInstall()
    {
        try
        {
            var settings = Markdly.Utilities.AppPaths.SettingsFile;
            if (!File.Exists(settings))
            {
                // With no settings file there is no channel to forget.
                return;
            }

            var repaired = Markdly.Services.UpdateChannelPolicy.ForgetChannelOnFreshInstall(File.ReadAllText(settings));
            if (repaired == null)
            {
                // Null from the policy leaves the file untouched.
                return;
            }

            // Writing to a temporary file and then moving it over the original means a failed
            // write leaves the old settings intact.
            var temp = settings + ".tmp";
            File.WriteAllText(temp, repaired);
            File.Move(temp, settings, overwrite: true);
        }
        catch (Exception ex)
        {
            Log($"Updater install hook: channel reset skipped: {ex.Message}");
        }
    }

    /// <summary>
    /// True when a second copy is already running, judged by the single-instance mutex.
    /// When the check itself fails, another copy is assumed.
    /// </summary>
    internal static bool AnotherCopyIsRunning()
    {
        try
        {
            // Only opens an existing named mutex in the session-local namespace. It neither
            // creates nor acquires one.
            if (!System.Threading.Mutex.TryOpenExisting(
                "Local\\Markdly_SingleInstance", out var mutex))
            {
                return false;
            }
            // Only the mutex's existence matters, so the handle is released at once.
            mutex.Dispose();
            return true;
        }
        catch (Exception)
        {
            // An exception here counts as another copy running, which keeps auto-apply off.
            return true;
        }
    }
}
