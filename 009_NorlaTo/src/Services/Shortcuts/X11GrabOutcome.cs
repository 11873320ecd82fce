/*
 * Four results of an X11 key grab; zero means the key was grabbed.
 */
namespace NorlaTo.Services.Shortcuts;

enum X11GrabOutcome
{
    Grabbed = 0,
    Taken = 1,
    KeyNotOnKeyboard = 2,
    Failed = 3,
}
