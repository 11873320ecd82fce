// Lanvabex.ReviewMode — the context lines sent with a submission, and the flat JSON
// object the site's context field reads.
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace TaldaTo.ReviewMode;

/// <summary>One line of context: a name and its value.</summary>
public sealed record ReviewContextLine(string Name, string Value);

/// <summary>
/// Turns what the app knows into the flat object the context field must be.
///
/// The shared lines come from the fields this already carries. Anything a particular app
/// knows goes in the app's own lines, under its own names.
/// </summary>
public static class ReviewContextBuilder
{
    /// <summary>
    /// The longest value sent; a longer value is cut to this many characters.
    /// </summary>
    internal const int MaxValueCharacters = 1000;

    /// <summary>
    /// The shared lines, then the app's own. An app line whose trimmed name is empty or
    /// already taken is skipped.
    /// </summary>
    public static IReadOnlyList<ReviewContextLine> Lines(
        string appName,
        string version,
        string channel,
        string system,
        (double Width, double Height)? windowSize,
        IReadOnlyList<ReviewContextLine> appLines)
    {
        var result = new List<ReviewContextLine>
        {
            new("App", appName),
            new("Version", version),
            new("Channel", channel),
            new("System", system),
        };
        // A window line is added only when both sides are positive; 1279.5 x 720.4 is written as
        // "1280 x 720".
        if (windowSize is { Width: > 0, Height: > 0 } size)
            result.Add(new("Window", string.Create(CultureInfo.InvariantCulture, $"{(long)Math.Round(size.Width, MidpointRounding.AwayFromZero)} x {(long)Math.Round(size.Height, MidpointRounding.AwayFromZero)}")));
        // Comparison is ordinal and case-sensitive, so "app" does not collide with "App".
        var taken = new HashSet<string>(result.Select(l => l.Name), StringComparer.Ordinal);
        foreach (var line in appLines)
        {
            // Names are placed and compared trimmed.
            var name = line.Name.Trim();
            // HashSet.Add returning false means the name is already used by a shared line or an
            // earlier app line; the first one wins.
            if (name.Length == 0 || !taken.Add(name))
                continue;
            result.Add(new(name, line.Value));
        }
        return result;
    }

    /// <summary>
    /// The context field's bytes: a JSON object mapping each name to its value, each value
    /// cut to <see cref="MaxValueCharacters"/>.
    /// </summary>
    public static byte[] Json(IReadOnlyList<ReviewContextLine> lines)
    {
        var parts = lines
            .Select(line => JsonSerializer.Serialize(line.Name, ReviewRequestBuilder.Relaxed) + ":"
                          + JsonSerializer.Serialize(Cut(line.Value, MaxValueCharacters), ReviewRequestBuilder.Relaxed));
        // Values are serialized with the relaxed encoder, so non-ASCII text is not escaped.
        return Encoding.UTF8.GetBytes("{" + string.Join(",", parts) + "}");
    }

    /// <summary>Cut to the length the site will actually read — see <see cref="MaxValueCharacters"/>.</summary>
    internal static string Cut(string value, int max)
    {
        if (value.Length <= max)
            return value;
        var cut = max;
        // Steps back one character when the cut would split a surrogate pair, so the value may
        // come out one shorter than max.
        if (char.IsHighSurrogate(value[cut - 1])) cut--;
        return value[..cut];
    }

    /// <summary>
    /// The names of the shared lines <see cref="Lines"/> places first.
    /// </summary>
    public static IReadOnlyList<string> ReservedNames { get; } = ["App", "Version", "Channel", "System", "Window"];
}
