using System.Text.Json;

namespace TaldaTo.ReviewMode;

/// <summary>
/// The app's picture of whether this copy is being read by a reviewer.
/// </summary>
/// <remarks>
/// One answer from the server covers an entire session. Record, so that two
/// pictures with the same values compare equal.
/// </remarks>
public sealed record ReviewModeStatus(bool ReviewMode, string? Reason, bool Team)
{
    /// <summary>
    /// Not review mode: the picture before the server has given an answer and
    /// while there is no account.
    /// </summary>
    public static ReviewModeStatus Off { get; } = new(false, null, false);

    /// <summary>
    /// Read the server's <c>review</c> answer, validating as it reads: a host's
    /// mistake is an error, not a guess.
    /// </summary>
    /// <exception cref="FormatException"><paramref name="json"/> is not a review
    /// mode answer. A 2xx that is not one is the server being wrong.</exception>
    public static ReviewModeStatus Parse(string json)
    {
        // Only a JsonException from reading is turned into a FormatException here; the
        // FormatException thrown inside the try passes straight through the catch below.
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            // reviewMode must be a real JSON boolean: a string "true" or a number is rejected
            // rather than read as one, and a root that is an array or value is rejected too.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("reviewMode", out var reviewMode)
                || reviewMode.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                throw new FormatException("not a review mode answer");
            }

            // `reason` and `team` are optional: absent (or, for `reason`, not a
            // string) they do not say anything.
            var reason = root.TryGetProperty("reason", out var text)
                && text.ValueKind == JsonValueKind.String
                    ? text.GetString()
                    : null;
            // Only a literal true counts; false, a string, or any other kind reads as not team.
            var team = root.TryGetProperty("team", out var teamProperty)
                && teamProperty.ValueKind == JsonValueKind.True;

            // GetBoolean is safe here because the kind was checked to be True or False above.
            return new ReviewModeStatus(reviewMode.GetBoolean(), reason, team);
        }
        catch (JsonException exception)
        {
            throw new FormatException("not a review mode answer", exception);
        }
    }
}
