using System.Globalization;
using System.Text.Json;

namespace TaldaTo.ReviewMode;

/// <summary>What filing a review gives back: the number on the board, where it now rests, and how many of the
/// attached screenshots came through.</summary>
public sealed record ReviewModeFiled(
    string Id,
    int Number,
    Uri Url,
    string? Workflow,
    int Attached)
{
    /// <summary><para>Returns the confirmation that reaches the reviewer.</para><para><paramref name="appName" />: The app the review is about.</para><para><paramref name="sent" />: How many screenshots the reviewer attached.</para></summary>
    public string Confirmation(string appName, int sent = 0)
    {
        // The number and app name are formatted with the invariant culture, so the confirmation
        // reads the same on every machine.
        var line = string.Create(
            CultureInfo.InvariantCulture,
            $"Filed #{Number} in {appName}");

        // The count is only mentioned when screenshots were sent and not all of them came through.
        // With sent left at 0, the line is just the filed number.
        if (sent > 0 && Attached != sent)
        {
            line = string.Create(
                CultureInfo.InvariantCulture,
                $"{line}. {Attached} of {sent} attached.");
        }

        return line;
    }

    /// <summary><para>Reads a review back from the cloud.</para><para><paramref name="json" />: The response body.</para></summary>
    public static ReviewModeFiled Parse(string json)
    {
        try
        {
            // A body that is not JSON at all throws JsonException, which the catch below turns
            // into the same FormatException as a missing number.
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            // An array or bare value at the top cannot carry a number, so it fails the same way as
            // an object without one.
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new FormatException("no issue number");
            }

            var id = "";
            // An id may arrive as text or as a whole number. Anything else, or a missing id,
            // leaves it empty rather than failing the parse.
            if (root.TryGetProperty("id", out var idElement))
            {
                if (idElement.ValueKind == JsonValueKind.String)
                {
                    id = idElement.GetString() ?? "";
                }
                else if (idElement.ValueKind == JsonValueKind.Number &&
                         idElement.TryGetInt64(out var n))
                {
                    id = n.ToString(CultureInfo.InvariantCulture);
                }
            }

            // A 200 with no number on it is not a success: there is no review to point anyone at.
            int number;
            // The number is accepted as a JSON integer that fits in an int, or as text such as
            // "42" in invariant digits. A fraction, or a value beyond int range, falls through to
            // the failure.
            if (root.TryGetProperty("number", out var numberElement) &&
                numberElement.ValueKind == JsonValueKind.Number &&
                numberElement.TryGetInt32(out var parsed))
            {
                number = parsed;
            }
            else if (root.TryGetProperty("number", out var strElement) &&
                     strElement.ValueKind == JsonValueKind.String &&
                     int.TryParse(
                         strElement.GetString(),
                         NumberStyles.Integer,
                         CultureInfo.InvariantCulture,
                         out var fromText))
            {
                number = fromText;
            }
            else
            {
                throw new FormatException("no issue number");
            }

            Uri? url = null;
            // Only an absolute https link is kept. An http link or a relative path is dropped, not
            // rejected.
            if (root.TryGetProperty("url", out var urlElement) &&
                urlElement.ValueKind == JsonValueKind.String &&
                Uri.TryCreate(urlElement.GetString(), UriKind.Absolute, out var made) &&
                made.Scheme == Uri.UriSchemeHttps)
            {
                url = made;
            }

            var workflow = root.TryGetProperty("workflow", out var wf) &&
                           wf.ValueKind == JsonValueKind.String
                ? wf.GetString()
                : null;

            // A missing or non-integer attached count reads as 0, so Confirmation then reports 0
            // of however many were sent.
            var attached = root.TryGetProperty("attached", out var att) &&
                           att.ValueKind == JsonValueKind.Number &&
                           att.TryGetInt32(out var count)
                ? count
                : 0;

            // Url is still null here when the body had no acceptable link, even though the record
            // declares it non-nullable.
            return new ReviewModeFiled(id, number, url!, workflow, attached);
        }
        catch (JsonException error)
        {
            throw new FormatException("no issue number", error);
        }
    }
}
