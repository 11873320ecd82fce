namespace Markdly.Services;

/// <summary>Possible switch outcomes.</summary>
public enum ErrorReportSwitchOutcome
{
    /// <summary>Error reporting is on.</summary>
    On,

    /// <summary>Error reporting is off.</summary>
    Off,

    /// <summary>The choice was saved, but the caller must show a note explaining
    /// why it could not be fully confirmed.</summary>
    NeedsOptOutNote,
}
