namespace Diskaroo.Services;

/// <summary>How one account flow (sign-in, checkout, restore) ended; see <see cref="AccountFlowResult"/>.</summary>
public enum AccountFlowResultType
{
    /// <summary>Nothing was needed (e.g. already signed in).</summary>
    None,
    Success,
    Pending,
    TimedOut,
    Cancelled,
    Expired,
    ConsentRequired,
    ConfigurationFailed,
    Failure,
}
