using Markdly.Services;

namespace Markdly.Onboarding;

/// <summary>
/// The onboarding editor's bold step.
///
/// <see cref="MarkdownFormatter.Apply"/> toggles: a selection already wrapped in `**` is unwrapped. This step leaves a selection that already
/// sits between `**` marks as it is, so bolding the highlighted sentence a second time keeps it bold.
/// </summary>
public static class OnboardingBoldStep
{
    private const string Marks = "**";

    /// <summary>
    /// Inputs out of range are clamped rather than rejected, so a null text acts as empty and a
    /// selection running past the end is cut to fit; for example start 8 and length 10 on a
    /// 12-character text become length 4.
    /// </summary>
    public static FormatResult Apply(string text, int selStart, int selLen)
    {
        text ??= "";
        selStart = Math.Clamp(selStart, 0, text.Length);
        selLen   = Math.Clamp(selLen, 0, text.Length - selStart);

        if (!IsAlreadyBold(text, selStart, selLen))
        {
            return MarkdownFormatter.Apply(text, selStart, selLen, MarkdownFormatAction.Bold);
        }

        // Already bold, so the text and selection come back unchanged rather than being unwrapped
        // by the toggle.
        return new FormatResult(text, selStart, selLen);
    }

    /// <summary>
    /// True when a non-empty range is directly preceded and followed by `**`.
    /// </summary>
    public static bool IsAlreadyBold(string text, int selStart, int selLen)
    {
        if (string.IsNullOrEmpty(text) || selLen <= 0)
        {
            return false;
        }

        // The marks must fit wholly inside the text on both sides; a selection starting at index 0
        // or 1, or ending within two characters of the end, cannot be bold.
        if (selStart < Marks.Length || selStart + selLen + Marks.Length > text.Length)
        {
            return false;
        }

        // Ordinal comparison, so culture rules never treat other characters as matching the
        // asterisks.
        return string.CompareOrdinal(text, selStart - Marks.Length, Marks, 0, Marks.Length) == 0
               && string.CompareOrdinal(text, selStart + selLen, Marks, 0, Marks.Length) == 0;
    }
}
