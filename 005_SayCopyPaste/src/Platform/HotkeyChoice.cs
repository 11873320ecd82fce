using System;

namespace SayCopyPaste.Platform;

/// <summary>
/// Keys the user can choose to hold while dictating.
///
/// We deliberately avoid common typing modifiers and anything that opens
/// a system menu -> default <see cref="RightAlt"/>.
/// </summary>
public enum HotkeyChoice
{
    RightAlt,
    RightControl,
    RightShift,
    RightSuper,   // right Win/Cmd
    Pause,        // Pause/Break
    ScrollLock,
}

public static class HotkeyChoiceExtensions
{
    /// <summary>
    /// Any value outside the declared members, such as a cast integer, falls back to the raw enum
    /// name, so a label is always returned.
    /// </summary>
    public static string DisplayName(this HotkeyChoice choice) => choice switch
    {
        HotkeyChoice.RightAlt => "Right Alt",
        HotkeyChoice.RightControl => "Right Ctrl",
        HotkeyChoice.RightShift => "Right Shift",
        HotkeyChoice.RightSuper => "Right Super (Win/Cmd)",
        HotkeyChoice.Pause => "Pause/Break",
        HotkeyChoice.ScrollLock => "Scroll Lock",
        _ => choice.ToString(),
    };

    /// <summary>
    /// Null means no hint is shown; only Right Ctrl and Right Shift, plus any undeclared value,
    /// have none.
    /// </summary>
    public static string? Subtitle(this HotkeyChoice choice) => choice switch
    {
        HotkeyChoice.RightAlt => "The default — comfortable to hold and rarely used on its own.",
        HotkeyChoice.RightControl => null,
        HotkeyChoice.RightShift => null,
        HotkeyChoice.RightSuper => "The right Windows / Command key.",
        HotkeyChoice.Pause => "Handy if your keyboard rarely uses it.",
        HotkeyChoice.ScrollLock => "Toggling won't matter — we only watch press and release.",
        _ => null,
    };

    /// <summary>
    /// Built once from the enum in declaration order, so reordering or adding members changes the
    /// order in which choices are listed.
    /// </summary>
    public static HotkeyChoice[] AllChoices { get; } = (HotkeyChoice[])Enum.GetValues(typeof(HotkeyChoice));
}
