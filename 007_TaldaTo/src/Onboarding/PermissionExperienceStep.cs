namespace TaldaTo.Onboarding;

/// <summary>A card explaining a permission the desktop will ask for.</summary>
public sealed record PermissionExperienceStep(string Id, string Headline, string PermissionId, string Body, bool OfferDesktopEntry)
    : ExperienceStep(Id, ExperienceStepKind.Permission);
