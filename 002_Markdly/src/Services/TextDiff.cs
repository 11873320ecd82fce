namespace Markdly.Services;

/// <summary>Computes the minimal contiguous change between two strings.</summary>
/// <remarks>
/// Prefix/suffix common-span diff: it finds the largest shared prefix and
/// suffix and reports the one edit that turns <c>oldText</c> into
/// <c>newText</c>. The whole middle is replaced as a unit.
///
/// Surrogate-pair–aware: neither the common prefix nor the common suffix is
/// allowed to split a surrogate pair. A pair that would be split is shifted
/// into the changed middle.
/// </remarks>
public static class TextDiff
{
    /// <returns>The edit, or <c>null</c> when the strings are already equal.</returns>
    public static Edit? Compute(string oldText, string newText)
    {
        oldText ??= string.Empty;
        newText ??= string.Empty;
        if (string.Equals(oldText, newText, StringComparison.Ordinal)) return null;

        // The prefix is bounded by the shorter string, so indexing both strings stays in range.
        var max = Math.Min(oldText.Length, newText.Length);
        var prefix = 0;
        while (prefix < max && oldText[prefix] == newText[prefix]) prefix++;

        // Don't leave a cut inside a surrogate pair. A low surrogate right after
        // the common prefix means the pair was split; back off one so the whole
        // pair belongs to the changed region.
        if (prefix > 0 && prefix < newText.Length && char.IsLowSurrogate(newText[prefix]))
        {
            // Common text ends with a lone high surrogate: walk it into the change.
            prefix--;
        }
        // Each string is checked separately because the prefix can stop where only one side
        // continues a surrogate pair.
        if (prefix > 0 && prefix < oldText.Length && char.IsLowSurrogate(oldText[prefix]))
        {
            // Removed portion would start on a low surrogate: put the pair in the
            // variable window.
            prefix--;
        }

        // The suffix is limited to what remains after the prefix, so the two never overlap. For
        // example, "aa" to "aaa" gives prefix 2 and maxSuffix 0, which yields Edit(2, 0, "a").
        var maxSuffix = Math.Min(oldText.Length - prefix, newText.Length - prefix);
        var suffix = 0;
        while (suffix < maxSuffix && oldText[oldText.Length - 1 - suffix] == newText[newText.Length - 1 - suffix]) suffix++;

        // oldText[oldText.Length - suffix] is the first character of the common
        // suffix on the old string. Don't leave a low surrogate unpaired there.
        if (suffix > 0 && char.IsLowSurrogate(oldText[oldText.Length - suffix]))
        {
            suffix--;
        }

        // For example, "cat" to "cut" gives prefix 1 and suffix 1, so Edit(1, 1, "u").
        return new Edit(
            prefix,
            oldText.Length - prefix - suffix,
            newText.Substring(prefix, newText.Length - prefix - suffix));
    }

    /// <summary>Replaces <c>RemoveLength</c> chars at <c>Start</c> with <c>Insert</c>.</summary>
    public readonly record struct Edit(int Start, int RemoveLength, string Insert)
    {
        /// <summary>
        /// Start and RemoveLength index the old text. Applying the edit to a different string can
        /// throw or produce a misplaced change.
        /// </summary>
        public string ApplyTo(string text) =>
            text.Remove(Start, RemoveLength).Insert(Start, Insert);
    }
}
