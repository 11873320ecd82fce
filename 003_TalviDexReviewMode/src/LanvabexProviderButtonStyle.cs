namespace TalviDex;

/// <summary>
/// The look of the provider buttons: Apple and Google on a neutral fill for the surface they sit
/// on (dark or light), Email on the app's accent.
/// </summary>
public sealed record LanvabexProviderButtonStyle(string Fill, string Ink, string Border, string Accent)
{
    public static LanvabexProviderButtonStyle Dark(string accent) =>
        new("#1F1F24", "#FFFFFF", "rgba(255,255,255,0.14)", accent);

    public static LanvabexProviderButtonStyle Light(string accent) =>
        new("#FFFFFF", "#1F1A14", "#D9DCE0", accent);
}
