/*
 * Records only one process tree's audio into a 48 kHz, 16-bit stereo WAV file. Open activates a
 * process-loopback audio client asynchronously, blocks until the completion object signals,
 * initializes the client in shared mode with PCM conversion and then creates the writer. Start
 * launches a background thread that drains packets into the writer until the volatile stop flag is
 * set. Stop and Dispose end that thread, then flush and close the file. Errors on the capture
 * thread end the loop and surface through LastError rather than being thrown.
 */
using NAudio.Wave;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using Windows.Win32.Media.Audio;
using Windows.Win32.System.Com;
using WAVEFORMATEX = Windows.Win32.Media.Audio.WAVEFORMATEX;

namespace DorneVik.Services;

/// <summary>
/// Records audio from the selected game's process tree only. This is intentionally a process
/// loopback capture, not a desktop/default-device loopback, so other applications' audio is
/// not mixed into the recording. Requires Windows 10 2004 or newer.
/// </summary>
internal sealed partial class ProcessLoopbackAudioCapture : IDisposable
{
    /// <summary>
    /// In 100-nanosecond units: 10,000,000 × 100 ns = 1 s.
    /// </summary>
    private const long BufferDurationHns = 10_000_000; // 1 second buffer.
    private const string VirtualAudioDeviceProcessLoopback = "VAD\\Process_Loopback";
    private const uint AudclntBufferFlagsSilent = 0x00000002;
    private static readonly Guid AudioClientId = new("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2");
    private static readonly Guid AudioCaptureClientId = new("C8ADBD64-E71E-48a0-A4DE-185C395CD317");

    private readonly IAudioClient _client;
    private readonly IAudioCaptureClient _capture;
    private readonly WaveFileWriter _writer;
    private Thread _thread;
    private volatile bool _stop;
    private bool _started;
    private bool _disposed;

    /// <summary>
    /// Returns an HRESULT at once. The result arrives later through the handler's
    /// ActivateCompleted, after which the operation object yields the activated interface.
    /// </summary>
    [DllImport("Mmdevapi.dll", EntryPoint = "ActivateAudioInterfaceAsync", ExactSpelling = true)]
    private static extern int NativeActivateAudioInterfaceAsync(
        [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        ref Guid riid,
        nint activationParams,
        IActivateAudioInterfaceCompletionHandler completionHandler,
        [MarshalAs(UnmanagedType.Interface)] out IActivateAudioInterfaceAsyncOperation activationOperation);

    public string? LastError { get; private set; }

    private ProcessLoopbackAudioCapture(IAudioClient client, IAudioCaptureClient capture, WaveFileWriter writer)
    {
        _client = client;
        _capture = capture;
        _writer = writer;
        _thread = new Thread(CaptureLoop) { IsBackground = true, Name = "GameProcessAudioCapture", Priority = ThreadPriority.AboveNormal };
    }

    /// <summary>
    /// A zero or negative id throws before any native call, and the output file is created only
    /// after activation and Initialize succeed.
    /// </summary>
    public static unsafe ProcessLoopbackAudioCapture Open(int processId, string outputPath)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(processId);
        var activation = new AUDIOCLIENT_ACTIVATION_PARAMS
        {
            ActivationType = AUDIOCLIENT_ACTIVATION_TYPE.AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK
        };
        activation.ProcessLoopbackParams.TargetProcessId = (uint)processId;
        activation.ProcessLoopbackParams.ProcessLoopbackMode = PROCESS_LOOPBACK_MODE.PROCESS_LOOPBACK_MODE_INCLUDE_TARGET_PROCESS_TREE;

        // VT_BLOB variant that points at the activation struct. Both live on this stack frame,
        // which stays valid because Open waits for completion before returning.
        var property = new BlobPropVariant
        {
            Vt = 0x41, // VT_BLOB
            Size = (uint)sizeof(AUDIOCLIENT_ACTIVATION_PARAMS),
            Data = &activation
        };
        using var completion = new ActivationCompletion();
        IActivateAudioInterfaceAsyncOperation? operation = null;
        IAudioClient? client = null;
        IAudioCaptureClient? capture = null;
        try
        {
            var audioClientId = AudioClientId;
            var hr = NativeActivateAudioInterfaceAsync(VirtualAudioDeviceProcessLoopback, ref audioClientId,
                (nint)(&property), completion, out operation);
            Marshal.ThrowExceptionForHR(hr);
            if (!completion.Wait(TimeSpan.FromSeconds(10)))
            {
                throw new TimeoutException("Windows did not open the selected game's audio stream.");
            }

            // The outer HRESULT says whether the result could be read and the inner one whether
            // activation itself succeeded. Both are checked before the activated object is used.
            Marshal.ThrowExceptionForHR(operation.GetActivateResult(out int activateHr, out object activated));
            Marshal.ThrowExceptionForHR(activateHr);

            client = (IAudioClient)activated;
            // 2 channels × 16 bits give 4-byte frames (nBlockAlign), and 48,000 × 4 = 192,000
            // bytes per second. CaptureLoop and the writer's WaveFormat assume these same values.
            var format = new WAVEFORMATEX
            {
                wFormatTag = 1, // PCM
                nChannels = 2,
                nSamplesPerSec = 48_000,
                wBitsPerSample = 16,
                nBlockAlign = 4,
                nAvgBytesPerSec = 192_000,
                cbSize = 0
            };
            // Auto-conversion lets the engine deliver this fixed PCM format instead of the
            // device's mix format.
            const uint flags = 0x00020000 | 0x08000000 | 0x80000000; // LOOPBACK | SRC_DEFAULT_QUALITY | AUTOCONVERTPCM
            client.Initialize(AUDCLNT_SHAREMODE.AUDCLNT_SHAREMODE_SHARED, flags, BufferDurationHns, 0, &format, null);
            var audioCaptureClientId = AudioCaptureClientId;
            client.GetService(&audioCaptureClientId, out var captureObj);
            // The managed wrapper holds its own reference, so the reference GetService returned is
            // released to keep the count balanced.
            capture = ComInterfaceMarshaller<IAudioCaptureClient>.ConvertToManaged(captureObj)!;
            Marshal.Release((nint)captureObj);
            var writer = new WaveFileWriter(outputPath, new WaveFormat(48_000, 16, 2));
            return new ProcessLoopbackAudioCapture(client, capture, writer);
        }
        catch
        {
            (capture as IDisposable)?.Dispose();
            (client as IDisposable)?.Dispose();
            throw;
        }
        finally
        {
            (operation as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// The client starts before the thread so the first poll sees a running stream. A repeat call
    /// while started does nothing.
    /// </summary>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_started)
        {
            return;
        }
        _client.Start();
        _started = true;
        _stop = false;
        if ((_thread.ThreadState & ThreadState.Unstarted) == 0)
        {
            _thread = new Thread(CaptureLoop) { IsBackground = true, Name = "GameProcessAudioCapture", Priority = ThreadPriority.AboveNormal };
        }
        _thread.Start();
    }

    private unsafe void CaptureLoop()
    {
        // 64 KiB of zeros for silent packets. Larger silent packets are written in chunks, e.g.
        // 100,000 bytes as 65,536 then 34,464.
        var silence = new byte[64 * 1024];
        while (!_stop)
        {
            try
            {
                _capture.GetNextPacketSize(out var packetFrames);
                if (packetFrames == 0)
                {
                    Thread.Sleep(4);
                    continue;
                }
                byte* data;
                _capture.GetBuffer(&data, out var framesInBuffer, out var flags, null, null);
                try
                {
                    // Bytes are frames × 4, e.g. 480 frames (10 ms at 48 kHz) give 1,920. Checked
                    // makes an overflowing product throw instead of wrapping.
                    var bytes = checked((int)framesInBuffer * 4);
                    if ((flags & AudclntBufferFlagsSilent) != 0)
                    {
                        while (bytes > 0)
                        {
                            var chunk = Math.Min(silence.Length, bytes);
                            _writer.Write(silence, 0, chunk);
                            bytes -= chunk;
                        }
                    }
                    else
                    {
                        // The span points into the engine's buffer, which is valid only until
                        // ReleaseBuffer, so it is written before the finally block releases it.
                        var buffer = new ReadOnlySpan<byte>(data, bytes);
                        _writer.Write(buffer);
                    }
                }
                finally
                {
                    // In finally so the packet is returned even when writing fails. Passing the
                    // full count marks every frame as consumed.
                    _capture.ReleaseBuffer(framesInBuffer);
                }
            }
            catch (COMException ex)
            {
                LastError = ex.GetBaseException().Message;
                _stop = true;
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
            {
                LastError = ex.GetBaseException().Message;
                _stop = true;
            }
        }
    }

    public void Stop()
    {
        if (_disposed)
        {
            return;
        }
        _stop = true;
        // Skips the join when Stop runs on the capture thread itself, where it would wait on
        // itself. Otherwise it waits at most 5 seconds.
        if (_thread.IsAlive && _thread.ManagedThreadId != Environment.CurrentManagedThreadId)
        {
            _thread.Join(5000);
        }
        if (_started)
        {
            try { _client.Stop(); } catch (COMException) { }
            _started = false;
        }
        _writer.Flush();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Stop must run before _disposed is set, since it returns at once once disposed. It also
        // lets the loop end before the writer it uses is closed.
        Stop();
        _disposed = true;
        _writer.Dispose();
        (_capture as IDisposable)?.Dispose();
        (_client as IDisposable)?.Dispose();
    }

    /// <summary>
    /// Matches the native PROPVARIANT blob layout. The type and three reserved words fill 8 bytes,
    /// Size sits at offset 8 and Data, on 64-bit, at offset 16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BlobPropVariant
    {
        public ushort Vt;
        public ushort Reserved1;
        public ushort Reserved2;
        public ushort Reserved3;
        public uint Size;
        public unsafe void* Data;
    }

    [ComImport, Guid("41D949AB-9862-444A-80F6-C261334DA5EB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IActivateAudioInterfaceCompletionHandler
    {
        [PreserveSig]
        int ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation);
    }

    [ComImport, Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IActivateAudioInterfaceAsyncOperation
    {
        [PreserveSig]
        int GetActivateResult(out int activateResult, [MarshalAs(UnmanagedType.IUnknown)] out object activatedInterface);
    }

    /// <summary>
    /// IAgileObject lets Windows call the handler from any thread without marshaling. The handler
    /// only signals, and Open reads the result through the operation it already holds.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    private sealed class ActivationCompletion : IActivateAudioInterfaceCompletionHandler, IAgileObject, IDisposable
    {
        /// <summary>
        /// Manual-reset, so Wait returns true even when completion fired before Wait was called.
        /// </summary>
        private readonly ManualResetEventSlim _completed = new();
        public int ActivateCompleted(IActivateAudioInterfaceAsyncOperation activateOperation)
        {
            _completed.Set();
            return 0;
        }
        public bool Wait(TimeSpan timeout) => _completed.Wait(timeout);
        public void Dispose() => _completed.Dispose();
    }
}
