namespace NorlaTo.Services.Shortcuts;

/// <summary>
/// What the shortcuts-portal adapter binds: one action, its description, and the combo it
/// should fire on.
/// </summary>
internal sealed record PortalShortcutRequest(
    string Id,
    string Description,
    HotkeyCombo Combo);
