/*
 * Immutable outcome of an account flow: a result type, an optional message and URL, and a pro
 * flag, each set only at construction.
 */
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using AppConstants = Diskaroo.Constants;

namespace Diskaroo.Services;

public sealed class AccountFlowResult
{
    public AccountFlowResultType Type { get; init; }
    public string? Message { get; init; }
    public string? Url { get; init; }
    public bool IsPro { get; init; }
}
