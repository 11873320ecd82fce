/*
 * Whether to offer adding or updating a desktop shortcut, or neither.
 */
namespace NorlaTo.Services.Shortcuts;

enum DesktopShortcutOffer
{
    None = 0,
    Add = 1,
    Update = 2,
}
