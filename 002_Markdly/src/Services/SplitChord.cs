namespace Markdly.Services;

/// <summary>
/// The Ctrl+\ split chord, as a pure predicate so the rule is reachable from tests without a
/// live keyboard. <c>VK_OEM_5</c> is the US-layout backslash key; <c>VK_OEM_102</c> is the extra
/// key beside LShift on ISO (UK/EU) layouts.
/// </summary>
public static class SplitChord
{
    /// <summary>
    /// Windows virtual-key codes; both keys count as backslash so the chord works on US and ISO
    /// layouts.
    /// </summary>
    public const int VkOem5 = 0xDC;
    public const int VkOem102 = 0xE2;

    /// <param name="virtualKey">The key that produced the keystroke.</param>
    /// <param name="ctrl">True only when Ctrl is down. AltGr is NOT Ctrl — it arrives as Ctrl+Alt
    /// and must keep typing <c>\</c> on ISO layouts.</param>
    /// <param name="alt">True when Alt is also down (the AltGr signature).</param>
    public static bool IsSplitChord(int virtualKey, bool ctrl, bool alt) =>
        ctrl && !alt && (virtualKey == VkOem5 || virtualKey == VkOem102);
}
