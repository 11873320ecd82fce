namespace TaldaTo;

/// <summary>What a checkout is opened for.</summary>
public sealed class PaddlePlan
{
    public string? Plan { get; init; }

    public string? PriceId { get; init; }

    public Uri? ReturnUrl { get; init; }
}
