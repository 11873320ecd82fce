using System.Diagnostics;
using System.Text.RegularExpressions;
using NorlaTo.Utilities;

namespace NorlaTo.Services.Capture;

/// <summary>An explicit screen region — the coordinates a region capture records over and crops to.</summary>
public readonly record struct ScreenRegion(int X, int Y, int Width, int Height);

/// <summary>
/// Small interactive region pick via a CLI selector (@see-2026-07-26-region-capture-design): <c>slurp</c> on
/// Wayland, <c>slop</c> elsewhere. It draws its own full-screen dimmed overlay with a crosshair and returns the
/// dragged region as a global-desktop rectangle — what <c>wf-recorder --geometry</c> (and the frame crop) want.
/// No live GTK overlay, no bespoke UI: one process spawn while the user drags.
/// </summary>
public static class RegionSelector
{
    /// <summary>Whether the right selector binary for <paramref name="wayland"/> is on PATH.</summary>
    public static bool IsAvailable(bool wayland) => OnPath(wayland ? "slurp" : "slop");

    /// <summary>
    /// Presents the overlay and waits for the user to drag a region. <see cref="Pick.Cancelled"/> when Escape is
    /// pressed (a clean exit code 1 with no output); <see cref="Pick.Failed"/> when the selector isn't installed
    /// or its output can't be read.
    /// </summary>
    public static async Task<Pick> SelectAsync(bool wayland, CancellationToken ct = default)
    {
        var tool = wayland ? "slurp" : "slop";
        try
        {
            if (wayland)
            {
                // slurp: "X,Y WxH"; exit 1 (no output) = cancelled.
                var (code, stdout, stderr) = await RunAsync("slurp", "", ct).ConfigureAwait(false);
                // Any nonzero exit is treated as a possible cancel, and only text on stderr makes
                // it a failure.
                if (code != 0) return CancelOrError(stderr, tool);
                // X and Y may be negative for screens left of or above the origin, while width and
                // height never carry a sign: "-1920,0 800x600" gives (-1920, 0, 800, 600).
                var m = Regex.Match(stdout.Trim(), @"^(-?\d+),(-?\d+)\s+(\d+)x(\d+)$");
                if (!m.Success) return Pick.Failed($"Couldn't read the selected region from {tool}.");
                return Pick.Ok(new ScreenRegion(GroupInt(m, 1), GroupInt(m, 2), GroupInt(m, 3), GroupInt(m, 4)));
            }
            else
            {
                // slop: format vars are X/Y/W/H; exit 1 = cancelled.
                var (code, stdout, stderr) = await RunAsync("slop", "-f \"%x %y %w %h\"", ct).ConfigureAwait(false);
                if (code != 0) return CancelOrError(stderr, tool);
                // Dropping empty entries means repeated spaces can't shift the four fields, so "10
                // 20 300 200" gives (10, 20, 300, 200).
                var parts = stdout.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 4) return Pick.Failed($"Couldn't read the selected region from {tool}.");
                return Pick.Ok(new ScreenRegion(int.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture),
                    int.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture),
                    int.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture),
                    int.Parse(parts[3], System.Globalization.CultureInfo.InvariantCulture)));
            }
        }
        catch (OperationCanceledException) { return Pick.Cancelled(); }
        catch (Exception ex)
        {
            // This also covers a selector that can't be started at all.
            Log.Warn($"Region selection failed: {ex.Message}", "app");
            return Pick.Failed($"The region selector ({tool}) failed: {ex.Message}");
        }
    }

    /// <summary>Empty stderr = a clean Escape (cancel); stderr content = a real failure worth surfacing.</summary>
    private static Pick CancelOrError(string stderr, string tool)
    {
        var trimmed = stderr.Trim();
        // Whitespace-only stderr also counts as a clean cancel.
        if (string.IsNullOrEmpty(trimmed)) return Pick.Cancelled();
        Log.Warn($"{tool} failed: {trimmed}", "app");
        return Pick.Failed($"The region selector ({tool}) reported: {trimmed}");
    }

    /// <summary>Runs a selector capturing both streams, bounded by <paramref name="ct"/> (the prompt is user paced).</summary>
    private static async Task<(int Code, string Stdout, string Stderr)> RunAsync(string exe, string args, CancellationToken ct)
    {
        var psi = new ProcessStartInfo
        {
            FileName = exe, Arguments = args, UseShellExecute = false,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var proc = new Process { StartInfo = psi };
        proc.Start();
        // Read both concurrently *while waiting* — a sequential read of one stream can wedge forever when the
        // child fills the other's pipe buffer and blocks (the same class of hang we kill wf-recorder for).
        var stdoutTask = proc.StandardOutput.ReadToEndAsync(ct);
        var stderrTask = proc.StandardError.ReadToEndAsync(ct);
        await proc.WaitForExitAsync(ct).ConfigureAwait(false);
        // The process can exit before its pipes are drained, so the text is awaited only after the
        // exit; each read finishes at end of stream.
        var stdout = await stdoutTask.ConfigureAwait(false);
        var stderr = await stderrTask.ConfigureAwait(false);
        return (proc.ExitCode, stdout, stderr);
    }

    private static bool OnPath(string tool)
    {
        try
        {
            using var proc = Process.Start(new ProcessStartInfo
            {
                FileName = "which", Arguments = tool, UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true,
            });
            if (proc == null) return false;
            // If `which` is still running after 2 s, reading ExitCode throws, and the catch below
            // turns that into false.
            proc.WaitForExit(2000);
            return proc.ExitCode == 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// The regex admits only digits, but a value too large for int still throws, and SelectAsync's
    /// catch reports that as Failed.
    /// </summary>
    internal static int GroupInt(Match m, int g) => int.Parse(m.Groups[g].Value, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A selection result: chosen region, a clean cancel, or a failure to surface.</summary>
    public readonly record struct Pick(ScreenRegion? Region, string? Error)
    {
        public static Pick Ok(ScreenRegion r) => new(r, null);
        /// <summary>
        /// Cancelled and Failed both carry no region and differ only in whether Error is null.
        /// </summary>
        public static Pick Cancelled() => new(null, null);
        public static Pick Failed(string error) => new(null, error);
    }
}
