namespace TaldaTo.Onboarding;

/// <summary>One step of the first-run experience.</summary>
public abstract record ExperienceStep(string Id, ExperienceStepKind Kind)
{
    /// <summary>A step done in the app itself, spotlighting <paramref name="anchor"/>; it completes when the app
    /// reports <paramref name="completionSignal"/> (the step's id when none is given).</summary>
    public static GuidedExperienceStep Guided(string id, string title, string ask, AnchorRef anchor,
        string? completionSignal = null, HotkeyRef hotkey = default, bool skippable = false, string? successMessage = null)
        => new(id, title, ask, anchor, completionSignal ?? id, hotkey, skippable, successMessage);

    /// <summary>A card that says something and is dismissed.</summary>
    public static CardExperienceStep Card(string id, string title, string body, string? actionLabel = null, bool skippable = false)
        => new(id, title, body, actionLabel, skippable);

    /// <summary>A card that explains a permission the desktop will ask for.</summary>
    public static PermissionExperienceStep Permission(string id, string headline, string permissionId, string body,
        bool offerDesktopEntry = false)
        => new(id, headline, permissionId, body, offerDesktopEntry);
}

