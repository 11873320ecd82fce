/*
 * Bundles three optional string identifiers into one immutable record with value-based equality.
 */
namespace Diskaroo.Services
{
    public sealed record AnalyticsSessionContext(
        string? DistinctId,
        string? SessionToken,
        string? TaldaToId);
}
