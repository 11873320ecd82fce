using TaldaTo.Offer;

namespace TaldaTo.Onboarding;

/// <summary>An app's first-run experience: who it is, what it promises, and its steps in order.</summary>
public sealed record OnboardingConfig
{
    public string AppSlug { get; init; } = "";

    public string AppName { get; init; } = "";

    /// <summary>The one line the welcome makes.</summary>
    public string Promise { get; init; } = "";

    public AppValueType ValueType { get; init; }

    /// <summary>Offer setups from the service are used on desktop (else the built-in screens only).</summary>
    public bool OfferSetupsOnDesktop { get; init; }

    /// <summary>The app's lockup image, in whatever form its toolkit draws.</summary>
    public object? Lockup { get; init; }

    public IReadOnlyList<ExperienceStep> Steps { get; init; } = [];
}
