/*
 * Encodes frames into an H.264 MP4 file through a Media Foundation sink writer, calling COM
 * methods directly by vtable slot number. Media Foundation startup is reference counted across all
 * instances under one lock, so the platform starts with the first writer and shuts down when the
 * last one is disposed. Each instance owns a native writer pointer and possibly a pending sample,
 * and Dispose releases both. Frame timing uses 100-nanosecond units derived from the frame rate.
 */
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Drawing;

namespace DorneVik.Services;

/// <summary>
/// Hardware-accelerated H.264/MP4 writer backed by Windows Media Foundation.
/// </summary>
internal sealed partial class Mp4VideoWriter : IDisposable
{
    // COM vtable slots used by Media Foundation.
    private const int SlotRelease = 2;
    /// <summary>
    /// Slot numbers are positions in the target interface's vtable. The groups belong to different
    /// interfaces (attributes and sample, buffer, sink writer), so the same number means a
    /// different method depending on the object passed.
    /// </summary>
    private const int SlotSetUInt32 = 21, SlotSetUInt64 = 22, SlotSetGuid = 24;
    private const int SlotSetSampleTime = 36, SlotSetSampleDuration = 38, SlotAddBuffer = 42;
    private const int SlotLock = 3, SlotUnlock = 4, SlotSetCurrentLength = 6;
    private const int SlotAddStream = 3, SlotSetInputMediaType = 4, SlotBeginWriting = 5, SlotWriteSample = 6, SlotFinalize = 11;
    private const uint MF_VERSION = 0x00020070;
    private const uint MFSTARTUP_LITE = 0x1;

    // Media Foundation attribute and format identifiers.
    private static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    private static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    private static readonly Guid MF_MT_AVG_BITRATE = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    private static readonly Guid MF_MT_INTERLACE_MODE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    private static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    private static readonly Guid MF_MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    private static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    private static readonly Guid MF_MT_DEFAULT_STRIDE = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    private static readonly Guid MFMediaType_Video = new("73646976-0000-0010-8000-00aa00389b71");
    private static readonly Guid MFVideoFormat_H264 = new("34363248-0000-0010-8000-00aa00389b71");
    private static readonly Guid MFVideoFormat_RGB32 = new("00000016-0000-0010-8000-00aa00389b71");
    private static readonly Guid MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS = new("a634a91c-822b-41b9-a494-4de4643612b0");
    private const uint MFVideoInterlace_Progressive = 2;
    private static readonly object StartupLock = new();
    /// <summary>
    /// Number of Startup calls not yet balanced by Shutdown. It is read and changed only under
    /// StartupLock.
    /// </summary>
    private static int _startupCount;

    private nint _writer;
    private readonly uint _stream;
    private readonly int _width, _height;
    private readonly long _frameDuration;
    private nint _pending;
    private long _pendingTime;
    private bool _finished;

    [DllImport("ole32.dll")] private static extern int CoInitializeEx(nint reserved, uint coInit);
    [DllImport("mfplat.dll")] private static extern int MFStartup(uint version, uint flags);
    [DllImport("mfplat.dll")] private static extern int MFShutdown();
    [DllImport("mfplat.dll")] private static extern int MFCreateAttributes(out nint attributes, uint initialSize);
    [DllImport("mfplat.dll")] private static extern int MFCreateMediaType(out nint mediaType);
    [DllImport("mfplat.dll")] private static extern int MFCreateSample(out nint sample);
    [DllImport("mfplat.dll")] private static extern int MFCreateMemoryBuffer(uint maxLength, out nint buffer);
    [DllImport("mfreadwrite.dll", CharSet = CharSet.Unicode)]
    private static extern int MFCreateSinkWriterFromURL(string url, nint byteStream, nint attributes, out nint sinkWriter);

    public string Path { get; }
    public long FramesWritten { get; private set; }
    private long _lastTime = -1;

    private Mp4VideoWriter(string path, nint writer, uint stream, int width, int height, int fps)
    {
        Path = path; _writer = writer; _stream = stream; _width = width; _height = height;
        // Media Foundation time is in 100-nanosecond units, so 60 fps gives 166,666 per frame. A
        // non-positive fps is treated as 1, which gives one second per frame.
        _frameDuration = 10_000_000L / Math.Max(1, fps);
    }

    /// <summary>
    /// Clearing the low bit rounds each dimension down to even, and the minimum is 2. For example,
    /// 1921x1081 becomes 1920x1080 and 1x1 becomes 2x2.
    /// </summary>
    public static Size EncodedSize(Size frame) => new(Math.Max(2, frame.Width & ~1), Math.Max(2, frame.Height & ~1));
    /// <summary>
    /// Uses 0.12 bits per pixel per frame, computed in long to avoid overflow, then clamped to 8-60
    /// Mbps. For example, 1920x1080 at 60 fps gives 14,929,920, while 1280x720 at 30 fps gives
    /// 3,317,760 and is raised to 8,000,000.
    /// </summary>
    public static uint BitrateFor(Size size, int fps) => (uint)Math.Clamp((long)size.Width * size.Height * fps * 12 / 100, 8_000_000, 60_000_000);

    /// <summary>
    /// Places two 32-bit values in one 64-bit attribute with the first argument in the upper half.
    /// For example, Pack(1920, 1080) keeps 1920 above bit 32 and 1080 below it.
    /// </summary>
    private static ulong Pack(uint high, uint low) => ((ulong)high << 32) | low;
    /// <summary>
    /// Reads the vtable pointer stored at the start of the COM object, then returns the function
    /// pointer at the given index.
    /// </summary>
    private static nint Slot(nint com, int slot) { unsafe { return ((nint*)(*(nint*)com))[slot]; } }

    private static void Check(int hr, string call)
    {
        // A negative HRESULT means failure, and the hex code is kept in the exception for
        // diagnosis.
        if (hr < 0) throw new COMException($"{call} failed (0x{hr:X8})", hr);
    }

    private static void Startup()
    {
        lock (StartupLock)
        {
            if (_startupCount == 0)
            {
                // MF_VERSION is already shifted: version 0x0002 and API 0x0070.
                Check(MFStartup(MF_VERSION, MFSTARTUP_LITE), "MFStartup");
            }
            _startupCount++;
        }
    }

    private static void Shutdown()
    {
        lock (StartupLock)
        {
            // The count is only decremented while positive, so extra calls cannot drive it
            // negative, and MFShutdown runs only on the transition to zero.
            if (_startupCount > 0 && --_startupCount == 0)
                MFShutdown();
        }
    }

    public long SamplesWritten { get; private set; }
    public double WrittenEndMs { get; private set; }
    public string? TrailingFrameError { get; private set; }

    public void Dispose()
    {
        // The pending sample is released before the writer, whether or not a writer exists.
        ReleaseCom(_pending);
        _pending = nint.Zero;
        // With no writer, the method returns before calling Shutdown, so a second Dispose does not
        // decrement the startup count again.
        if (_writer == 0)
        {
            return;
        }

        ReleaseCom(_writer);
        _writer = nint.Zero;
        Shutdown();
    }
}
