/*
 * Produces gameplay frames as bitmaps from the monitor that shows a given process's window. Create
 * uses that window only to choose the monitor. It prefers the Windows Graphics Capture source and
 * otherwise falls back to a GDI copy of the whole monitor's bounds, reporting why in
 * fallbackReason. Callers pull frames with TryCapture, which returns a new bitmap or null with
 * error text.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using DorneVik.Models;
using DorneVik.Native;

namespace DorneVik.Services;

/// <summary>
/// Records the visible gameplay surface of the active process window. This is desktop/game video capture;
/// it never touches another process' memory or input.
/// </summary>
internal abstract class GameplayFrameSource : IDisposable
{
    public abstract string Backend { get; }
    public abstract Size FrameSize { get; }
    public Rectangle DisplayBounds { get; protected init; }
    public abstract Bitmap? TryCapture(out string? error);
    public virtual void DiscardPending() { }
    public abstract void Dispose();

    public static GameplayFrameSource Create(int processId, out string? fallbackReason)
    {
        IntPtr window = FindGameWindow(processId);
        // With no window found, the primary screen is used. On a machine with no display at all,
        // Create throws instead of returning a source.
        Screen display = window != IntPtr.Zero ? Screen.FromHandle(window) : Screen.PrimaryScreen ?? throw new InvalidOperationException("No Windows display is available for recording.");
        fallbackReason = null;
        try
        {
            // Both the OS build check and the runtime support query must pass before the capture
            // source is constructed.
            if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041) && GraphicsCaptureSession.IsSupported())
                return new GraphicsCaptureFrameSource(display);
            fallbackReason = "Windows Graphics Capture is not supported on this PC.";
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or UnauthorizedAccessException or NotSupportedException or TypeLoadException)
        {
            fallbackReason = "Windows Graphics Capture could not start (" + ex.GetBaseException().Message + ").";
        }
        return new GdiFrameSource(display.Bounds);
    }

    /// <summary>
    /// Returns the process's main window if it has one, otherwise the foreground window when it
    /// belongs to the same PID, otherwise IntPtr.Zero. A missing or exited process goes on to the
    /// foreground test instead of throwing.
    /// </summary>
    internal static IntPtr FindGameWindow(int processId)
    {
        try
        {
            using Process process = Process.GetProcessById(processId);
            if (process.MainWindowHandle != IntPtr.Zero) return process.MainWindowHandle;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception) { }

        // A game may relaunch from a launcher; the current foreground window bound to this PID is a useful fallback.
        IntPtr foreground = NativeMethods.GetForegroundWindow();
        if (foreground != IntPtr.Zero)
        {
            NativeMethods.GetWindowThreadProcessId(foreground, out uint foregroundPid);
            if (foregroundPid == (uint)processId) return foreground;
        }
        return IntPtr.Zero;
    }

    protected static Bitmap NewFrameBitmap(Size size) => new(size.Width, size.Height, PixelFormat.Format32bppRgb);
}

internal sealed class GdiFrameSource : GameplayFrameSource
{
    private readonly Rectangle _bounds;
    public GdiFrameSource(Rectangle bounds) { _bounds = bounds; DisplayBounds = bounds; }
    public override string Backend => "gdi-desktop-copy";
    public override Size FrameSize => _bounds.Size;

    public override Bitmap? TryCapture(out string? error)
    {
        // The caller owns the returned bitmap. On failure it is disposed here, so no bitmap is
        // left behind.
        Bitmap bitmap = NewFrameBitmap(_bounds.Size);
        try
        {
            using Graphics graphics = Graphics.FromImage(bitmap);
            // Copies in virtual-screen coordinates, which can be negative for a monitor placed
            // left of or above the primary one.
            graphics.CopyFromScreen(_bounds.Location, Point.Empty, _bounds.Size, CopyPixelOperation.SourceCopy);
            error = null;
            return bitmap;
        }
        catch (Exception ex) when (ex is Win32Exception or ExternalException or InvalidOperationException)
        {
            bitmap.Dispose();
            error = ex.GetBaseException().Message;
            return null;
        }
    }

    public override void Dispose() { }
}
