/*
 * Holds the outcome of an account action: a result kind plus an optional message, link and pro
 * flag. Four static factories each set the kind and the fields that go with it.
 */
namespace Stickily.Services;

public sealed class AccountActionResult
{
    public AccountActionResultType Type { get; init; }
    public string? Message { get; init; }
    public string? Url { get; init; }
    public bool IsPro { get; init; }

    /// <summary>
    /// Success is the only factory that sets IsPro or Url; the others leave Url null and IsPro
    /// false.
    /// </summary>
    public static AccountActionResult Success(string? message = null, bool isPro = false, string? url = null) => new()
    {
        Type = AccountActionResultType.Success,
        Message = message,
        IsPro = isPro,
        Url = url
    };

    /// <summary>
    /// Failed, AuthRequired and Timeout differ only in Type, and each takes a required message.
    /// </summary>
    public static AccountActionResult Failed(string message) => new()
    {
        Type = AccountActionResultType.Failed,
        Message = message
    };

    public static AccountActionResult AuthRequired(string message) => new()
    {
        Type = AccountActionResultType.AuthRequired,
        Message = message
    };

    public static AccountActionResult Timeout(string message) => new()
    {
        Type = AccountActionResultType.Timeout,
        Message = message
    };
}
