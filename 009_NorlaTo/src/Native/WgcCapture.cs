using System.Runtime.InteropServices;
using Windows.Graphics.Capture;
using WinRT;
using D3D11 = Vortice.Direct3D11;

namespace NorlaTo.Native;

/// <summary>
/// Wraps a Windows.Graphics.Capture session for a single monitor.
/// Once started, every captured frame is handed to <see cref="FrameArrived"/> subscribers;
/// disposing stops the session and releases the WinRT objects.
/// </summary>
internal sealed class WgcCapture : IDisposable
{
    /// <summary>
    /// Interface id passed to CreateForMonitor, so the returned pointer is already this interface
    /// and can be wrapped directly.
    /// </summary>
    private static Guid IGraphicsCaptureItemIID = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");

    private readonly D3D11Helper.Bundle _d3d;
    private readonly GraphicsCaptureItem _item;
    private Direct3D11CaptureFramePool? _framePool;
    private GraphicsCaptureSession? _session;
    private bool _started;
    private bool _disposed;

    public int Width { get; private set; }
    public int Height { get; private set; }

    /// <summary>
    /// Fires on a WGC-owned thread for every frame captured while the session is running. The
    /// texture is only valid inside the handler — clone it (CopyResource into your own texture)
    /// if you need to keep it past the callback returning. Each arrival also gives you the WGC
    /// system-relative timestamp (useful for stamping video frames with the right PTS).
    /// </summary>
    public event Action<Vortice.Direct3D11.ID3D11Texture2D, TimeSpan>? FrameArrived;

    public WgcCapture(D3D11Helper.Bundle d3d, GraphicsCaptureItem item)
    {
        _d3d = d3d;
        _item = item;
        Width = item.Size.Width;
        Height = item.Size.Height;
        if (Width <= 0 || Height <= 0)
        {
            throw new InvalidOperationException(
                $"GraphicsCaptureItem reported invalid size {Width}x{Height}.");
        }
    }

    public static WgcCapture ForMonitor(D3D11Helper.Bundle d3d, IntPtr hMonitor)
    {
        if (!GraphicsCaptureSession.IsSupported())
        {
            throw new PlatformNotSupportedException(
                "Screen capture isn't available on this version of Windows.");
        }

        // IGraphicsCaptureItemInterop is a plain COM interface; it is obtained from the
        // GraphicsCaptureItem activation factory.
        IntPtr interopPtr = WinRTActivationFactory.GetInterfacePointer<GraphicsCaptureItem>(
            typeof(IGraphicsCaptureItemInterop).GUID);
        try
        {
            // Copied to a local because the native call takes it by ref, so the shared static is
            // never handed to native code.
            var iid = IGraphicsCaptureItemIID;
            int hr = InvokeCreateForMonitor(interopPtr, hMonitor, ref iid, out var result);
            // A success code with a null pointer still leaves nothing to wrap, so both are
            // checked.
            if (hr < 0 || result == IntPtr.Zero)
            {
                throw new InvalidOperationException($"CreateForMonitor failed: 0x{hr:X8}");
            }
            GraphicsCaptureItem item;
            try
            {
                item = MarshalInspectable<GraphicsCaptureItem>.FromAbi(result);
            }
            finally
            {
                // The out pointer carries a reference this method owns, so it is released whether
                // or not wrapping succeeds.
                Marshal.Release(result);
            }
            return new WgcCapture(d3d, item);
        }
        finally
        {
            // GetInterfacePointer hands over an owned reference; it is released on every path,
            // including when CreateForMonitor fails.
            Marshal.Release(interopPtr);
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateForMonitorDelegate(IntPtr thisPtr, IntPtr monitor, ref Guid iid, out IntPtr result);

    private static int InvokeCreateForMonitor(IntPtr interopPtr, IntPtr hMonitor, ref Guid iid, out IntPtr result)
    {
        IntPtr vtable = Marshal.ReadIntPtr(interopPtr);
        // CreateForMonitor is at vtable slot 4 (after IUnknown[3] + CreateForWindow[1])
        IntPtr fn = Marshal.ReadIntPtr(vtable, IntPtr.Size * 4);
        // The delegate is built on every call from the function pointer read out of the vtable.
        var del = Marshal.GetDelegateForFunctionPointer<CreateForMonitorDelegate>(fn);
        return del(interopPtr, hMonitor, ref iid, out result);
    }

    /// <summary>
    /// Kick off the session. After this returns, <see cref="FrameArrived"/> will start firing on
    /// a WGC-owned thread. WPF-free, thread-free: subscribers are responsible for whatever they
    /// do with the texture (we don't copy it inside the handler — the texture is borrowed from
    /// the WGC frame which is released as soon as the callback returns).
    /// </summary>
    public void Start(bool showCursor)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(WgcCapture));
        }
        if (_started)
        {
            return;
        }

        // The free-threaded pool raises FrameArrived on a system thread, so no dispatcher queue is
        // needed. The pool starts at the item's size, and later size changes are handled in
        // OnFrameArrived.
        _framePool = Direct3D11CaptureFramePool.CreateFreeThreaded(
            _d3d.WinRTDevice,
            Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized,
            numberOfBuffers: 2,
            size: _item.Size);

        // Attached before StartCapture so the first frame reaches the handler.
        _framePool.FrameArrived += OnFrameArrived;

        _session = _framePool.CreateCaptureSession(_item);

        // Configure the session. These properties don't exist on older OS versions, so
        // they are set through reflection and failures are ignored.
        try
        {
            typeof(GraphicsCaptureSession).GetProperty("IsCursorCaptureEnabled")?
                .SetValue(_session, showCursor);
        }
        catch { }
        try
        {
            typeof(GraphicsCaptureSession).GetProperty("IsBorderRequired")?
                .SetValue(_session, false);
        }
        catch { }

        _session.StartCapture();
        // Set only after StartCapture returns, so an exception in the steps above leaves the
        // capture not started.
        _started = true;
    }

    private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
    {
        // A frame already queued on the capture thread can arrive after Dispose; it is dropped.
        if (_disposed)
        {
            return;
        }

        // Disposing the frame returns its buffer to the pool. Null means no frame is waiting.
        using var frame = sender.TryGetNextFrame();
        if (frame is null)
        {
            return;
        }

        // The monitor may have been resized or rotated since Start — recreate the pool at the
        // new size and skip this frame.
        if (frame.ContentSize.Width != Width || frame.ContentSize.Height != Height)
        {
            try
            {
                // Recorded before Recreate so frames at the new size pass the check above. For
                // example, a rotation from 1920x1080 to 1080x1920 drops one frame and then
                // resumes.
                Width = frame.ContentSize.Width;
                Height = frame.ContentSize.Height;
                sender.Recreate(
                    _d3d.WinRTDevice,
                    Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized,
                    numberOfBuffers: 2,
                    size: frame.ContentSize);
                return;
            }
            catch
            {
                // A failed Recreate drops the frame instead of throwing on the capture thread.
                return;
            }
        }

        D3D11.ID3D11Texture2D? source;
        try
        {
            source = D3D11Helper.GetTexture2DFromSurface(frame.Surface);
        }
        catch
        {
            // A surface that cannot be turned into a texture drops the frame instead of throwing
            // on the capture thread.
            return;
        }

        try
        {
            FrameArrived?.Invoke(source, frame.SystemRelativeTime);
        }
        finally
        {
            // Released as soon as the handlers return, which is why subscribers must copy the
            // texture to keep it.
            source.Dispose();
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set first so repeated calls and in-flight callbacks return early.
        _disposed = true;

        try
        {
            if (_framePool is not null)
            {
                // Unhooked before disposal so no new callbacks run against objects being torn
                // down.
                _framePool.FrameArrived -= OnFrameArrived;
            }
        }
        catch
        {
        }

        // The session is disposed before the pool so capture stops before its buffers go away.
        try { _session?.Dispose(); } catch { }
        try { _framePool?.Dispose(); } catch { }
        _session = null;
        _framePool = null;
        // Start stays refused afterwards, because _disposed is never cleared.
        _started = false;
    }

    /// <summary>
    /// IGraphicsCaptureItemInterop COM interface, obtained from the GraphicsCaptureItem
    /// activation factory.
    /// </summary>
    [ComImport]
    [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IGraphicsCaptureItemInterop
    {
        /// <summary>
        /// Declaration order mirrors the native vtable (slots 3 and 4), which
        /// InvokeCreateForMonitor indexes directly.
        /// </summary>
        int CreateForWindow(IntPtr window, ref Guid iid, out IntPtr result);
        int CreateForMonitor(IntPtr monitor, ref Guid iid, out IntPtr result);
    }
}
