/*
 * Three results of binding a claim: bound, not bound, or a recoverable error.
 */
namespace NorlaTo.Services.Account;

public enum ClaimBindOutcome
{
    Bound = 0,
    NotBound = 1,
    RecoverableError = 2,
}
