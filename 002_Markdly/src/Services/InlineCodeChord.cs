namespace Markdly.Services;

/// <summary>
/// Pure key-resolution decision for the export + edit-context keyboard chords.
///
/// `Ctrl+E` opens the export menu (was `Ctrl+Shift+E`). `Ctrl+Shift+E`
/// now toggles inline-code markers (`` `…` ``) around the selection — matching
/// VS Code's "inline code" muscle memory. The shift-discrimination is the only
/// non-trivial logic, so it lives here as a side-effect-free helper that the
/// WPF key handler dispatches on.
/// </summary>
public static class InlineCodeChord
{
    /// <summary>Display string for the export menu gesture.</summary>
    public const string ExportGesture = "Ctrl+E";

    /// <summary>Display string for the inline-code menu gesture.</summary>
    public const string InlineCodeGesture = "Ctrl+Shift+E";

    public enum Action
    {
        None,
        Export,
        InlineCode,
    }

    /// <param name="isE"><c>true</c> when <c>e.Key == Key.E</c> and the key is
    /// the character key (not a system/Alt+letter).</param>
    /// <param name="ctrl"><c>true</c> when <c>Key.LeftCtrl</c> / <c>RightCtrl</c>
    /// is held.</param>
    /// <param name="shift"><c>true</c> when <c>Key.LeftShift</c> /
    /// <c>RightShift</c> is held.</param>
    /// <param name="alt"><c>true</c> when <c>Key.LeftAlt</c> / <c>RightAlt</c>
    /// is held — with Alt the chord always maps to export.</param>
    /// <returns>The action the chord should map to; <see cref="Action.None"/>
    /// when Ctrl is not held or the key isn't `E`.</returns>
    public static Action For(bool isE, bool ctrl, bool shift, bool alt)
    {
        // Unlike the find chord, Alt does not cancel the match.
        if (!isE || !ctrl)
        {
            return Action.None;
        }

        // Shift alone selects inline code; with Alt held the chord falls back to Export even when
        // Shift is also down, so Ctrl+Alt+Shift+E exports.
        return shift && !alt ? Action.InlineCode : Action.Export;
    }
}
