using System.Text.Json.Serialization;

namespace Stickily.Services.Api;

/// <summary>One Auto Sticki clipboard history entry as the clipboard API sends it.</summary>
public class ClipboardWireItem
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";
    /// <summary>
    /// Defaults to "text" when the field is absent.
    /// </summary>
    [JsonPropertyName("contentType")]
    public string ContentType { get; set; } = "text";
    [JsonPropertyName("textContent")]
    public string? TextContent { get; set; }
    [JsonPropertyName("preview")]
    public string? Preview { get; set; }
    [JsonPropertyName("filename")]
    public string? Filename { get; set; }
    [JsonPropertyName("byteSize")]
    public long ByteSize { get; set; }
    [JsonPropertyName("deviceId")]
    public string? DeviceId { get; set; }
    [JsonPropertyName("deviceLabel")]
    public string? DeviceLabel { get; set; }
    /// <summary>Unix milliseconds.</summary>
    [JsonPropertyName("createdAt")]
    public long CreatedAt { get; set; }
}
