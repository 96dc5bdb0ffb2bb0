/*
 * The writing half of Mp4VideoWriter: creates the sink writer with an H.264 output stream and an
 * RGB32 input stream, turns each bitmap into a timed sample, and finalizes the file. One sample is
 * held back so that its duration can be set from the next frame's time (or from the end time in
 * Finish). Off Windows the Media Foundation libraries are absent: TryCreate returns null with the
 * reason, and the recorder keeps JPEG frames only.
 */
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace DorneVik.Services;

internal sealed partial class Mp4VideoWriter
{
    private const uint CoInitMultithreaded = 0;

    public static Mp4VideoWriter? TryCreate(string path, Size frameSize, int fps, out string? status)
    {
        status = null;
        nint attributes = 0, writer = 0, outputType = 0, inputType = 0;
        var started = false;
        try
        {
            // S_FALSE (already initialized) and RPC_E_CHANGED_MODE both leave COM usable here.
            _ = CoInitializeEx(0, CoInitMultithreaded);
            Startup();
            started = true;
            var size = EncodedSize(frameSize);
            Check(MFCreateAttributes(out attributes, 1), "MFCreateAttributes");
            Check(SetUInt32(attributes, MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS, 1), "SetUINT32");
            Check(MFCreateSinkWriterFromURL(path, 0, attributes, out writer), "MFCreateSinkWriterFromURL");

            Check(MFCreateMediaType(out outputType), "MFCreateMediaType");
            DescribeVideo(outputType, MFVideoFormat_H264, size, fps);
            Check(SetUInt32(outputType, MF_MT_AVG_BITRATE, BitrateFor(size, fps)), "SetUINT32");
            uint stream;
            unsafe { Check(((delegate* unmanaged[Stdcall]<nint, nint, uint*, int>)Slot(writer, SlotAddStream))(writer, outputType, &stream), "AddStream"); }

            Check(MFCreateMediaType(out inputType), "MFCreateMediaType");
            DescribeVideo(inputType, MFVideoFormat_RGB32, size, fps);
            // A positive stride marks the rows as top-down, the order WriteFrame copies them in.
            Check(SetUInt32(inputType, MF_MT_DEFAULT_STRIDE, (uint)(size.Width * 4)), "SetUINT32");
            unsafe
            {
                Check(((delegate* unmanaged[Stdcall]<nint, uint, nint, nint, int>)Slot(writer, SlotSetInputMediaType))(writer, stream, inputType, 0), "SetInputMediaType");
                Check(((delegate* unmanaged[Stdcall]<nint, int>)Slot(writer, SlotBeginWriting))(writer), "BeginWriting");
            }
            var result = new Mp4VideoWriter(path, writer, stream, size.Width, size.Height, fps);
            // The new writer owns the sink writer and the Media Foundation startup from here on.
            writer = 0;
            started = false;
            return result;
        }
        catch (Exception ex) when (ex is COMException or DllNotFoundException or EntryPointNotFoundException)
        {
            status = $"HD video is not available on this PC ({ex.GetBaseException().Message}).";
            return null;
        }
        finally
        {
            ReleaseCom(attributes); ReleaseCom(outputType); ReleaseCom(inputType); ReleaseCom(writer);
            if (started) Shutdown();
        }
    }

    private static void DescribeVideo(nint mediaType, Guid subtype, Size size, int fps)
    {
        Check(SetGuid(mediaType, MF_MT_MAJOR_TYPE, MFMediaType_Video), "SetGUID");
        Check(SetGuid(mediaType, MF_MT_SUBTYPE, subtype), "SetGUID");
        Check(SetUInt32(mediaType, MF_MT_INTERLACE_MODE, MFVideoInterlace_Progressive), "SetUINT32");
        Check(SetUInt64(mediaType, MF_MT_FRAME_SIZE, Pack((uint)size.Width, (uint)size.Height)), "SetUINT64");
        Check(SetUInt64(mediaType, MF_MT_FRAME_RATE, Pack((uint)Math.Max(1, fps), 1)), "SetUINT64");
        Check(SetUInt64(mediaType, MF_MT_PIXEL_ASPECT_RATIO, Pack(1, 1)), "SetUINT64");
    }

    /// <summary>
    /// Times are in gameplay milliseconds; a time that does not move forward is nudged one tick
    /// past the previous frame so sample times stay increasing.
    /// </summary>
    public void WriteFrame(Bitmap bitmap, double gameplayElapsedMs)
    {
        if (_finished || _writer == 0) throw new COMException("The video writer is closed.", unchecked((int)0x80004005));
        var time = Math.Max((long)(gameplayElapsedMs * 10_000), _lastTime + 1);
        var sample = CreateSample(bitmap, time);
        try { WritePending(time - _pendingTime); }
        catch { ReleaseCom(sample); throw; }
        _pending = sample;
        _pendingTime = time;
        _lastTime = time;
        FramesWritten++;
    }

    /// <summary>
    /// Writes the held-back frame so that it lasts until endMs, then finalizes the file. When that
    /// last frame fails, the video ends before it and TrailingFrameError says why.
    /// </summary>
    public void Finish(double endMs)
    {
        if (_finished) return;
        _finished = true;
        if (_pending != 0)
        {
            try { WritePending(Math.Max(_frameDuration, (long)(endMs * 10_000) - _pendingTime)); }
            catch (COMException ex) { TrailingFrameError = ex.Message; ReleaseCom(_pending); _pending = 0; }
        }
        if (SamplesWritten == 0) return;
        unsafe { Check(((delegate* unmanaged[Stdcall]<nint, int>)Slot(_writer, SlotFinalize))(_writer), "Finalize"); }
    }

    private void WritePending(long duration)
    {
        if (_pending == 0) return;
        unsafe
        {
            Check(((delegate* unmanaged[Stdcall]<nint, long, int>)Slot(_pending, SlotSetSampleDuration))(_pending, duration), "SetSampleDuration");
            Check(((delegate* unmanaged[Stdcall]<nint, uint, nint, int>)Slot(_writer, SlotWriteSample))(_writer, _stream, _pending), "WriteSample");
        }
        ReleaseCom(_pending);
        _pending = 0;
        SamplesWritten++;
        WrittenEndMs = (_pendingTime + duration) / 10_000.0;
    }

    /// <summary>
    /// Copies the bitmap's rows top-down into a new memory buffer of the encoded size; a bitmap
    /// smaller than that leaves the rest black, a larger one is cropped.
    /// </summary>
    private unsafe nint CreateSample(Bitmap bitmap, long time)
    {
        var length = (uint)(_width * _height * 4);
        nint buffer = 0, sample = 0;
        try
        {
            Check(MFCreateMemoryBuffer(length, out buffer), "MFCreateMemoryBuffer");
            byte* target;
            uint maxLength, currentLength;
            Check(((delegate* unmanaged[Stdcall]<nint, byte**, uint*, uint*, int>)Slot(buffer, SlotLock))(buffer, &target, &maxLength, &currentLength), "Lock");
            try
            {
                new Span<byte>(target, (int)length).Clear();
                var width = Math.Min(_width, bitmap.Width);
                var height = Math.Min(_height, bitmap.Height);
                var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
                try
                {
                    for (var row = 0; row < height; row++)
                        Buffer.MemoryCopy((byte*)data.Scan0 + (long)row * data.Stride, target + (long)row * _width * 4, _width * 4, width * 4);
                }
                finally { bitmap.UnlockBits(data); }
            }
            finally { _ = ((delegate* unmanaged[Stdcall]<nint, int>)Slot(buffer, SlotUnlock))(buffer); }
            Check(((delegate* unmanaged[Stdcall]<nint, uint, int>)Slot(buffer, SlotSetCurrentLength))(buffer, length), "SetCurrentLength");
            Check(MFCreateSample(out sample), "MFCreateSample");
            Check(((delegate* unmanaged[Stdcall]<nint, nint, int>)Slot(sample, SlotAddBuffer))(sample, buffer), "AddBuffer");
            Check(((delegate* unmanaged[Stdcall]<nint, long, int>)Slot(sample, SlotSetSampleTime))(sample, time), "SetSampleTime");
            var result = sample;
            sample = 0;
            return result;
        }
        finally { ReleaseCom(buffer); ReleaseCom(sample); }
    }

    private static unsafe int SetUInt32(nint attributes, Guid key, uint value) =>
        ((delegate* unmanaged[Stdcall]<nint, Guid*, uint, int>)Slot(attributes, SlotSetUInt32))(attributes, &key, value);

    private static unsafe int SetUInt64(nint attributes, Guid key, ulong value) =>
        ((delegate* unmanaged[Stdcall]<nint, Guid*, ulong, int>)Slot(attributes, SlotSetUInt64))(attributes, &key, value);

    private static unsafe int SetGuid(nint attributes, Guid key, Guid value) =>
        ((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)Slot(attributes, SlotSetGuid))(attributes, &key, &value);

    /// <summary>IUnknown::Release through the object's vtable; zero is ignored.</summary>
    private static unsafe void ReleaseCom(nint com)
    {
        if (com != 0) _ = ((delegate* unmanaged[Stdcall]<nint, uint>)Slot(com, SlotRelease))(com);
    }
}
