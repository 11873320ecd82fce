/*
 * Five states for the account's shared links: loading, signed out, failed, empty, or rows.
 */
namespace NorlaTo.Services;

public enum AccountSharedLinksState
{
    Loading = 0,
    SignedOut = 1,
    Failed = 2,
    Empty = 3,
    Rows = 4,
}
