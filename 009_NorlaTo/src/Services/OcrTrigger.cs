/*
 * Where text recognition was started from: hotkey, editor or library.
 */
namespace NorlaTo.Services;

public enum OcrTrigger
{
    Hotkey = 0,
    Editor = 1,
    Library = 2,
}
