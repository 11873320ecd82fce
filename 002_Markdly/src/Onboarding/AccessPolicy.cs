using TaldaTo;
using TaldaTo.Offer;
using TaldaTo.Onboarding;
using Markdly.ViewModels;

namespace Markdly.Onboarding;

internal static class AccessPolicy
{
	/// <summary>
	/// Only a paid subscription or a running trial opens the editor on its own.
	/// </summary>
	internal static bool OpensTheApp(AccessState access) => access.Kind is
		AccessStateKind.Entitled or AccessStateKind.TrialActive;

	/// <summary>
	/// An account still being offered a trial unlocks gated features only while the experience is
	/// running.
	/// </summary>
	internal static bool UnlocksGatedFeatures(AccessState access, bool experienceRunning) =>
		OpensTheApp(access) || (experienceRunning && access.Kind == AccessStateKind.OnboardingPass);

	/// <summary>
	/// The &amp;&amp; binds tighter than the or, so this holds only when the access kind matches
	/// one of the two trial states and the step is also deliberate.
	/// </summary>
	internal static bool PreservesMoneySurface(AccessStateKind access, MoneyStep step, OffersOrigin origin) =>
		access is AccessStateKind.TrialActive or AccessStateKind.OnboardingPass &&
		IsDeliberate(step, origin);

	/// <summary>
	/// A Nudge is always deliberate. Offers count as deliberate only when opened from the
	/// onboarding main flow or the shell menu.
	/// </summary>
	internal static bool IsDeliberate(MoneyStep step, OffersOrigin origin) => step == MoneyStep.Nudge ||
		step == MoneyStep.Offers && origin is OffersOrigin.Chooser or OffersOrigin.InApp;

	internal static ShellDestination Destination(LaunchRoute route, AccessState access)
	{
		// The onboarding route always lands in the app, whatever the access state.
		if (route == LaunchRoute.Experience) return ShellDestination.App;
		if (LanvabexLaunchRouter.IsHold(route)) return ShellDestination.Hold;
		// Any money surface that maps to a step takes precedence over opening the app, even for a
		// subscribed user.
		if (StepFor(access) is not null) return ShellDestination.Money;
		// Without a money step, any access that cannot open the app is sent to Hold.
		return OpensTheApp(access) ? ShellDestination.App : ShellDestination.Hold;
	}

	/// <summary>
	/// The money step access calls for outside the experience: a pass opens only the run, so its
	/// account is still offered a trial.
	/// </summary>
	internal static MoneyStep? StepFor(AccessState access) => access.Kind == AccessStateKind.OnboardingPass
		? MoneyStep.TrialChooser : StepFor(MoneySurfaceRouter.For(access));

	internal static MoneyStep? StepFor(MoneySurface surface) => surface switch
	{
		MoneySurface.TrialChooser => MoneyStep.TrialChooser,
		MoneySurface.ExpiryChooser => MoneyStep.TrialExpiry,
		MoneySurface.FinalWall => MoneyStep.FinalPaywall,
		_ => null
	};
}

/// <summary>
/// The onboarding pipeline's size instruction turned into the default for the editor
/// window. The embedded choosesPlan screens draw into the editor window, so they open
/// at the editor's default, capped to the work area; every other screen uses the
/// package's own sizing. Pure size maths.
/// </summary>
internal static class EditorWindowSize
{
	/// <summary>
	/// The editor's default window size - 1100x700, capped to the work area by
	/// <see cref="For"/>.
	/// </summary>
	public const double Width = 1100;
	/// <summary>
	/// On a 1280x600 work area this gives 1100x600. A zero or negative dimension is treated as
	/// unknown and falls back to the default.
	/// </summary>
	public const double Height = 700;

	/// <summary>The size the editor window uses for a work area, capped to it.</summary>
	public static OfferWindowSize For(double workAreaWidth, double workAreaHeight) => new(
		workAreaWidth > 0 ? Math.Min(Width, workAreaWidth) : Width,
		workAreaHeight > 0 ? Math.Min(Height, workAreaHeight) : Height);

	/// <summary>
	/// Whether an onboarding screen draws into the editor window rather than into
	/// its own: only the embedded choosesPlan screens the editor hosts.
	/// </summary>
	public static bool IsShownOnEditor(OnboardingStepSize size) =>
		size == OnboardingStepSize.Chooser;

	/// <summary>
	/// Where an onboarding screen's window opens: the editor's default for screens
	/// the editor hosts, the package's preferred size for the rest.
	/// </summary>
	public static OfferWindowSize ForStep(OnboardingStepSize size, double workAreaWidth, double workAreaHeight) =>
		IsShownOnEditor(size)
			? For(workAreaWidth, workAreaHeight)
			: LanvabexOfferWindowSizer.Preferred(workAreaWidth, workAreaHeight,
				LanvabexOfferWindowSizer.ToWindowStep(size));

	/// <summary>
	/// The window's top-left on an output's work area: centred on both axes, but
	/// never left of or above the area's origin however small the area is. Pure
	/// arithmetic.
	/// </summary>
	public static (int X, int Y) Centred(int areaX, int areaY, int areaWidth, int areaHeight,
		int width, int height) => (
		areaX + Math.Max(0, (areaWidth - width) / 2),
		areaY + Math.Max(0, (areaHeight - height) / 2));
}

/// <summary>
/// The app's offer screen defaults: the desktop builtin configuration with the app's
/// name, value type and guarantee line, its resolution without an app setup, and the
/// helpers onboarding reads from resolved screens.
/// </summary>
public static class MarkdlyOffers
{
	/// <summary>Offer setups on desktop.</summary>
	public const bool OfferSetupsOnDesktop = true;

	/// <summary>The shared guarantee line stays on.</summary>
	public const bool ShowGuarantee = true;

	/// <summary>Whether the trial chooser surface lands directly on the offers screen
	/// for these screens.</summary>
	public static bool OpensOffersDirectly(ResolvedOfferScreens screens) =>
		MoneySurfaceRouter.OpensOffersDirectly(MoneySurface.TrialChooser, screens);

	/// <summary>The nudge's surfacing rhythm the resolved screens carry.</summary>
	public static ResolvedOfferScreens.NudgeCadence NudgeCadence(ResolvedOfferScreens screens) =>
		screens.Nudge.Cadence;

	/// <summary>
	/// The builtin-only resolution: desktop defaults with no app setup.
	/// </summary>
	public static ResolvedOfferScreens BuiltinScreens() =>
		OfferScreens.Resolve(Builtin, null);

	/// <summary>Desktop framework defaults with the app's name, value type and
	/// guarantee line.</summary>
	public static OfferScreensBuiltin Builtin { get; } =
		OfferScreensBuiltin.Desktop(
			"Markdly",
			"markdly",
			AppValueType.Rva,
			ShowGuarantee,
			null,
			null,
			null,
			true);
}
