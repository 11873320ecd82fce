using System.Diagnostics;
using NorlaTo.Utilities;
using SkiaSharp;

namespace NorlaTo.Services.Capture;

/// <summary>
/// Scrolling capture on Linux: grabs the chosen region again and again while the page under it
/// scrolls, finds how far each new frame moved against the last one (matching pixel rows), and
/// stitches the new rows onto one tall image. On X11 with xdotool the page is scrolled for the
/// user (wheel clicks over the region) and the run stops by itself at the bottom; otherwise the
/// user scrolls and stops it. Frames are grabbed with maim on X11 and grim on Wayland.
/// </summary>
public sealed class ScrollCaptureService
{
    private const int MaxFrames = 100;
    private const int StillFramesToStop = 3;

    private readonly bool _isWayland = RecordingService.IsWaylandSession;

    public ScrollCaptureService(bool usesPortal) => UsesPortal = usesPortal;

    /// <summary>The region is picked on the portal's still rather than with slop/slurp.</summary>
    public bool UsesPortal { get; }

    /// <summary>A Wayland desktop whose compositor grim can't read: nothing can grab the frames.</summary>
    public bool IsUnavailableOnThisDesktop => _isWayland && !CaptureDesktop.GrimCanCapture(CaptureDesktop.Current);

    public string UnsupportedReason =>
        "Scrolling capture isn't available on this desktop: it can't grab the screen repeatedly without asking each time.";

    /// <summary>The selector and the frame grabber this desktop needs are installed.</summary>
    public bool IsSupported => _isWayland
        ? ToolResolver.IsAvailable("grim") && (UsesPortal || ToolResolver.IsAvailable("slurp"))
        : ToolResolver.IsAvailable("maim") && ToolResolver.IsAvailable("slop");

    /// <summary>The page is scrolled for the user (X11 with xdotool).</summary>
    public bool IsProgrammatic => !_isWayland && ToolResolver.IsAvailable("xdotool");

    public Task<RegionSelector.Pick> SelectRegionAsync(CancellationToken ct = default) =>
        RegionSelector.SelectAsync(_isWayland, ct);

    /// <summary>
    /// Runs until <paramref name="stop"/> fires, the page stops moving (programmatic runs) or the
    /// frame limit is reached, then saves the stitched image. <paramref name="onFrame"/> gets the
    /// count of kept frames.
    /// </summary>
    public async Task<(CaptureResult Result, ScrollRunStats? Stats)> CaptureScrollAsync(
        ScreenRegion region, Action<int> onFrame, CancellationToken stop)
    {
        var clock = Stopwatch.StartNew();
        var rows = new List<byte[]>();
        SKBitmap? previous = null;
        int kept = 0, pairs = 0, skipped = 0, still = 0;
        bool autoStopped = false, stitchFailed = false;
        var programmatic = IsProgrammatic;
        try
        {
            for (var frame = 0; !stop.IsCancellationRequested; frame++)
            {
                if (frame >= MaxFrames) { autoStopped = true; break; }
                if (frame > 0)
                {
                    if (programmatic) await ScrollAsync(region).ConfigureAwait(false);
                    try { await Task.Delay(TimeSpan.FromMilliseconds(Constants.ScrollCaptureIntervalMs), stop).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                }

                var shot = await GrabAsync(region).ConfigureAwait(false);
                if (shot is null)
                {
                    if (previous is null) return (CaptureResult.Failed("Couldn't grab the selected area."), null);
                    break;
                }

                if (previous is null)
                {
                    rows.AddRange(Rows(shot));
                    previous = shot;
                    onFrame(++kept);
                    continue;
                }
                if (shot.Width != previous.Width || shot.Height != previous.Height)
                {
                    stitchFailed = true;
                    shot.Dispose();
                    break;
                }

                var newRows = Rows(shot);
                var oldRows = Rows(previous);
                var shift = FindShift(oldRows, newRows);
                if (shift == 0)
                {
                    // Nothing moved: at the bottom of the page, or the user paused.
                    shot.Dispose();
                    if (programmatic && ++still >= StillFramesToStop) { autoStopped = true; break; }
                    continue;
                }
                still = 0;
                if (shift < 0)
                {
                    // Moved, but no overlap lines up (a jump, or an animated page): dropped.
                    skipped++;
                    previous.Dispose();
                    previous = shot;
                    continue;
                }
                rows.AddRange(newRows.Skip(newRows.Count - shift));
                pairs++;
                previous.Dispose();
                previous = shot;
                onFrame(++kept);
            }

            if (previous is null) return (CaptureResult.UserCancelled(), null);
            var stats = new ScrollRunStats(kept, pairs, skipped, autoStopped, clock.ElapsedMilliseconds, rows.Count, stitchFailed);
            if (stitchFailed) return (CaptureResult.Failed("The frames couldn't be stitched together."), stats);
            var path = Path.Combine(Path.GetTempPath(), $"norlato-scroll-{Guid.NewGuid():N}.png");
            Save(rows, previous.Width, previous.Info, path);
            return (CaptureResult.Ok(path), stats);
        }
        finally
        {
            previous?.Dispose();
        }
    }

    /// <summary>
    /// How many rows the page moved up between the frames: the smallest shift for which the old
    /// frame's lower rows equal the new frame's upper rows (at least a quarter of the frame must
    /// overlap). 0 when nothing moved, -1 when no shift lines up.
    /// </summary>
    internal static int FindShift(IReadOnlyList<byte[]> oldRows, IReadOnlyList<byte[]> newRows)
    {
        var h = oldRows.Count;
        if (Enumerable.Range(0, h).All(i => oldRows[i].AsSpan().SequenceEqual(newRows[i]))) return 0;
        var minOverlap = Math.Max(1, h / 4);
        for (var shift = 1; h - shift >= minOverlap; shift++)
        {
            var match = true;
            for (var i = 0; i + shift < h && match; i++)
                match = oldRows[i + shift].AsSpan().SequenceEqual(newRows[i]);
            if (match) return shift;
        }
        return -1;
    }

    private static List<byte[]> Rows(SKBitmap bitmap)
    {
        var bytes = bitmap.GetPixelSpan();
        var stride = bitmap.RowBytes;
        var list = new List<byte[]>(bitmap.Height);
        for (var y = 0; y < bitmap.Height; y++) list.Add(bytes.Slice(y * stride, stride).ToArray());
        return list;
    }

    private static void Save(List<byte[]> rows, int width, SKImageInfo frameInfo, string path)
    {
        var info = new SKImageInfo(width, rows.Count, frameInfo.ColorType, frameInfo.AlphaType);
        using var tall = new SKBitmap(info);
        var stride = tall.RowBytes;
        var pixels = new byte[stride * rows.Count];
        for (var y = 0; y < rows.Count; y++) Buffer.BlockCopy(rows[y], 0, pixels, y * stride, Math.Min(stride, rows[y].Length));
        System.Runtime.InteropServices.Marshal.Copy(pixels, 0, tall.GetPixels(), pixels.Length);
        using var data = tall.Encode(SKEncodedImageFormat.Png, 100);
        using var file = File.Create(path);
        data.SaveTo(file);
    }

    /// <summary>One frame of the region, decoded; null when the grabber failed.</summary>
    private async Task<SKBitmap?> GrabAsync(ScreenRegion r)
    {
        var tmp = Path.Combine(Path.GetTempPath(), $"norlato-frame-{Guid.NewGuid():N}.png");
        try
        {
            var ok = _isWayland
                ? await RunAsync("grim", "-g", $"{r.X},{r.Y} {r.Width}x{r.Height}", tmp).ConfigureAwait(false)
                : await RunAsync("maim", "-u", "-g", $"{r.Width}x{r.Height}+{r.X}+{r.Y}", tmp).ConfigureAwait(false);
            if (!ok || !File.Exists(tmp)) return null;
            using var decoded = SKBitmap.Decode(tmp);
            return decoded?.Copy(SKColorType.Rgba8888);
        }
        finally
        {
            try { File.Delete(tmp); } catch { }
        }
    }

    /// <summary>Moves the pointer into the region and turns the wheel down a few notches.</summary>
    private static Task ScrollAsync(ScreenRegion r) =>
        RunAsync("xdotool", "mousemove", $"{r.X + r.Width / 2}", $"{r.Y + r.Height / 2}", "click", "--repeat", "3", "5");

    private static async Task<bool> RunAsync(string tool, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(ToolResolver.Resolve(tool))
            { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            if (p is null) return false;
            _ = p.StandardOutput.ReadToEndAsync();
            _ = p.StandardError.ReadToEndAsync();
            await p.WaitForExitAsync().ConfigureAwait(false);
            return p.ExitCode == 0;
        }
        catch (Exception ex)
        {
            Log.Warn($"{tool} failed: {ex.GetType().Name}", "capture");
            return false;
        }
    }
}
