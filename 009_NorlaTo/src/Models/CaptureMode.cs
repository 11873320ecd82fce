namespace NorlaTo.Models;

/// <summary>
/// Underlying values follow declaration order, from Region = 0 to Scroll = 3.
/// </summary>
public enum CaptureMode { Region, Window, Fullscreen, Scroll }
