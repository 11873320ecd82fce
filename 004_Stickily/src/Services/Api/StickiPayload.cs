using System.Text.Json.Serialization;
using Stickily.Models;

namespace Stickily.Services.Api;

/// <summary>A Sticki as the sync API carries it.</summary>
public class StickiPayload
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";
    [JsonPropertyName("title")]
    public string? Title { get; set; }
    [JsonPropertyName("text")]
    public string? Text { get; set; }
    [JsonPropertyName("color")]
    public string? Color { get; set; }
    [JsonPropertyName("pinned")]
    public bool Pinned { get; set; }
    [JsonPropertyName("attachmentFilename")]
    public string? AttachmentFilename { get; set; }
    /// <summary>
    /// 0 when the Sticki has no attachment.
    /// </summary>
    [JsonPropertyName("attachmentSizeBytes")]
    public long AttachmentSizeBytes { get; set; }
    [JsonPropertyName("createdAt")]
    public DateTimeOffset CreatedAt { get; set; }
    [JsonPropertyName("updatedAt")]
    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>
    /// Only these fields travel; other Sticki state such as SyncState is not carried.
    /// </summary>
    public static StickiPayload From(Sticki s) => new()
    {
        Id = s.Id, Title = s.Title, Text = s.Text, Color = s.Color, Pinned = s.Pinned,
        AttachmentFilename = s.Attachment?.Filename, AttachmentSizeBytes = s.Attachment?.SizeBytes ?? 0,
        CreatedAt = s.CreatedAt, UpdatedAt = s.UpdatedAt,
    };

    /// <summary>
    /// An attachment is rebuilt only when a filename is present and is marked uploaded, and the
    /// Sticki is marked Synced, since this is what the server holds.
    /// </summary>
    public Sticki ToSticki() => new()
    {
        Id = Id, Title = Title, Text = Text, Color = Color, Pinned = Pinned,
        Attachment = string.IsNullOrEmpty(AttachmentFilename) ? null
            : new StickiAttachment { Filename = AttachmentFilename, SizeBytes = AttachmentSizeBytes, Uploaded = true },
        CreatedAt = CreatedAt, UpdatedAt = UpdatedAt, SyncState = SyncState.Synced,
    };
}

/// <summary>The sync API's list answer.</summary>
public class StickiListWireResponse
{
    [JsonPropertyName("stickis")]
    public List<StickiPayload> Stickis { get; set; } = new();
}
