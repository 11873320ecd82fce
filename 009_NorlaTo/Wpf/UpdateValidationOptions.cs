namespace NorlaTo.Services;

/// <summary>What a scripted update validation run does and where it writes its result.</summary>
public sealed class UpdateValidationOptions
{
    public UpdateValidationAction Action { get; init; }

    /// <summary>The version the app must be on for VerifyApply; blank skips the comparison.</summary>
    public string? ExpectedCurrentVersion { get; init; }

    /// <summary>Runs the check even when the app isn't a Velopack install.</summary>
    public bool AllowUninstalled { get; init; }

    /// <summary>The JSON file the result is written to.</summary>
    public string ResultPath { get; init; } = "update-validation.json";
}
