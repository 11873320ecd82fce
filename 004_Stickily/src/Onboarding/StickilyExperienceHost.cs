using System;
using System.Threading;
using System.Threading.Tasks;
using TaldaTo;
using TaldaTo.Onboarding;
using Microsoft.Extensions.Logging;

namespace Stickily.Onboarding;

/// <summary>
/// Applies the anchor corner-radius mapping to <see cref="IOnboardingHost"/> calls.
/// </summary>
internal sealed class StickilyExperienceHost : IOnboardingHost
{
    private readonly IOnboardingHost _inner;
    private readonly IReadOnlyDictionary<string, double> _cornerRadii;
    private readonly ISpotlightCorners _corners;
    private readonly Func<bool> _trayAvailable;

    /// <param name="cornerRadii">
    /// The radius each anchor id the walkthrough names needs —
    /// <see cref="StickilyExperience.AnchorCornerRadii"/> in the app.
    /// </param>
    /// <param name="corners">
    /// The overlay the veil draws on while a step is presented; cleared on dismiss.
    /// </param>
    /// <param name="trayAvailable">
    /// Whether the desktop has a status area to point at. Re-evaluated on every present rather than
    /// captured once.
    /// </param>
    public StickilyExperienceHost(
        IOnboardingHost inner,
        IReadOnlyDictionary<string, double> cornerRadii,
        ISpotlightCorners corners,
        Func<bool> trayAvailable)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _cornerRadii = cornerRadii ?? throw new ArgumentNullException(nameof(cornerRadii));
        _corners = corners ?? throw new ArgumentNullException(nameof(corners));
        _trayAvailable = trayAvailable ?? throw new ArgumentNullException(nameof(trayAvailable));
    }

    public void Resize(OnboardingStepSize size) => _inner.Resize(size);

    public async Task<ExperienceStepOutcome> PresentAsync(ExperienceStepContext context, CancellationToken ct)
    {
        try
        {
            // Tray availability is read fresh each time, so a status area appearing or vanishing
            // between steps is reflected.
            _corners.ApplyTrayAvailability(_trayAvailable());
            _corners.ShowVeil();

            // A failure committing corner radii is logged and the step is still presented without
            // rounded corners.
            try
            {
                SpotlightSliverOverlay.CommitAnchorCornerRadii(
                    _corners,
                    _inner,
                    _cornerRadii,
                    context,
                    optionValue: null);
            }
            catch (Exception e)
            {
                TaldaToDiagnostics.Logger.LogWarning(
                    e,
                    "Spotlight: presenting the walkthrough step anchored to the composer failed.");
            }

            // The finally below runs however this ends, including cancellation, so the veil never
            // outlives the step.
            return await _inner.PresentAsync(context, ct).ConfigureAwait(false);
        }
        finally
        {
            // Called without a context, which resets the committed radii before the veil is
            // cleared.
            SpotlightSliverOverlay.CommitAnchorCornerRadii(_corners, _inner, _cornerRadii);
            _corners.ClearVeil();
        }
    }

    public Task ShowSuccessBeatAsync(ExperienceStepContext context, CancellationToken ct)
        => _inner.ShowSuccessBeatAsync(context, ct);

    public AnchorRect? AnchorFrame(AnchorRef anchor)
    {
        var frame = _inner.AnchorFrame(anchor);

        // A radius reported by the inner host is cleared; an unresolved anchor is passed on unchanged.
        if (frame is { CornerRadius: > 0 })
            return frame.Value with { CornerRadius = 0 };

        return frame;
    }

    public void Dismiss()
    {
        // Slivers are cleared before the inner host dismisses its own surface.
        _corners.Clear();
        _inner.Dismiss();
    }

    private double CornerRadiusFor(ExperienceStepContext context)
    {
        // A guided step's anchor takes its radius from the mapping; anything else has none.
        if (context.Step is GuidedExperienceStep guided
            && guided.Anchor.HasValue
            && _cornerRadii.TryGetValue(guided.Anchor.Id, out var radius))
            return radius;

        return 0;
    }
}
