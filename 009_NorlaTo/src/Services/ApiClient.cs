using NorlaTo.Utilities;

namespace NorlaTo.Services;

/// <summary>Where the NorlaTo cloud endpoints live; LANVABEX_SERVER_URL points them at another server.</summary>
public static class ApiClient
{
    /// <summary>The phone-clipboard slot (GET with from/since, PUT from this machine).</summary>
    public static string ClipboardBaseUrl =>
        Environment.GetEnvironmentVariable("LANVABEX_SERVER_URL") is { Length: > 0 } server
            ? server.TrimEnd('/') + "/api/norlato/clipboard"
            : Constants.ClipboardApiUrl;
}
