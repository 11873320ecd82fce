using System;
using System.Collections.Generic;

namespace TaldaTo.ReviewMode;

/// <summary>
/// What Review Mode knows about the page it is reviewing - the seam to the product.
/// </summary>
public interface IReviewModeContext
{
	/// <summary>
	/// Whether the app itself is covered in the review.
	/// </summary>
	bool IsAppCovered { get; }

	/// <summary>
	/// Fires when <see cref="IsAppCovered"/> changes.
	/// </summary>
	event EventHandler IsAppCoveredChanged;

	/// <summary>
	/// The preceding lines for a crop, in order.
	/// </summary>
	IReadOnlyList<ReviewContextLine> ContextLines(ReviewWindow window);

	/// <summary>
	/// Identifiers whose presence marks a heading as off-limits. Empty by default.
	/// </summary>
	IReadOnlySet<string> PrivateIdentifiers => ReviewModeContextDefaults.EmptySet;

	/// <summary>
	/// As <see cref="PrivateIdentifiers"/>, but for headings. Empty by default.
	/// </summary>
	IReadOnlySet<string> PrivateHeadingIdentifiers => ReviewModeContextDefaults.EmptySet;

	/// <summary>
	/// Whether <paramref name="heading"/> is private. False by default; a context with a
	/// wider notion overrides it.
	/// </summary>
	public bool HeadingIsPrivate(ReviewHeading heading) => false;

	/// <summary>
	/// What a row's text is judged against before a pin accepts it as something a finding
	/// can be about. Empty by default.
	/// </summary>
	IReadOnlySet<string> DocumentRoles => ReviewModeContextDefaults.EmptySet;

	/// <summary>
	/// Regions of the window to obscure in the screenshot. Empty by default.
	/// </summary>
	IReadOnlyList<ReviewRedaction> Redactions(ReviewWindow window) => [];
}

/// <summary>
/// Holds the shared empty set that the interface's default members return, so a context that
/// overrides none of them gets no private identifiers, headings or roles.
/// </summary>
public static class ReviewModeContextDefaults
{
	/// <summary>
	/// One instance is shared by every context that keeps the defaults. It is typed read-only so
	/// callers cannot add to it through the interface.
	/// </summary>
	public static IReadOnlySet<string> EmptySet { get; } = new HashSet<string>();
}
