/*
 * Translates GDK key input into the editor service's own Key and KeyModifiers values. MapModifiers
 * sets one flag for each GDK modifier bit it recognizes. MapKey first checks a fixed set of named
 * keyvals, then keypad digits, top-row digits and letters, each as an offset from the first Key of
 * that range, and returns Key.None for anything else.
 */
using TalviDex;
using Gdk;

namespace Markdly.Views.Editor;

internal static class GdkKeyMap
{
    private const uint GdkKeyEscape = 0xff1b;
    private const uint GdkKeyReturn = 0xff0d;
    private const uint GdkKeyKpEnter = 0xff8d;
    private const uint GdkKeyBackSpace = 0xff08;
    private const uint GdkKeyTab = 0xff09;
    private const uint GdkKeySpace = 0x0020;
    private const uint GdkKeyPeriod = 0x002e;
    private const uint GdkKeySemicolon = 0x003b;
    private const uint GdkKeyColon = 0x003a;
    private const uint GdkKeyDollar = 0x0024;
    private const uint GdkKeyLowerA = 0x0061;
    private const uint GdkKeyLowerZ = 0x007a;
    private const uint GdkKey0 = 0x0030;
    private const uint GdkKey9 = 0x0039;
    private const uint GdkKeyKp0 = 0xffb0;
    private const uint GdkKeyKp9 = 0xffb9;

    /// <summary>
    /// Each recognized GDK bit adds one flag and other bits are ignored, so Shift plus Control
    /// gives Shift|Control and a state with no recognized bits gives None.
    /// </summary>
    public static Services.Editor.KeyModifiers MapModifiers(ModifierType state)
    {
        Services.Editor.KeyModifiers m = Services.Editor.KeyModifiers.None;
        if (state.HasFlag(ModifierType.ShiftMask)) m |= Services.Editor.KeyModifiers.Shift;
        if (state.HasFlag(ModifierType.ControlMask)) m |= Services.Editor.KeyModifiers.Control;
        if (state.HasFlag(ModifierType.AltMask)) m |= Services.Editor.KeyModifiers.Alt;
        if (state.HasFlag(ModifierType.SuperMask)) m |= Services.Editor.KeyModifiers.Meta;
        return m;
    }

    public static Services.Editor.Key MapKey(uint keyval)
    {
        switch (keyval)
        {
            case GdkKeyEscape:
                return Services.Editor.Key.Escape;
            case GdkKeyReturn:
            case GdkKeyKpEnter:
                return Services.Editor.Key.Return;
            case GdkKeyBackSpace:
                return Services.Editor.Key.Back;
            case GdkKeyTab:
                return Services.Editor.Key.Tab;
            case GdkKeySpace:
                return Services.Editor.Key.Space;
            case GdkKeyPeriod:
                return Services.Editor.Key.OemPeriod;
            // Colon reports the same Key as semicolon, and dollar reports D4; the Shift state is
            // carried separately by MapModifiers.
            case GdkKeySemicolon:
            case GdkKeyColon:
                return Services.Editor.Key.OemSemicolon;
            case GdkKeyDollar:
                return Services.Editor.Key.D4;
        }

        // This relies on NumPad0 to NumPad9 being consecutive in Key: keypad 7 is Kp0 plus 7, so
        // it maps to NumPad0 plus 7.
        if (keyval is >= GdkKeyKp0 and <= GdkKeyKp9)
            return (Services.Editor.Key)((uint)Services.Editor.Key.NumPad0 + (keyval - GdkKeyKp0));

        if (keyval is >= GdkKey0 and <= GdkKey9)
            return (Services.Editor.Key)((uint)Services.Editor.Key.D0 + (keyval - GdkKey0));

        // Lowercasing first makes upper and lower case share one Key, so 'Q' lowers to 'q', which
        // is 16 past 'a', giving Key.A plus 16.
        uint lower = Gdk.Functions.KeyvalToLower(keyval);
        if (lower is >= GdkKeyLowerA and <= GdkKeyLowerZ)
            return (Services.Editor.Key)((uint)Services.Editor.Key.A + (lower - GdkKeyLowerA));

        // Any keyval matched by none of the cases or ranges above, such as arrow or function keys,
        // gives None.
        return Services.Editor.Key.None;
    }
}
