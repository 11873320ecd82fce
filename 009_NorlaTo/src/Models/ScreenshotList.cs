using System.Text.Json;

namespace NorlaTo.Models;

/// <summary>One page of the cloud library; <see cref="NextCursor"/> is set when more pages follow.</summary>
public sealed record ScreenshotList(IReadOnlyList<ScreenshotSummary> Screenshots, string? NextCursor)
{
    /// <summary>
    /// Reads the list answer (<c>{"screenshots":[...],"nextCursor"?}</c>); a row without an id is
    /// skipped. Null when the body isn't such an object.
    /// </summary>
    public static ScreenshotList? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            var rows = new List<ScreenshotSummary>();
            if (root.TryGetProperty("screenshots", out var array) && array.ValueKind == JsonValueKind.Array)
            {
                foreach (var row in array.EnumerateArray())
                {
                    if (row.ValueKind != JsonValueKind.Object || Text(row, "id") is not { Length: > 0 } id) continue;
                    rows.Add(new ScreenshotSummary(id, Text(row, "fileName") ?? "", Number(row, "width"), Number(row, "height")));
                }
            }
            return new ScreenshotList(rows, Text(root, "nextCursor"));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static int Number(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;
}
