namespace Stickily.Services;

/// <summary>The sticki store refused an operation; <see cref="Message"/> is shown to the person as-is.</summary>
public sealed class StickiStoreException(StickiStoreErrorKind kind, string message) : Exception(message)
{
    public StickiStoreErrorKind Kind { get; } = kind;
}
