/*
 * Captures frames of one monitor through Windows.Graphics.Capture, using a Direct3D 11 device it
 * creates itself. The constructor builds the native device and immediate context and wraps the
 * device as a WinRT IDirect3DDevice. It then creates a free-threaded pool of two BGRA frames,
 * sized to the capture item, and starts the session. TryCapture drains the pool down to the newest
 * frame, recreates the pool when the content size changes, and hands that frame to CopyToBitmap.
 * DiscardPending drops queued frames without copying them. Dispose releases the WinRT objects
 * first and then the raw COM pointers, after which both capture methods return early.
 */
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;

namespace DorneVik.Services;

internal sealed partial class GraphicsCaptureFrameSource : GameplayFrameSource {
    /// <summary>
    /// CreateDevice tries the hardware driver first and falls back to WARP only when hardware
    /// creation fails.
    /// </summary>
    private const int DriverTypeHardware = 1;
    private const int DriverTypeWarp = 5;
    private const uint CreateDeviceBgraSupport = 0x20; private const uint SdkVersion = 7; const uint UsageStaging = 3; private const uint CpuAccessRead = 0x20000; private const uint MapRead = 1;
    /// <summary>
    /// Indices into native COM vtables, read through VTable; each must match the interface the
    /// pointer really refers to, or the call reaches the wrong method.
    /// </summary>
    private const int DeviceCreateTexture2DSlot = 5, ContextMapSlot = 14, ContextUnmapSlot = 15, ContextCopyResourceSlot = 47, TextureGetDescSlot = 10;
    private static readonly Guid GraphicsCaptureItemIid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    private static readonly Guid GraphicsCaptureItemInteropIid = new("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356");
    private static readonly Guid DxgiDeviceIid = new("54EC77FA-1377-44E6-8C32-88FD5F44C84C");
    private static readonly Guid DxgiInterfaceAccessIid = new("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1");
    private static readonly Guid Texture2DIid = new("6F15AAF2-D208-4E89-9AB4-489535D34F9C");

    /// <summary>
    /// Sequential layout keeps the field order identical to the native structures these mirror, so
    /// they can be passed to or filled by native code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct D3D11MappedSubresource { public nint Data; public uint RowPitch; public uint DepthPitch; }
    [StructLayout(LayoutKind.Sequential)]
    private struct D3D11Texture2DDesc { public uint Width, Height, MipLevels, ArraySize, Format, SampleCount, SampleQuality, Usage, BindFlags, CpuAccessFlags, MiscFlags; }
    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint { public int X, Y; }

    [DllImport("d3d11.dll", EntryPoint = "D3D11CreateDevice", ExactSpelling = true)]
    private static extern int D3D11CreateDevice(nint adapter, int driverType, nint software, uint flags, nint featureLevels, uint featureLevelCount, uint sdkVersion, out nint device, out int featureLevel, out nint immediateContext);
    [DllImport("d3d11.dll", EntryPoint = "CreateDirect3D11DeviceFromDXGIDevice", ExactSpelling = true)]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);
    [DllImport("user32.dll", EntryPoint = "MonitorFromPoint", ExactSpelling = true)]
    private static extern nint MonitorFromPoint(NativePoint point, uint flags);

    /// <summary>
    /// _outputSize is fixed from the screen bounds at construction, and FrameSize keeps reporting
    /// it even when captured content arrives at another size.
    /// </summary>
    private readonly Size _outputSize; private readonly GraphicsCaptureItem _item; private readonly IDirect3DDevice _device;
    /// <summary>
    /// The three nint fields are COM references owned by this instance and released in Dispose;
    /// zero means nothing is held.
    /// </summary>
    private nint _d3dDevice, _d3dContext, _staging; private Size _stagingSize; private Direct3D11CaptureFramePool? _framePool; private GraphicsCaptureSession? _session;
    /// <summary>
    /// _poolSize is the size the frame pool was last created with, and each frame's content size is
    /// compared against it.
    /// </summary>
    private Windows.Graphics.SizeInt32 _poolSize; private bool _disposed;

    /// <summary>
    /// Any failure during setup disposes whatever was already created and rethrows; Dispose
    /// tolerates null or zero fields, so a half-built instance is cleaned up.
    /// </summary>
    public GraphicsCaptureFrameSource(Screen screen) {
        _outputSize = screen.Bounds.Size; DisplayBounds = screen.Bounds;
        try {
            CreateDevice(out _d3dDevice, out _d3dContext);
            _device = CreateWinRtDevice(_d3dDevice); _item = CreateItemForMonitor(MonitorFor(screen)); _poolSize = _item.Size;
            // Two buffers keep latency low; the free-threaded pool lets frames be pulled from any
            // thread without a dispatcher queue.
            _framePool = Direct3D11CaptureFramePool.CreateFreeThreaded(_device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, _poolSize);
            // The session is configured before StartCapture so the cursor and border settings
            // apply from the first frame.
            _session = _framePool.CreateCaptureSession(_item); TryConfigureSession(_session); _session.StartCapture();
        } catch {
            Dispose();
            throw;
        }
    }
    public override string Backend => "windows-graphics-capture";

    /// <summary>
    /// Disposes every queued frame so the next TryCapture only sees frames that arrive after this
    /// call; COM and disposed-object errors are swallowed so discarding never throws.
    /// </summary>
    public override void DiscardPending() {
        if (_disposed || _framePool == null) return;
        try { while (_framePool.TryGetNextFrame() is { } frame) frame.Dispose(); }
        catch (Exception ex) when (ex is COMException or ObjectDisposedException) { }
    }
    public override Size FrameSize => _outputSize;

    /// <summary>
    /// Returns null with a null error when no new frame has arrived since the last drain, null with
    /// a message on failure, and otherwise a bitmap. The frame is always disposed in finally, so
    /// CopyToBitmap must finish with it before returning.
    /// </summary>
    public override Bitmap? TryCapture(out string? error) {
        error = null; if (_disposed || _framePool is null) { error = "The capture session is closed."; return null; }
        Direct3D11CaptureFrame? frame = null; try {
            // Drain queued frames. The pool retains only two frames, so this avoids stale, multi-second replay.
            while (_framePool.TryGetNextFrame() is { } next) { frame?.Dispose(); frame = next; }
            if (frame is null) return null;
            var size = frame.ContentSize;
            // For example, a pool made at 1920x1080 that delivers 2560x1440 content is recreated
            // at 2560x1440; the current frame is still copied at its own size, and later frames
            // arrive at the new size.
            if (size.Width != _poolSize.Width || size.Height != _poolSize.Height) { _poolSize = size; _framePool.Recreate(_device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, _poolSize); }
            return CopyToBitmap(frame);
        } catch (Exception ex) when (ex is COMException or InvalidOperationException or ArgumentException) { error = ex.GetBaseException().Message; return null; } finally { frame?.Dispose(); }
    }

    /// <summary>
    /// Each setting is best-effort: cursor capture is switched off, and the border is removed only
    /// on build 20348 or later and only if borderless access is granted. Failures leave the
    /// defaults and capture still starts.
    /// </summary>
    private static void TryConfigureSession(GraphicsCaptureSession session) {
        try { session.IsCursorCaptureEnabled = false; } catch (Exception ex) when (ex is COMException or InvalidCastException or NotSupportedException) { }
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348)) return;
        // The access request is awaited synchronously, so the constructor blocks until the request
        // resolves.
        try { if (GraphicsCaptureAccess.RequestAccessAsync(GraphicsCaptureAccessKind.Borderless).AsTask().GetAwaiter().GetResult() == Windows.Security.Authorization.AppCapabilityAccess.AppCapabilityAccessStatus.Allowed) session.IsBorderRequired = false; }
        catch (Exception ex) when (ex is COMException or UnauthorizedAccessException or InvalidCastException or NotSupportedException) { }
    }

    /// <summary>
    /// Picks the monitor under the centre of the screen bounds; bounds at (1920, 0) with size
    /// 2560x1440 give the point (3200, 720). A zero handle throws.
    /// </summary>
    private static nint MonitorFor(Screen screen) { var monitor = MonitorFromPoint(new NativePoint { X = screen.Bounds.Left + screen.Bounds.Width / 2, Y = screen.Bounds.Top + screen.Bounds.Height / 2 }, 2); if (monitor == nint.Zero) throw new InvalidOperationException("The game display could not be identified."); return monitor; }

    private static void CreateDevice(out nint device, out nint context) {
        int hr = CreateDevice(DriverTypeHardware, out device, out context);
        // A negative HRESULT means failure, so WARP is tried; if WARP also fails, its HRESULT is
        // the one thrown.
        if (hr < 0) hr = CreateDevice(DriverTypeWarp, out device, out context);
        Marshal.ThrowExceptionForHR(hr);
    }

    /// <summary>
    /// Uses the default adapter, passes no feature-level list and discards the chosen level; BGRA
    /// support is requested to match the B8G8R8A8 frame pool format.
    /// </summary>
    private static int CreateDevice(int driverType, out nint device, out nint context) => D3D11CreateDevice(nint.Zero, driverType, nint.Zero, (uint)CreateDeviceBgraSupport, nint.Zero, 0, SdkVersion, out device, out _, out context);

    /// <summary>
    /// Queries the DXGI interface from the native device, builds the WinRT device from it and wraps
    /// that in a managed IDirect3DDevice. Both local references are released in finally, whether or
    /// not wrapping succeeds, so the returned wrapper relies on holding its own reference.
    /// </summary>
    private static IDirect3DDevice CreateWinRtDevice(nint d3dDevice) {
        var iid = DxgiDeviceIid; Marshal.ThrowExceptionForHR(Marshal.QueryInterface(d3dDevice, ref iid, out var dxgiDevice));
        try { Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice, out var inspectable)); try { return (IDirect3DDevice)WinRT.MarshalInterface<IDirect3DDevice>.FromAbi(inspectable); } finally { Marshal.Release(inspectable); } }
        finally { Marshal.Release(dxgiDevice); }
    }

    /// <summary>
    /// Reads the instance's first pointer-sized word as the vtable address and returns the function
    /// pointer at the given slot, with no bounds check.
    /// </summary>
    private static unsafe nint VTable(nint instance, int slot) => ((nint*)*(nint*)instance)[slot];

    /// <summary>
    /// Runs only once. The session, the pool and the WinRT device are disposed first, then the
    /// staging texture, the context and the device are released, and the fields are zeroed so
    /// nothing is released twice.
    /// </summary>
    public override void Dispose() {
        if (_disposed) return; _disposed = true;
        try { _session?.Dispose(); _framePool?.Dispose(); _device?.Dispose(); } catch (Exception ex) when (ex is COMException or ObjectDisposedException) { }
        _session = null; _framePool = null;
        if (_staging != nint.Zero) Marshal.Release(_staging); if (_d3dContext != nint.Zero) Marshal.Release(_d3dContext); if (_d3dDevice != nint.Zero) Marshal.Release(_d3dDevice);
        _staging = _d3dContext = _d3dDevice = nint.Zero;
    }
}
