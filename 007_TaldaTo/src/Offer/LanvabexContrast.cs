using System.Globalization;

namespace TaldaTo.Offer;

/// <summary>Colour arithmetic for the money screens' inks.</summary>
public static class LanvabexContrast
{
    /// <summary>"#RRGGBB" or "RRGGBB" (a leading alpha pair, "#AARRGGBB", is dropped) as 0xRRGGBB.</summary>
    public static int ParseHex(string hex)
    {
        ArgumentNullException.ThrowIfNull(hex);
        var digits = hex.Trim().TrimStart('#');
        if (digits.Length == 8)
            digits = digits[2..];
        if (digits.Length != 6 || !int.TryParse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
            throw new FormatException($"Not a #RRGGBB colour: '{hex}'.");
        return rgb;
    }
}
