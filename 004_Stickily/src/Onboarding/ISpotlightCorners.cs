using TaldaTo.Onboarding;

namespace Stickily.Onboarding;

/// <summary>Where a corner screen rises — the highlighted element's quadrant.</summary>
internal enum SpotlightCorner
{
    /// <summary>
    /// Values are named clockwise from the top left.
    /// </summary>
    TopLeft,
    TopRight,
    BottomRight,
    BottomLeft,
}

/// <summary>The spotlight's painted corners around a highlighted anchor.</summary>
internal interface ISpotlightCorners
{
    /// <summary>
    /// The radius is the corner's curve around the anchor rectangle.
    /// </summary>
    void Show(AnchorRect anchor, double cornerRadius);
    void Clear();

    /// <summary>Whether the desktop has a status area the walkthrough can point at.</summary>
    void ApplyTrayAvailability(bool available);

    /// <summary>The veil is up while a step is presented; corners are painted only then.</summary>
    void ShowVeil();
    void ClearVeil();
}
