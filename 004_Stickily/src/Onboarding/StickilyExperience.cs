using TaldaTo;
using TaldaTo.Offer;
using TaldaTo.Onboarding;

namespace Stickily.Onboarding;

/// <summary>
/// Sticki.ly's own experience decisions, expressed against <c>TaldaTo</c>'s domain.
/// </summary>
/// <remarks>
/// Nothing here names GTK.
/// </remarks>
internal static class StickilyExperience
{
    /// <summary>What the two shared screens let someone value before being asked for anything.</summary>
    public const string Promise = "Sticky notes that follow you to every device.";

    /// <summary>
    /// The anchor the first step's spotlight lands on: the composer.
    /// </summary>
    public const string ComposerAnchorId = "first_sticki_composer";

    /// <summary>
    /// The guided step uses this id both as its step id and as its fourth argument.
    /// </summary>
    public const string FirstStickiStepId = "first_sticki";
    public const string FirstStickiTitle = "Create your first Sticki";
    public const string FirstStickiAsk = "Type anything: a thought, a list, a reminder. Post it and it starts syncing to your other devices.";

    /// <summary>
    /// IsTrayCard matches on this id, so renaming it changes which step is optional without a tray.
    /// </summary>
    public const string TrayPointerStepId = "tray_home";
    public const string TrayPointerTitle = "Sticki.ly lives in your system tray";
    public const string TrayPointerBody = "Click its icon any time to open your Stickis. Everything you write syncs to your other devices.";

    /// <summary>
    /// The first-run walkthrough: the first Sticki, then the tray pointer.
    /// </summary>
    public static OnboardingConfig Config(object? lockup = null) => new()
    {
        AppSlug = "stickily",
        AppName = "Sticki.ly",
        Promise = Promise,
        ValueType = AppValueType.Rva,
        OfferSetupsOnDesktop = true,
        Lockup = lockup,
        Steps = Steps()
    };

    /// <summary>
    /// Whether a step is this app's tray-pointer card: a card step with the tray pointer's id.
    /// </summary>
    public static bool IsTrayCard(ExperienceStep step) =>
        step is CardExperienceStep && string.Equals(step.Id, TrayPointerStepId, StringComparison.Ordinal);

    /// <summary>
    /// Whether this particular step may be skipped: every step when the access state makes
    /// steps optional, and the tray card when there is no tray.
    /// </summary>
    public static bool StepIsOptional(ExperienceStep step, AccessState access, bool trayAvailable) =>
        LanvabexLaunchRouter.ExperienceStepsAreOptional(access)
        || (IsTrayCard(step) && !trayAvailable);

    /// <summary>The walkthrough's steps: the guided composer step, then the tray card.</summary>
    public static IReadOnlyList<ExperienceStep> Steps() =>
    [
        ExperienceStep.Guided(
            FirstStickiStepId,
            FirstStickiTitle,
            FirstStickiAsk,
            new AnchorRef(ComposerAnchorId),
            FirstStickiStepId,
            default(HotkeyRef),
            true,
            null),
        ExperienceStep.Card(TrayPointerStepId, TrayPointerTitle, TrayPointerBody, null, true)
    ];

    /// <summary>
    /// The spotlight corner radius for each anchor the walkthrough names.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, double> AnchorCornerRadii =
        new Dictionary<string, double>(StringComparer.Ordinal)
        {
            [ComposerAnchorId] = 10d
        };
}
