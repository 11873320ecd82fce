namespace Markdly.Services.Editor;

/// <summary>
/// A single contiguous replacement between two versions of the text: starting at
/// <c>Start</c> (a UTF-16 index in either version), <c>RemovedLength</c> units of
/// the old text were replaced by <c>Inserted</c>. Typing, deleting, pasting or
/// formatting a selection is a single splice, which is what lets the visual editor
/// send <em>what changed</em> instead of its whole text on every edit. Pure string
/// manipulation, so it is testable without GTK or the bridge.
/// </summary>
internal readonly record struct TextSplice(int Start, int RemovedLength,
										   string Inserted)
{
	/// <summary>
	/// The single replacement that rewrites <paramref name="before"/> into
	/// <paramref name="after"/>, or <c>null</c> when they are identical. The changed
	/// region is bounded by the longest common prefix and suffix, then nudged off any
	/// UTF-16 surrogate-pair boundary so an edit touching an astral character (an
	/// emoji) is one swallowed-and-reinserted character rather than a lone surrogate
	/// on either side - lone surrogates are how a half-applied replacement would
	/// corrupt the text. The parts trimmed back out stay common to both, so any minimal
	/// boundary yields an identical result in the end.
	/// </summary>
	public static TextSplice? Between(string before, string after)
	{
		before ??= string.Empty;
		after ??= string.Empty;
		// Equal strings give null, so callers never receive an empty splice such as (0, 0, "").
		if (string.Equals(before, after, StringComparison.Ordinal)) return null;

		// Both scans are limited to the shorter length. Together with the limit minus start bound
		// on the suffix, this keeps the prefix and suffix from overlapping, as in "aa" to "aaa",
		// which gives (2, 0, "a").
		int limit = Math.Min(before.Length, after.Length);
		int start = 0;
		while (start < limit && before[start] == after[start]) start++;
		// A common prefix that ends with half an astral character would split a
		// replacement: back up one unit and let that whole character be replaced.
		if (start > 0 && start < before.Length && IsSecondHalf(before, start)) start--;

		// For "abc" to "aXc", start is 1 and suffix is 1, which gives (1, 1, "X").
		int suffix = 0;
		while (suffix < limit - start
			&& before[before.Length - 1 - suffix] == after[after.Length - 1 - suffix])
			suffix++;
		// Symmetrically: a common suffix must not start on the second half of a
		// character - shrink it until it starts on a whole one.
		while (suffix > 0 && IsSecondHalf(before, before.Length - suffix)) suffix--;

		// Shrinking the prefix or suffix only widens the removed and inserted parts by characters
		// common to both strings, so ApplyTo still rebuilds after.
		return new TextSplice(start, before.Length - start - suffix,
			after.Substring(start, after.Length - start - suffix));
	}

	/// <summary>Whether <paramref name="i"/> points at the second UTF-16 unit of an
	/// astral character (or at the \n of a \r\n pair a decoder would read as one).</summary>
	private static bool IsSecondHalf(string s, int i) =>
		i > 0 && i < s.Length
		&& (char.IsLowSurrogate(s[i]) && char.IsHighSurrogate(s[i - 1])
			|| s[i] == '\n' && s[i - 1] == '\r');

	/// <summary>Applies the splice to the text it was computed from, reproducing the
	/// <c>after</c> text of <see cref="Between"/>.</summary>
	public string ApplyTo(string text)
		=> text[..Start] + Inserted + text[(Start + RemovedLength)..];
}
