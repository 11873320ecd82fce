using System.Text.Json;
using System.Text.Json.Serialization;

namespace Stickily.Models;

/// <summary>
/// One global hotkey: modifiers plus a key name (an X keysym name such as <c>C</c> or <c>space</c>).
/// Stored in settings as its display string, e.g. <c>Ctrl+Alt+C</c>.
/// </summary>
[JsonConverter(typeof(HotKeyBindingJsonConverter))]
public sealed record HotKeyBinding(HotKeyModifiers Modifiers, string Key)
{
    public static HotKeyBinding AltCopyDefault() => new(HotKeyModifiers.Control | HotKeyModifiers.Alt, "C");
    public static HotKeyBinding AltPasteDefault() => new(HotKeyModifiers.Control | HotKeyModifiers.Alt, "V");
    public static HotKeyBinding OpenPanelDefault() => new(HotKeyModifiers.Control | HotKeyModifiers.Alt, "A");

    /// <summary>
    /// This order is the display order: Ctrl, Alt, Shift, Super. The Win flag is shown as "Super".
    /// </summary>
    private static readonly (HotKeyModifiers Flag, string Name)[] ModifierNames =
    {
        (HotKeyModifiers.Control, "Ctrl"), (HotKeyModifiers.Alt, "Alt"),
        (HotKeyModifiers.Shift, "Shift"), (HotKeyModifiers.Win, "Super"),
    };

    public string DisplayString()
    {
        var parts = ModifierNames.Where(m => Modifiers.HasFlag(m.Flag)).Select(m => m.Name).ToList();
        // A single-character key is upper-cased ("c" becomes "C"); longer keysym names such as
        // "space" stay as they are.
        parts.Add(Key.Length == 1 ? Key.ToUpperInvariant() : Key);
        return string.Join("+", parts);
    }

    /// <summary>Reads <c>Ctrl+Alt+C</c> back; null when the text names no key or an unknown modifier.</summary>
    public static HotKeyBinding? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Spaces around "+" are trimmed, so "Ctrl + Alt + C" parses. The last part is the key and
        // every earlier part must be a modifier.
        var parts = text.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return null;
        var modifiers = HotKeyModifiers.None;
        foreach (var part in parts[..^1])
        {
            // Besides the display names, "Control" and "Win" are accepted, all case-insensitively.
            var known = ModifierNames.FirstOrDefault(m => m.Name.Equals(part, StringComparison.OrdinalIgnoreCase)
                || (m.Flag == HotKeyModifiers.Control && part.Equals("Control", StringComparison.OrdinalIgnoreCase))
                || (m.Flag == HotKeyModifiers.Win && part.Equals("Win", StringComparison.OrdinalIgnoreCase)));
            // The default tuple has a null Name, which marks an unknown modifier.
            if (known.Name is null) return null;
            modifiers |= known.Flag;
        }
        // The key is not checked, and a single part such as "C" gives a binding with no modifiers.
        return new HotKeyBinding(modifiers, parts[^1]);
    }
}

internal sealed class HotKeyBindingJsonConverter : JsonConverter<HotKeyBinding>
{
    public override HotKeyBinding? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => HotKeyBinding.Parse(reader.GetString());

    public override void Write(Utf8JsonWriter writer, HotKeyBinding value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.DisplayString());
}
