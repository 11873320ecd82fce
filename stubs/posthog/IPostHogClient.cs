// Stands in for PostHog.IPostHogClient of the PostHog .NET client (not served): event capture only.
namespace PostHog;

public interface IPostHogClient : IDisposable
{
    bool Capture(string distinctId, string eventName, Dictionary<string, object?>? properties = null);
}
