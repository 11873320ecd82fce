using System.Collections.Generic;

namespace NorlaTo.Services.Shortcuts;

/// <summary>
/// A registered custom shortcut.
/// </summary>
internal sealed record DesktopShortcutEntry(
    string Id,
    string Name,
    string Command,
    IReadOnlyList<string> Bindings);
