/*
 * The audio half of the recorder: on the first recorded tick it opens a process-loopback capture
 * of the game's process tree into game-audio.wav, and on stop it closes that capture. Audio is
 * optional: when Windows cannot open the stream (before Windows 10 2004, or on a machine without
 * the Windows audio stack) the reason goes to LastWarning and the frames are recorded without it.
 */
using System.Runtime.InteropServices;

namespace DorneVik.Services;

public sealed partial class ReviewRecordingService
{
    private void StartAudio(string directory, int processId)
    {
        lock (_audioLock)
        {
            if (_audioCapture is not null || _stop) return;
            ProcessLoopbackAudioCapture? capture = null;
            try
            {
                capture = ProcessLoopbackAudioCapture.Open(processId, Path.Combine(directory, "game-audio.wav"));
                capture.Start();
                _audioCapture = capture;
            }
            catch (Exception ex) when (ex is COMException or TimeoutException or InvalidCastException or IOException or
                UnauthorizedAccessException or ArgumentException or DllNotFoundException or EntryPointNotFoundException or
                NotSupportedException or ObjectDisposedException)
            {
                capture?.Dispose();
                AddWarning($"Game audio was not recorded ({ex.GetBaseException().Message}).");
            }
        }
    }

    /// <summary>
    /// Called by Stop and again by the capture thread before the audio is trimmed; whichever comes
    /// first closes the file, and a call while another is still closing it returns at once (the
    /// trim step retries while the file is busy).
    /// </summary>
    private void StopAudio()
    {
        if (Interlocked.Exchange(ref _audioStopping, 1) != 0) return;
        try
        {
            ProcessLoopbackAudioCapture? capture;
            lock (_audioLock) { capture = _audioCapture; _audioCapture = null; }
            if (capture is null) return;
            capture.Dispose();
            if (capture.LastError is { } error) AddWarning($"Game audio stopped early ({error}).");
        }
        finally { Interlocked.Exchange(ref _audioStopping, 0); }
    }
}
