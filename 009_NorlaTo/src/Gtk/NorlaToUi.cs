using System.Reflection;
using TalviDex;

namespace NorlaTo.Gtk;

/// <summary>Small shared bits of the onboarding screens: the app mark and the legal links.</summary>
internal static class NorlaToUi
{
    public static Gdk.Texture? LoadAppIcon() =>
        GtkUi.LoadEmbeddedTexture(Assembly.GetExecutingAssembly(), "NorlaTo.Assets.norlato.png");

    public const string PrivacyUri = Utilities.Constants.PrivacyUrl;
    public const string TermsUri = Utilities.Constants.TermsUrl;
}
