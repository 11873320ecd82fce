namespace Markdly.Services;

/// <summary>
/// Pure key-resolution decision for the find chords. `Ctrl+F` opens
/// the incremental find bar, `Ctrl+Shift+F` opens workspace search.
/// Side-effect-free so the shift-discrimination is unit-testable.
/// </summary>
public static class FindChord
{
    public enum Action
    {
        None,
        FindBar,
        WorkspaceSearch,
    }

    public static Action For(bool isF, bool ctrl, bool shift, bool alt)
    {
        // Any Alt combination is rejected, so Ctrl+Alt+F maps to nothing.
        if (!isF || !ctrl || alt)
        {
            return Action.None;
        }

        return shift ? Action.WorkspaceSearch : Action.FindBar;
    }
}
