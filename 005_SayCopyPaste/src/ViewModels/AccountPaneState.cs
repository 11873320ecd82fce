/*
 * Bundles a status text with three on/off flags as one immutable value.
 */
namespace SayCopyPaste.ViewModels;

/// <summary>
/// Equality compares all four members by value.
/// </summary>
public readonly record struct AccountPaneState(
    string StatusLine,
    bool ShowSignIn,
    bool ShowSignOut,
    bool ShowUpgrade);
