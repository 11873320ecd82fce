// Stands in for PostHog.PostHogOptions of the PostHog .NET client (not served): the project key and the host.
namespace PostHog;

public sealed class PostHogOptions
{
    public string? ProjectApiKey { get; set; }
    public Uri HostUrl { get; set; } = new("https://us.i.posthog.com");
}
