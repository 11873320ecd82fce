namespace Stickily.Models;

/// <summary>The paper colours a Sticki can take, by wire name, with their face and edge colours.</summary>
public static class StickiTheme
{
    public enum Paper { Yellow, Peach, Mint, Sky, Lilac }

    public static IReadOnlyList<Paper> AllPapers { get; } = Enum.GetValues<Paper>();

    private static readonly Dictionary<Paper, (string Face, string Edge)> Colors = new()
    {
        [Paper.Yellow] = ("#FFF3B0", "#E8C95A"),
        [Paper.Peach] = ("#FFDCC7", "#E8A27C"),
        [Paper.Mint] = ("#D4F2DF", "#7CC79A"),
        [Paper.Sky] = ("#D5E8FA", "#7FB0DE"),
        [Paper.Lilac] = ("#E6DDF7", "#A892D6"),
    };

    /// <summary>The lower-case wire name: "yellow", "peach"….</summary>
    public static string Name(Paper paper) => paper.ToString().ToLowerInvariant();

    /// <summary>The paper a Sticki's colour names; an unknown or missing colour is yellow.</summary>
    public static Paper PaperFor(Sticki sticki)
        => Enum.TryParse<Paper>(sticki.Color, ignoreCase: true, out var paper) && Enum.IsDefined(paper) ? paper : Paper.Yellow;

    public static string FaceHex(Paper paper) => Colors[paper].Face;

    public static string EdgeHex(Paper paper) => Colors[paper].Edge;

    /// <summary>The edge colour as a CSS <c>rgba()</c> with the given opacity.</summary>
    public static string EdgeRgba(Paper paper, double alpha)
    {
        var hex = Colors[paper].Edge;
        var r = Convert.ToInt32(hex.Substring(1, 2), 16);
        var g = Convert.ToInt32(hex.Substring(3, 2), 16);
        var b = Convert.ToInt32(hex.Substring(5, 2), 16);
        return FormattableString.Invariant($"rgba({r},{g},{b},{alpha:0.##})");
    }
}
