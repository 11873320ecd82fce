namespace NorlaTo.Views;

// GDK key symbol values for the keys the views handle.
static class KeySyms
{
    /// <summary>
    /// Values are decimal, e.g. Escape is 65307, which is 0xFF1B.
    /// </summary>
    public const uint Escape = 65307u;
    public const uint Return = 65293u;
    public const uint KeypadEnter = 65421u;
    public const uint Menu = 65383u;
    public const uint F10 = 65479u;
    public const uint Delete = 65535u;
}
