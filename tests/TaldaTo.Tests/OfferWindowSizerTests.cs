using TaldaTo.Offer;

namespace TaldaTo.Tests;

public sealed class OfferWindowSizerTests
{
    /// <summary>
    /// Offer takes 98% of the area (800×600 → 784×588), kept between 640×480 and 1228×960. Chooser
    /// takes 98% with no floor (400×300 → 392×294). SignIn and Welcome stay 520×620, even for a
    /// zero or NaN area.
    /// </summary>
    [Theory]
    [InlineData(1920, 1080, OfferWindowStep.Offer, 1228, 960)]
    [InlineData(800, 600, OfferWindowStep.Offer, 784, 588)]
    [InlineData(600, 400, OfferWindowStep.Offer, 640, 480)]
    [InlineData(1920, 1080, OfferWindowStep.SignIn, 520, 620)]
    [InlineData(400, 300, OfferWindowStep.Chooser, 392, 294)]
    [InlineData(0, double.NaN, OfferWindowStep.Welcome, 520, 620)]
    public void OffersFillTheAreaAndCardsStayCardSized(double width, double height, OfferWindowStep step, double w, double h)
        => Assert.Equal(new OfferWindowSize(w, h), LanvabexOfferWindowSizer.Preferred(width, height, step));
}
