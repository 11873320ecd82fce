namespace Diskaroo.Models;

/// <summary>
/// Theme choice. Declaration order is the Settings dropdown order ("System", "Light", "Dark").
/// </summary>
public enum AppAppearance
{
    System,
    Light,
    Dark,
}
