/*
 * Desktop kind for shortcut handling: none, GNOME or Cinnamon, with None as zero.
 */
namespace NorlaTo.Services.Shortcuts;

enum DesktopShortcutFamily
{
    None = 0,
    Gnome = 1,
    Cinnamon = 2,
}
