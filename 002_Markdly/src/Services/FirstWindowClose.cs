namespace Markdly.Services;

/// <summary>Decides what closing the first window does, as a pure function of
/// where it stands and what is unsaved.</summary>
public static class FirstWindowClose
{
    public static FirstWindowCloseAction Decide(
        bool answered, bool onEditor, bool onSettings,
        bool otherWindowShowing, bool anyUnsaved, bool hardBlocked)
    {
        if (answered)
        {
            return FirstWindowCloseAction.Quit;
        }
        if (otherWindowShowing && onEditor)
        {
            return FirstWindowCloseAction.StepAside;
        }
        if (otherWindowShowing && onSettings)
        {
            return FirstWindowCloseAction.LeaveSettingsThenStepAside;
        }
        if (!anyUnsaved)
        {
            return FirstWindowCloseAction.Quit;
        }
        if (hardBlocked)
        {
            return FirstWindowCloseAction.QuitKeepingUnsaved;
        }
        if (!onEditor)
        {
            return FirstWindowCloseAction.BackToEditorThenAsk;
        }
        return FirstWindowCloseAction.Ask;
    }

    /// <summary>What the local recovery store does when the last window closes:
    /// it keeps its entries while unsaved work remains unanswered, and is cleared
    /// otherwise.</summary>
    public static RecoveryOnQuit Recovery(bool anyUnsaved, bool everyUnsavedAnswered)
    {
        return anyUnsaved && !everyUnsavedAnswered
            ? RecoveryOnQuit.Keep
            : RecoveryOnQuit.Clear;
    }
}
