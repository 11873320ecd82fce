namespace Markdly.Onboarding;

/// <summary>
/// Pure placement rules for the welcome document's tab.
///
/// Welcome is not an alternative to the user's work: it is one more document,
/// opened on top of whatever was already there when it is summoned. The tab
/// model has one active tab, so once welcome takes it, restoring the stored
/// document must neither discard what the user had nor put the buffer under
/// welcome's tab.
/// </summary>
public static class WelcomeDocumentPlacement
{
    /// <summary>
    /// The tab welcome should occupy: the one already in focus when there is
    /// one, otherwise any tab that is still on the welcome document. -1 means
    /// there is no welcome tab and the caller opens its own document as a
    /// new tab rather than writing over one that holds work.
    /// </summary>
    public static int TabToShow(IReadOnlyList<bool> isWelcome, int activeIndex)
    {
        ArgumentNullException.ThrowIfNull(isWelcome);
        // An out-of-range or negative active index falls through to the scan instead of throwing.
        if (activeIndex >= 0 && activeIndex < isWelcome.Count && isWelcome[activeIndex])
        {
            return activeIndex;
        }
        // Takes the lowest-index welcome tab, so with several the choice is stable.
        for (var index = 0; index < isWelcome.Count; index++)
        {
            if (isWelcome[index])
            {
                return index;
            }
        }
        return -1;
    }

    /// <summary>
    /// Where the welcome document goes: nowhere when the active tab already shows it, the tab that
    /// holds it when another does, the active tab when that is a pristine Untitled, otherwise a
    /// tab of its own.
    /// </summary>
    internal static WelcomeDocumentPlan For(
        string welcome, string? activeText, bool activeIsPristine, IReadOnlyList<string?> tabTexts, int activeIndex)
    {
        ArgumentNullException.ThrowIfNull(tabTexts);
        if (string.Equals(activeText, welcome, StringComparison.Ordinal))
            return new WelcomeDocumentPlan(WelcomeDocumentAction.AlreadyShowing, activeIndex);
        var tab = TabToShow(tabTexts.Select(t => string.Equals(t, welcome, StringComparison.Ordinal)).ToList(), activeIndex);
        if (tab >= 0) return new WelcomeDocumentPlan(WelcomeDocumentAction.SwitchToTab, tab);
        return new WelcomeDocumentPlan(activeIsPristine ? WelcomeDocumentAction.SeedActiveTab : WelcomeDocumentAction.OpenNewTab);
    }

    /// <summary>
    /// What to put in the active, pathless buffer once its stored content has
    /// been read: the stored text when the buffer was edited, welcome's body
    /// for an unedited welcome buffer, and otherwise the stored text.
    /// </summary>
    public static RestoredBuffer RestorePathless(
        string? savedText,
        bool isDirty,
        bool savedAsWelcome,
        string? assignedTitle,
        Func<string> welcomeText)
    {
        ArgumentNullException.ThrowIfNull(welcomeText);
        // A buffer counts as welcome if it was stored as welcome or still carries welcome's exact
        // title; the trimmed comparison is case-sensitive.
        var welcome = savedAsWelcome
            || string.Equals(assignedTitle?.Trim(), "Welcome to Markd.ly.md", StringComparison.Ordinal);
        // Edits win even over welcome, so a user's changes to the welcome text survive a restart.
        // A dirty buffer with no stored text falls through.
        if (isDirty && savedText is not null)
        {
            return new RestoredBuffer(savedText, welcome);
        }
        if (welcome)
        {
            // Welcome's body is produced only on this path, so the factory is not called when the
            // stored text is used.
            return new RestoredBuffer(welcomeText(), true);
        }
        return new RestoredBuffer(savedText ?? "", false);
    }

    /// <summary>
    /// Whether a document may be discarded in favour of starting from
    /// welcome. The startup placeholder — a buffer the welcome path will
    /// occupy either way — is the only document a new welcome replaces;
    /// every other document holds work the user or an imported binding
    /// attached, and opening welcome becomes another tab beside it.
    /// </summary>
    public static bool IsReusableBlank(
        bool hasFilePath,
        bool isDirty,
        bool hasCloudBinding,
        bool fromEncryptedSource,
        string? assignedTitle,
        bool isWelcome,
        int textLength)
    {
        // Any of these means the document holds something that replacing it would lose.
        if (hasFilePath || isDirty || hasCloudBinding || fromEncryptedSource)
        {
            return false;
        }
        // A tab someone named is a document the user has somewhere to go.
        if (!isWelcome && !string.IsNullOrWhiteSpace(assignedTitle))
        {
            return false;
        }
        // An unnamed buffer is reusable only when it is empty; welcome is reusable whatever its
        // length.
        return isWelcome || textLength == 0;
    }
}

/// <summary>What a pathless buffer should hold once its stored content has been read.</summary>
public readonly record struct RestoredBuffer(string Text, bool IsWelcome);
