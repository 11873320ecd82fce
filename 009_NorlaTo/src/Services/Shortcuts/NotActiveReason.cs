/*
 * Seventeen reasons a shortcut can be inactive, None being zero; they span combo checks, key
 * grabs, desktop support and answers, and desktop shortcut entries.
 */
namespace NorlaTo.Services.Shortcuts;

enum NotActiveReason
{
    None = 0,
    Empty = 1,
    InvalidCombo = 2,
    NeedsModifier = 3,
    Taken = 4,
    KeyNotOnKeyboard = 5,
    GrabFailed = 6,
    NoDisplay = 7,
    DesktopHasNoSupport = 8,
    Declined = 9,
    DesktopFailed = 10,
    NoKeysAssigned = 11,
    ConnectionLost = 12,
    UnknownSession = 13,
    DesktopShortcutOutOfDate = 14,
    DesktopShortcutWriteFailed = 15,
    UsedByAnotherShortcut = 16,
}
