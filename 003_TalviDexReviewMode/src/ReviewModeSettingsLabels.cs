namespace TalviDex.ReviewMode;

/// <summary>
/// The labels a GTK 4 host uses when it puts Review Mode's settings into a broader
/// settings page of its own.
/// </summary>
public static class ReviewModeSettingsLabels
{
	/// <summary>The heading of Review Mode's own settings section.</summary>
	public const string Title = "Review Mode";

	/// <summary>The label of the show/hide switch.</summary>
	public const string ButtonLabel = "Show the Review button";

	/// <summary>The label of the menu toggle for hosts that use a stateful menu item.</summary>
	public const string MenuLabel = "Show Send Review in the menu";
}
