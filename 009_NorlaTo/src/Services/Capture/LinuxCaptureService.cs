using System.Diagnostics;
using NorlaTo.Models;
using NorlaTo.Utilities;

namespace NorlaTo.Services.Capture;

/// <summary>
/// Linux capture is an ordered stack of mechanisms. On a Wayland session the screenshot XDG desktop portal sits at
/// the top, with an adapter over whatever screenshot tool is installed underneath it. A desktop whose portal is absent
/// or declines still has to land somewhere, so the chain falls through to the screenshot tools.
/// </summary>
public sealed class LinuxCaptureService : ICaptureService
{
    private readonly bool _isWayland;

    /// <summary>The desktop this build is running under, read once from the environment.</summary>
    private readonly WaylandDesktop _desktop;

    /// <summary>
    /// The backend this run will capture with. It is fixed at construction so that every capability flag reads the
    /// same answer.
    /// </summary>
    private readonly string _backend;

    /// <summary>
    /// Whether the screenshot portal is on offer to this session, as learnt by the construction-time probe.
    /// <c>null</c> until the probe answers, then false when the portal is absent.
    /// </summary>
    private bool? _portalOffered;

    /// <summary>Whether captures include the mouse pointer.</summary>
    public bool IncludePointer { get; set; } = true;

    /// <summary>
    /// Completes once the screenshot-portal probe has settled. It is already complete on X11, where nothing is probed.
    /// </summary>
    public Task PortalProbe { get; } = Task.CompletedTask;

    public LinuxCaptureService()
    {
        // Lowercasing lets "Wayland" or "WAYLAND" match. A set WAYLAND_DISPLAY marks Wayland even
        // when XDG_SESSION_TYPE says otherwise.
        string? sessionEnv = Environment.GetEnvironmentVariable("XDG_SESSION_TYPE")?.ToLowerInvariant();
        string? waylandDisplay = Environment.GetEnvironmentVariable("WAYLAND_DISPLAY");
        _isWayland = sessionEnv == "wayland" || !string.IsNullOrEmpty(waylandDisplay);

        _desktop = CaptureDesktop.Current;
        // The backend is chosen once, so every capability flag below reads the same value for the
        // life of the service.
        _backend = CaptureDesktop.SelectBackend(_isWayland, _desktop, OnPath);

        // One line states which mechanism this run will capture with.
        Log.Info($"Capture backend: {_backend} (wayland={_isWayland}, desktop={_desktop})", "app");

        if (_isWayland)
        {
            // The probe runs off the constructor's thread, so the constructor never waits on
            // D-Bus. Until it answers, _portalOffered stays null, which keeps UsesPortal true on
            // Wayland and sends an early capture to the portal first.
            PortalProbe = Task.Run(async () =>
            {
                uint? version = await PortalScreenshot.ProbeAsync(default).ConfigureAwait(false);
                // A null version means the portal is absent. After this write, UsesPortal turns
                // false on a session without the portal, and BackendName reports "portal" only
                // once this is true.
                _portalOffered = version.HasValue;
                Log.Info("Screenshot portal: " + (version is { } v ? "version " + v : "not offered") + ".", "capture");
            });
        }
    }

    public bool IsWayland => _isWayland;

    /// <summary>
    /// Whether captures on this session go through the screenshot portal. This holds on a Wayland session unless the
    /// portal probe has reported the portal absent.
    /// </summary>
    public bool UsesPortal => _isWayland && _portalOffered != false;

    /// <summary>
    /// Whether any mechanism on this session can produce a screenshot at all: an installed screenshot tool, or the
    /// portal.
    /// </summary>
    public bool IsAvailable => _backend != "none" || UsesPortal;

    /// <summary>
    /// The mechanism captures will use. This is <c>portal</c> once the probe has found the portal on a Wayland
    /// session, and otherwise the selected tool.
    /// </summary>
    public string BackendName => _isWayland && _portalOffered == true
        ? "portal"
        : _backend;

    // Selecting a window by id needs a tool that accepts one (maim -i, import -window).
    public bool SupportsWindowById => _backend is "maim" or "imagemagick";

    /// <summary>Whether the region flow opens with the app's own overlay.</summary>
    public bool NeedsRegionOverlay => RegionOverlayApplies(_isWayland, _backend, UsesPortal);

    /// <summary>
    /// The overlay gate as a rule, kept separate from the state it reads. It applies whenever a screenshot tool is
    /// installed, or when a Wayland session uses the portal.
    /// </summary>
    internal static bool RegionOverlayApplies(bool isWayland, string backend, bool usesPortal = false)
    {
        // An installed tool decides this on its own. Without one, only a Wayland session using the
        // portal turns the overlay on.
        return backend != "none" || (isWayland && usesPortal);
    }

    /// <summary>
    /// Whether the pointer setting can take effect. The backend must have a pointer option, and the portal must not be
    /// in use, because the portal decides about the cursor itself.
    /// </summary>
    public bool HonoursPointerSetting => !UsesPortal && PointerOptionExists(_backend);

    /// <summary>Whether <paramref name="backend"/> has a pointer argument at all. Pure, so tests pin it.</summary>
    internal static bool PointerOptionExists(string backend) =>
        backend is "maim" or "gnome-screenshot" or "spectacle" or "grim";

    /// <summary>
    /// The pointer decision is read from IncludePointer at call time, so a change applies to the
    /// next capture.
    /// </summary>
    public Task<CaptureResult> CaptureAsync(CaptureMode mode, CancellationToken ct = default) =>
        CaptureCoreAsync(mode, hidePointer: !IncludePointer, ct);

    public Task<CaptureResult> CaptureWithoutPointerAsync(CaptureMode mode, CancellationToken ct = default) =>
        CaptureCoreAsync(mode, hidePointer: true, ct);

    /// <summary>
    /// Capture with an explicit pointer decision. It never mutates service state, so concurrent callers stay
    /// independent.
    /// </summary>
    private async Task<CaptureResult> CaptureCoreAsync(CaptureMode mode, bool hidePointer, CancellationToken ct)
    {
        // On Wayland this is true before the probe settles, even with no tool installed, because
        // UsesPortal is still true then.
        if (!IsAvailable)
        {
            return CaptureResult.Failed(CaptureDesktop.NoToolMessage(_isWayland, _desktop));
        }

        // Scrolling capture has its own pipeline.
        if (mode == CaptureMode.Scroll)
        {
            // Scroll is turned away before any temporary path is made, so nothing is left to clean
            // up.
            return CaptureResult.Failed("Scrolling capture runs through the scroll-capture pipeline.");
        }

        // The portal writes to this path. The tool fallback on Wayland gets a fresh path from
        // RunBackendAsync, because the lambda passes none.
        string tmp = Path.Combine(Path.GetTempPath(), $"norlato-{Guid.NewGuid():N}.png");

        if (_isWayland)
        {
            return await CaptureWaylandAsync(mode, _backend, UsesPortal,
                (interactive, path, token) => PortalScreenshot.TakeAsync(interactive, path, token),
                // When the portal does not deliver, the installed tool takes the capture in the same mode.
                (captureMode, token) => RunBackendAsync(captureMode, hidePointer, token),
                tmp, _desktop, ct).ConfigureAwait(false);
        }

        return await RunBackendAsync(mode, hidePointer, ct, tmp).ConfigureAwait(false);
    }

    /// <summary>
    /// The Wayland leg of the capture chain, written as a pure decision over injected effects so that tests can
    /// drive it.
    ///
    /// - When the session offers the portal, it is asked first. The request is interactive for every mode except
    ///   full screen.
    /// - A picture from the portal is the result, and a cancel from its dialog is the user's cancel.
    /// - A portal that declined, or was not offered, falls through to the installed screenshot tool.
    /// - With no tool installed, the failure names a refusal if the portal declined, and otherwise the missing tool.
    /// </summary>
    internal static async Task<CaptureResult> CaptureWaylandAsync(
        CaptureMode mode,
        string backend,
        bool usesPortal,
        Func<bool, string, CancellationToken, Task<PortalShotResult>> portal,
        Func<CaptureMode, CancellationToken, Task<CaptureResult>> helper,
        string tmp,
        WaylandDesktop desktop,
        CancellationToken ct)
    {
        var refused = false;
        if (usesPortal)
        {
            // Only full screen is non-interactive. Window and region go through the portal's own
            // dialog.
            var shot = await portal(mode != CaptureMode.Fullscreen, tmp, ct).ConfigureAwait(false);
            Log.Info($"Screenshot portal ({mode}): {shot.Outcome}" +
                     $"{(shot.Detail is null ? "" : " (" + shot.Detail + ")")}.", "capture");

            // Any outcome other than these three leaves refused false and falls through exactly
            // like an absent portal. A later no-tool failure then names the missing tool, not a
            // refusal.
            switch (shot.Outcome)
            {
                case PortalShotOutcome.Ok:
                    return CaptureResult.Ok(tmp);
                case PortalShotOutcome.Cancelled:
                    return CaptureResult.UserCancelled();
                case PortalShotOutcome.Refused:
                    refused = true;
                    break;
            }
        }

        // A declined or absent portal falls through to the installed tool.
        if (backend != "none")
        {
            return await helper(mode, ct).ConfigureAwait(false);
        }

        // The refusal text appears only when the portal actually answered Refused. An absent
        // portal with no tool gives the no-tool message.
        return CaptureResult.Failed(refused ? DesktopRefusedMessage : CaptureDesktop.NoToolMessage(true, desktop));
    }

    /// <summary>
    /// Run the installed screenshot tool for this mode. <paramref name="tmpPath"/> is the destination; a caller that
    /// leaves it null gets a fresh temporary path.
    /// </summary>
    private async Task<CaptureResult> RunBackendAsync(
        CaptureMode mode,
        bool hidePointer,
        CancellationToken ct,
        string? tmpPath = null)
    {
        if (_backend == "none")
        {
            return CaptureResult.Failed(CaptureDesktop.NoToolMessage(_isWayland, _desktop));
        }

        // A null tmpPath comes from the Wayland fallback, which supplies no destination.
        string tmp = tmpPath ?? Path.Combine(Path.GetTempPath(), $"norlato-{Guid.NewGuid():N}.png");
        try
        {
            // Exe is null only for a backend that BuildCommand does not know.
            var (exe, args, isSelection) = BuildCommand(_backend, mode, tmp, hidePointer);
            if (exe is null)
            {
                return CaptureResult.Failed($"{_backend} cannot perform {mode} capture.");
            }

            ToolRun run = await RunAsync(exe, args, ct).ConfigureAwait(false);
            // Success is judged by a non-empty output file, not by the exit code. A run that exits
            // 0 but writes nothing still fails, and an empty file is deleted.
            if (!File.Exists(tmp) || new FileInfo(tmp).Length == 0)
            {
                TryDelete(tmp);
                // Only selection runs can end as a user cancel. A fullscreen or window run with no
                // image is always a failure.
                if (!isSelection)
                {
                    return CaptureResult.Failed(Describe(run));
                }
                // For a selection run, empty stderr counts as a cancel, so a tool that quits
                // silently after Escape is not reported as an error.
                return LooksCancelled(run)
                    ? CaptureResult.UserCancelled()
                    : CaptureResult.Failed(Describe(run));
            }
            return CaptureResult.Ok(tmp);
        }
        catch (OperationCanceledException)
        {
            // A cancel can leave a partial file, so it is removed before reporting the cancel.
            TryDelete(tmp);
            return CaptureResult.UserCancelled();
        }
        catch (Exception ex)
        {
            TryDelete(tmp);
            Log.Warn("Capture failed: " + ex.Message, "app");
            return CaptureResult.Failed(ex.Message);
        }
    }

    public Task<CaptureResult> CaptureWindowByIdAsync(string windowId, CancellationToken ct = default) =>
        CaptureWindowByIdAsync(windowId, windowId, ct);

    public async Task<CaptureResult> CaptureWindowByIdAsync(
        string captureId, string activateId, CancellationToken ct = default)
    {
        if (!IsAvailable)
        {
            return CaptureResult.Failed(CaptureDesktop.NoToolMessage(_isWayland, _desktop));
        }

        // Neither gnome-screenshot nor spectacle captures a window by id, so activate the window, then capture the
        // foreground window.
        if (_backend is "gnome-screenshot" or "spectacle")
        {
            // activateId and captureId may differ. The single-id overload passes the same value
            // for both.
            if (!await WindowEnumerator.ActivateAsync(activateId, ct).ConfigureAwait(false))
            {
                return CaptureResult.Failed("Couldn't bring that window to the front to capture it.");
            }
            // This gives the activation time to take effect before the foreground window is
            // captured. Cancellation here throws OperationCanceledException out of this method.
            await Task.Delay(200, ct).ConfigureAwait(false);
            // This goes through the whole chain and honours IncludePointer. On Wayland with the
            // portal in use, it becomes an interactive portal request.
            return await CaptureAsync(CaptureMode.Window, ct).ConfigureAwait(false);
        }

        string tmp = Path.Combine(Path.GetTempPath(), $"norlato-{Guid.NewGuid():N}.png");
        var (exe, args) = _backend switch
        {
            // maim reads the id as a decimal number (a 0x id reads as 0).
            "maim" => ((string?)"maim", $"-i {Convert.ToUInt64(captureId, 16)} {Quote(tmp)}"),
            "imagemagick" => ((string?)"import", $"-window {captureId} {Quote(tmp)}"),
            _ => ((string?)null, ""),
        };
        if (exe is null)
        {
            return CaptureResult.Failed(_backend + " cannot capture a specific window.");
        }
        try
        {
            ToolRun run = await RunAsync(exe, args, ct).ConfigureAwait(false);
            if (!File.Exists(tmp) || new FileInfo(tmp).Length == 0)
            {
                TryDelete(tmp);
                return CaptureResult.Failed(Describe(run));
            }
            return CaptureResult.Ok(tmp);
        }
        catch (OperationCanceledException)
        {
            TryDelete(tmp);
            return CaptureResult.UserCancelled();
        }
        catch (Exception ex)
        {
            TryDelete(tmp);
            Log.Warn("Window capture failed: " + ex.Message, "app");
            return CaptureResult.Failed(ex.Message);
        }
    }

    /// <summary>
    /// The capture argument list for each backend. It is kept as a pure function of the inputs so that it can be
    /// checked without running the backend.
    /// </summary>
    /// <remarks>
    /// Where the backend has a pointer option (grim <c>-c</c>, maim <c>-u</c>, gnome-screenshot <c>-p</c>, spectacle
    /// <c>-p</c>), <paramref name="hidePointer"/> decides it.
    /// </remarks>
    internal static (string? Exe, string Args, bool IsSelection) BuildCommand(
        string backend, CaptureMode mode, string outPath, bool hidePointer = false) =>
        backend switch
        {
            "grim" => (mode == CaptureMode.Fullscreen
                ? ((string?)"grim", (hidePointer ? "" : "-c ") + Quote(outPath), false)
                : ("sh", $"-c \"grim {(hidePointer ? "" : "-c ")}-g \\\"$(slurp)\\\" {ShellQuote(outPath)}\"", true)),
            "maim" => mode switch
            {
                CaptureMode.Fullscreen => ("maim", (hidePointer ? "-u " : "") + Quote(outPath), false),
                CaptureMode.Window when X11WindowQuery.TryGetActiveWindow() is { } window =>
                    ("maim",
                        $"{(hidePointer ? "-u " : "")}-i {window.ToString(System.Globalization.CultureInfo.InvariantCulture)} {Quote(outPath)}", false),
                CaptureMode.Window =>
                    ("sh", $"-c \"maim {(hidePointer ? "-u " : "")}-i $(xdotool getactivewindow) {ShellQuote(outPath)}\"", false),
                _ => ("maim", (hidePointer ? "-u " : "") + "-s " + Quote(outPath), true),
            },
            "imagemagick" => mode == CaptureMode.Fullscreen
                ? ("import", "-window root " + Quote(outPath), false)
                : ("import", Quote(outPath), true),
            "gnome-screenshot" => (hidePointer ? "" : "-p ") switch
            {
                var p when mode == CaptureMode.Region => ("gnome-screenshot", "-a -f " + Quote(outPath), true),
                var p when mode == CaptureMode.Window => ("gnome-screenshot", p + "-w -f " + Quote(outPath), false),
                var p => ("gnome-screenshot", p + "-f " + Quote(outPath), false),
            },
            "spectacle" => mode switch
            {
                CaptureMode.Window => ("spectacle", "-b -n " + (hidePointer ? "" : "-p ") + "-a -o " + Quote(outPath), false),
                CaptureMode.Fullscreen => ("spectacle", "-b -n " + (hidePointer ? "" : "-p ") + "-f -o " + Quote(outPath), false),
                _ => ("spectacle", "-b -n -r -o " + Quote(outPath), true),
            },
            _ => ((string?)null, "", false),
        };

    /// <summary>Strings in stderr that show the user backed out of a region or window pick.</summary>
    private static readonly string[] CancelMarkers =
    {
        "cancel", "aborted", "no region selected", "selection was empty",
    };

    /// <summary>
    /// Classify a failed region-pick run. Empty stderr counts as a cancel, and so does stderr that carries a known
    /// cancel marker. Anything else is not a cancel.
    /// </summary>
    internal static bool LooksCancelled(ToolRun run)
    {
        var text = run.StandardError;
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }
        foreach (var marker in CancelMarkers)
        {
            // The match ignores case, so "Cancelled" and "CANCEL" both count.
            if (text.Contains(marker, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Human text for a failed backend run, built around the tool's own first stderr line. On Wayland that line
    /// follows the refusal message.
    /// </summary>
    internal string Describe(ToolRun run)
    {
        var first = FirstLine(run.StandardError);
        if (_isWayland)
        {
            const string refused = DesktopRefusedMessage;
            // The blank line sets the tool's own line apart from the refusal text.
            return string.IsNullOrEmpty(first) ? refused : refused + "\n\n" + first;
        }
        // With no stderr, the exit code is the only clue left to show.
        return string.IsNullOrEmpty(first)
            ? $"{_backend} produced no image (exit {run.ExitCode})."
            : _backend + " couldn't take that screenshot: " + first;
    }

    /// <summary>
    /// What the user is told when the desktop declined the screen capture. It names the action (approve the request),
    /// the cause (the desktop's screen-sharing permission) and the remedy (try again).
    /// </summary>
    internal const string DesktopRefusedMessage =
        "Your desktop didn't allow the screen capture. Approve the request when it appears, or check your desktop's " +
        "screen-sharing permissions and try again.";

    private static string FirstLine(string stderr)
    {
        if (string.IsNullOrWhiteSpace(stderr))
        {
            return string.Empty;
        }
        // Only the first non-empty line is kept, trimmed and capped at 240 characters. A
        // 300-character line keeps characters 0 to 239.
        var line = stderr.Trim().Split('\n', StringSplitOptions.RemoveEmptyEntries)[0].Trim();
        return line.Length <= 240 ? line : line[..240];
    }

    private static async Task<ToolRun> RunAsync(string exe, string args, CancellationToken ct)
    {
        // Redirecting the streams requires UseShellExecute to be false.
        var startInfo = new ProcessStartInfo
        {
            FileName = exe,
            Arguments = args,
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
        };
        using var proc = new Process { StartInfo = startInfo };
        proc.Start();
        // A cancelled capture ends the tool and anything it started, so no overlay stays open.
        using var killOnCancel = ct.Register(() => { try { proc.Kill(entireProcessTree: true); } catch { /* already exited */ } });
        // Both pipes are read before waiting for exit. A child that fills a redirected pipe nobody
        // drains would block and never exit.
        var stderrTask = proc.StandardError.ReadToEndAsync(ct);
        var stdoutTask = proc.StandardOutput.ReadToEndAsync(ct);
        await proc.WaitForExitAsync(ct).ConfigureAwait(false);
        // Stdout is only drained. Just the exit code and stderr are kept.
        await stdoutTask.ConfigureAwait(false);
        return new ToolRun(proc.ExitCode, await stderrTask.ConfigureAwait(false));
    }

    /// <summary>
    /// The outcome of a capture-helper process: its exit code and its standard error. It is a value that compares
    /// field by field.
    /// </summary>
    internal readonly record struct ToolRun(int ExitCode, string StandardError);

    private static bool OnPath(string tool)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "which",
                Arguments = tool,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var p = Process.Start(psi);
            if (p is null) return false;
            // If `which` is still running after 2000 ms, reading ExitCode throws because the
            // process has not exited. The catch turns that into false.
            p.WaitForExit(2000);
            return p.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// This doubles as a plain argument quote: a"b becomes "a\"b", so a path with spaces stays one
    /// argument.
    /// </summary>
    private static string Quote(string s) => "\"" + s.Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// The path sits inside an sh -c string, so it needs shell quoting: it's becomes 'it'\''s',
    /// which the shell rejoins into one word.
    /// </summary>
    private static string ShellQuote(string s) => "'" + s.Replace("'", "'\\''") + "'";

    private static void TryDelete(string p)
    {
        // Deletion is best effort. A file that can't be removed never turns a result into an
        // exception.
        try { if (File.Exists(p)) File.Delete(p); } catch { /* best effort */ }
    }
}
