namespace TaldaTo.Onboarding;

/// <summary>A key a guided step mentions, as the app shows it ("Ctrl+Alt+S"); the default names none.</summary>
public readonly record struct HotkeyRef(string Display)
{
    public bool HasValue => !string.IsNullOrEmpty(Display);
}
