namespace Diskaroo.Services;

/// <summary>A toast click: its action ("openVolume", "showWindow"), the volume it names, and the raw launch arguments.</summary>
public sealed record ToastActivationArgs(string Action, string Volume, string Arguments);
