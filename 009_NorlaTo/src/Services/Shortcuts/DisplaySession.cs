/*
 * Display server in use: X11, Wayland, or Unknown as the zero default.
 */
namespace NorlaTo.Services.Shortcuts;

enum DisplaySession
{
    Unknown = 0,
    X11 = 1,
    Wayland = 2,
}
