using System.Diagnostics;
using System.Globalization;
using NorlaTo.Utilities;

namespace NorlaTo.Services.Capture;

/// <summary>
/// Lists the desktop's windows for the picker through the window manager's
/// <c>_NET_CLIENT_LIST</c> (<see cref="X11WindowQuery"/>), and brings one to the front with
/// xdotool for backends that can only grab the foreground window.
/// </summary>
public static class WindowEnumerator
{
    /// <summary>True when an X display answers window queries.</summary>
    public static bool IsAvailable => X11WindowQuery.IsAvailable;

    /// <summary>True when a picked window can be raised before a foreground-only grab.</summary>
    public static bool CanActivate => ToolResolver.IsAvailable("xdotool");

    /// <summary>Visible, titled windows of other apps, frontmost first; empty when none can be read.</summary>
    public static Task<IReadOnlyList<WindowCandidate>> EnumerateAsync() =>
        Task.Run<IReadOnlyList<WindowCandidate>>(() =>
            X11WindowQuery.TryEnumerate()?.Select(WindowCandidate.From).ToList() ?? []);

    /// <summary>
    /// The same window with its current bounds, or null once it has gone (closed, unmapped).
    /// </summary>
    public static Task<WindowCandidate?> RefreshAsync(WindowCandidate candidate) => Task.Run<WindowCandidate?>(() =>
    {
        if (!TryParseId(candidate.Id, out var client)) return null;
        if (X11WindowQuery.TryResolveGeometry(client) is not (var frame, var x, var y, var w, var h)) return null;
        return candidate with { FrameId = WindowCandidate.Hex(frame), X = x, Y = y, Width = w, Height = h };
    });

    /// <summary>The pointer in root-window pixels, or null when the server can't say.</summary>
    public static Task<(int X, int Y)?> GetPointerAsync() => Task.Run(X11WindowQuery.TryGetPointer);

    /// <summary>Raises and focuses the window with xdotool; false when that failed.</summary>
    public static async Task<bool> ActivateAsync(string windowId, CancellationToken ct = default)
    {
        if (!TryParseId(windowId, out var id) || !CanActivate) return false;
        try
        {
            var psi = new ProcessStartInfo(ToolResolver.Resolve("xdotool"))
            {
                UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true,
            };
            psi.ArgumentList.Add("windowactivate");
            psi.ArgumentList.Add("--sync");
            psi.ArgumentList.Add(id.ToString(CultureInfo.InvariantCulture));
            using var p = Process.Start(psi);
            if (p is null) return false;
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            try { await p.WaitForExitAsync(timeout.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                try { p.Kill(); } catch { }
                return false;
            }
            return p.ExitCode == 0;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warn($"Window activation failed: {ex.Message}", "capture");
            return false;
        }
    }

    private static bool TryParseId(string? id, out ulong value)
    {
        value = 0;
        if (string.IsNullOrEmpty(id)) return false;
        return id.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? ulong.TryParse(id.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value)
            : ulong.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }
}
