using System.Reflection;
using TalviDex;

namespace Stickily.Gtk;

/// <summary>
/// Stickily visual constants and helpers, shared by every screen.
/// </summary>
internal static class StickilyUi
{
    /// <summary>Accent yellow.</summary>
    public const string Accent = "#FFD93D";

    /// <summary>True for light cream surfaces with dark text.</summary>
    public const bool IsLight = true;

    /// <summary>Cream background.</summary>
    public const string Cream = "#FBF6EC";

    /// <summary>Primary text colour.</summary>
    public const string Ink = "#2A2825";

    /// <summary>Secondary text colour.</summary>
    public const string InkSoft = "#8D8B88";

    /// <summary>Border colour.</summary>
    public const string InkBorder = "#E3DDCE";

    /// <summary>Note surface.</summary>
    public const string NoteSurface = "#FFFFFF";

    /// <summary>Demo note interior.</summary>
    public const string DemoNotePaper = "#FFF6CF";

    /// <summary>Demo note border.</summary>
    public const string DemoNoteBorder = "#EEDD8A";

    /// <summary>Corner radius for demo notes.</summary>
    public const int DemoNoteCornerRadius = 10;

    /// <summary>
    /// Returns null if the resource cannot be loaded, which the nullable return type allows for.
    /// </summary>
    public static Gdk.Texture? LoadAppIcon()
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        // The name must match the embedded resource's logical name exactly, namespace prefix
        // included.
        return GtkUi.LoadEmbeddedTexture(assembly, "Stickily.Assets.stickily-icon-256.png");
    }
}
