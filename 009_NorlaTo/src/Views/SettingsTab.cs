/*
 * The five settings tabs, numbered 0 to 4, with General first.
 */
namespace NorlaTo.Views;

enum SettingsTab
{
    General = 0,
    Recording = 1,
    Hotkeys = 2,
    Account = 3,
    About = 4,
}
