namespace TaldaTo;

/// <summary>Writes one named event with its fields as a single line, through whatever logger the app gave.</summary>
public static class LanvabexLog
{
    /// <summary>A null logger drops the line; a logger that throws never breaks the caller.</summary>
    public static void Event(ITaldaToLogger? logger, LanvabexLogLevel level, string name,
        IReadOnlyDictionary<string, string?>? fields = null)
    {
        if (logger is null) return;
        var line = fields is null || fields.Count == 0
            ? name
            : name + " " + string.Join(" ", fields.Select(f => f.Key + "=" + (f.Value ?? "null")));
        try { logger.Log(level, line); }
        catch (Exception e) when (e is not OutOfMemoryException) { }
    }
}
