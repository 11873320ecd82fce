using System.Reflection;

namespace Stickily.Utilities;

public static class Constants
{
    /// <summary>The running build's version: the informational version without build metadata.</summary>
    public static string Version { get; } = ResolveVersion();

    /// <summary>The account service (identity host behind TaldaTo); <c>LANVABEX_SERVER_URL</c> points it elsewhere.</summary>
    public static string AccountServerUrl { get; } = ServerUrl("LANVABEX_SERVER_URL", "https://identity.accounts.example");

    /// <summary>Notes sync, sharing, attachments and the Auto Sticki clipboard; <c>STICKILY_SYNC_URL</c> points it elsewhere.</summary>
    public static string SyncServerUrl { get; } = ServerUrl("STICKILY_SYNC_URL", "https://notes-sync.example");

    /// <summary>The analytics host; <c>LANVABEX_POSTHOG_URL</c> points it elsewhere.</summary>
    public static string PostHogHost { get; } = ServerUrl("LANVABEX_POSTHOG_URL", "https://us.i.posthog.com");

    /// <summary>The lookup keys that make an account Pro; the first is the one a checkout activates.</summary>
    public static IReadOnlyList<string> ProEntitlementIds { get; } = ["stickily_pro"];

    private static string ServerUrl(string variable, string fallback)
        => (Environment.GetEnvironmentVariable(variable) is { Length: > 0 } configured ? configured : fallback).TrimEnd('/');

    private static string ResolveVersion()
    {
        var assembly = typeof(Constants).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            var plus = informational.IndexOf('+');
            return plus >= 0 ? informational[..plus] : informational;
        }
        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
