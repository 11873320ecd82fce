namespace Markdly.Services;

/// <summary>
/// Holds the outcome of one account flow (sign-in, checkout, restore). Message is optional.
/// </summary>
public sealed class AccountFlowResult
{
    public AccountFlowResultType Type { get; init; }
    public string? Message { get; init; }
}
