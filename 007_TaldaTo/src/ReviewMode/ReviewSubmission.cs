// Lanvabex.ReviewMode — the data behind a Review Mode submission.
//
// Value types, the field and size rules, and the multipart encoding the site expects.
// The site validates again; these checks refuse early instead.
using System.Buffers.Text;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace TaldaTo.ReviewMode;

/// <summary>
/// What a reviewer sent: words, optional screenshots, optional pins.
/// Mapped onto multipart by <see cref="ReviewRequestBuilder"/>.
/// </summary>
/// <remarks>
/// <see cref="Platform"/> defaults to what this build is. Body, App, Version, Channel and
/// System are required.
/// </remarks>
public sealed record ReviewSubmission
{
    public required string Body { get; init; }
    public string? Title { get; init; }
    public ReviewKind Kind { get; init; }
    /// <summary>A suggested destination, sent as the <c>destination</c> field.</summary>
    public ReviewLane? Lane { get; init; }
    public required string App { get; init; }
    public string Platform { get; init; } = ReviewPlatform.Current;
    public required string Version { get; init; }
    public required string Channel { get; init; }
    public required string System { get; init; }
    /// <summary>The context JSON, already encoded. Must stay within 16,384 bytes.</summary>
    public byte[] Context { get; init; } = "{}"u8.ToArray();
    public IReadOnlyList<ReviewPinPayload> Pins { get; init; } = [];
    public IReadOnlyList<ReviewAttachment> Attachments { get; init; } = [];
}

/// <summary>
/// Endpoint URIs. Paths resolve against <see cref="Base"/> unless another origin is passed.
/// </summary>
public static class ReviewModeEndpoints
{
    public static Uri Base { get; } = LanvabexConfig.ServerBase("https://identity.example");
    public static Uri Status(Uri? baseUri = null) => new(baseUri ?? Base, "/api/review-mode");
    public static Uri Items(Uri? baseUri = null) => new(baseUri ?? Base, "/api/review-mode/items");
}

/// <summary>
/// Turns a <see cref="ReviewSubmission"/> into the multipart body POST /api/review-mode
/// accepts, refusing here first a field the site would refuse.
/// </summary>
public static class ReviewRequestBuilder
{
    /// <summary>
    /// What the site will refuse, checked here before anything is sent. Shape and size only;
    /// everything else is left to the site.
    /// </summary>
    public static void Validate(ReviewSubmission s)
    {
        ArgumentNullException.ThrowIfNull(s);
        if (string.IsNullOrWhiteSpace(s.Body))
            throw ReviewModeError.Limit(ReviewModeLimit.EmptyBody);
        // Counts UTF-16 characters, not bytes or user-visible characters.
        if (s.Body.Length > ReviewModeLimit.MaxBodyCharacters)
            throw ReviewModeError.Limit(ReviewModeLimit.BodyTooLong);
        if (s.Title is { Length: > ReviewModeLimit.MaxTitleCharacters })
            throw ReviewModeError.Limit(ReviewModeLimit.TitleTooLong);
        if (s.Attachments.Count > ReviewModeLimit.MaxAttachments)
            throw ReviewModeError.Limit(ReviewModeLimit.TooManyAttachments);
        // Reports the first attachment over 8 MiB (8,388,608 bytes) by its filename.
        if (s.Attachments.FirstOrDefault(a => a.Data.Length > ReviewModeLimit.MaxAttachmentBytes) is { } big)
            throw ReviewModeError.Limit(ReviewModeLimit.AttachmentTooLarge(big.Filename));
        if (s.Pins.Count > ReviewModeLimit.MaxPins)
            throw ReviewModeError.Limit(ReviewModeLimit.TooManyPins);
        // Measured in bytes of the encoded JSON, unlike the body and title, which count
        // characters.
        if (s.Context.Length > ReviewModeLimit.MaxContextBytes)
            throw ReviewModeError.Limit(ReviewModeLimit.ContextTooLarge);
    }

    /// <summary>Every field the site reads, in the order it reads them.</summary>
    /// <remarks>
    /// <c>kind</c> and <c>destination</c> go over as their wire values.
    /// </remarks>
    public static IReadOnlyList<KeyValuePair<string, string>> Fields(ReviewSubmission s)
    {
        ArgumentNullException.ThrowIfNull(s);
        var fields = new List<KeyValuePair<string, string>>
        {
            new("body", s.Body),
        };
        // A title that is null, empty or only whitespace is left out entirely; otherwise it is
        // sent trimmed.
        if (s.Title?.Trim() is { Length: > 0 } title)
            fields.Add(new("title", title));
        fields.Add(new("kind", s.Kind.WireValue()));
        if (s.Lane is { } lane)
            fields.Add(new("destination", lane.WireValue()));
        fields.Add(new("app", s.App));
        fields.Add(new("platform", s.Platform));
        fields.Add(new("version", s.Version));
        fields.Add(new("channel", s.Channel));
        fields.Add(new("system", s.System));
        // The context bytes are decoded as UTF-8 and sent as text, not as a file part.
        fields.Add(new("context", Encoding.UTF8.GetString(s.Context)));
        fields.Add(new("pins", PinsJson(s.Pins)));
        return fields;
    }

    /// <summary>
    /// The pins as the JSON string the <c>pins</c> field carries, deterministic so the same
    /// review always produces the same bytes.
    /// </summary>
    /// <remarks>
    /// Writes exactly the keys the site reads and nothing else.
    /// </remarks>
    public static string PinsJson(IReadOnlyList<ReviewPinPayload> pins)
    {
        using var stream = new MemoryStream();
        // Non-ASCII passed through rather than escaped: the site stores what was sent, and
        // a reviewer wants to read what the person actually wrote.
        using (var json = new Utf8JsonWriter(stream, new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            json.WriteStartArray();
            foreach (var p in pins)
            {
                json.WriteStartObject();
                // Optional members are omitted when null rather than written as null; keys go in a
                // fixed alphabetical order.
                if (p.Heading is not null) json.WriteString("heading", p.Heading);
                if (p.InDocument is { } inDocument) json.WriteBoolean("inDocument", inDocument);
                if (p.Label is not null) json.WriteString("label", p.Label);
                json.WriteNumber("number", p.Number);
                if (p.Role is not null) json.WriteString("role", p.Role);
                json.WriteString("text", p.Text);
                if (p.Value is not null) json.WriteString("value", p.Value);
                WriteCoordinate(json, "x", p.X);
                WriteCoordinate(json, "y", p.Y);
                json.WriteEndObject();
            }
            json.WriteEndArray();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Writes a pin coordinate: whole numbers without a fraction, anything not finite as 0.
    /// </summary>
    private static void WriteCoordinate(Utf8JsonWriter w, string name, double value)
    {
        // Whole values under 1e15 in magnitude are written as integers, so 12.0 goes over as 12,
        // not 12.0; NaN and infinities become 0.
        if (double.IsFinite(value) && value == Math.Floor(value) && Math.Abs(value) < 1e15)
            w.WriteNumber(name, (long)value);
        else
            w.WriteNumber(name, double.IsFinite(value) ? value : 0);
    }

    /// <returns>
    /// The multipart request body, delimited by <paramref name="boundary"/>. The boundary is a
    /// parameter rather than generated inside so the body is a pure function; callers pass
    /// <see cref="NewBoundary"/>.
    /// </returns>
    public static byte[] Body(ReviewSubmission s, string boundary)
    {
        // Validation runs first, so an oversized or empty submission throws before any bytes are
        // built.
        Validate(s);
        using var body = new MemoryStream();
        void Line(string text)
        {
            // Every line, including the empty one after the headers, ends in CRLF as multipart
            // requires.
            var bytes = Encoding.UTF8.GetBytes(text + "\r\n");
            body.Write(bytes);
        }
        foreach (var (name, value) in Fields(s))
        {
            Line("--" + boundary);
            Line($"Content-Disposition: form-data; name=\"{name}\"");
            Line("");
            Line(value);
        }
        foreach (var a in s.Attachments)
        {
            Line("--" + boundary);
            // The filename is sanitized so a quote or backslash in it cannot end the quoted
            // parameter early.
            Line($"Content-Disposition: form-data; name=\"attachment\"; filename=\"{Sanitized(a.Filename)}\"");
            Line("Content-Type: " + a.MimeType);
            Line("");
            body.Write(a.Data);
            // Ends the binary part with CRLF so the next boundary starts on its own line.
            Line("");
        }
        // The closing boundary carries the trailing "--" and comes after all fields and
        // attachments.
        Line("--" + boundary + "--");
        return body.ToArray();
    }

    /// <summary>A new boundary, made from a random GUID.</summary>
    public static string NewBoundary()
        => "lanvabex-review-" + Guid.NewGuid().ToString("D").ToUpperInvariant();

    /// <summary>
    /// A filename multipart can carry: control characters, quote, backslash and slash are
    /// replaced with an underscore.
    /// </summary>
    public static string Sanitized(string name)
    {
        var sb = new StringBuilder(name.Length);
        foreach (var c in name)
            sb.Append(c < ' ' || c == '"' || c == '\\' || c == '/' ? '_' : c);
        // An empty filename becomes "attachment" so the part still carries a filename.
        return sb.Length == 0 ? "attachment" : sb.ToString();
    }

    // Serializer options that leave non-ASCII text unescaped.
    internal static readonly JsonSerializerOptions Relaxed = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
}

/// <summary>
/// How to attach crops for a set of pins beside the pasted screenshots.
/// Platform-neutral so it can be tested without rendering anything.
/// </summary>
public static class ReviewAttachmentPlan
{
    /// <summary>
    /// No pins need no crops. Pins that fit in the slots left beside the pasted screenshots
    /// (five in all) get a crop each; otherwise they share one sheet, unless no slot is left.
    /// </summary>
    public static ReviewCrops Crops(int pastedCount, int pinCount)
    {
        if (pinCount <= 0) return ReviewCrops.None;
        // Pasted screenshots beyond five are clamped, so spare never goes negative: 7 pasted and 3
        // pins gives spare 0 and no crops.
        var spare = ReviewModeLimit.MaxPastedImages - Math.Min(pastedCount, ReviewModeLimit.MaxPastedImages);
        // With 2 pasted, spare is 3: up to 3 pins get a crop each, and 4 or more pins share one
        // sheet.
        if (pinCount <= spare) return ReviewCrops.Separate;
        if (spare < 1) return ReviewCrops.None;
        // Not enough spare slots for one crop per pin: put a shared sheet beside what fits.
        return ReviewCrops.Sheet;
    }
}
