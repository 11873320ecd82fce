namespace Markdly.Onboarding;

/// <summary>
/// Finds the words in the welcome document that its formatting marks are shown on.
/// </summary>
public static class WelcomeWordSelection
{
    /// <summary>
    /// The first whole-word occurrence, compared without regard to case, so that a
    /// longer word merely containing it does not count.
    /// Null when the text or the word is empty: the mark is a no-op, not a crash.
    /// </summary>
    public static WordRange? FindWholeWord(string text, string word)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(word))
        {
            return null;
        }
        var from = 0;
        // Stops once too few characters remain for a match, which also ends the loop when the word
        // is longer than the text.
        while (from <= text.Length - word.Length)
        {
            var index = text.IndexOf(word, from, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                return null;
            }
            if (IsBoundary(text, index - 1) && IsBoundary(text, index + word.Length))
            {
                return new WordRange(index, word.Length);
            }
            // Moves on by one character, not by the word's length, so an occurrence that overlaps
            // a rejected one is still found.
            from = index + 1;
        }
        return null;
    }

    /// <summary>
    /// The word the welcome copy shows bold on. Users write their own documents
    /// here, so this fails closed when the word is not found.
    /// </summary>
    public static WordRange? FindBoldWord(string text) => FindWholeWord(text, "ordinary");

    /// <summary>Both sides of the occurrence must be outside the word: without this,
    /// "italicize" would be italic just because "italic" sits inside it.</summary>
    private static bool IsBoundary(string text, int index)
    {
        if (index < 0 || index >= text.Length)
        {
            return true;
        }
        var character = text[index];
        // The underscore counts as part of a word, so an occurrence joined to a neighbour by an
        // underscore is rejected.
        return !char.IsLetterOrDigit(character) && character != '_';
    }
}

/// <summary>A span of document text, positioned by offset and length like the editor's own selection.</summary>
public readonly record struct WordRange(int Start, int Length);
