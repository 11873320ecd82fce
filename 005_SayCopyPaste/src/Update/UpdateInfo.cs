namespace SayCopyPaste.Update;

/// <summary>
/// A release's version and the channel it belongs to.
/// </summary>
public sealed class UpdateInfo
{
    /// <summary>
    /// Both values must be set at creation and cannot change afterwards.
    /// </summary>
    public required string Version { get; init; }
    public required string Channel { get; init; }
}
