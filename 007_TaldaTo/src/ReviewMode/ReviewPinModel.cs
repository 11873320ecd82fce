namespace TaldaTo.ReviewMode;

/// Which accessibility roles one toolkit can show, judged from its OWN tree.
/// Deliberately two flat sets rather than anything richer, because this is a
/// CONTRACT: the collectors agree only on these names.
///
/// What counts as a Document is that toolkit's own taxonomy, not a shared
/// one. If a toolkit grew a notion of its own, only this table would change,
/// not the collector.
public sealed record ReviewPinRoleTable(
	IReadOnlySet<string> DocumentRoles,
	IReadOnlySet<string> WithheldRoles);

/// Who counts as a document, and which roles may be shown at all,
/// for each toolkit.
///
/// A class rather than a pair of literals inside the collector, so that
/// tests can check the exact values the binary ships with instead of a copy
/// that drifts. Nothing that talks to an accessibility API belongs here, and
/// a role name is plain data.
///
/// Sets are CASE-SENSITIVE ordinal, matching how accessibility role names
/// compare elsewhere.
public static class ReviewPinPrivacy
{
	/// The role table for WPF's own tree.
	public static ReviewPinRoleTable Wpf { get; } = new(
		DocumentRoles: new HashSet<string>(StringComparer.Ordinal) { "Document" },
		WithheldRoles: new HashSet<string>(StringComparer.Ordinal)
		{
			// Type tokens that carry the user's text.
			"Edit", "Document",

			"List", "ListItem", "DataGrid", "DataItem",
			"Tree", "TreeItem", "Table", "ComboBox",

			// Header: a column header is the identifier of the cell under it.
			// HeaderItem: the same again, for the column's own header item.
			"Header", "HeaderItem",

			// Hyperlink is deliberately allowed: link text is ordinary prose,
			// and withholding it would cost recall for no privacy gain.
		});

	/// The role table for GTK's own tree.
	public static ReviewPinRoleTable Gtk { get; } = new(
		DocumentRoles: new HashSet<string>(StringComparer.Ordinal) { "Document" },
		WithheldRoles: new HashSet<string>(StringComparer.Ordinal)
		{
			// Entries whose contents are the user's own text.
			"TextBox", "SearchBox", "SpinButton",

			// Rows and cells of lists and grids.
			"List", "ListItem", "Row", "Cell", "GridCell",

			// Header: a column header is the identifier of the cell under it.
			// RowHeader: the row's own index, read the same way.
			"ColumnHeader", "RowHeader",

			// A grid has to be withheld as a whole: withholding its rows
			// separately would still let a cell be read through the grid.
			"Grid",

			// ComboBox: the same "only its label" rule as WPF.
			"Tree", "TreeGrid", "TreeItem", "Table", "ComboBox",
		});

	/// <summary>
	/// The verdict for one published chain, before anything leaves the process.
	/// </summary>
	public sealed record Decision(bool InDocument, bool KeepsWords);

	/// <summary>
	/// One rule, two verdicts. Testable without a toolkit running.
	///
	/// "Which roles may be shown at all" is the table's
	/// WithheldRoles; "who counts as a document" is DocumentRoles.
	/// </summary>
	/// <param name="chainRoles">Every segment's RAW role name, outermost
	/// first.</param>
	/// <param name="roles">The toolkit's own table.</param>
	/// <param name="extraDocumentRoles">Further roles that count as a
	/// document, for anything that cannot go through a table.</param>
	/// <param name="chainIdentifiers">Every segment's accessible identifier.
	/// It is compared as an EXACT match and never as a prefix.</param>
	/// <param name="privateIdentifiers">Identifiers whose presence anywhere in
	/// the chain makes it count as a document.</param>
	/// <returns>InDocument for content a document would produce; KeepsWords
	/// when the chain is neither a document nor holds a withheld role.</returns>
	public static Decision Decide(
		IReadOnlyList<string> chainRoles,
		ReviewPinRoleTable roles,
		IReadOnlySet<string>? extraDocumentRoles = null,
		IReadOnlyList<string>? chainIdentifiers = null,
		IReadOnlySet<string>? privateIdentifiers = null)
	{
		ArgumentNullException.ThrowIfNull(chainRoles);
		ArgumentNullException.ThrowIfNull(roles);

		// An identifier match makes the chain a document whatever its roles; a null or empty
		// identifier set never does, and the match is exact.
		bool privateByIdentifier = chainIdentifiers is not null
			&& privateIdentifiers is { Count: > 0 }
			&& chainIdentifiers.Any(privateIdentifiers.Contains);
		// Extra document roles add to the table's; a null extra set adds nothing, and any single
		// segment anywhere in the chain is enough.
		bool inDocument = privateByIdentifier
			|| chainRoles.Any(r => roles.DocumentRoles.Contains(r) || extraDocumentRoles?.Contains(r) == true);
		// Withholding is checked separately, so "Document" being in both WPF sets still reaches
		// InDocument rather than only losing words.
		bool withheld = chainRoles.Any(roles.WithheldRoles.Contains);
		// Words survive only when both checks pass; an empty chain with no private identifiers
		// gives (false, true).
		return new Decision(inDocument, KeepsWords: !inDocument && !withheld);
	}

	/// <summary>
	/// What may be spoken as a pinned point's words.
	///
	/// Shared because this is privacy policy, and a second copy would drift.
	/// Private-use characters are removed, line breaks become spaces, and text
	/// longer than the limit is cut and ends in an ellipsis.
	/// </summary>
	public static string? Clean(string? text, int limit = 200)
	{
		// Icon characters are removed before trimming, so text that was only icons and spaces ends
		// up empty and yields null rather than "".
		string? stripped = WithoutPrivateUse(text)?.Trim();
		if (string.IsNullOrEmpty(stripped))
		{
			return null;
		}
		// "\r\n" goes first so a Windows line break becomes one space, not two.
		string oneLine = stripped.Replace("\r\n", " ", StringComparison.Ordinal)
			.Replace('\n', ' ')
			.Replace('\r', ' ');
		// The limit counts UTF-16 code units after joining lines; at exactly the limit the text
		// comes back uncut and without an ellipsis.
		if (oneLine.Length <= limit)
		{
			return oneLine;
		}
		// The ellipsis is added after the cut, so the result can be one character longer than the
		// limit.
		return ReviewContextBuilder.Cut(oneLine, limit) + "…";
	}

	// Private Use Area code points are what the toolkits spell their symbolic
	// icon names with. Left in place they are read as noise, as silence, or as
	// a wrong word; they name a symbol from a font, not anything on this
	// machine.

	/// <summary>
	/// Every private-use code point, gone: U+E000-U+F8FF in the BMP, and
	/// everything from U+F0000 up in the supplementary planes.
	/// </summary>
	internal static string? WithoutPrivateUse(string? text)
	{
		if (text is null)
		{
			return null;
		}
		var kept = new System.Text.StringBuilder(text.Length);
		for (int i = 0; i < text.Length; i++)
		{
			char c = text[i];
			// A single BMP char in this range is an icon glyph and is dropped on its own; no
			// pairing is needed.
			if (c is >= '\uE000' and <= '\uF8FF')
			{
				continue;
			}
			// A high surrogate is only a character when a low one follows it.
			if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
			{
				// The pair is always consumed together, so a kept supplementary character keeps
				// both halves in order.
				int code = char.ConvertToUtf32(c, text[i + 1]);
				i++;
				// Planes 15 and 16 are wholly private use, so any code point from 0xF0000 up is
				// dropped.
				if (code >= 0xF0000)
				{
					continue;
				}
				kept.Append(c).Append(text[i]);
				continue;
			}
			// A lone surrogate is kept as it stands rather than removed.
			kept.Append(c);
		}
		return kept.ToString();
	}
}

/// A heading seen in a chain, with its accessible identifier when it has one.
public sealed record ReviewHeading(string Text, string? Identifier = null);

/// The privacy rules one review context supplies, with empty defaults.
public sealed class ReviewPinRules
{
	public IReadOnlySet<string> DocumentRoles { get; }
	public IReadOnlySet<string> PrivateIdentifiers { get; }
	public IReadOnlySet<string> PrivateHeadingIdentifiers { get; }
	public Func<ReviewHeading, bool> HeadingIsPrivate { get; }

	public ReviewPinRules(
		IReadOnlySet<string>? documentRoles = null,
		IReadOnlySet<string>? privateIdentifiers = null,
		IReadOnlySet<string>? privateHeadingIdentifiers = null,
		Func<ReviewHeading, bool>? headingIsPrivate = null)
	{
		// Missing sets become empty ones, so the rule checks never meet null.
		DocumentRoles = documentRoles ?? new HashSet<string>();
		PrivateIdentifiers = privateIdentifiers ?? new HashSet<string>();
		PrivateHeadingIdentifiers = privateHeadingIdentifiers ?? new HashSet<string>();
		HeadingIsPrivate = headingIsPrivate ?? (_ => false);
	}

	public static ReviewPinRules From(IReviewModeContext? context)
	{
		if (context is null)
		{
			return new ReviewPinRules();
		}
		return new ReviewPinRules(
			context.DocumentRoles,
			context.PrivateIdentifiers,
			context.PrivateHeadingIdentifiers,
			context.HeadingIsPrivate);
	}

	/// A heading is private when its identifier is listed, or when the
	/// context's own test says so.
	public bool IsPrivate(ReviewHeading heading)
	{
		ArgumentNullException.ThrowIfNull(heading);
		string? identifier = heading.Identifier;
		// A null identifier skips the list and leaves the decision to the context's own test.
		if (identifier is not null && PrivateHeadingIdentifiers.Contains(identifier))
		{
			return true;
		}
		return HeadingIsPrivate(heading);
	}
}
