/*
 * Holds an immutable pairing of an audio input device's Id and Label.
 */
namespace SayCopyPaste.Platform;

/// <summary>
/// Record equality compares both Id and Label, not Id alone.
/// </summary>
public sealed record AudioInputDevice(string Id, string Label);
