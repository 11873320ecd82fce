using TaldaTo.Offer;

namespace TalviDex;

public static partial class GtkUi
{
    /// <summary>Loads the shared app sheet for the theme and pins the matching window scheme.</summary>
    public static void ApplyAppTheme(OfferTheme theme, bool isLight)
    {
        ApplyCssToDisplay(BuildAppCss(theme, isLight));
        ApplyWindowScheme(!isLight);
    }

    /// <summary>
    /// The shared sheet: the family's canvas, surface, text, muted and border tokens for the
    /// appearance, with the app's accent on the stock widgets (switches, check buttons, entries,
    /// selections) and on the .cta-default / .cta-loud / .cta-ghost classes.
    /// </summary>
    public static string BuildAppCss(OfferTheme theme, bool isLight)
    {
        string canvas = isLight ? "rgb(250,250,250)" : "rgb(24,24,27)";
        string surface = isLight ? "rgb(241,241,244)" : "rgb(31,31,36)";
        string text = isLight ? "rgb(31,26,20)" : "rgb(255,255,255)";
        string muted = isLight ? "rgb(107,107,112)" : "rgba(255,255,255,0.68)";
        string border = isLight ? "rgb(217,220,224)" : "rgba(255,255,255,0.14)";
        string accent = theme.Accent;
        string onAccent = OnAccent(accent);
        return $$"""
            window, dialog { background-color: {{canvas}}; color: {{text}}; }
            label { color: {{text}}; }
            .muted, label.muted { color: {{muted}}; }
            .error, label.error { color: #FF3B30; }
            separator { background-color: {{border}}; }
            entry, textview text, spinbutton { background-color: {{surface}}; color: {{text}}; border: 1px solid {{border}}; border-radius: 6px; }
            entry:focus-within { border-color: {{accent}}; }
            selection, text selection { background-color: {{accent}}; color: {{onAccent}}; }
            switch { background-color: {{border}}; }
            switch:checked { background-color: {{accent}}; }
            switch slider { background-color: #FFFFFF; }
            checkbutton check:checked, checkbutton radio:checked { background-color: {{accent}}; color: {{onAccent}}; border-color: {{accent}}; }
            notebook > header tab:checked { border-bottom: 2px solid {{accent}}; }
            button { border-radius: 8px; }
            .cta-default, .cta-loud, button.suggested-action { background-image: none; background-color: {{accent}}; border-color: {{accent}}; color: {{onAccent}}; font-weight: 600; }
            .cta-ghost { background-image: none; background-color: transparent; border: 1px solid {{accent}}; color: {{accent}}; }
            .accent, label.accent { color: {{accent}}; }
            .card { background-color: {{surface}}; border: 1px solid {{border}}; border-radius: 10px; }
            """;
    }
}
