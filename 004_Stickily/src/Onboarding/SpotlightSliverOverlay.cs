using TaldaTo.Onboarding;

namespace Stickily.Onboarding;

/// <summary>
/// Commits the corner radius of a guided step's anchor to the spotlight's corner slivers.
/// </summary>
internal static class SpotlightSliverOverlay
{
    /// <summary>
    /// Shows the slivers around the step's anchor frame with the radius the mapping names. Without a
    /// context, or for a step with no mapped radius or no resolved anchor frame, the slivers are cleared.
    /// </summary>
    /// <param name="optionValue">A radius that takes the place of the mapping's, when given.</param>
    public static void CommitAnchorCornerRadii(
        ISpotlightCorners corners,
        IOnboardingHost host,
        IReadOnlyDictionary<string, double> cornerRadii,
        ExperienceStepContext? context = null,
        double? optionValue = null)
    {
        if (context?.Step is GuidedExperienceStep { Anchor.HasValue: true } guided
            && (optionValue ?? cornerRadii.GetValueOrDefault(guided.Anchor.Id)) is > 0 and var radius
            && host.AnchorFrame(guided.Anchor) is { IsEmpty: false } frame)
        {
            corners.Show(frame, radius);
            return;
        }
        corners.Clear();
    }
}
