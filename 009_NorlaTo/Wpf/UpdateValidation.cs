namespace NorlaTo.Services;

/// <summary>The names and relaunch arguments of a scripted update validation run.</summary>
public static class UpdateValidation
{
    public const string ActionArgument = "--update-validation";
    public const string ExpectedVersionArgument = "--expected-version";
    public const string ResultPathArgument = "--result";
    public const string AllowUninstalledArgument = "--allow-uninstalled";

    public static string GetActionName(UpdateValidationAction action) => action switch
    {
        UpdateValidationAction.Check => "check",
        UpdateValidationAction.Download => "download",
        UpdateValidationAction.Apply => "apply",
        _ => "verify-apply",
    };

    /// <summary>
    /// The arguments the app restarts with after applying: a verify-apply run that expects the version
    /// just installed and writes to the same result file.
    /// </summary>
    public static string[] BuildApplyVerificationArgs(UpdateValidationOptions options, string? expectedVersion)
    {
        var args = new List<string> { ActionArgument, GetActionName(UpdateValidationAction.VerifyApply), ResultPathArgument, options.ResultPath };
        if (!string.IsNullOrWhiteSpace(expectedVersion)) args.AddRange([ExpectedVersionArgument, expectedVersion]);
        if (options.AllowUninstalled) args.Add(AllowUninstalledArgument);
        return args.ToArray();
    }
}
