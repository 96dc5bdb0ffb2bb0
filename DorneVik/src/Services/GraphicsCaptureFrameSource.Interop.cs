/*
 * The interop half of GraphicsCaptureFrameSource: makes the capture item for a monitor through the
 * item factory's IGraphicsCaptureItemInterop, and copies a captured Direct3D surface into a bitmap
 * through a CPU-readable staging texture. Both run only after GraphicsCaptureSession.IsSupported()
 * said yes, which it never does off Windows.
 */
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;

namespace DorneVik.Services;

internal sealed partial class GraphicsCaptureFrameSource
{
    private const int InteropCreateForMonitorSlot = 4, DxgiAccessGetInterfaceSlot = 3;

    [DllImport("combase.dll", ExactSpelling = true)]
    private static extern int RoGetActivationFactory(nint activatableClassId, ref Guid iid, out nint factory);
    [DllImport("combase.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int WindowsCreateString(string sourceString, int length, out nint hstring);
    [DllImport("combase.dll", ExactSpelling = true)]
    private static extern int WindowsDeleteString(nint hstring);

    private static unsafe GraphicsCaptureItem CreateItemForMonitor(nint hmonitor)
    {
        const string className = "Windows.Graphics.Capture.GraphicsCaptureItem";
        Marshal.ThrowExceptionForHR(WindowsCreateString(className, className.Length, out var classId));
        try
        {
            var interopIid = GraphicsCaptureItemInteropIid;
            Marshal.ThrowExceptionForHR(RoGetActivationFactory(classId, ref interopIid, out var factory));
            try
            {
                var itemIid = GraphicsCaptureItemIid;
                nint item;
                Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, nint, Guid*, nint*, int>)VTable(factory, InteropCreateForMonitorSlot))(factory, hmonitor, &itemIid, &item));
                try { return WinRT.MarshalInterface<GraphicsCaptureItem>.FromAbi(item); }
                finally { Marshal.Release(item); }
            }
            finally { Marshal.Release(factory); }
        }
        finally { _ = WindowsDeleteString(classId); }
    }

    /// <summary>
    /// Copies the frame's texture into the staging texture (made again only when the texture size
    /// changes), maps it and copies the content area row by row into a new bitmap of that size.
    /// </summary>
    private unsafe Bitmap? CopyToBitmap(Direct3D11CaptureFrame frame)
    {
        nint surface = WinRT.MarshalInterface<IDirect3DSurface>.FromManaged(frame.Surface), access = 0, texture = 0;
        try
        {
            var accessIid = DxgiInterfaceAccessIid;
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(surface, ref accessIid, out access));
            var textureIid = Texture2DIid;
            Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)VTable(access, DxgiAccessGetInterfaceSlot))(access, &textureIid, &texture));
            D3D11Texture2DDesc desc;
            ((delegate* unmanaged[Stdcall]<nint, D3D11Texture2DDesc*, void>)VTable(texture, TextureGetDescSlot))(texture, &desc);
            var textureSize = new Size((int)desc.Width, (int)desc.Height);
            if (_staging == 0 || _stagingSize != textureSize)
            {
                if (_staging != 0) { Marshal.Release(_staging); _staging = 0; }
                desc.MipLevels = 1; desc.ArraySize = 1; desc.SampleCount = 1; desc.SampleQuality = 0;
                desc.Usage = UsageStaging; desc.BindFlags = 0; desc.CpuAccessFlags = CpuAccessRead; desc.MiscFlags = 0;
                nint staging;
                Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, D3D11Texture2DDesc*, nint, nint*, int>)VTable(_d3dDevice, DeviceCreateTexture2DSlot))(_d3dDevice, &desc, 0, &staging));
                _staging = staging;
                _stagingSize = textureSize;
            }
            ((delegate* unmanaged[Stdcall]<nint, nint, nint, void>)VTable(_d3dContext, ContextCopyResourceSlot))(_d3dContext, _staging, texture);
            D3D11MappedSubresource mapped;
            Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, nint, uint, uint, uint, D3D11MappedSubresource*, int>)VTable(_d3dContext, ContextMapSlot))(_d3dContext, _staging, 0, MapRead, 0, &mapped));
            try
            {
                var content = frame.ContentSize;
                var size = new Size(Math.Min(content.Width, textureSize.Width), Math.Min(content.Height, textureSize.Height));
                if (size.Width <= 0 || size.Height <= 0) return null;
                var bitmap = NewFrameBitmap(size);
                var data = bitmap.LockBits(new Rectangle(Point.Empty, size), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
                try
                {
                    for (var row = 0; row < size.Height; row++)
                        Buffer.MemoryCopy((byte*)mapped.Data + (long)row * mapped.RowPitch, (byte*)data.Scan0 + (long)row * data.Stride, data.Stride, size.Width * 4);
                }
                finally { bitmap.UnlockBits(data); }
                return bitmap;
            }
            finally { ((delegate* unmanaged[Stdcall]<nint, nint, uint, void>)VTable(_d3dContext, ContextUnmapSlot))(_d3dContext, _staging, 0); }
        }
        finally
        {
            if (texture != 0) Marshal.Release(texture);
            if (access != 0) Marshal.Release(access);
            if (surface != 0) Marshal.Release(surface);
        }
    }
}
