/*
 * Joins text segments into a single string, inserting sentence breaks between them.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SayCopyPaste.UI;

/// <summary>
/// Appends trimmed segments with a space when the prior content already ends with sentence punctuation.
/// </summary>
public static class AppendCopyFormatter
{
    /// <summary>
    /// Example: ["hello", " world ", "ok!", "", "done"] gives "hello. world. ok! done". A period is
    /// supplied only when the previous text lacks one of .!?
    /// </summary>
    public static string Join(IEnumerable<string> segments)
    {
        var aggregated = new StringBuilder();
        foreach (var raw in segments)
        {
            // Null segments count as empty and are skipped like whitespace-only ones, so no
            // separator is added for them.
            var part = (raw ?? string.Empty).Trim();
            if (part.Length == 0) continue;
            if (aggregated.Length == 0)
            {
                aggregated.Append(part);
            }
            else
            {
                char prior = aggregated[aggregated.Length - 1];
                bool endsWithSentencePunctuation =
                    prior == '.' || prior == '!' || prior == '?';
                aggregated.Append(endsWithSentencePunctuation ? " " : ". ");
                aggregated.Append(part);
            }
        }
        return aggregated.ToString();
    }
}
