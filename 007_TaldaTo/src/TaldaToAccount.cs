namespace TaldaTo;

/// <summary>The signed-in account: its id at the account service and its email.</summary>
public sealed record TaldaToAccount(string TaldaToId, string? Email);
