namespace TaldaTo;

/// <summary>The service's word that this library version is deprecated, and the lowest version it still wants.</summary>
public sealed record LibVersionPolicy(string MinVersion, string? Message);
