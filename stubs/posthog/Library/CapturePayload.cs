// Stands in for the PostHog .NET client's PostHog.Library helpers (not served): the body of one capture.
namespace PostHog.Library;

public static class CapturePayload
{
    /// <summary>One event in PostHog's capture format, stamped now.</summary>
    public static Dictionary<string, object?> For(string? apiKey, string distinctId, string eventName,
        Dictionary<string, object?>? properties) => new()
    {
        ["api_key"] = apiKey,
        ["event"] = eventName,
        ["distinct_id"] = distinctId,
        ["properties"] = properties ?? new Dictionary<string, object?>(),
        ["timestamp"] = DateTimeOffset.UtcNow.ToString("O"),
    };
}
