namespace TaldaTo.Onboarding;

/// <summary>What the trial chooser may offer.</summary>
public static class TrialChooserPolicy
{
    /// <summary>"Try now" (a no-card trial) is offered only to an account that is known to be unentitled and has never
    /// had a trial; Unknown, paid, running or spent trials get no new one here.</summary>
    public static bool TryNowAvailable(AccessState access)
        => access is { Kind: AccessStateKind.Unentitled, Trial: null };
}
