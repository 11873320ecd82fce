namespace Markdly.Views;

/// <summary>
/// A dialog's answer in terms of purpose rather than button order, so callers
/// stay correct whichever side each platform puts its buttons on.
/// </summary>
public enum ConfirmResult
{
    /// <summary>The primary button: the dialog's default.</summary>
    Primary,

    /// <summary>The other button.</summary>
    Secondary,

    /// <summary>The cancel button, wherever the platform puts it.</summary>
    Tertiary,
}
