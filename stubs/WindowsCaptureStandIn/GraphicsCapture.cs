/*
 * Stand-in for the Windows Runtime screen capture that GraphicsCaptureFrameSource and
 * GameplayFrameSource use (Windows.Graphics.Capture with its Direct3D 11 frame pool,
 * Windows.Graphics.SizeInt32, the DirectX pixel format and device, the borderless-capture access request, CsWinRT's
 * MarshalInterface and the AsTask bridge), which no net48 package serves. It holds only the members
 * the code calls. There is no Windows Runtime on this machine: GraphicsCaptureSession.IsSupported()
 * is false, so the recorder takes its GDI frame source, and every member that would need the
 * runtime throws PlatformNotSupportedException (a NotSupportedException, as the callers expect).
 */
namespace Windows.Graphics
{
    public struct SizeInt32
    {
        public int Width;
        public int Height;
    }
}

namespace Windows.Graphics.DirectX
{
    public enum DirectXPixelFormat
    {
        B8G8R8A8UIntNormalized = 87,
    }
}

namespace Windows.Graphics.DirectX.Direct3D11
{
    public interface IDirect3DDevice : IDisposable
    {
    }

    public interface IDirect3DSurface : IDisposable
    {
    }
}

namespace Windows.Graphics.Capture
{
    using Windows.Foundation;
    using Windows.Graphics.DirectX;
    using Windows.Graphics.DirectX.Direct3D11;
    using Windows.Security.Authorization.AppCapabilityAccess;

    internal static class NoRuntime
    {
        public static PlatformNotSupportedException Error => new("Windows Graphics Capture is not available on this machine.");
    }

    public sealed class GraphicsCaptureItem
    {
        private GraphicsCaptureItem() { }
        public SizeInt32 Size => throw NoRuntime.Error;
    }

    public sealed class GraphicsCaptureSession : IDisposable
    {
        private GraphicsCaptureSession() { }
        public static bool IsSupported() => false;
        public bool IsCursorCaptureEnabled { get => throw NoRuntime.Error; set => throw NoRuntime.Error; }
        public bool IsBorderRequired { get => throw NoRuntime.Error; set => throw NoRuntime.Error; }
        public void StartCapture() => throw NoRuntime.Error;
        public void Dispose() { }
    }

    public sealed class Direct3D11CaptureFramePool : IDisposable
    {
        private Direct3D11CaptureFramePool() { }
        public static Direct3D11CaptureFramePool CreateFreeThreaded(IDirect3DDevice device, DirectXPixelFormat pixelFormat, int numberOfBuffers, SizeInt32 size) => throw NoRuntime.Error;
        public Direct3D11CaptureFrame? TryGetNextFrame() => throw NoRuntime.Error;
        public void Recreate(IDirect3DDevice device, DirectXPixelFormat pixelFormat, int numberOfBuffers, SizeInt32 size) => throw NoRuntime.Error;
        public GraphicsCaptureSession CreateCaptureSession(GraphicsCaptureItem item) => throw NoRuntime.Error;
        public void Dispose() { }
    }

    public sealed class Direct3D11CaptureFrame : IDisposable
    {
        private Direct3D11CaptureFrame() { }
        public SizeInt32 ContentSize => throw NoRuntime.Error;
        public IDirect3DSurface Surface => throw NoRuntime.Error;
        public void Dispose() { }
    }

    public enum GraphicsCaptureAccessKind
    {
        Borderless = 0,
    }

    public static class GraphicsCaptureAccess
    {
        public static IAsyncOperation<AppCapabilityAccessStatus> RequestAccessAsync(GraphicsCaptureAccessKind request) => throw NoRuntime.Error;
    }
}

namespace Windows.Security.Authorization.AppCapabilityAccess
{
    public enum AppCapabilityAccessStatus
    {
        Allowed = 4,
    }
}

namespace Windows.Foundation
{
    public interface IAsyncOperation<TResult>
    {
    }
}

namespace System
{
    using global::Windows.Foundation;

    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) =>
            throw new PlatformNotSupportedException("The Windows Runtime is not available on this machine.");
    }
}

namespace WinRT
{
    public static class MarshalInterface<T>
    {
        public static T FromAbi(IntPtr thisPtr) =>
            throw new PlatformNotSupportedException("The Windows Runtime is not available on this machine.");

        public static IntPtr FromManaged(T value) =>
            throw new PlatformNotSupportedException("The Windows Runtime is not available on this machine.");
    }
}
