namespace Markdly.Services;

/// <summary>How one account flow (sign-in, checkout, restore) ended; see <see cref="AccountFlowResult"/>.</summary>
public enum AccountFlowResultType
{
    Success,
    Pending,
    Cancelled,
    Failed,
}
