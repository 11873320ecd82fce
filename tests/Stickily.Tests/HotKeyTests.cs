using Stickily.Models;
using Stickily.Services;

namespace Stickily.Tests;

/// <summary>Auto Sticki's hotkeys as they come back from the settings file and are grabbed on the X display.</summary>
[Collection("stickily")]
public sealed class HotKeyTests
{
    [Fact]
    public void Hotkeys_read_from_settings_are_grabbed_and_an_unknown_modifier_falls_back_to_the_default()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("hotkeys-").FullName, "settings.json");
        // Mixed case and two modifier spellings: Super reads as Win, and Hyper is not known, so
        // the paste key falls back to its default.
        File.WriteAllText(path, """{"AutoStickiCopyHotKey":"Super+Shift+space","AutoStickiPasteHotKey":"Hyper+V","AutoStickiOpenHotKey":"control+alt+a"}""");

        var settings = AppSettings.Load(path);
        using var keys = new HotKeyManager();
        var unbound = keys.RegisterAll(settings.AutoStickiCopyHotKey, settings.AutoStickiPasteHotKey, settings.AutoStickiOpenHotKey);
        // RegisterAll returns the actions it could not grab; only the paste slot carries the
        // unknown key.
        var unknownKey = keys.RegisterAll(settings.AutoStickiCopyHotKey, HotKeyBinding.Parse("Ctrl+NoSuchKey")!, settings.AutoStickiOpenHotKey);

        Assert.Equal(new HotKeyBinding(HotKeyModifiers.Win | HotKeyModifiers.Shift, "space"), settings.AutoStickiCopyHotKey);
        Assert.Equal(HotKeyBinding.AltPasteDefault(), settings.AutoStickiPasteHotKey);
        // Names come back normalised: "control+alt+a" displays as "Ctrl+Alt+A".
        Assert.Equal("Ctrl+Alt+A", settings.AutoStickiOpenHotKey.DisplayString());
        Assert.Empty(unbound);
        Assert.Equal([HotKeyManager.HotKeyAction.AltPaste], unknownKey);
    }
}
