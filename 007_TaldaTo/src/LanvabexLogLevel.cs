namespace TaldaTo;

/// <summary>
/// Listed in rising severity.
/// </summary>
public enum LanvabexLogLevel { Debug, Info, Warn, Error }
