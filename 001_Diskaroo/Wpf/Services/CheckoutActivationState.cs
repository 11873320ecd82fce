namespace Diskaroo.Services;

/// <summary>Where a Pro purchase stands after checkout opened in the browser (raised by <see cref="DeviceService"/>).</summary>
public enum CheckoutActivationState
{
    Activating,
    Activated,
    StillPending,
}
