/*
 * Which Wayland desktop is running; Other is zero, so an unset value reads as Other.
 */
namespace NorlaTo.Services.Capture;

enum WaylandDesktop
{
    Other = 0,
    Gnome = 1,
    Kde = 2,
}
