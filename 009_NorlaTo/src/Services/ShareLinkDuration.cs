namespace NorlaTo.Services;

// Values are the link lifetime in hours.
public enum ShareLinkDuration
{
    /// <summary>
    /// Casting gives hours, e.g. SevenDays is 168, which is 7 × 24.
    /// </summary>
    OneDay = 24,
    SevenDays = 168,
    ThirtyDays = 720,
}
