namespace TaldaTo.Onboarding;

/// <summary>The expiry chooser's Extend button, from press to answer.</summary>
public static class TrialExtendInteraction
{
    public const string FailedText = "We couldn't extend your trial just now. Please try again.";
    public const string RefusedText = "Your trial can't be extended any further.";

    /// <summary>Pressed: busy, no error, the door stays until the answer.</summary>
    public static TrialExtendPresentation Started() => new(true, null, true, false);

    /// <summary>Extended: the extension is spent. Refused: the door closes with the refusal. No answer (an exception
    /// or none at all): the door stays open to try again.</summary>
    public static TrialExtendPresentation Resolve(TrialExtensionResult? result, Exception? failure)
    {
        if (result is { Extended: true })
            return new(false, null, false, true);
        if (failure is not null || result is null)
            return new(false, FailedText, true, false);
        return new(false, RefusedText, false, false);
    }
}
