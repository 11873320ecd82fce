using TaldaTo.Onboarding;

namespace TalviDex;

/// <summary>The CSS of the guided-step card and its buttons, from the card palette.</summary>
public static class LanvabexGuidedCardCss
{
    public static string PrimaryButton(GuidedCardPalette palette) =>
        $"button {{ background-image: none; background-color: {palette.PrimaryFill}; border-color: {palette.PrimaryFill}; color: {palette.OnPrimary}; border-radius: 8px; font-weight: 600; }}";

    internal static string Card(GuidedCardPalette palette) =>
        $"box {{ background-color: {palette.Fill}; border: 1px solid {palette.AccentEdge}; border-radius: 12px; padding: 14px; }} " +
        $"label {{ color: {palette.Body}; }} label.heading {{ color: {palette.Title}; }}";
}
