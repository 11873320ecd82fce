namespace TaldaTo;

/// <summary>The account service refused a call or could not be reached (<see cref="Status"/> 0).</summary>
public class LanvabexApiException : Exception
{
    public LanvabexApiException(int status, string code, string? message = null, Exception? inner = null)
        : base(message ?? $"account service answered {status} {code}", inner)
    {
        StatusCode = status;
        ServerError = code;
    }

    /// <summary>The HTTP status, or 0 when no answer came (408 when the sign-in answer never reached the loopback).</summary>
    public int StatusCode { get; }

    /// <summary>The service's error code, e.g. <c>trial_unavailable</c>.</summary>
    public string ServerError { get; }
}
