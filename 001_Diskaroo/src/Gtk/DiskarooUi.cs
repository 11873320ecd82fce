using System.Reflection;
using TalviDex;

namespace Diskaroo.Gtk;

/// <summary>
/// Diskaroo's shared GTK helpers: the accent / background color tokens and
/// the embedded app-icon loader.
/// </summary>
internal static class DiskarooUi
{
    /// <summary>
    /// One accent value shared by the theme CSS for checked buttons, CTAs and popover hover; it is
    /// not switched per palette.
    /// </summary>
    public const string Accent = "#06B6D4";
    public const string Bg = "#0B0F14";

    /// <summary>
    /// Loads the embedded program icon (Assets/diskaroo-icon-256.png) from the
    /// assembly's embedded resources.
    /// </summary>
    public static Gdk.Texture? LoadAppIcon() =>
        GtkUi.LoadEmbeddedTexture(Assembly.GetExecutingAssembly(), "Diskaroo.Assets.diskaroo-icon-256.png");
}
