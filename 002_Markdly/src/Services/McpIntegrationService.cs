/*
 * Shares state with an MCP server through small JSON files in the app data folder: a write-mode
 * flag, a Pro receipt, and the open document's path and content. Each writer first creates the
 * folder, then overwrites its whole file with indented JSON carrying a UTC round-trip timestamp.
 * Errors are turned into a debug line, so callers never see a failure. TurnOff writes the flag as
 * false and removes the document file.
 */
using System.IO;
using System.Text.Json;
using Markdly.Utilities;

namespace Markdly.Services;

public static class McpIntegrationService
{
    public const string WriteModeStorageKey = "markdly.mcp.writeMode";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
    };

    /// <summary>
    /// The flags file is kept, holding writeMode false, rather than deleted; only the document file
    /// is removed.
    /// </summary>
    public static void TurnOff()
    {
        WriteSharedFlag(enabled: false);
        ClearOpenDocument();
    }

    public static void WriteSharedFlag(bool enabled)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.AppDataDirectory);

            // The "o" format gives an ISO 8601 round-trip stamp that keeps the UTC offset.
            var payload = new Dictionary<string, object?>
            {
                ["writeMode"] = enabled,
                ["updatedAt"] = DateTime.UtcNow.ToString("o"),
                ["source"] = "windows",
            };

            File.WriteAllText(
                AppPaths.McpFlagsFile,
                JsonSerializer.Serialize(payload, JsonOptions));
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine(
                $"MCP integration: unable to write shared flags — {ex.Message}");
        }
    }

    /// <summary>
    /// The receipt the MCP server reads to know whether Pro tools are unlocked: written whenever the
    /// access state is decided, never while it is unknown.
    /// </summary>
    public static void WriteProReceipt(bool unlocked)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.AppDataDirectory);
            var payload = new Dictionary<string, object?>
            {
                ["pro"] = unlocked,
                ["updatedAt"] = DateTime.UtcNow.ToString("o"),
                ["source"] = "linux",
            };
            File.WriteAllText(AppPaths.ProReceiptFile, JsonSerializer.Serialize(payload, JsonOptions));
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"MCP integration: unable to write the Pro receipt — {ex.Message}");
        }
    }

    /// <summary>
    /// A missing file, unreadable or malformed JSON, or a missing key gives false. So does any
    /// value other than the JSON literal true, even the string "true".
    /// </summary>
    public static bool IsWriteModeEnabledOnDisk()
    {
        try
        {
            if (!File.Exists(AppPaths.McpFlagsFile))
            {
                return false;
            }

            using var stream = File.OpenRead(AppPaths.McpFlagsFile);
            using var document = JsonDocument.Parse(stream);
            return document.RootElement.TryGetProperty("writeMode", out var value)
                && value.ValueKind == JsonValueKind.True;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// With integration off, the document file is deleted instead of written, so content from an
    /// earlier publish does not stay behind. A null path or content is written as JSON null.
    /// </summary>
    public static void PublishOpenDocument(bool integrationEnabled, string? path, string? content)
    {
        if (!integrationEnabled)
        {
            ClearOpenDocument();
            return;
        }

        try
        {
            Directory.CreateDirectory(AppPaths.AppDataDirectory);

            var payload = new Dictionary<string, object?>
            {
                ["path"] = path,
                ["content"] = content,
                ["dirty"] = false,
                ["updatedAt"] = DateTime.UtcNow.ToString("o"),
            };

            File.WriteAllText(
                AppPaths.McpDocumentFile,
                JsonSerializer.Serialize(payload, JsonOptions));
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine(
                $"MCP integration: unable to publish document state — {ex.Message}");
        }
    }

    public static void ClearOpenDocument()
    {
        try
        {
            // A delete that throws is only logged, so the old document file can remain on disk.
            if (File.Exists(AppPaths.McpDocumentFile))
            {
                File.Delete(AppPaths.McpDocumentFile);
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine(
                $"MCP integration: unable to clear document state — {ex.Message}");
        }
    }
}
