namespace TaldaTo.Onboarding;

/// <summary>Which face the one sign-in surface shows.</summary>
public enum SignInPhase
{
    /// <summary>The account service has not answered yet: nothing is shown.</summary>
    UnknownYet,
    /// <summary>The provider picker.</summary>
    Picker,
    /// <summary>The account is known; it signs in again as itself.</summary>
    AccountAware,
    /// <summary>A hold that is still asking the service again.</summary>
    HoldAsking,
    /// <summary>A hold showing its doors (sign in, retry).</summary>
    HoldDoors,
}
