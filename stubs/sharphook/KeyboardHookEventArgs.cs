// Stands in for SharpHook.KeyboardHookEventArgs (the SharpHook NuGet package is not served).
using SharpHook.Native;

namespace SharpHook;

public sealed class KeyboardHookEventArgs(KeyboardEventData data) : EventArgs
{
    public KeyboardEventData Data { get; } = data;
}
