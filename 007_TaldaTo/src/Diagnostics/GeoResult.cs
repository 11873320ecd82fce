namespace TaldaTo.Diagnostics;

/// <summary>Where the service places this machine: a country code and whether it is in the EU.</summary>
public sealed record GeoResult(string Country, bool Eu);
