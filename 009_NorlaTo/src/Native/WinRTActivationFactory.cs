/*
 * Looks up a WinRT class's activation factory by the .NET type's full name and returns it as a raw
 * pointer for the requested interface. It makes an HSTRING from the name and passes it to
 * RoGetActivationFactory, deleting the HSTRING in the finally block; the caller owns the returned
 * pointer and must Release it.
 */
using System.Runtime.InteropServices;

namespace NorlaTo.Native;

/// <summary>
/// Fetches the WinRT activation factory for a class id and returns it as the requested interface
/// pointer (e.g. IGraphicsCaptureItemInterop or any other non-IInspectable interface).
/// </summary>
internal static class WinRTActivationFactory
{
    [DllImport("combase.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int WindowsCreateString(
        [MarshalAs(UnmanagedType.LPWStr)] string sourceString,
        int length,
        out IntPtr hstring);

    [DllImport("combase.dll", ExactSpelling = true)]
    private static extern int WindowsDeleteString(IntPtr hstring);

    [DllImport("combase.dll", ExactSpelling = true)]
    private static extern int RoGetActivationFactory(
        IntPtr activatableClassId,
        ref Guid iid,
        out IntPtr factory);

    public static IntPtr GetInterfacePointer<TClass>(Guid iid)
    {
        // The activatable class id is the type's namespace-qualified name, so the generic argument
        // must be a projected WinRT runtime class.
        string className = typeof(TClass).FullName
            ?? throw new InvalidOperationException("Type has no full name.");

        IntPtr hstring = IntPtr.Zero;
        IntPtr factory = IntPtr.Zero;
        try
        {
            // The length argument counts UTF-16 code units, which matches string.Length.
            int hr = WindowsCreateString(className, className.Length, out hstring);
            if (hr < 0)
            {
                throw new InvalidOperationException($"WindowsCreateString failed: 0x{hr:X8}");
            }

            hr = RoGetActivationFactory(hstring, ref iid, out factory);
            if (hr < 0 || factory == IntPtr.Zero)
            {
                throw new InvalidOperationException(
                    $"RoGetActivationFactory({className}) failed: 0x{hr:X8}");
            }

            var result = factory;
            // Clearing the local hands ownership to the caller, so the finally block releases the
            // factory only on failure paths.
            factory = IntPtr.Zero;
            return result;
        }
        finally
        {
            if (factory != IntPtr.Zero)
            {
                Marshal.Release(factory);
            }
            if (hstring != IntPtr.Zero)
            {
                WindowsDeleteString(hstring);
            }
        }
    }
}
