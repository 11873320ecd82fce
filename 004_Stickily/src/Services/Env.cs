namespace Stickily.Services;

/// <summary>Values the environment may set for this build.</summary>
public static class Env
{
    /// <summary>The Stickily analytics key (<c>STICKILY_POSTHOG_KEY</c>), the code's placeholder when unset.</summary>
    public static string StickilyPostHogKey { get; } =
        Environment.GetEnvironmentVariable("STICKILY_POSTHOG_KEY") is { Length: > 0 } key ? key : "phc_your_project_api_key";
}
