namespace TaldaTo;

/// <summary>The service's word that this library version is deprecated: the lowest version it still wants, and
/// when it stops answering older ones (the answer's <c>Sunset</c> header), if it said.</summary>
public sealed record LibVersionPolicy(string MinVersion, DateTimeOffset? Sunset);
