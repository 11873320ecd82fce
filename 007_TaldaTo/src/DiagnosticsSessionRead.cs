namespace TaldaTo;

public enum DiagnosticsSessionStatus { Present, SignedOut, Unavailable }

/// <summary>What a diagnostics read found: a session token, signed out, or storage that could not say.</summary>
public sealed record DiagnosticsSessionRead(DiagnosticsSessionStatus Status, string? Token)
{
    public static DiagnosticsSessionRead SignedOut { get; } = new(DiagnosticsSessionStatus.SignedOut, null);

    public static DiagnosticsSessionRead Unavailable { get; } = new(DiagnosticsSessionStatus.Unavailable, null);
}

/// <summary>The session could not be read for a diagnostic report.</summary>
public sealed class DiagnosticsSessionUnavailableException : Exception
{
    public DiagnosticsSessionUnavailableException()
        : base("The session could not be read for the diagnostic report.")
    {
    }
}
