/*
 * Encodes a share URL as PNG bytes of a QR code with quiet zones, and turns a note title into a
 * file name for saving that image; the two methods don't depend on each other.
 */
using System.IO;
using QRCoder;

namespace Stickily.Utilities;

/// <summary>PNG QR encoding for share links.</summary>
public static class ShareQr
{
    /// <summary>Pixels per QR module.</summary>
    public const int PixelsPerModule = 10;

    /// <summary>Quiet-zone modules around the symbol. 4 is the spec minimum.</summary>
    public const int QuietZoneModules = 4;

    /// <returns>PNG bytes.</returns>
    public static byte[] Png(string url, int pixelsPerModule = PixelsPerModule)
    {
        // A null or empty URL throws before any encoding work.
        ArgumentException.ThrowIfNullOrEmpty(url);

        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(
            url,
            QRCodeGenerator.ECCLevel.M,
            forceUtf8: false,
            utf8BOM: false,
            QRCodeGenerator.EciMode.Default,
            requestedVersion: -1);
        using var png = new PngByteQRCode(data);
        return png.GetGraphic(
            pixelsPerModule,
            new byte[] { 0, 0, 0, 255 },
            new byte[] { 255, 255, 255, 255 },
            drawQuietZones: true);
    }

    /// <summary>Suggested save filename for "Save as PNG".</summary>
    public static string SuggestedFileName(string title)
    {
        var safe = (title ?? string.Empty).Trim();
        // Backslash and colon are replaced as well, even on platforms that allow them in file
        // names, so "a/b:c" becomes "a b c".
        foreach (var invalid in Path.GetInvalidFileNameChars().Append('\\').Append(':'))
            safe = safe.Replace(invalid, ' ');
        safe = string.Join(' ', safe.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // The cut at 60 characters is trimmed again so it doesn't end in a space.
        if (safe.Length > 60)
            safe = safe[..60].TrimEnd();
        // An empty or all-dot title such as ".." falls back to "Sticki", giving "Sticki QR
        // code.png".
        if (safe.Length == 0 || safe.All(c => c == '.'))
            safe = "Sticki";
        return $"{safe} QR code.png";
    }
}
