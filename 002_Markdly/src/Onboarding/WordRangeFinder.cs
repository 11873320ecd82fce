/*
 * Scans the text for case-insensitive matches of the word and returns the start and length of the
 * first match whose neighbours on both sides are not letters, digits or underscores, or null if
 * there is none.
 */
namespace Markdly.Onboarding;

/// <summary>
/// Finds the first whole-word occurrence of a word, ignoring case.
/// </summary>
internal static class WordRangeFinder
{
    public static WordRange? Find(string text, string word)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(word))
            return null;

        var index = 0;
        while (index <= text.Length - word.Length)
        {
            var match = text.IndexOf(word, index, StringComparison.OrdinalIgnoreCase);
            if (match < 0)
                return null;
            if (!IsWordCharacter(text, match - 1) && !IsWordCharacter(text, match + word.Length))
                return new WordRange(match, word.Length);
            // Moving on by one position rather than by the word's length lets overlapping matches
            // still be checked.
            index = match + 1;
        }

        return null;
    }

    private static bool IsWordCharacter(string text, int index)
    {
        // Positions before the start or past the end count as boundaries, so a match at either
        // edge of the text still counts.
        if (index < 0 || index >= text.Length)
            return false;
        var character = text[index];
        return char.IsLetterOrDigit(character) || character == '_';
    }
}
