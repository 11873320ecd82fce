namespace Markdly.Services;

/// <summary>
/// A text snippet: <see cref="Body"/> is inserted in place of <see cref="Trigger"/> when
/// expanded, supporting the <c>{{date}}</c>/<c>{{time}}</c>/<c>{{datetime}}</c>/<c>{{cursor}}</c>
/// placeholders (see <see cref="Expand"/>).
/// </summary>
public sealed class Snippet
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Trigger { get; set; } = "";
    public string Body { get; set; } = "";

    /// <summary>
    /// Expands <see cref="Body"/> for insertion: substitutes the date/time placeholders and
    /// resolves <c>{{cursor}}</c> to a caret offset instead of emitting the literal token.
    /// </summary>
    /// <param name="now">The time used for date/time placeholders; <c>null</c> uses
    /// <see cref="DateTime.Now"/>. Injectable for tests.</param>
    /// <returns>The inserted text and the caret offset from its start (the <c>{{cursor}}</c>
    /// position, or the end of the text when the body has no <c>{{cursor}}</c>).</returns>
    public (string Text, int CaretOffset) Expand(DateTime? now = null)
    {
        // All placeholders share one moment, so {{date}} and {{datetime}} cannot straddle
        // midnight.
        var moment = now ?? DateTime.Now;

        // Placeholders are substituted before {{cursor}} is located, so the caret offset counts
        // the expanded date text. Example: "{{date}} {{cursor}}" gives caret 11, after "2024-01-05
        // ".
        var text = Body
            .Replace("{{date}}", moment.ToString("yyyy-MM-dd"))
            .Replace("{{time}}", moment.ToString("HH:mm"))
            .Replace("{{datetime}}", moment.ToString("yyyy-MM-dd HH:mm"));

        // The first {{cursor}} marks the caret; it is consumed, not emitted.
        var cursor = text.IndexOf("{{cursor}}", StringComparison.Ordinal);
        if (cursor >= 0)
        {
            // Only the first {{cursor}} is removed; any later ones stay in the text literally.
            text = text.Remove(cursor, "{{cursor}}".Length);
            return (text, cursor);
        }

        // No placeholder: the caret goes to the end, where a writer can just keep typing.
        return (text, text.Length);
    }
}
