namespace Markdly.Services;

/// <summary>
/// One open tab's unsaved buffer. Id is the tab id echoed back on restore so
/// recovered tabs reconcile by id, never by path.
/// </summary>
public readonly record struct RecoveryDocument(
    string Id,
    string Text,
    string? Path,
    bool IsDirty,
    bool EncryptedSource = false);

/// <summary>
/// A recovery buffer that could not be restored, surfaced so the user knows
/// nothing vanished silently. Reason describes why it was not restored.
/// </summary>
public readonly record struct RecoveredDocument(
    string Id,
    string Text,
    string? OriginalPath,
    string Reason);
