using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace NorlaTo.Native;

/// <summary>
/// The Direct3D 11 device the capture code works on, as Vortice sees it and as WinRT's capture
/// frame pool takes it, and the step from a captured WinRT surface to its D3D11 texture.
/// </summary>
internal static class D3D11Helper
{
    /// <summary>One device in both worlds: Vortice's device and context, and the WinRT wrapper of the same device.</summary>
    public sealed record Bundle(ID3D11Device Device, ID3D11DeviceContext Context, IDirect3DDevice WinRTDevice);

    [ComImport]
    [Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDirect3DDxgiInterfaceAccess
    {
        nint GetInterface([In] ref Guid iid);
    }

    /// <summary>The texture behind a capture frame's surface; the caller owns (and disposes) the returned reference.</summary>
    public static ID3D11Texture2D GetTexture2DFromSurface(IDirect3DSurface surface)
    {
        var access = surface.As<IDirect3DDxgiInterfaceAccess>();
        var iid = typeof(ID3D11Texture2D).GUID;
        return new ID3D11Texture2D(access.GetInterface(ref iid));
    }
}
