/*
 * Stand-in for the CsWin32-generated Core Audio types that ProcessLoopbackAudioCapture uses
 * (Windows.Win32.Media.Audio, IAgileObject from Windows.Win32.System.Com) and for .NET 7's
 * ComInterfaceMarshaller, none of which is served for net48. Only the members the code calls; the
 * COM interfaces keep Windows' vtable layout (unused slots as _VtblGap placeholders), and the
 * marshaller hands the pointer to the framework's own COM interop. Off Windows nothing here is
 * reached: Mmdevapi.dll, which activates the audio client, is absent, so recordings have no audio.
 */
using System.Runtime.InteropServices;

namespace Windows.Win32.Media.Audio
{
    public enum AUDIOCLIENT_ACTIVATION_TYPE
    {
        AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK = 1,
    }

    public enum PROCESS_LOOPBACK_MODE
    {
        PROCESS_LOOPBACK_MODE_INCLUDE_TARGET_PROCESS_TREE = 0,
    }

    public enum AUDCLNT_SHAREMODE
    {
        AUDCLNT_SHAREMODE_SHARED = 0,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct AUDIOCLIENT_PROCESS_LOOPBACK_PARAMS
    {
        public uint TargetProcessId;
        public PROCESS_LOOPBACK_MODE ProcessLoopbackMode;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct AUDIOCLIENT_ACTIVATION_PARAMS
    {
        public AUDIOCLIENT_ACTIVATION_TYPE ActivationType;
        public AUDIOCLIENT_PROCESS_LOOPBACK_PARAMS ProcessLoopbackParams;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct WAVEFORMATEX
    {
        public ushort wFormatTag;
        public ushort nChannels;
        public uint nSamplesPerSec;
        public uint nAvgBytesPerSec;
        public ushort nBlockAlign;
        public ushort wBitsPerSample;
        public ushort cbSize;
    }

    [ComImport, Guid("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public unsafe interface IAudioClient
    {
        void Initialize(AUDCLNT_SHAREMODE ShareMode, uint StreamFlags, long hnsBufferDuration, long hnsPeriodicity, WAVEFORMATEX* pFormat, Guid* AudioSessionGuid);
        void _VtblGap1_6(); // GetBufferSize, GetStreamLatency, GetCurrentPadding, IsFormatSupported, GetMixFormat, GetDevicePeriod
        void Start();
        void Stop();
        void _VtblGap2_2(); // Reset, SetEventHandle
        void GetService(Guid* riid, out void* ppv);
    }

    [ComImport, Guid("C8ADBD64-E71E-48a0-A4DE-185C395CD317"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public unsafe interface IAudioCaptureClient
    {
        void GetBuffer(byte** ppData, out uint pNumFramesToRead, out uint pdwFlags, ulong* pu64DevicePosition, ulong* pu64QPCPosition);
        void ReleaseBuffer(uint NumFramesRead);
        void GetNextPacketSize(out uint pNumFramesInNextPacket);
    }
}

namespace Windows.Win32.System.Com
{
    [ComImport, Guid("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAgileObject
    {
    }
}

namespace System.Runtime.InteropServices.Marshalling
{
    public static unsafe class ComInterfaceMarshaller<T> where T : class
    {
        public static T? ConvertToManaged(void* unmanaged) =>
            unmanaged == null ? null : (T)Marshal.GetObjectForIUnknown((IntPtr)unmanaged);
    }
}
