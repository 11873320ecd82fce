namespace TaldaTo.Onboarding;

/// <summary>Names a control an experience step points at; the host resolves it to a frame.</summary>
public readonly record struct AnchorRef(string Id)
{
    /// <summary>False for the default, which names no control.</summary>
    public bool HasValue => !string.IsNullOrEmpty(Id);
}
