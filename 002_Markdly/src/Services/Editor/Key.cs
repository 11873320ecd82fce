namespace Markdly.Services.Editor;

/// <summary>
/// The editor's key codes, read from GDK keyvals by <c>GdkKeyMap</c>. Digits, keypad digits and
/// letters are contiguous so a keyval maps by offset (D0 + n, NumPad0 + n, A + n).
/// </summary>
public enum Key
{
    None,
    Back,
    Tab,
    Return,
    Enter = Return,
    Escape,
    Space,
    D0, D1, D2, D3, D4, D5, D6, D7, D8, D9,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    NumPad0, NumPad1, NumPad2, NumPad3, NumPad4, NumPad5, NumPad6, NumPad7, NumPad8, NumPad9,
    OemSemicolon,
    OemPeriod,
}
