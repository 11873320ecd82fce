/*
 * Holds the constants shared with the desktop-entry half of this class, spots the relaunch
 * argument among command-line arguments, and picks the onboarding entry point from the access
 * state.
 */
using TaldaTo.Onboarding;
using SayCopyPaste.ViewModels;

namespace SayCopyPaste.Platform.Linux;

internal static partial class LauncherActions
{
	/// <summary>
	/// Appended to the action's Exec line, so a launch from the dock action carries it and
	/// RequestsSeeOffers detects it.
	/// </summary>
	public const string SeeOffersArgument = "--see-offers";
	public const string SeeOffersActionName = "see-offers";
	public const string SeeOffersActionLabel = "See Trial Offers";

	/// <summary>
	/// Marks entry copies this app wrote, which EnsureDockAction may later overwrite or delete.
	/// </summary>
	internal const string ManagedKey = "X-SayCopyPaste-Managed";
	internal const string DebDesktopFileName = "dev.lanvabex.saycopypaste.desktop";
	internal const string ScriptDesktopFileName = "saycopypaste.desktop";

	private const string MainGroupHeader = "[Desktop Entry]";
	private const string ActionGroupHeader = "[Desktop Action see-offers]";

	public static bool RequestsSeeOffers(IEnumerable<string> args)
		=> args.Contains(SeeOffersArgument, StringComparer.Ordinal);

	/// <summary>
	/// Unentitled maps to OffersFromChip; every other kind maps to OffersFromApp.
	/// </summary>
	public static OnboardingFlowViewModel.FlowEntry OffersEntryFor(AccessStateKind kind)
		=> kind switch
		{
			AccessStateKind.Unentitled => OnboardingFlowViewModel.FlowEntry.OffersFromChip,
			_ => OnboardingFlowViewModel.FlowEntry.OffersFromApp
		};
}
