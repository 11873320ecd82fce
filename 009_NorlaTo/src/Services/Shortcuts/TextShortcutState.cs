/*
 * Seven shortcut states: starting, several kinds of active or waiting, and not active.
 */
namespace NorlaTo.Services.Shortcuts;

enum TextShortcutState
{
    Starting = 0,
    Active = 1,
    ActiveThroughDesktop = 2,
    ActiveInDesktopShortcuts = 3,
    AddedToDesktop = 4,
    WaitingForDesktop = 5,
    NotActive = 6,
}
