namespace TaldaTo.Offer;

/// <summary>
/// The size an onboarding or money window opens at on a work area. The offers and the experience (which shows the app)
/// take 98% of the area, at most 1228 x 960 and at least 640 x 480 (the offer standard §2.6); the other screens are a
/// 520 x 620 card, never larger than 98% of the area. An unknown (zero or NaN) area gives the size uncapped.
/// </summary>
public static class LanvabexOfferWindowSizer
{
    public static OfferWindowSize Preferred(double workAreaWidth, double workAreaHeight, OfferWindowStep step)
        => step is OfferWindowStep.Offer or OfferWindowStep.Experience
            ? new(Math.Max(640, Fit(1228, workAreaWidth)), Math.Max(480, Fit(960, workAreaHeight)))
            : new(Fit(520, workAreaWidth), Fit(620, workAreaHeight));

    /// <summary>The step's preferred size, centred on the work area at (<paramref name="areaLeft"/>,
    /// <paramref name="areaTop"/>) and never left of or above it.</summary>
    public static (double Left, double Top, double Width, double Height) CenteredIn(double areaLeft, double areaTop,
        double areaWidth, double areaHeight, OfferWindowStep step)
    {
        var size = Preferred(areaWidth, areaHeight, step);
        return (areaLeft + Math.Max(0, (areaWidth - size.Width) / 2), areaTop + Math.Max(0, (areaHeight - size.Height) / 2),
            size.Width, size.Height);
    }

    public static OfferWindowStep ToWindowStep(Onboarding.OnboardingStepSize size) => size switch
    {
        Onboarding.OnboardingStepSize.Welcome => OfferWindowStep.Welcome,
        Onboarding.OnboardingStepSize.Chooser => OfferWindowStep.Chooser,
        Onboarding.OnboardingStepSize.Experience => OfferWindowStep.Experience,
        _ => OfferWindowStep.Offer,
    };

    private static double Fit(double preferred, double area)
        => double.IsFinite(area) && area > 0 ? Math.Min(preferred, area * 0.98) : preferred;
}
