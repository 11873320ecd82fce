namespace Diskaroo.Views;

/// <summary>The scan state the status bar shows.</summary>
public enum ScanPhase
{
    Ready,
    Scanning,
    Completed,
    Cancelled,
    Failed,
}
