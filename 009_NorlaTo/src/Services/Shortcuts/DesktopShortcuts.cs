// Manages the OS-level custom-shortcut list that launches one of the app's
// actions on GNOME-family and Cinnamon desktops.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace NorlaTo.Services.Shortcuts;

// Result of a `gsettings` invocation.
internal readonly record struct GsettingsResult(int ExitCode, string Output, string Error)
{
    public bool Ok => ExitCode == 0;
}

// Result of a shortcut-write step.
internal readonly record struct DesktopShortcutWrite(bool Ok, string? Detail = null);

// Reads and writes one family's custom-shortcut list and entries through
// gsettings. GNOME uses a path list; Cinnamon uses fixed names and a `@as []`
// dummy that must be removed once a real name is added.
internal sealed class DesktopShortcuts
{
    internal const string EntryName = "NorlaTo: Copy Text from Screen";

    internal const string GnomeListSchema = "org.gnome.settings-daemon.plugins.media-keys";
    internal const string GnomeListKey = "custom-keybindings";
    internal const string GnomeEntrySchema = "org.gnome.settings-daemon.plugins.media-keys.custom-keybinding";
    internal const string GnomeBasePath = "/org/gnome/settings-daemon/plugins/media-keys/custom-keybindings/";
    internal const string GnomeOurPath = "/org/gnome/settings-daemon/plugins/media-keys/custom-keybindings/norlato-copy-text/";

    internal const string CinnamonListSchema = "org.cinnamon.desktop.keybindings";
    internal const string CinnamonListKey = "custom-list";
    internal const string CinnamonEntrySchema = "org.cinnamon.desktop.keybindings.custom-keybinding";
    internal const string CinnamonBasePath = "/org/cinnamon/desktop/keybindings/custom-keybindings/";
    internal const string CinnamonDummy = "__dummy__";

    private static readonly Regex CinnamonCustomName = new(@"^custom(\d+)$", RegexOptions.CultureInvariant);
    private static readonly TimeSpan RunTimeout = TimeSpan.FromSeconds(5);

    private readonly Func<IReadOnlyList<string>, GsettingsResult> _gsettings;
    private readonly ShortcutAction _action;

    public DesktopShortcuts(
        DesktopShortcutFamily family,
        Func<IReadOnlyList<string>, GsettingsResult>? gsettings = null,
        ShortcutAction? action = null)
    {
        // Every schema and path choice below assumes GNOME or Cinnamon, so None is rejected up
        // front.
        if (family == DesktopShortcutFamily.None)
            throw new ArgumentException("A desktop family is required.", nameof(family));
        Family = family;
        // An injected runner replaces the real gsettings process.
        _gsettings = gsettings ?? RunGsettings;
        _action = action ?? ShortcutAction.CopyText;
    }

    public DesktopShortcutFamily Family { get; }

    // Reads the current list; false when gsettings is missing or unreadable.
    public bool TryReadList(out List<string> list)
    {
        list = [];
        var result = _gsettings(["get", ListSchema, ListKey]);
        // When this returns false, the list may hold items parsed before the failure, so callers
        // must ignore it.
        return result.Ok && GVariantText.TryParseStringArray(result.Output.Trim(), out list);
    }

    // Reads every real entry, or null when the list itself cannot be read.
    // Cinnamon's '__dummy__' placeholder is not an entry.
    public List<DesktopShortcutEntry>? ReadEntries()
    {
        if (!TryReadList(out var list))
            return null;
        var entries = new List<DesktopShortcutEntry>();
        foreach (var item in list)
        {
            // The Cinnamon placeholder has no entry behind it and is never reported.
            if (Family == DesktopShortcutFamily.Cinnamon && item == CinnamonDummy)
                continue;
            if (ReadEntry(item) is { } entry)
                entries.Add(entry);
        }
        return entries;
    }

    private DesktopShortcutEntry? ReadEntry(string item)
    {
        // The relocatable schema takes the form "schema:path". A failing read yields null, and
        // that item is dropped.
        var result = _gsettings(["list-recursively", EntrySchema + ":" + EntryPath(Family, item)]);
        return !result.Ok ? null : ParseEntry(item, result.Output);
    }

    // Parses `gsettings list-recursively <schema>` output: one
    // "<schema> <key> <GVariant value>" line per key.
    internal static DesktopShortcutEntry ParseEntry(string id, string listRecursivelyOutput)
    {
        var name = string.Empty;
        var command = string.Empty;
        var bindings = new List<string>();
        // Lines lacking two spaces are skipped. The value is everything after the second space, so
        // it may itself contain spaces. Unknown keys are ignored, and a missing key leaves its
        // field empty.
        foreach (var raw in listRecursivelyOutput.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            var firstGap = line.IndexOf(' ');
            if (firstGap < 0)
                continue;
            var secondGap = line.IndexOf(' ', firstGap + 1);
            if (secondGap < 0)
                continue;
            var key = line[(firstGap + 1)..secondGap];
            var value = line[(secondGap + 1)..].Trim();
            switch (key)
            {
                case "name":
                    if (GVariantText.TryParseString(value, out var parsedName))
                        name = parsedName;
                    break;
                case "command":
                    if (GVariantText.TryParseString(value, out var parsedCommand))
                        command = parsedCommand;
                    break;
                case "binding":
                    // GNOME binding is one 's'; Cinnamon is an 'as'.
                    if (GVariantText.TryParseString(value, out var single))
                    {
                        if (single.Length > 0)
                            bindings.Add(single);
                    }
                    else if (GVariantText.TryParseStringArray(value, out var many))
                    {
                        bindings.AddRange(many.Where(b => b.Length > 0));
                    }
                    break;
            }
        }
        return new DesktopShortcutEntry(id, name, command, bindings);
    }

    // Installs the whole shortcut: the entry fields (name, command, binding),
    // then the list. GNOME writes the accelerator as a plain 's', Cinnamon as
    // an 'as'.
    public DesktopShortcutWrite AddOrUpdate(HotkeyCombo combo, string command)
    {
        if (!TryReadList(out var list))
            return new DesktopShortcutWrite(false, "custom shortcut list unreadable");

        string id;
        if (Family == DesktopShortcutFamily.Gnome)
        {
            id = GnomePathFor(_action);
        }
        else
        {
            // Find the one already tagged ours, else take the first free
            // custom<N> name so we never overwrite another tool's entry.
            var ours = list.Where(i => i != CinnamonDummy)
                .Select(ReadEntry)
                .FirstOrDefault(e => e is not null && IsOurs(Family, e, _action));
            // When no entry is ours, a fresh name is used and any existing entry is left alone.
            id = ours?.Id ?? NextCinnamonName(list);
        }

        var path = EntrySchema + ":" + EntryPath(Family, id);
        // For an accelerator '<Super>t', GNOME stores '<Super>t' and Cinnamon stores ['<Super>t'].
        var bindingValue = Family == DesktopShortcutFamily.Gnome
            ? GVariantText.FormatString(combo.Accelerator)
            : GVariantText.FormatStringArray([combo.Accelerator]);

        ReadOnlySpan<(string Key, string Value)> fields =
        [
            ("name", GVariantText.FormatString(_action.EntryName)),
            ("command", GVariantText.FormatString(command)),
            ("binding", bindingValue),
        ];
        // The entry fields are written before the list so the id only joins the list once its
        // name, command and binding are set. If any set fails we return before touching the list,
        // though earlier fields may already be written.
        foreach (var (key, value) in fields)
        {
            var set = _gsettings(["set", path, key, value]);
            if (!set.Ok)
                return new DesktopShortcutWrite(false, $"set {key}: {Trim(set.Error)}");
        }

        var newList = Family == DesktopShortcutFamily.Gnome
            ? WithItem(list, id)
            : CinnamonListAfterWrite(list, id);
        // For Cinnamon, CinnamonListAfterWrite always returns a list that differs from the one
        // read, so this set runs on every Cinnamon write. For GNOME it is skipped when our path is
        // already listed.
        if (!newList.SequenceEqual(list, StringComparer.Ordinal))
        {
            var set = _gsettings(["set", ListSchema, ListKey, GVariantText.FormatStringArray(newList)]);
            if (!set.Ok)
                return new DesktopShortcutWrite(false, $"set list: {Trim(set.Error)}");
        }

        // Verify before claiming success.
        if (!TryReadList(out var readback) || !readback.Contains(id, StringComparer.Ordinal))
            return new DesktopShortcutWrite(false, "entry missing from the list afterwards");
        var entry = ReadEntry(id);
        if (entry is null || entry.Command != command ||
            !entry.Bindings.Contains(combo.Accelerator, StringComparer.Ordinal))
            return new DesktopShortcutWrite(false, "entry did not read back as written");

        NorlaTo.Utilities.Log.Info($"{_action.Id} shortcut: desktop shortcut written ({Family}, {id}).", "hotkey");
        return new DesktopShortcutWrite(true);
    }

    internal static string GnomePathFor(ShortcutAction action)
        => GnomeBasePath + action.GnomeItem + "/";

    private string ListSchema => Family == DesktopShortcutFamily.Gnome ? GnomeListSchema : CinnamonListSchema;
    private string ListKey => Family == DesktopShortcutFamily.Gnome ? GnomeListKey : CinnamonListKey;
    private string EntrySchema => Family == DesktopShortcutFamily.Gnome ? GnomeEntrySchema : CinnamonEntrySchema;

    // Full entry path for a list item: GNOME's item is already a path,
    // Cinnamon's is just a name.
    internal static string EntryPath(DesktopShortcutFamily family, string item)
        => family == DesktopShortcutFamily.Gnome ? item : CinnamonBasePath + item + "/";

    internal static List<string> WithItem(IReadOnlyList<string> list, string item)
    {
        var result = new List<string>(list);
        // The comparison is ordinal, so an item already present is never added twice.
        if (!result.Contains(item, StringComparer.Ordinal))
            result.Add(item);
        return result;
    }

    // The first custom<N> name that is not already taken.
    internal static string NextCinnamonName(IReadOnlyList<string> list)
    {
        var taken = new HashSet<int>();
        foreach (var item in list)
        {
            var match = CinnamonCustomName.Match(item);
            // Names outside the custom<N> shape, or digits too large for int, do not reserve a
            // number.
            if (match.Success && int.TryParse(match.Groups[1].Value, out var n))
                taken.Add(n);
        }
        // This is the lowest number not taken. For example, ['custom0', 'custom2', '__dummy__']
        // gives custom1, and an empty list gives custom0. 'custom01' counts as 1.
        var free = 0;
        while (taken.Contains(free))
            free++;
        return "custom" + free.ToString();
    }

    // Adds our name when it is missing. When it is already listed, the
    // dummy is removed, or added back when absent, so the list still changes.
    internal static List<string> CinnamonListAfterWrite(IReadOnlyList<string> list, string ourName)
    {
        var result = new List<string>(list);
        if (!result.Contains(ourName, StringComparer.Ordinal))
        {
            result.Add(ourName);
            return result;
        }
        // Our name is already listed here, so the dummy is toggled instead. For example,
        // ['custom0', '__dummy__'] becomes ['custom0'], and ['custom0'] becomes ['custom0',
        // '__dummy__'].
        if (!result.Remove(CinnamonDummy))
            result.Add(CinnamonDummy);
        return result;
    }

    // Whether an entry is the copy-text action's.
    internal static bool IsOurs(DesktopShortcutFamily family, DesktopShortcutEntry entry)
        => IsOurs(family, entry, ShortcutAction.CopyText);

    // Whether an entry belongs to the given action: GNOME uses the action's
    // fixed path id, Cinnamon its display name and the action's program.
    internal static bool IsOurs(DesktopShortcutFamily family, DesktopShortcutEntry entry, ShortcutAction action)
    {
        return family switch
        {
            DesktopShortcutFamily.Gnome => entry.Id == GnomePathFor(action),
            // Cinnamon has no path identity; the exec program plus its name.
            DesktopShortcutFamily.Cinnamon =>
                entry.Name == action.EntryName &&
                ShortcutPlatform.ActionProgram(entry.Command, action, false) is not null,
            _ => false
        };
    }

    private static string Trim(string text)
    {
        var trimmed = text.Trim();
        // Error text is cut to 160 characters so the write detail stays short.
        return trimmed.Length <= 160 ? trimmed : trimmed[..160];
    }

    private static GsettingsResult RunGsettings(IReadOnlyList<string> arguments)
    {
        try
        {
            var startInfo = new ProcessStartInfo("gsettings")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (var argument in arguments)
                startInfo.ArgumentList.Add(argument);
            using var process = Process.Start(startInfo);
            if (process is null)
                return new GsettingsResult(-1, string.Empty, "gsettings did not start");
            // Drain both pipes while waiting so a full pipe cannot stall us.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            // After 5 seconds the process tree is killed and any partial output is discarded. A
            // failure to kill is ignored because the result is already a failure.
            if (!process.WaitForExit(RunTimeout))
            {
                try { process.Kill(entireProcessTree: true); }
                catch { }
                return new GsettingsResult(-1, string.Empty, "gsettings timed out");
            }
            // The process has exited here, so both reads are complete or about to complete.
            return new GsettingsResult(process.ExitCode, output.GetAwaiter().GetResult(), error.GetAwaiter().GetResult());
        }
        catch (Exception ex)
        {
            // Any start or I/O exception, such as gsettings not being installed, becomes exit code
            // -1 with only the exception type name as the error.
            return new GsettingsResult(-1, string.Empty, ex.GetType().Name);
        }
    }
}

// GVariant text form helpers: string scalars and string arrays.
internal static class GVariantText
{
    // Encodes a string as GVariant text: 's' => "'abc'" with the minimal escapes GVariant defines.
    public static string FormatString(string value)
    {
        // Only backslash, quote and three control characters are escaped. Every other character is
        // copied as is.
        var builder = new StringBuilder(value.Length + 2);
        builder.Append('\'');
        foreach (var c in value)
        {
            switch (c)
            {
                case '\\': builder.Append("\\\\"); break;
                case '\'': builder.Append("\\'"); break;
                case '\n': builder.Append("\\n"); break;
                case '\t': builder.Append("\\t"); break;
                case '\r': builder.Append("\\r"); break;
                default: builder.Append(c); break;
            }
        }
        builder.Append('\'');
        return builder.ToString();
    }

    // Encodes string items as GVariant text: 'as' => "['a', 'b']", and the
    // empty array as the typed "@as []".
    public static string FormatStringArray(IEnumerable<string> items)
    {
        var builder = new StringBuilder("[");
        var first = true;
        foreach (var item in items)
        {
            if (!first)
                builder.Append(", ");
            builder.Append(FormatString(item));
            first = false;
        }
        // A bare [] carries no element type, so the empty array is written with its type
        // annotation.
        if (first)
            return "@as []";
        builder.Append(']');
        return builder.ToString();
    }

    // Decodes one GVariant string scalar; rejects other types and trailing content.
    public static bool TryParseString(string? text, out string value)
    {
        value = string.Empty;
        if (text is null)
            return false;
        var i = SkipSpace(text, 0);
        if (!TryReadString(text, ref i, out value))
            return false;
        return SkipSpace(text, i) == text.Length;
    }

    // Decodes a GVariant 'as' value: [], [\'a\', \'b\'], or the typed "@as []" form dconf prints.
    public static bool TryParseStringArray(string? text, out List<string> items)
    {
        items = [];
        if (text is null)
            return false;
        var i = SkipSpace(text, 0);
        // The "@as" prefix is optional, so both "[]" and "@as []" parse to an empty list.
        if (string.CompareOrdinal(text, i, "@as", 0, 3) == 0)
            i = SkipSpace(text, i + 3);
        if (i >= text.Length || text[i] != '[')
            return false;
        i = SkipSpace(text, i + 1);
        // An empty array must close straight away. Trailing text after ']' fails the parse.
        if (i < text.Length && text[i] == ']')
            return SkipSpace(text, i + 1) == text.Length;
        while (true)
        {
            if (!TryReadString(text, ref i, out var item))
                return false;
            items.Add(item);
            i = SkipSpace(text, i);
            // Input that ends without ']' is rejected.
            if (i >= text.Length)
                return false;
            if (text[i] == ']')
                return SkipSpace(text, i + 1) == text.Length;
            if (text[i] != ',')
                return false;
            i = SkipSpace(text, i + 1);
        }
    }

    private static int SkipSpace(string text, int i)
    {
        while (i < text.Length && char.IsWhiteSpace(text[i]))
            i++;
        return i;
    }

    // GLib's g_variant_parse accepts either quote for a string scalar.
    private static bool TryReadString(string text, ref int i, out string value)
    {
        value = string.Empty;
        // Either quote can open a string, and only the same quote closes it.
        if (i >= text.Length || (text[i] != '\'' && text[i] != '"'))
            return false;
        var quote = text[i];
        var builder = new StringBuilder();
        i++;
        while (i < text.Length)
        {
            var c = text[i];
            if (c == quote)
            {
                i++;
                value = builder.ToString();
                return true;
            }
            if (c == '\\')
            {
                // \<newline> is a GVariant line continuation: it contributes
                // nothing but is still valid input from other writers.
                if (i + 1 >= text.Length)
                    return false;
                var escaped = text[i + 1];
                i += 2;
                switch (escaped)
                {
                    case '\n':
                        continue;
                    case 'a': builder.Append('\a'); break;
                    case 'b': builder.Append('\b'); break;
                    case 'f': builder.Append('\f'); break;
                    case 'n': builder.Append('\n'); break;
                    case 'r': builder.Append('\r'); break;
                    case 't': builder.Append('\t'); break;
                    case 'v': builder.Append('\v'); break;
                    case 'u':
                        if (!TryHex(text, ref i, 4, out var u))
                            return false;
                        builder.Append((char)u);
                        break;
                    case 'U':
                        // Values above 0x10FFFF or in the surrogate range are rejected here,
                        // because ConvertFromUtf32 would throw on them.
                        if (!TryHex(text, ref i, 8, out var big) || big > 0x10FFFF ||
                            (big >= 0xD800 && big <= 0xDFFF))
                            return false;
                        builder.Append(char.ConvertFromUtf32((int)big));
                        break;
                    default:
                        // This covers \' \" \\ and any unknown escape, which all stand for the
                        // escaped character itself.
                        builder.Append(escaped); // \' \" \\ and others mean themselves
                        break;
                }
            }
            else
            {
                builder.Append(c);
                i++;
            }
        }
        // The input ended before the closing quote.
        return false;
    }

    private static bool TryHex(string text, ref int i, int digits, out uint value)
    {
        value = 0;
        if (i + digits > text.Length)
            return false;
        if (!uint.TryParse(text.AsSpan(i, digits), System.Globalization.NumberStyles.AllowHexSpecifier,
            System.Globalization.CultureInfo.InvariantCulture, out value))
            return false;
        i += digits;
        return true;
    }
}
