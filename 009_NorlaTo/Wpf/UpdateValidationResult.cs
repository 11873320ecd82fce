namespace NorlaTo.Services;

/// <summary>The outcome of a scripted update validation run, written as JSON to the options' result path.</summary>
public sealed class UpdateValidationResult
{
    public string Action { get; set; } = "";
    public string Status { get; set; } = "started";
    public bool Succeeded { get; set; }
    public string? FeedUrl { get; set; }
    public string? CurrentVersion { get; set; }
    public string? ExpectedCurrentVersion { get; set; }
    public string? AvailableVersion { get; set; }
    public bool AllowUninstalled { get; set; }
    public bool IsInstalled { get; set; }
    public bool DownloadAttempted { get; set; }
    public bool DownloadSucceeded { get; set; }
    public bool ApplyAttempted { get; set; }
    public bool ApplySucceeded { get; set; }
    public string? ErrorType { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTimeOffset StartedAtUtc { get; set; }
    public DateTimeOffset? FinishedAtUtc { get; set; }
}
