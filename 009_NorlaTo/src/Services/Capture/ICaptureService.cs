/*
 * Contract for a screen capture backend. Its properties report whether it can run, its name and
 * which features it offers. Four async methods return a CaptureResult for a mode or a window id,
 * and each can be cancelled through a token.
 */
using NorlaTo.Models;

namespace NorlaTo.Services.Capture;

public interface ICaptureService
{
    bool IsAvailable { get; }
    string BackendName { get; }
    bool SupportsWindowById { get; }
    bool NeedsRegionOverlay { get; }
    bool IncludePointer { get; set; }
    bool HonoursPointerSetting { get; }

    Task<CaptureResult> CaptureAsync(CaptureMode mode, CancellationToken ct = default);
    Task<CaptureResult> CaptureWithoutPointerAsync(CaptureMode mode, CancellationToken ct = default);
    Task<CaptureResult> CaptureWindowByIdAsync(string windowId, CancellationToken ct = default);
    Task<CaptureResult> CaptureWindowByIdAsync(string captureId, string activateId, CancellationToken ct = default);
}
