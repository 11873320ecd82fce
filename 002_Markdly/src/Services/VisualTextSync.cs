namespace Markdly.Services;

/// <summary>Tracks host vs. document content for the visual editor bridge.</summary>
/// <remarks>
/// Every time WPF pushes <c>setText</c>, a <c>change</c> arriving while that
/// push is in flight is ignored as its own echo. The <c>revision</c> guard
/// additionally ensures a stale <c>change</c> can never clobber newer content.
/// </remarks>
public sealed class VisualTextSync
{
    public int EditorRevision { get; private set; }

    public int SetTextInFlight { get; private set; }

    public string HostText { get; private set; } = string.Empty;

    public void Reset(string text)
    {
        HostText = text ?? string.Empty;
        EditorRevision = 0;
        SetTextInFlight = 0;
    }

    /// <summary>Marks that we just pushed <paramref name="text"/> to the WebView.</summary>
    /// <remarks>
    /// Returns false when <paramref name="text"/> already matches the host
    /// text.
    /// </remarks>
    public bool BeginSetText(string text)
    {
        // A null text becomes empty, so HostText is never null.
        if (text == null) text = string.Empty;
        if (string.Equals(text, HostText, StringComparison.Ordinal)) return false;

        HostText = text;
        // This is a counter rather than a flag, so overlapping pushes each need their own
        // EndSetText before changes are accepted again.
        SetTextInFlight++;
        return true;
    }

    /// <summary>Marks the setText push as delivered.</summary>
    public void EndSetText(int? revision)
    {
        // Clamped at zero, so an extra EndSetText cannot drive the count negative and block
        // AcceptChange.
        SetTextInFlight = Math.Max(0, SetTextInFlight - 1);
        // The revision only moves forward, so an older delivered push cannot lower the bar for
        // stale changes.
        if (revision is { } rev) EditorRevision = Math.Max(EditorRevision, rev);
    }

    /// <summary>Decide whether an inbound change from the WebView should be applied.</summary>
    /// <returns>True if <paramref name="text"/> should be adopted, false to ignore it.</returns>
    public bool AcceptChange(string? text, int? revision)
    {
        if (text is null || revision is not { } rev) return false;
        if (SetTextInFlight > 0) return false;       // this is the echo of our own setText
        // Equal revisions are rejected too. A change must be strictly newer than the last
        // delivered push or accepted change.
        if (rev <= EditorRevision) return false;     // stale vs. a prior reload

        EditorRevision = rev;
        HostText = text;
        return true;
    }
}
