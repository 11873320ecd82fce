/*
 * An account's app rows and bundle flag, with a shared empty instance.
 */
namespace NorlaTo.Services.Account;

public sealed record AccountAppsSnapshot(
    IReadOnlyList<AccountAppRow> Apps,
    bool OwnsBundle)
{
    public static AccountAppsSnapshot Empty { get; } = new(Array.Empty<AccountAppRow>(), OwnsBundle: false);
}
