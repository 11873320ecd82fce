namespace NorlaTo.Services.Shortcuts;

using System;
using System.Collections.Generic;

/// <summary>
/// The actions NorlaTo can bind to a system keyboard shortcut.
///
/// Every action is reachable through a <c>norlato</c> command-line flag, so registering one
/// of these shortcuts simply runs that command on a desktop keyboard shortcut. The same action
/// carries its displayed title, its CLI phrase, its default binding and its registration IDs
/// together, so none of them can be paired with the wrong action.
/// </summary>
/// <param name="Id">The desktop's own handle for the shortcut (the GNOME settings path component).</param>
/// <param name="Title">How the shortcut is presented to the user.</param>
/// <param name="Flag">The <c>--</c> mode the command uses (<c>--capture</c> or <c>--record</c>).</param>
/// <param name="Value">The mode's argument (<c>text</c>, <c>bar</c>, <c>region</c>, <c>fullscreen</c>).</param>
/// <param name="ValueOptional">
/// True when the argument may be left off (<c>--record fullscreen</c> may be written as just
/// <c>--record</c>). Only the full-screen recording does this; the capture bar and the text getter
/// take their argument as written.
/// </param>
/// <param name="Phrase">The lower-case phrase that describes the action.</param>
/// <param name="DefaultCombo">The key binding the app registers by default.</param>
/// <param name="EntryName">The custom keybinding's display name (Cinnamon/X11).</param>
/// <param name="GnomeItem">The custom keybinding's item id (GNOME).</param>
internal sealed record ShortcutAction(
    string Id, string Title, string Flag, string Value, bool ValueOptional, string Phrase,
    string DefaultCombo, string EntryName, string GnomeItem) {

    /// <summary>
    /// The action's whole invocation written once, so the Settings check and the command that is
    /// registered cannot disagree about it.
    /// </summary>
    public string Arguments {
        // Always the full form, even for an optional value, so the registered command never relies
        // on the value being dropped; for example, RecordFullscreen gives "--record fullscreen".
        get { return this.Flag + " " + this.Value; }
    }

    /// <summary>
    /// Whether a command — given its already-split words — carries this action, whatever else is
    /// bound alongside it.
    ///
    /// <para>
    /// The flag must be followed by this action's value (compared case-insensitively). When the
    /// value is optional, the flag with nothing after it, or followed by another flag, also counts;
    /// a flag followed by any other argument is a different action.
    /// </para>
    /// </summary>
    public bool MatchesArguments(IReadOnlyList<string> words, int start = 1) {
        // Words before start are skipped, so the default of 1 keeps the program path itself from
        // being read as a flag. Every occurrence of the flag is tried, so an earlier mismatched
        // one does not hide a later match.
        for (int index = start; index < words.Count; index++) {
            // The flag is compared case-sensitively and exactly; only the value after it is
            // case-insensitive.
            if (words[index] != this.Flag) {
                continue;
            }

            // The next word is whatever follows this flag on the command line.
            string? next = index + 1 < words.Count ? words[index + 1] : null;

            // For example, "--capture TEXT" matches CopyText, but "--capture bar" does not,
            // because the value must be the next word.
            if (next != null && next.Equals(this.Value, StringComparison.OrdinalIgnoreCase)) {
                return true;
            }

            // Only an optional value may be absent. "--record" alone or "--record --foo" counts as
            // full-screen, while "--record region" falls through and is treated as a different
            // action.
            if (this.ValueOptional && (next == null || next.StartsWith("--", StringComparison.Ordinal))) {
                return true;
            }
        }

        // An empty list, or one holding only the program, ends here.
        return false;
    }

    /// <summary>Open the capture bar.</summary>
    public static ShortcutAction CaptureBar { get; } = new ShortcutAction(
        Id: "capture-bar",
        Title: "Open the capture bar",
        Flag: "--capture",
        Value: "bar",
        ValueOptional: false,
        Phrase: "open the capture bar",
        DefaultCombo: "Ctrl+Shift+1",
        EntryName: "NorlaTo: Open the capture bar",
        GnomeItem: "norlato-capture-bar");

    /// <summary>Copy text from the screen.</summary>
    public static ShortcutAction CopyText { get; } = new ShortcutAction(
        Id: "copy-text",
        Title: "Copy Text from Screen",
        Flag: "--capture",
        Value: "text",
        ValueOptional: false,
        Phrase: "copy text",
        DefaultCombo: "Ctrl+Shift+2",
        EntryName: "NorlaTo: Copy Text from Screen",
        GnomeItem: "norlato-copy-text");

    /// <summary>Start or stop a region recording.</summary>
    public static ShortcutAction RecordRegion { get; } = new ShortcutAction(
        Id: "record-region",
        Title: "Record a region (start or stop)",
        Flag: "--record",
        Value: "region",
        ValueOptional: false,
        Phrase: "start or stop a region recording",
        DefaultCombo: "Ctrl+Shift+R",
        EntryName: "NorlaTo: Record a region",
        GnomeItem: "norlato-record-region");

    /// <summary>Start or stop a full-screen recording.</summary>
    public static ShortcutAction RecordFullscreen { get; } = new ShortcutAction(
        Id: "record-fullscreen",
        Title: "Record the full screen (start or stop)",
        Flag: "--record",
        Value: "fullscreen",
        ValueOptional: true,
        Phrase: "start or stop a full-screen recording",
        DefaultCombo: "Ctrl+Shift+Alt+R",
        EntryName: "NorlaTo: Record the full screen",
        GnomeItem: "norlato-record-fullscreen");

    /// <summary>Every action the application can bind.</summary>
    public static IReadOnlyList<ShortcutAction> All { get; } = new ShortcutAction[] {
        ShortcutAction.CaptureBar,
        ShortcutAction.CopyText,
        ShortcutAction.RecordRegion,
        ShortcutAction.RecordFullscreen
    };
}
