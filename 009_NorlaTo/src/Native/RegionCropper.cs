using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace NorlaTo.Native;

/// <summary>
/// Copies a sub-rectangle of a source frame into a new BGRA texture that's exactly
/// the requested size. Used to realize "portion of the screen" recordings.
///
/// Lives entirely on the GPU — no CPU readback, no staging texture.
/// </summary>
internal sealed class RegionCropper : IDisposable
{
    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly int _x;
    private readonly int _y;

    public ID3D11Texture2D Destination { get; }
    public int Width { get; }
    public int Height { get; }

    public RegionCropper(D3D11Helper.Bundle d3d, int x, int y, int width, int height)
    {
        _device = d3d.Device;
        _context = d3d.Context;
        _x = x;
        _y = y;
        Width = width;
        Height = height;

        var desc = new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget,
            CPUAccessFlags = CpuAccessFlags.None,
            MiscFlags = ResourceOptionFlags.None,
        };

        // Render-target default texture: stays on the GPU and serves as a CopySubresourceRegion
        // destination.
        Destination = _device.CreateTexture2D(desc);
    }

    // A region that strays partly past the source's edge is clamped to the source
    // rather than failed.
    public void CopyFrom(ID3D11Texture2D source)
    {
        var sourceDesc = source.Description;
        int sourceWidth = (int)sourceDesc.Width;
        int sourceHeight = (int)sourceDesc.Height;

        // Origin is clamped into the source, so a negative or out-of-range offset still copies at
        // least one pixel.
        int left = Math.Clamp(_x, 0, Math.Max(0, sourceWidth - 1));
        int top = Math.Clamp(_y, 0, Math.Max(0, sourceHeight - 1));
        // Right and bottom stay at least one pixel past the origin and never pass the source edge.
        // Example: x=1800, width=400 on a 1920-wide source copies columns 1800–1919; the rest of
        // the destination is left unwritten.
        int right = Math.Clamp(_x + Width, left + 1, sourceWidth);
        int bottom = Math.Clamp(_y + Height, top + 1, sourceHeight);

        var box = new Box(left, top, 0, right, bottom, 1);
        _context.CopySubresourceRegion(Destination, 0, 0, 0, 0, source, 0, box);
    }

    public void Dispose()
    {
        try { Destination.Dispose(); } catch { }
    }
}
