using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using NorlaTo.Utilities;

namespace NorlaTo.Services;

/// <summary>
/// Velopack-backed update provider for PrintScreen.ly Windows.
///
/// Polls the appcast quietly in the background and offers updates
/// interactively when the user asks.
/// </summary>
public class VelopackUpdateProvider : IUpdateProvider
{
    private static readonly TimeSpan RecheckInterval = TimeSpan.FromHours(12);

    private readonly Velopack.UpdateManager _updateManager;
    private readonly string _feedUrl;
    private System.Threading.Timer? _periodicTimer;
    private static bool _checkedFreshUpdate;

    public VelopackUpdateProvider(string? feedUrl = null)
    {
        // A null or blank feed URL falls back to the default feed. Any other value is trimmed
        // before it is parsed as a Uri, and a malformed value throws in the constructor.
        _feedUrl = string.IsNullOrWhiteSpace(feedUrl)
            ? "https://updates.example/appcast/norlato-win/"
            : feedUrl.Trim();

        _updateManager = new Velopack.UpdateManager(
            new Velopack.Sources.SimpleWebSource(new Uri(_feedUrl)));
    }

    public void StartPeriodicChecks()
    {
        _periodicTimer?.Dispose();
        // The first tick comes after one full RecheckInterval (12 hours), not at start. Each tick
        // starts CheckAndApplyAsync and does not await it, so a slow check can overlap the next
        // tick. Starting again disposes any earlier timer first, so only one timer runs.
        _periodicTimer = new System.Threading.Timer(_ => _ = CheckAndApplyAsync(), null, RecheckInterval, RecheckInterval);
    }

    public void StopPeriodicChecks()
    {
        _periodicTimer?.Dispose();
        _periodicTimer = null;
    }

    public async Task<UpdateValidationResult> RunValidationAsync(UpdateValidationOptions options)
    {
        var result = new UpdateValidationResult
        {
            Action = UpdateValidation.GetActionName(options.Action),
            FeedUrl = _feedUrl,
            CurrentVersion = Constants.Version,
            ExpectedCurrentVersion = options.ExpectedCurrentVersion,
            AllowUninstalled = options.AllowUninstalled,
            StartedAtUtc = DateTimeOffset.UtcNow
        };

        try
        {
            result.IsInstalled = _updateManager.IsInstalled;

            if (!_updateManager.IsInstalled && !options.AllowUninstalled)
            {
                result.Status = "not_installed";
                result.ErrorMessage = "PrintScreen.ly is not running from an installed Velopack deployment.";
                return result;
            }

            if (options.Action == UpdateValidationAction.VerifyApply)
            {
                // An empty ExpectedCurrentVersion skips the version check, and only the
                // pending-restart test remains.
                if (!string.IsNullOrWhiteSpace(options.ExpectedCurrentVersion) &&
                    !string.Equals(Constants.Version, options.ExpectedCurrentVersion, StringComparison.Ordinal))
                {
                    result.Status = "version_mismatch";
                    result.ErrorMessage = $"Expected current version {options.ExpectedCurrentVersion}, got {Constants.Version}.";
                    return result;
                }

                // After a relaunch meant to verify an apply, a pending update means the apply did
                // not take effect, even if the version check above passed.
                if (_updateManager.UpdatePendingRestart is not null)
                {
                    result.Status = "pending_restart";
                    result.ErrorMessage = "An update is still pending restart after the apply verification launch.";
                    return result;
                }

                result.Status = "applied";
                result.ApplySucceeded = true;
                result.Succeeded = true;
                Analytics.Track("update_installed", new Dictionary<string, object?>
                {
                    ["version"] = Constants.Version,
                    ["mode"] = "verify_apply",
                });
                return result;
            }

            var updateInfo = await _updateManager.CheckForUpdatesAsync();

            if (updateInfo is null)
            {
                result.Status = "no_update";
                result.Succeeded = true;
                return result;
            }
            // The version is recorded before the Check action returns, so update_available results
            // always carry the version on offer.
            result.AvailableVersion = updateInfo.TargetFullRelease.Version.ToString();

            if (options.Action == UpdateValidationAction.Check)
            {
                result.Status = "update_available";
                result.Succeeded = true;
                return result;
            }

            result.DownloadAttempted = true;
            await _updateManager.DownloadUpdatesAsync(updateInfo);
            result.DownloadSucceeded = true;
            result.Status = "downloaded";
            result.Succeeded = true;

            // Any action other than Apply stops here once the download has finished.
            if (options.Action != UpdateValidationAction.Apply)
            {
                return result;
            }

            result.ApplyAttempted = true;
            result.Status = "apply_started";
            result.Succeeded = false;
            // The result file is written before ApplyUpdatesAndRestart because the restart may end
            // this process before the finally block runs; the status is apply_started with
            // Succeeded false, so a file that is never overwritten records an apply that did not
            // report back.
            await WriteValidationResultAsync(options.ResultPath, result);

            // The relaunch arguments come from BuildApplyVerificationArgs, so the restarted app
            // can run the VerifyApply branch and confirm the new version against the expected one.
            _updateManager.ApplyUpdatesAndRestart(
                updateInfo,
                UpdateValidation.BuildApplyVerificationArgs(options, result.AvailableVersion));
            return result;
        }
        catch (Exception exception)
        {
            result.Status = "failed";
            result.ErrorType = exception.GetType().Name;
            result.ErrorMessage = exception.Message;
            return result;
        }
        finally
        {
            // The finally block writes the result on every return path, including not_installed,
            // version_mismatch and failed, so a scripted run always gets a result file unless the
            // process exits first.
            result.FinishedAtUtc = DateTimeOffset.UtcNow;
            await WriteValidationResultAsync(options.ResultPath, result);
        }
    }

    public async Task CheckAndApplyAsync()
    {
        try
        {
            if (!_updateManager.IsInstalled)
            {
                return;
            }

            // Detect a freshly-applied update on the FIRST periodic check after
            // a restart — runs in the background, no dialog. Otherwise the dialog
            // only appears for users who manually clicked Check for Updates.
            DetectFreshlyAppliedUpdate();

            var updateInfo = await _updateManager.CheckForUpdatesAsync();
            if (updateInfo is null)
            {
                return;
            }

            // The background path only downloads. It never applies or restarts, so open windows
            // are left alone.
            await _updateManager.DownloadUpdatesAsync(updateInfo);
        }
        catch (Exception)
        {
            // Silent for periodic checks — never surface to the user.
        }
    }

    /// <summary>
    /// Compare the current assembly version to the one we last saw at launch.
    /// When they differ, an update was applied — track analytics from the next
    /// app launch (which means the tracker has time to initialize first).
    /// </summary>
    private static void DetectFreshlyAppliedUpdate()
    {
        // The flag is static, so detection runs at most once per process, even across several
        // provider instances, and the marker is read only on the first check after launch.
        if (_checkedFreshUpdate) return;
        _checkedFreshUpdate = true;

        try
        {
            var markerDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorlaTo");
            Directory.CreateDirectory(markerDir);
            var markerPath = Path.Combine(markerDir, "last-installed-version.txt");

            string? previous = null;
            if (File.Exists(markerPath))
            {
                // Don't let a stray read error (file momentarily locked by
                // Defender, transient IO) silently destroy the marker — we'd
                // lose the previous version number forever and never track
                // update_installed. Swallow the error and treat as missing
                // marker, but DON'T overwrite the existing file.
                try { previous = File.ReadAllText(markerPath).Trim(); }
                catch { /* leave marker on disk; better luck next normal launch */ }
            }

            var current = Constants.Version;
            // A missing or empty marker, as on a first install, tracks nothing. It only seeds the
            // marker with the current version.
            if (!string.IsNullOrEmpty(previous) &&
                !string.Equals(previous, current, StringComparison.Ordinal))
            {
                Analytics.Track("update_installed", new Dictionary<string, object?>
                {
                    ["version"] = current,
                    ["previous_version"] = previous,
                    ["mode"] = "background_apply",
                });
            }
            // The marker is rewritten only when it is missing, empty or different. A failed read
            // leaves previous null, so the marker is rewritten here too.
            if (string.IsNullOrEmpty(previous) || !string.Equals(previous, current, StringComparison.Ordinal))
            {
                File.WriteAllText(markerPath, current);
            }
        }
        catch (Exception)
        {
            // Best-effort. Breadcrumb is informational.
        }
    }

    public async Task CheckInteractiveAsync()
    {
        try
        {
            if (!_updateManager.IsInstalled)
            {
                ShowOwnedMessage(
                    "Automatic updates are only available when PrintScreen.ly is installed via the official installer. You can grab the latest build at https://updates.example/norlato.",
                    "Updates unavailable",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Refuse the update while the markup editor, Settings or a capture
            // overlay is open. Velopack restarts the app to apply the update;
            // doing that on top of open windows would close them without saving.
            var blockingWindows = FindOpenBlockingWindows();
            if (blockingWindows.Count > 0)
            {
                var description = string.Join(", ", blockingWindows);
                ShowOwnedMessage(
                    $"Please close {description} before checking for updates.\n\nUpdating restarts PrintScreen.ly, which would close any in-progress work without saving.",
                    "Close windows to update",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var updateInfo = await _updateManager.CheckForUpdatesAsync();

            if (updateInfo is null)
            {
                ShowOwnedMessage(
                    $"You're on the latest version ({Constants.Version}).",
                    "PrintScreen.ly",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var newVersion = updateInfo.TargetFullRelease.Version.ToString();
            var result = ShowOwnedMessage(
                "A new version of PrintScreen.ly is available:\n\n" +
                $"    Current: {Constants.Version}\n" +
                $"    Available: {newVersion}\n\n" +
                "Download and install now? The app will restart automatically.",
                "Update available",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.OK)
            {
                return;
            }

            // Download and apply run only after the user confirms with OK. Closing the dialog
            // gives Cancel or None and aborts the update.
            await _updateManager.DownloadUpdatesAsync(updateInfo);
            _updateManager.ApplyUpdatesAndRestart(updateInfo);
        }
        catch (Exception exception)
        {
            // Common cause: a previous update's download was interrupted leaving a
            // .partial file that the new update's SHA check rejects with
            // "Size doesn't match expected value". Detect that and offer to clear
            // the partial so the next click starts fresh.
            if (exception is HttpRequestException &&
                TryClearCorruptedPartial(exception.Message, out var clearedPath))
            {
                ShowOwnedMessage(
                    $"Cleared a corrupted partial download. Please click Check for Updates again to start fresh.\n\n(Removed: {clearedPath})",
                    "Update download recovered",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            ShowOwnedMessage(
                "Could not check for updates right now. Please try again later.\n\nDetails: " + exception.Message,
                "Update check failed",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private static MessageBoxResult ShowOwnedMessage(
        string text, string caption, MessageBoxButton buttons, MessageBoxImage icon)
    {
        // Parent to the first visible persistent app window when one is
        // available, so the dialog centers relative to that panel instead of the
        // screen. Walk Application.Current.Windows skipping transient capture
        // overlays — those are full-screen, so parenting to them lands the
        // dialog in the wrong place. When no suitable persistent window exists
        // (plain tray launch, no Settings/editor open), fall through to the
        // classic parent-less call.
        Window? owner = null;
        var app = System.Windows.Application.Current;
        if (app is not null)
        {
            foreach (Window w in app.Windows)
            {
                // Hidden windows are skipped so the dialog is never owned by a window the user
                // cannot see. The first visible window that is not a transient type wins, in
                // Application.Windows order.
                if (!w.IsVisible) continue;
                if (TransientOwnerTypeNames.Contains(w.GetType().Name)) continue;
                owner = w;
                break;
            }
        }

        if (owner is not null)
        {
            return System.Windows.MessageBox.Show(owner, text, caption, buttons, icon);
        }

        // With no owner, DefaultDesktopOnly shows the box on the default desktop, so a tray-only
        // app still gets a visible prompt.
        return System.Windows.MessageBox.Show(text, caption, buttons, icon,
            MessageBoxResult.OK, System.Windows.MessageBoxOptions.DefaultDesktopOnly);
    }

    private static List<string> FindOpenBlockingWindows()
    {
        var blocking = new List<string>();
        if (System.Windows.Application.Current is null) return blocking;

        foreach (Window window in System.Windows.Application.Current.Windows)
        {
            // Type-name discrimination keeps this free of references to the
            // window types' namespaces.
            switch (window.GetType().Name)
            {
                case "MarkupEditorWindow":
                    // Contains checks keep each label to one entry even when several windows of a
                    // type are open.
                    if (!blocking.Contains("the markup editor")) blocking.Add("the markup editor");
                    break;
                case "SettingsWindow":
                    if (!blocking.Contains("Settings")) blocking.Add("Settings");
                    break;
                case "RegionOverlay":
                case "ScrollCaptureOverlay":
                case "ModePickerOverlay":
                case "CountdownOverlay":
                    // Capture overlays are all transient capture chrome. Count them as ONE
                    // blocker (multi-monitor capture pops an overlay per display, but
                    // listing N redundant entries reads as broken to the user).
                    if (!blocking.Contains("the capture overlay")) blocking.Add("the capture overlay");
                    break;
            }
        }

        return blocking;
    }

    /// <summary>
    /// If the failed update was rejected because of a corrupted .partial file from
    /// an earlier interrupted download, delete it so the next attempt starts clean.
    /// </summary>
    private static bool TryClearCorruptedPartial(string message, out string clearedPath)
    {
        clearedPath = string.Empty;
        if (string.IsNullOrEmpty(message)) return false;
        // The text check is case-insensitive. A message without this phrase is never treated as a
        // corrupted partial.
        if (!message.Contains("Size doesn't match", StringComparison.OrdinalIgnoreCase)) return false;

        // Message format (Velopack): "Error ... downloading ...full.nupkg (C:\...\X.partial). Size doesn't match ..."
        var match = System.Text.RegularExpressions.Regex.Match(message, @"\(([^)]+\.partial)\)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!match.Success) return false;

        var candidate = match.Groups[1].Value.Trim();
        // A path that no longer exists returns false, so the user sees the generic failure message
        // instead of a false recovery.
        if (!File.Exists(candidate)) return false;

        try
        {
            File.Delete(candidate);
            clearedPath = candidate;
            return true;
        }
        catch (Exception)
        {
            // A failed delete (locked file, no access) reports no recovery, and the caller shows
            // the generic error.
            return false;
        }
    }

    public static void HandleStartup()
    {
        try
        {
            // Velopack's startup hooks must run before the rest of the app starts, so this call
            // belongs at the very start of startup.
            Velopack.VelopackApp.Build().Run();
        }
        catch (Exception)
        {
            // Silent: user gets a tray app, doesn't need a startup modal.
        }
    }

    private static async Task WriteValidationResultAsync(string path, UpdateValidationResult result)
    {
        try
        {
            var directory = Path.GetDirectoryName(path);
            // A bare file name has no directory part, so the file goes to the working directory
            // and no directory is created.
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }
            var payload = System.Text.Json.JsonSerializer.Serialize(result, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true
            });
            await File.WriteAllTextAsync(path, payload);
        }
        catch (Exception)
        {
        }
    }

    // Class names of PrintScreen.ly's own transient chrome windows. Used to pick an
    // owner for the Velopack prompts: prefer a persistent app window (Settings,
    // markup editor) so the dialog centers on that panel instead of the screen.
    // Capture chrome is transient and would position the dialog at the wrong place
    // (overlays are full-screen, so MessageBox(owner=overlay) lands in the middle
    // of the screen, not centered on any particular window).
    private static readonly HashSet<string> TransientOwnerTypeNames = new(StringComparer.Ordinal)
    {
        "ClipboardCopyHUD",
        "CapturePreview",
        "RegionOverlay",
        "ScrollCaptureOverlay",
        "ModePickerOverlay",
        "CountdownOverlay",
        "FileNamePromptDialog",
    };
}
