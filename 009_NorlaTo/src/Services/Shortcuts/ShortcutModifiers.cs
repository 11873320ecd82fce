/*
 * Modifier keys as bit flags that combine, so Ctrl|Shift is 5.
 */
namespace NorlaTo.Services.Shortcuts;

[Flags]
enum ShortcutModifiers
{
    None = 0,
    Ctrl = 1,
    Alt = 2,
    Shift = 4,
    Super = 8,
}
