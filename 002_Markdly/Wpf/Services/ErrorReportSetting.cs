namespace Markdly.Services;

/// <summary>The error-report choice as Settings shows it (<see cref="ErrorReportChoice.ReadAsync"/>).</summary>
internal enum ErrorReportSetting
{
    On,
    Off,
    /// <summary>The stored choice could not be read, so nothing is sent until the person chooses again.</summary>
    ChooseAgain,
}
