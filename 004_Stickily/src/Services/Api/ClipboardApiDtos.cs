/*
 * JSON shapes for the clipboard API: envelopes wrapping one or many items, and upsert bodies for a
 * device's text entry or sticki.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Stickily.Services.Api;

public class ClipboardListWireResponse
{
    /// <summary>
    /// A response missing the items key keeps this empty list instead of null.
    /// </summary>
    [JsonPropertyName("items")]
    public List<ClipboardWireItem> Items { get; set; } = new();
}

public class ClipboardItemWireResponse
{
    [JsonPropertyName("item")]
    public ClipboardWireItem? Item { get; set; }
}

public class ClipboardTextUpsertRequest
{
    [JsonPropertyName("deviceId")]
    public string DeviceId { get; set; } = "";
    /// <summary>
    /// Preset to "text" so callers need not set it.
    /// </summary>
    [JsonPropertyName("contentType")]
    public string ContentType { get; set; } = "text";
    [JsonPropertyName("deviceLabel")]
    public string? DeviceLabel { get; set; }
    [JsonPropertyName("preview")]
    public string? Preview { get; set; }
    [JsonPropertyName("textContent")]
    public string TextContent { get; set; } = "";
}

public class StickiUpsertRequest
{
    [JsonPropertyName("deviceId")]
    public string DeviceId { get; set; } = "";
    [JsonPropertyName("sticki")]
    public StickiPayload Sticki { get; set; } = new StickiPayload();
}
