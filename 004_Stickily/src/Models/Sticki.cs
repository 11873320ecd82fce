using System.Text.Json.Serialization;

namespace Stickily.Models;

/// <summary>One sticky note as the local store keeps it.</summary>
public sealed class Sticki
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string? Title { get; set; }
    public string? Text { get; set; }
    /// <summary>The paper's wire name (<see cref="StickiTheme.Name"/>); null is the default paper.</summary>
    public string? Color { get; set; }
    public bool Pinned { get; set; }
    public StickiAttachment? Attachment { get; set; }
    public bool Shared { get; set; }
    public bool ShareAllowEdit { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    public SyncState SyncState { get; set; } = SyncState.LocalOnly;

    /// <summary>Bytes the note counts against the storage limit: its text plus its attachment.</summary>
    [JsonIgnore]
    public long UsedBytes =>
        System.Text.Encoding.UTF8.GetByteCount(Title ?? "") + System.Text.Encoding.UTF8.GetByteCount(Text ?? "")
        + (Attachment?.SizeBytes ?? 0);
}

/// <summary>The one file a Sticki may carry.</summary>
public sealed class StickiAttachment
{
    public string? Filename { get; set; }
    public long SizeBytes { get; set; }
    public string? ContentType { get; set; }
    /// <summary>File name inside the account's attachments folder; null until the file is on this device.</summary>
    public string? LocalFile { get; set; }
    /// <summary>True once the file has been uploaded with the note.</summary>
    public bool Uploaded { get; set; }
}
