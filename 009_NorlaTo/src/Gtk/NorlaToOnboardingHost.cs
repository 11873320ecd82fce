using Gtk;
using TaldaTo.Offer;
using TaldaTo.Onboarding;
using TalviDex;

namespace NorlaTo.Gtk;

/// <summary>
/// The flow window's onboarding host: the shared GTK host (<see cref="LanvabexGtkOnboardingHost"/>)
/// on the window's overlay, with NorlaTo's anchors (the demo's capture door) registered with
/// their corner radius so the spotlight's cut-out follows the control's rounding.
/// </summary>
internal sealed class NorlaToOnboardingHost : IOnboardingHost
{
    private readonly LanvabexGtkOnboardingHost _inner;

    public NorlaToOnboardingHost(Overlay container, Window window, OfferTheme theme)
    {
        _inner = new LanvabexGtkOnboardingHost(container, window, theme);
    }

    public void RegisterAnchor(string id, Widget widget, double cornerRadius) =>
        _inner.RegisterAnchor(id, widget, Math.Max(0, cornerRadius));

    public void Resize(OnboardingStepSize size) => _inner.Resize(size);

    public AnchorRect? AnchorFrame(AnchorRef anchor) => _inner.AnchorFrame(anchor);

    public Task<ExperienceStepOutcome> PresentAsync(ExperienceStepContext context, CancellationToken ct) =>
        _inner.PresentAsync(context, ct);

    public Task ShowSuccessBeatAsync(ExperienceStepContext context, CancellationToken ct) =>
        _inner.ShowSuccessBeatAsync(context, ct);

    public void Dismiss() => _inner.Dismiss();
}
