using System.Globalization;
using System.Text;

namespace NorlaTo.Services.Shortcuts;

/// <summary>
/// A hotkey combination (modifiers plus a key), carrying what each binding mechanism needs:
/// the X11 modifier mask and keysym, the portal's <c>Shortcuts.BindShortcuts</c> trigger, a
/// <see cref="Gtk.ShortcutTrigger"/> accelerator, and a human-readable rendering.
///
/// Keys are <b>keysyms</b>, the level a shortcut actually operates at: a compositor interprets
/// the combination in its own keymap, so binding a keysym rather than a keycode keeps the
/// combo independent of the keyboard layout.
/// </summary>
internal sealed record HotkeyCombo(ShortcutModifiers Modifiers, string KeyName, uint KeySym)
{
    /// <summary>X11's modifier masks, named rather than left as literals so their meaning is
    /// readable.</summary>
    internal const uint X11ShiftMask = 1 << 0;
    internal const uint X11LockMask = 1 << 1;
    internal const uint X11ControlMask = 1 << 2;
    internal const uint X11Mod1Mask = 1 << 3;
    internal const uint X11Mod2Mask = 1 << 4;
    internal const uint X11Mod4Mask = 1 << 6;

    // The keysym values below are X11's standard ones (<X11/keysymdef.h>).
    private readonly record struct KeyInfo(string Name, uint KeySym, string Label, bool Standalone);

    /// <summary>The named keys a shortcut can be built on. The letters (<c>a</c>-<c>z</c>) and
    /// digits (<c>0</c>-<c>9</c>) aren't here - their keysyms are the code points themselves,
    /// so <see cref="TryKey"/> handles them without a table row each. <see cref="KeyInfo.Standalone"/>
    /// marks keys that are acceptable on their own: Print is the one named key here that needs
    /// no modifier - every other one needs a modifier, so a combo without one is refused as
    /// <see cref="ComboProblem.NeedsModifier"/>.</summary>
    private static readonly KeyInfo[] NamedKeys =
    [
        new("space", 0x0020, "Space", Standalone: false),
        new("Return", 0xFF0D, "Enter", Standalone: false),
        new("Tab", 0xFF09, "Tab", Standalone: false),
        new("Escape", 0xFF1B, "Esc", Standalone: false),
        new("BackSpace", 0xFF08, "Backspace", Standalone: false),
        new("Insert", 0xFF63, "Insert", Standalone: false),
        new("Delete", 0xFFFF, "Delete", Standalone: false),
        new("Home", 0xFF50, "Home", Standalone: false),
        new("End", 0xFF57, "End", Standalone: false),
        new("Page_Up", 0xFF55, "Page Up", Standalone: false),
        new("Page_Down", 0xFF56, "Page Down", Standalone: false),
        new("Left", 0xFF51, "Left", Standalone: false),
        new("Up", 0xFF52, "Up", Standalone: false),
        new("Right", 0xFF53, "Right", Standalone: false),
        new("Down", 0xFF54, "Down", Standalone: false),
        new("Print", 0xFF61, "Print", Standalone: true),

        // The punctuation keys, bound by the keysym their character has unshifted on an ANSI
        // keyboard - the name below is GDK's and XKB's too, which is why one name serves every
        // mechanism here.
        new("minus", 0x002D, "-", Standalone: false),
        new("equal", 0x003D, "=", Standalone: false),
        new("comma", 0x002C, ",", Standalone: false),
        new("period", 0x002E, ".", Standalone: false),
        new("slash", 0x002F, "/", Standalone: false),
        new("backslash", 0x005C, "\\", Standalone: false),
        new("semicolon", 0x003B, ";", Standalone: false),
        new("apostrophe", 0x0027, "'", Standalone: false),
        new("grave", 0x0060, "`", Standalone: false),
        new("bracketleft", 0x005B, "[", Standalone: false),
        new("bracketright", 0x005D, "]", Standalone: false),
    ];

    /// <summary>
    /// Alternative spellings a user is likely to write when typing a combo by hand, each mapped
    /// to the canonical key name in <see cref="NamedKeys"/>.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["spacebar"] = "space",
        ["enter"] = "Return",
        ["esc"] = "Escape",
        ["backspace"] = "BackSpace",
        ["ins"] = "Insert",
        ["del"] = "Delete",
        ["pageup"] = "Page_Up",
        ["page up"] = "Page_Up",
        ["pgup"] = "Page_Up",
        ["prior"] = "Page_Up",
        ["pagedown"] = "Page_Down",
        ["page down"] = "Page_Down",
        ["pgdn"] = "Page_Down",
        ["next"] = "Page_Down",
        ["printscreen"] = "Print",
        ["prtsc"] = "Print",
        ["prtscn"] = "Print",
        ["prtscr"] = "Print",

        // The symbols themselves, as a user types them - "Ctrl+[" rather than "Ctrl+bracketleft".
        // Punctuation keysyms are the code points, which is why
        // the symbol can stand in for the name outright.
        ["-"] = "minus",
        ["="] = "equal",
        [","] = "comma",
        ["."] = "period",
        ["/"] = "slash",
        ["\\"] = "backslash",
        [";"] = "semicolon",
        ["'"] = "apostrophe",
        ["`"] = "grave",
        ["["] = "bracketleft",
        ["]"] = "bracketright",
    };

    /// <summary>The modifiers as an X11 modifier mask: Shift, Control, Alt on <c>mod1</c> and
    /// Super on <c>mod4</c>.</summary>
    public uint X11ModifierMask
    {
        get
        {
            uint mask = 0;
            // Each flag ORs in its own bit, e.g. Ctrl+Alt gives 0x4 | 0x8 = 0xC.
            if (Modifiers.HasFlag(ShortcutModifiers.Shift)) mask |= X11ShiftMask;
            if (Modifiers.HasFlag(ShortcutModifiers.Ctrl)) mask |= X11ControlMask;
            if (Modifiers.HasFlag(ShortcutModifiers.Alt)) mask |= X11Mod1Mask;
            if (Modifiers.HasFlag(ShortcutModifiers.Super)) mask |= X11Mod4Mask;
            return mask;
        }
    }

    /// <summary>
    /// The portal's trigger string: <c>"CTRL+ALT+z"</c>, uppercase modifier names, with Super
    /// spelled <c>LOGO</c>.
    /// </summary>
    public string PortalTrigger
    {
        get
        {
            StringBuilder builder = new();
            // Modifiers always come out in the fixed order Ctrl, Alt, Shift, Super, whatever order
            // they were typed in. For example, "Shift+Ctrl+z" renders as "CTRL+SHIFT+z".
            if (Modifiers.HasFlag(ShortcutModifiers.Ctrl)) builder.Append("CTRL+");
            if (Modifiers.HasFlag(ShortcutModifiers.Alt)) builder.Append("ALT+");
            if (Modifiers.HasFlag(ShortcutModifiers.Shift)) builder.Append("SHIFT+");
            if (Modifiers.HasFlag(ShortcutModifiers.Super)) builder.Append("LOGO+");
            // This is the canonical key name ("Page_Up", "minus"), not the display label.
            builder.Append(KeyName);
            return builder.ToString();
        }
    }

    /// <summary>The human-readable rendering: the combo as written, modifiers first, each
    /// ending in <c>+</c>.</summary>
    public string Display
    {
        get
        {
            StringBuilder builder = new();
            if (Modifiers.HasFlag(ShortcutModifiers.Ctrl)) builder.Append("Ctrl+");
            if (Modifiers.HasFlag(ShortcutModifiers.Alt)) builder.Append("Alt+");
            if (Modifiers.HasFlag(ShortcutModifiers.Shift)) builder.Append("Shift+");
            if (Modifiers.HasFlag(ShortcutModifiers.Super)) builder.Append("Super+");
            // This uses the label, so named keys show their friendly form, e.g. "Ctrl+Page Up" or
            // "Ctrl+-".
            builder.Append(KeyLabel);
            return builder.ToString();
        }
    }

    /// <summary>The key's display name: letters uppercased, named keys from the
    /// table.</summary>
    public string KeyLabel
    {
        get
        {
            // Letters are stored lowercase, and only the display uppercases them.
            if (KeyName.Length == 1 && char.IsAsciiLetter(KeyName[0]))
                return KeyName.ToUpperInvariant();

            foreach (KeyInfo info in NamedKeys)
            {
                if (info.Name == KeyName) return info.Label;
            }

            // Digits and F keys fall through to here, since their label is the name itself.
            return KeyName;
        }
    }

    /// <summary>
    /// GTK's accelerator string, in the angle-bracket shape <see cref="Gtk.ShortcutTrigger"/>
    /// parses: <c>"&lt;Control&gt;&lt;Super&gt;z"</c>. Unlike <see cref="PortalTrigger"/>, which
    /// spells modifiers in the portal's uppercase shape.
    /// </summary>
    public string Accelerator
    {
        get
        {
            StringBuilder builder = new();
            if (Modifiers.HasFlag(ShortcutModifiers.Ctrl)) builder.Append("<Control>");
            if (Modifiers.HasFlag(ShortcutModifiers.Alt)) builder.Append("<Alt>");
            if (Modifiers.HasFlag(ShortcutModifiers.Shift)) builder.Append("<Shift>");
            if (Modifiers.HasFlag(ShortcutModifiers.Super)) builder.Append("<Super>");
            // Like the portal trigger, this appends the key name rather than the label, so
            // "<Control>Page_Up" rather than "Page Up".
            builder.Append(KeyName);
            return builder.ToString();
        }
    }

    /// <summary>Parses a settings-file combo string (<c>"Ctrl+Alt+z"</c>) - the inverse of
    /// <see cref="Display"/>, tolerant of spacing and case. Missing pieces come back as named
    /// <see cref="ComboProblem"/>s rather than one null, so a half-typed combo can be told
    /// apart from a real mistake. A standalone key (<see cref="KeyInfo.Standalone"/> - Print and
    /// the function keys) parses without a modifier, while every other key needs Ctrl, Alt or
    /// Super.</summary>
    public static bool TryParse(string text, out HotkeyCombo combo, out ComboProblem problem)
    {
        // On failure, combo stays null. The one exception is NeedsModifier, which hands back the
        // recognised combo.
        combo = null;

        if (string.IsNullOrWhiteSpace(text))
        {
            problem = ComboProblem.Empty;
            return false;
        }

        ShortcutModifiers modifiers = ShortcutModifiers.None;
        string keyToken = null;

        foreach (string raw in text.Split('+'))
        {
            string token = raw.Trim();
            // An empty token means a dangling or doubled '+', as in "Ctrl+" or "Ctrl++a". This
            // also means the '+' key itself can never be named.
            if (token.Length == 0)
            {
                problem = ComboProblem.Incomplete;
                return false;
            }

            // Modifiers are recognised wherever they appear, so "z+Ctrl" parses the same as
            // "Ctrl+z". A repeated modifier just ORs in again.
            if (TryModifier(token, out ShortcutModifiers modifier))
            {
                modifiers |= modifier;
            }
            else if (keyToken is null)
            {
                keyToken = token;
            }
            else
            {
                // A second non-modifier token is an error rather than a replacement, so "Ctrl+a+b"
                // is refused.
                problem = ComboProblem.TooManyKeys;
                return false;
            }
        }

        // Only modifiers were typed, as in "Ctrl+Alt". This is reported as Incomplete, distinct
        // from a key that was written but not recognised.
        if (keyToken is null)
        {
            problem = ComboProblem.Incomplete;
            return false;
        }

        if (!TryKey(keyToken, out KeyInfo key))
        {
            problem = ComboProblem.UnknownKey;
            return false;
        }

        // Shift alone doesn't satisfy this check, so "Shift+a" is refused as NeedsModifier. Only a
        // standalone key such as Print or an F key gets past with no Ctrl, Alt or Super.
        if (!key.Standalone && (modifiers & (ShortcutModifiers.Ctrl | ShortcutModifiers.Alt | ShortcutModifiers.Super)) == 0)
        {
            // The key IS recognisable, so the half-finished combo is handed back for a caller
            // that still wants to track what the user is typing; TryParse's bool stays false.
            combo = new HotkeyCombo(modifiers, key.Name, key.KeySym);
            problem = ComboProblem.NeedsModifier;
            return false;
        }

        combo = new HotkeyCombo(modifiers, key.Name, key.KeySym);
        problem = ComboProblem.None;
        return true;
    }

    /// <summary>
    /// Parses GTK's accelerator string - the inverse of <see cref="Accelerator"/>.
    /// </summary>
    /// <remarks>
    /// Resolves the key through <see cref="TryKey"/>, the same keysym table
    /// <see cref="TryParse"/> uses, so the two can't disagree about what a name means.
    /// </remarks>
    public static bool TryParseAccelerator(string accelerator, out HotkeyCombo combo)
    {
        combo = null;

        if (string.IsNullOrWhiteSpace(accelerator)) return false;

        // The scan is order-agnostic on purpose: it exists to forgive a hand-built string.
        string text = accelerator.Trim();
        ShortcutModifiers modifiers = ShortcutModifiers.None;
        // Tags are consumed one at a time from the front, in any order and with repeats allowed.
        // Whatever follows the last '>' must be exactly one key, so "<Control>" alone leaves an
        // empty key and fails.
        while (text.StartsWith('<'))
        {
            int close = text.IndexOf('>');
            // An unclosed '<' rejects the whole string.
            if (close < 0) return false;

            // This is the text between the brackets, compared case-insensitively. An unknown tag
            // fails the parse rather than being skipped.
            switch (text[1..close].ToLowerInvariant())
            {
                // <Primary> is GTK's own platform alias - Control off macOS - and costs
                // nothing to accept here.
                case "control" or "primary" or "ctrl" or "ctl": modifiers |= ShortcutModifiers.Ctrl; break;
                case "shft" or "shift": modifiers |= ShortcutModifiers.Shift; break;
                case "mod1" or "alt": modifiers |= ShortcutModifiers.Alt; break;
                case "mod4" or "super": modifiers |= ShortcutModifiers.Super; break;
                default: return false;
            }

            text = text[(close + 1)..];
        }

        // Unlike TryParse, no modifier is required here, so a bare "z" parses.
        if (!TryKey(text, out KeyInfo key)) return false;

        combo = new HotkeyCombo(modifiers, key.Name, key.KeySym);
        return true;
    }

    // LOGO and META are both accepted as Super, as are Windows/Win, rather than cornering the
    // user into one spelling.
    private static bool TryModifier(string token, out ShortcutModifiers modifier)
    {
        // Matching ignores case, so "CTRL", "Ctrl" and "ctrl" are the same modifier.
        switch (token.ToLowerInvariant())
        {
            case "ctrl" or "control" or "primary" or "ctl":
                modifier = ShortcutModifiers.Ctrl;
                return true;
            case "shift":
                modifier = ShortcutModifiers.Shift;
                return true;
            case "alt":
                modifier = ShortcutModifiers.Alt;
                return true;
            case "meta" or "logo" or "windows" or "win" or "super":
                modifier = ShortcutModifiers.Super;
                return true;
            default:
                modifier = ShortcutModifiers.None;
                return false;
        }
    }

    // One token resolves to (Name, KeySym) together because they're two renderings of the same
    // key: Name is what the portal's trigger carries ("LOGO+b" there, not a keysym number),
    // KeySym is what the X11 check matches. A letter's or digit's keysym is its code point, so
    // only F1-F24 and the named special keys need their keysym looked up or computed.
    /// <summary>Resolves a key token: letters, digits, F1-F24 (computed from the numeric suffix
    /// rather than given a <see cref="NamedKeys"/> row apiece), then the named keys and their
    /// aliases.</summary>
    private static bool TryKey(string token, out KeyInfo key)
    {
        key = default;

        if (token.Length == 1)
        {
            char c = token[0];
            if (char.IsAsciiLetter(c))
            {
                // Letters are stored lowercase, so "Ctrl+Z" and "ctrl+z" build the same combo. The
                // keysym is the lowercase code point, e.g. 'z' gives 0x7A.
                key = new KeyInfo(char.ToLowerInvariant(c).ToString(), char.ToLowerInvariant(c), char.ToUpperInvariant(c).ToString(), false);
                return true;
            }

            if (char.IsAsciiDigit(c))
            {
                // A digit's keysym is its code point, e.g. '5' gives 0x35.
                key = new KeyInfo(c.ToString(), c, c.ToString(), false);
                return true;
            }
        }

        // Only two- or three-character tokens reach the range check, so F1-F24 pass and "F25" or
        // "F100" don't. F keys are marked standalone, so they parse without a modifier. For
        // example, F12 gives 0xFFBE + 11 = 0xFFC9.
        if (token.Length is 2 or 3
            && (token[0] == 'F' || token[0] == 'f')
            && int.TryParse(token.AsSpan(1), NumberStyles.None, null, out int number) && number is >= 1 and <= 24
            && token[1] != '0')
        {
            // X11's keysym for F<n> is 0xFFBE+(n-1); `token[1] != '0'` refuses the leading-zero
            // spellings ("F08") int.TryParse alone would wave through.
            string name = "F" + number;
            key = new KeyInfo(name, (uint)(0xFFBE + number - 1), name, true);
            return true;
        }

        // Resolve the alias, then look the result up in the same table the canonical spelling
        // uses - one keysym source, so an alias always means the same key its canonical name does.
        string canonical = Aliases.TryGetValue(token, out string aliased) ? aliased : token;

        // The match is case-insensitive, but the table's Name is what's stored. So "page_up" comes
        // back as "Page_Up", the spelling the portal and GTK strings use.
        foreach (KeyInfo info in NamedKeys)
        {
            if (string.Equals(info.Name, canonical, StringComparison.OrdinalIgnoreCase))
            {
                key = info;
                return true;
            }
        }

        return false;
    }
}
