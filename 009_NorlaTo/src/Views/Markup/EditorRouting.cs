/*
 * Decides what opening an image does when an editor may already be open, and maps the reply to the
 * unsaved-changes question. It only returns enums; the caller performs the open, save or replace.
 */
namespace NorlaTo.Views.Markup;

/// <summary>
/// Editor open/replace routing. Pure and GTK-free, so the destructive-replace rule
/// is unit-testable.
/// </summary>
internal static class EditorRouting
{
    public const string AskTitle = "Discard changes?";
    public const string AskMessage = "You have unsaved markup changes. Do you want to save before closing?";

    /// <summary>
    /// Tests run in order: a closed editor always opens, and a question already showing gives Busy
    /// even when there are unsaved changes.
    /// </summary>
    public static Route Decide(bool editorOpen, bool hasUnsavedMarkup, bool askingAlready) =>
        !editorOpen ? Route.Open
        : askingAlready ? Route.Busy
        : !hasUnsavedMarkup ? Route.Replace
        : Route.Ask;

    /// <summary>
    /// Matching is exact and case-sensitive; any other string, null included, keeps the editor.
    /// </summary>
    public static AfterAsk Answer(string choice) => choice switch
    {
        "Discard" => AfterAsk.Replace,
        "Save" => AfterAsk.SaveThenReplace,
        _ => AfterAsk.Keep,
    };

    public enum Route { Open, Replace, Ask, Busy }
    public enum AfterAsk { Replace, SaveThenReplace, Keep }
}
