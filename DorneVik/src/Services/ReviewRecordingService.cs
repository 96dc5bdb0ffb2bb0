/*
 * Records one game process per session into a new timestamped folder. Start checks the process and
 * the disk, then starts a background capture thread. That thread polls the gameplay predicate at
 * the target frame rate, captures frames only on gameplay ticks, and passes them through a small
 * bounded queue to a second encoder thread. The encoder writes an MP4 and thinned JPEG snapshots.
 * Time is kept on a gameplay timeline with every skipped gap cut out, and the same segment list
 * trims the audio and the controller CSV. When stopping, the capture thread drains the encoder,
 * writes capture.json and protects the folder, while Stop waits for that thread.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text.Json;
using DorneVik.Models;
using NAudio.Wave;

namespace DorneVik.Services;

public sealed partial class ReviewRecordingService : IDisposable
{
    /// <summary>
    /// Starting is replaced by Recording before the capture thread runs. Stopping lasts from Stop
    /// until the capture thread ends. Saved or Failed then depends only on whether LastError is
    /// null at that point.
    /// </summary>
    public enum RecordingState { Idle, Starting, Recording, Stopping, Saved, Failed }
    /// <summary>
    /// WaitingForGameplay lasts until the first recorded tick. After that the value is Gameplay on
    /// ticks where frames are recorded and MenuOrChat on ticks where they are skipped.
    /// </summary>
    public enum RecordingActivity { WaitingForGameplay, Gameplay, MenuOrChat }
    /// <summary>
    /// Root handed to the capture store each time a writable folder is resolved.
    /// </summary>
    private readonly string _dataDirectory;
    /// <summary>
    /// Replaced on each Start by the writable directory resolved at that moment, so CaptureRoot can
    /// change between sessions.
    /// </summary>
    private string _captureDirectory;
    /// <summary>
    /// Guards the session fields and _activeDirectory. Start holds it across all its checks, so two
    /// Start calls cannot both create a session.
    /// </summary>
    private readonly object _lifecycle = new();
    /// <summary>
    /// Set by Stop and read on every tick by the capture thread without the lock, hence volatile.
    /// It also ends the spin wait between ticks early.
    /// </summary>
    private volatile bool _stop;
    /// <summary>
    /// Capture thread of the current session. Stop joins it and clears it only if it is still the
    /// same thread object.
    /// </summary>
    private Thread? _thread;
    /// <summary>
    /// Count of frames accepted by the encoder queue. It also supplies the next sequence number, so
    /// frames dropped at the queue leave no gap in file names.
    /// </summary>
    private long _frameNumber;
    /// <summary>
    /// Counts capture errors, queue timeouts and frames the encoder could not save. It is updated
    /// with Interlocked from both threads.
    /// </summary>
    private long _droppedFrameCount;
    private ProcessLoopbackAudioCapture? _audioCapture;
    private int _audioStopping;
    /// <summary>
    /// Called once per capture tick to decide whether that tick counts as gameplay.
    /// </summary>
    private readonly Func<DetectedGame, bool> _isGameplayActive;
    private readonly object _audioLock = new();
    /// <summary>
    /// Serializes every change to LastError and LastWarning made while more than one thread runs.
    /// </summary>
    private readonly object _messageLock = new();
    /// <summary>
    /// Set by the last disk-space check on the capture thread when the drive query itself failed.
    /// </summary>
    private bool _spaceQueryFailed;
    /// <summary>
    /// Upper bound on buffered controller samples for one session, which bounds memory and CSV
    /// size.
    /// </summary>
    private const int MaxControllerSamples = 100_000;
    /// <summary>
    /// The list also serves as its own lock object for the input producer and the CSV writer.
    /// </summary>
    private readonly List<ControllerInputSample> _controllerSamples = [];
    /// <summary>
    /// Non-null exactly while a session owns a folder. HasActiveCapture and IsRecording report
    /// this, not State, and Stop clears it only after the capture thread has ended.
    /// </summary>
    private string? _activeDirectory;
    private string _activeGameName = "";
    private string _activeProcessName = "";
    public const string ReplayVideoFile = "replay.mp4";
    /// <summary>
    /// While the MP4 is being written, a JPEG snapshot is saved only after gameplay time has moved
    /// on by at least this many milliseconds since the last saved one. Without video, every frame
    /// is saved.
    /// </summary>
    public const double SnapshotSpacingMs = 32.333333333333336;
    /// <summary>
    /// Empty until the capture thread has created a frame source. It changes if capture falls back
    /// to desktop copy.
    /// </summary>
    public string CaptureBackend { get; private set; } = "";

    /// <summary>
    /// Picks the primary capture folder and falls back to the legacy one on I/O or access errors,
    /// keeping that message in LastError. Without a predicate, every tick counts as gameplay.
    /// </summary>
    public ReviewRecordingService(string dataDirectory, Func<DetectedGame, bool>? isGameplayActive = null)
    {
        _dataDirectory = dataDirectory;
        _isGameplayActive = isGameplayActive ?? (_ => true);
        try { _captureDirectory = ReviewCaptureStore.PrimaryDirectory(dataDirectory); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _captureDirectory = ReviewCaptureStore.LegacyDirectory(dataDirectory);
            LastError = ex.GetBaseException().Message;
        }
    }
    /// <summary>
    /// Same value as HasActiveCapture, so it stays true while a stopped session is still
    /// finalizing.
    /// </summary>
    public bool IsRecording => HasActiveCapture;
    public RecordingActivity Activity { get; private set; } = RecordingActivity.WaitingForGameplay;
    public long CapturedGameplayFrameCount => Interlocked.Read(ref _frameNumber);
    public long DroppedGameplayFrameCount => Interlocked.Read(ref _droppedFrameCount);

    public RecordingState State { get; private set; } = RecordingState.Idle;
    /// <summary>
    /// Folder of the latest session. It is kept after saving and cleared when an empty session
    /// folder is discarded.
    /// </summary>
    public string? CurrentDirectory { get; private set; }
    /// <summary>
    /// Messages accumulate here through a session. A non-null value at the end marks the session
    /// Failed.
    /// </summary>
    public string? LastError { get; private set; }
    public string? LastWarning { get; private set; }
    public string CaptureRoot => _captureDirectory;
    public string ActiveGameName => _activeGameName;
    public string ActiveProcessName => _activeProcessName;
    public bool HasActiveCapture { get { lock (_lifecycle) return _activeDirectory is not null; } }

    /// <summary>
    /// Frame counts use thousands separators, e.g. 12345 shows as 12,345 in an English culture. The
    /// dropped count appears only when it is nonzero.
    /// </summary>
    public string StatusText => Activity switch
    {
        RecordingActivity.Gameplay => DroppedGameplayFrameCount > 0
            ? $"RECORDING  //  {CapturedGameplayFrameCount:N0} frames  //  {DroppedGameplayFrameCount:N0} dropped"
            : $"RECORDING  //  {CapturedGameplayFrameCount:N0} frames",
        RecordingActivity.MenuOrChat => "RECORDING ARMED  //  switch to the game window to capture",
        _ => "RECORDING ARMED  //  preparing capture",
    };

    /// <summary>
    /// Opens one session, or returns false with LastError set. The checks run in this order: no
    /// active session, license flag, live process identity, writable folder, 2 GB free, folder
    /// creation and a write/read probe. Only some refusals set State to Failed; the busy, process
    /// and capacity refusals leave State as it was. On success all per-session counters are reset
    /// under the lock and the capture thread is started.
    /// </summary>
    public bool Start(DetectedGame game, bool entitled = true)
    {
        string? directory;
        if (!IsRecording && HasActiveCapture) Stop();
        lock (_lifecycle)
        {
            if (HasActiveCapture)
            {
                if (IsRecording && State is RecordingState.Starting or RecordingState.Recording) return true;
                LastError = "A previous capture is still finalizing. Wait for it to finish, then retry.";
                return false;
            }
            if (!entitled)
            {
                LastError = "Only the licensed main game and purchased add-on games can be recorded. Select a licensed game in the Games tab.";
                State = RecordingState.Failed;
                return false;
            }
            // Rejects a process that has exited, or whose id now carries another process name or
            // start time.
            if (!IsLiveGameProcess(game))
            {
                LastError = "Recording requires the selected game to be running and matched to its original live process identity.";
                return false;
            }
            try
            {
                // Resolved again for each session, so a folder that became unwritable since
                // construction is replaced before anything is created in it.
                _captureDirectory = ReviewCaptureStore.ResolveWritableDirectory(_dataDirectory, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                LastError = ex.GetBaseException().Message;
                State = RecordingState.Failed;
                return false;
            }
            // At least 2 GB must be free at the start. Once running, the loop stops only when less
            // than 1 GB remains.
            if (!HasCaptureCapacity(out var capacityError))
            {
                LastError = capacityError;
                return false;
            }
            // Local time to the millisecond plus six hex characters of a new GUID, so two sessions
            // started in the same millisecond still get distinct folders.
            var sessionId = $"{DateTime.Now:yyyy-MM-dd_HH-mm-ss-fff}-{Guid.NewGuid().ToString("N")[..6]}";
            directory = Path.Combine(_captureDirectory, sessionId);
            try { Directory.CreateDirectory(directory); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                LastError = "The recording folder could not be created: " + ex.GetBaseException().Message;
                State = RecordingState.Failed;
                return false;
            }
            // Creating the folder can succeed while writing files inside it is blocked, so a probe
            // file is written and read back before the session commits.
            if (!CanReadAndWrite(directory))
            {
                LastError = "Windows blocked writing to " + _captureDirectory + ". Allow DorneVik in Windows Security > Ransomware protection > Controlled folder access.";
                State = RecordingState.Failed;
                return false;
            }

            CurrentDirectory = directory;
            _activeDirectory = directory;
            _activeGameName = SessionTitle(game);
            _activeProcessName = game.ProcessName;
            LastError = null;
            // Starts the warning text from the capture store's folder-fallback notice, discarding
            // warnings from the previous session.
            LastWarning = ReviewCaptureStore.FallbackReason;
            CaptureBackend = "";
            _stop = false;
            // Plain writes are enough here because the new capture thread does not exist yet and
            // the lock is held.
            _frameNumber = 0;
            Interlocked.Exchange(ref _droppedFrameCount, 0);
            _controllerSamples.Clear();
            State = RecordingState.Starting;
            Activity = RecordingActivity.WaitingForGameplay;
            // The thread keeps directory and game for its whole life. As a background thread it
            // cannot keep the process alive on exit.
            _thread = new Thread(() => CaptureLoop(directory, game))
            {
                IsBackground = true,
                Name = "ReviewFrameRecorder",
                Priority = ThreadPriority.BelowNormal,
            };
            // State becomes Recording before the thread starts, so callers never see Starting
            // after Start returns true.
            State = RecordingState.Recording;
            _thread.Start();
            return true;
        }
    }

    /// <summary>
    /// Signals the capture thread, stops audio and waits up to two minutes for the thread to finish
    /// writing. The wait is skipped when Stop runs on the capture thread itself, because a thread
    /// cannot join itself. If the wait times out, _activeDirectory stays set, so HasActiveCapture
    /// remains true and Start keeps refusing until a later Stop completes.
    /// </summary>
    public void Stop()
    {
        Thread? finishing;
        string? stoppedDirectory;
        lock (_lifecycle)
        {
            stoppedDirectory = _activeDirectory;
            // Does nothing when no session exists, so repeated calls or a call before Start return
            // at once.
            if (!IsRecording && stoppedDirectory is null) return;
            _stop = true;
            State = RecordingState.Stopping;
            finishing = _thread;
        }
        StopAudio();
        if (finishing is not null && finishing.ManagedThreadId != Environment.CurrentManagedThreadId &&
            !finishing.Join(120_000))
        {
            lock (_messageLock) LastError = "Recording is still finalizing. Stop and save again after the frame writer finishes; a new recording was not started.";
            return;
        }
        lock (_lifecycle)
        {
            // The capture thread sets the same final State in its own finally block. This repeats
            // it from the caller's side after the join.
            State = LastError is null ? RecordingState.Saved : RecordingState.Failed;
            if (ReferenceEquals(_thread, finishing)) _thread = null;
            _activeDirectory = null;
        }
    }

    /// <summary>
    /// Accepts input only while a session is active. A batch is cut to the room that remains, and
    /// the cap message is set only when a call finds the list already full. For example, with
    /// 99,990 stored, a batch of 20 keeps 10, and the next call sets LastError.
    /// </summary>
    public void AddControllerSamples(IEnumerable<ControllerInputSample> samples)
    {
        if (!IsRecording) return;
        lock (_controllerSamples)
        {
            var remaining = MaxControllerSamples - _controllerSamples.Count;
            if (remaining > 0) _controllerSamples.AddRange(samples.Take(remaining));
            if (remaining <= 0) lock (_messageLock) LastError = $"Controller input was capped at {MaxControllerSamples:N0} samples to keep this capture stable.";
        }
    }

    /// <summary>
    /// Samples are copied and sorted under the lock. Each sample's time relative to the session
    /// start is then mapped onto the gameplay segments, and samples that fall in a skipped gap are
    /// left out. Each action gets its own row, and a sample with no actions gets one row labelled
    /// axis-update.
    /// </summary>
    private void WriteControllerCsv(string directory, DateTime startedUtc, IReadOnlyList<ReviewActivitySegment> activitySegments)
    {
        List<ControllerInputSample> samples;
        lock (_controllerSamples) samples = _controllerSamples.OrderBy(item => item.TimestampUtc).ToList();
        var csv = new System.Text.StringBuilder();
        csv.AppendLine("timestamp_ms,end_ms,timestamp_utc,label,all_actions,track_id,controller_index,packet_number,buttons,left_trigger,right_trigger,left_stick_x,left_stick_y,right_stick_x,right_stick_y,left_stick_magnitude,right_stick_magnitude,left_stick_delta_x,left_stick_delta_y,right_stick_delta_x,right_stick_delta_y,left_trigger_delta,right_trigger_delta");
        foreach (var sample in samples)
        {
            // With segments 0–5000 and 8000–10000 ms, a sample at 2000 ms stays at 2000, while one
            // at 12000 ms lies after the last segment and is skipped.
            if (!TryMapToGameplayTimeline((sample.TimestampUtc - startedUtc).TotalMilliseconds, activitySegments, out var elapsed)) continue;
            foreach (var action in sample.Actions.DefaultIfEmpty("axis-update"))
            {
                // timestamp_ms and end_ms both hold the mapped time. timestamp_utc is the session
                // start plus that gameplay time, not the sample's real clock time. track_id is the
                // zero-based index and controller_index is one-based. Invariant culture keeps the
                // decimal point a dot in every locale.
                csv.Append(elapsed.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
                   .Append(elapsed.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
                   .Append((startedUtc + TimeSpan.FromMilliseconds(elapsed)).ToString("O")).Append(',')
                   .Append(Csv(action)).Append(',').Append(Csv(string.Join("; ", sample.Actions))).Append(',')
                   .Append(sample.ControllerIndex).Append(',').Append(sample.ControllerIndex + 1).Append(',')
                   .Append(sample.PacketNumber).Append(',').Append(sample.Buttons).Append(',')
                   .Append(sample.LeftTrigger).Append(',').Append(sample.RightTrigger).Append(',')
                   .Append(sample.LeftStickX).Append(',').Append(sample.LeftStickY).Append(',')
                   .Append(sample.RightStickX).Append(',').Append(sample.RightStickY).Append(',')
                   .Append(sample.LeftStickMagnitude.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
                   .Append(sample.RightStickMagnitude.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
                   .Append(sample.LeftStickDeltaX).Append(',').Append(sample.LeftStickDeltaY).Append(',')
                   .Append(sample.RightStickDeltaX).Append(',').Append(sample.RightStickDeltaY).Append(',')
                   .Append(sample.LeftTriggerDelta).Append(',').Append(sample.RightTriggerDelta).AppendLine();
            }
        }
        File.WriteAllText(Path.Combine(directory, "controller-input.csv"), csv.ToString());
    }

    /// <summary>
    /// Always quotes the field and doubles any inner quotes, so labels with commas or quotes stay
    /// in one column. Null becomes an empty quoted field.
    /// </summary>
    private static string Csv(string value) => "\"" + (value ?? "").Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    /// <summary>
    /// Runs on the capture thread for one session. It polls the gameplay predicate once per frame
    /// interval and queues captured frames on gameplay ticks. Each gameplay stretch is recorded as
    /// a segment measured by the loop's stopwatch. The finally block always runs the save path:
    /// close the open segment, drain the encoder, trim audio, write the CSV, then either write the
    /// manifest or remove the empty folder.
    /// </summary>
    private void CaptureLoop(string directory, DetectedGame game)
    {
        // The folder stays marked in use for the whole method. The marker is disposed only after
        // the finally block has finished saving.
        using var captureMarker = ReviewCaptureStore.MarkInUse(directory);
        // Wall-clock start used to measure controller timestamps. Frame and segment times come
        // from the stopwatch started next.
        var gameplayStarted = DateTime.UtcNow;
        var stopwatch = Stopwatch.GetTimestamp();
        var size = Size.Empty;
        GameplayFrameSource? source = null;
        long ticks = 0, activeTicks = 0;
        int consecutiveFailures = 0;
        string? lastCaptureFailure = null;
        List<ReviewFrameEntry> manifestFrames = [];
        // Shared by this thread, which reads the list when building the manifest, and the encoder
        // thread, which appends to it.
        var manifestFramesLock = new object();
        var activitySegments = new List<ReviewActivitySegment>();
        int trackedInactiveFrames = 0;
        bool audioStarted = false;
        ReviewActivitySegment? activeSegment = null;
        // Total gameplay length. It is published to the encoder thread just before the queue is
        // completed, so the video can be finished at that time.
        double gameplayEndMs = 0;
        long persistedFrames = 0;
        double persistedVideoEndMs = 0;
        BlockingCollection<CapturedFrame>? frameQueue = null;
        Thread? frameWriter = null;
        int targetFps = 60;
        try
        {
            // If the preferred backend is unavailable, the factory returns a fallback source and a
            // limitation message, which is kept as a warning.
            source = GameplayFrameSource.Create(game.ProcessId, out var sourceLimitation);
            CaptureBackend = source.Backend;
            if (sourceLimitation is not null) LastWarning = AppendMessage(LastWarning, $"{sourceLimitation} Using desktop copy; fullscreen DirectX games may record black frames, so use borderless/windowed mode.");
            size = source.FrameSize;
            var framesDirectory = Path.Combine(directory, "frames");
            Directory.CreateDirectory(framesDirectory);
            // Frames of 3840×2160 pixels or more are captured at 30 fps, smaller ones at 60. The
            // product is taken in long so that large sizes cannot overflow int. For 2560×1440 the
            // area is 3,686,400, below 8,294,400, so the rate is 60 fps.
            targetFps = (long)size.Width * size.Height >= 3840L * 2160L ? 30 : 60;
            // A short bounded queue limits how many undelivered bitmaps are held in memory. It
            // takes 4 frames at 30 fps or 8 at 60, about 133 ms of frames either way.
            frameQueue = new BlockingCollection<CapturedFrame>(targetFps == 30 ? 4 : 8);
            // The encoder thread reports back only through persistedFrames and
            // persistedVideoEndMs. Any exception it throws is appended to LastError rather than
            // escaping the thread.
            frameWriter = new Thread(() =>
            {
                try
                {
                    var (frames, endMs) = PersistCapturedFrames(frameQueue, directory, framesDirectory, targetFps, () => Volatile.Read(ref gameplayEndMs),
                        manifestFrames, manifestFramesLock);
                    Volatile.Write(ref persistedVideoEndMs, endMs);
                    Interlocked.Exchange(ref persistedFrames, frames);
                }
                catch (Exception ex) { AddError($"Frame writer failed: {ex.GetBaseException().Message}"); }
            })
            { IsBackground = true, Name = "ReviewFrameEncoder", Priority = ThreadPriority.BelowNormal };
            frameWriter.Start();
            // Stopwatch ticks per frame, about 16.7 ms worth at 60 fps.
            var intervalTicks = Stopwatch.Frequency / targetFps;
            int tick = 0;
            while (!_stop)
            {
                // The disk check runs on every 300th tick, about every 5 s at 60 fps or 10 s at 30
                // fps. It leaves the loop through the normal save path.
                if (tick++ % 300 == 0 && !HasEnoughSpaceRemaining(1024L * 1024 * 1024)) { if (!_spaceQueryFailed) AddError("Recording stopped safely because less than 1 GB of disk space remains."); break; }
                var now = Stopwatch.GetTimestamp();
                var elapsedMs = Stopwatch.GetElapsedTime(stopwatch, now).TotalMilliseconds;
                bool gameplayActive;
                // A predicate that throws counts as no gameplay rather than ending the capture.
                try { gameplayActive = _isGameplayActive(game); } catch (Exception) { gameplayActive = false; }
                ticks++; if (gameplayActive) activeTicks++;
                var recordFrame = gameplayActive;
                if (!recordFrame && Activity == RecordingActivity.Gameplay && trackedInactiveFrames++ < targetFps) recordFrame = true;
                if (recordFrame) trackedInactiveFrames = 0;
                Bitmap? bitmap = null;
                if (recordFrame)
                {
                    // A null bitmap with no error queues nothing and leaves the failure streak
                    // unchanged.
                    bitmap = source.TryCapture(out var captureError);
                    if (captureError is not null)
                    {
                        lastCaptureFailure = captureError;
                        _ = Interlocked.Increment(ref _droppedFrameCount);
                        // After exactly targetFps×3 consecutive failures (180 at 60 fps, about
                        // three seconds), the source is replaced once by a desktop copy of the
                        // same display bounds. A desktop-copy source is never replaced.
                        if (++consecutiveFailures == targetFps * 3 && source is not GdiFrameSource)
                        {
                            var displayBounds = source.DisplayBounds;
                            source.Dispose(); source = new GdiFrameSource(displayBounds);
                            CaptureBackend = source.Backend; AddWarning($"Windows Graphics Capture stopped ({captureError}); switched to desktop copy.");
                        }
                    }
                    else if (bitmap != null) consecutiveFailures = 0;
                }
                if (recordFrame)
                {
                    // A segment opens on the first recorded tick after a gap, starting at that
                    // tick's stopwatch time.
                    activeSegment ??= new ReviewActivitySegment { StartMs = elapsedMs };
                    // Closed segments plus time into the open one. For example, with closed
                    // segments 0–5000 and 8000–10000 (7000 ms) and one open since 12000, a frame
                    // at 12500 gets 7500 ms.
                    var gameplayElapsedMs = activitySegments.Sum(segment => segment.EndMs - segment.StartMs) + elapsedMs - activeSegment.StartMs;
                    Activity = RecordingActivity.Gameplay;
                    // Audio starts on the first recorded tick, not at Start. That is why the trim
                    // step measures offsets from the first segment's start.
                    if (!audioStarted) { audioStarted = true; StartAudio(directory, game.ProcessId); }
                    if (bitmap != null)
                    {
                        // _frameNumber is written only on this thread, so reading it and adding
                        // one gives the sequence that the increment below confirms.
                        var sequence = Interlocked.Read(ref _frameNumber) + 1;
                        var fileName = $"frame-{sequence:D8}.jpg";
                        var framePath = Path.Combine(framesDirectory, fileName);
                        // Waits at most 10 ms for room in the queue. On success the encoder thread
                        // owns the bitmap, so the local is cleared to keep the dispose below from
                        // releasing it. On timeout the frame counts as dropped and is disposed
                        // here.
                        if (frameQueue.TryAdd(new CapturedFrame(bitmap, sequence, elapsedMs, gameplayElapsedMs, fileName, framePath), 10)) { bitmap = null; _ = Interlocked.Increment(ref _frameNumber); }
                        else { _ = Interlocked.Increment(ref _droppedFrameCount); }
                    }
                }
                else
                {
                    // While not recording, pending frames from the source are discarded, and any
                    // open segment is closed at this tick's time.
                    source.DiscardPending();
                    Activity = RecordingActivity.MenuOrChat;
                    if (activeSegment is not null) { activeSegment.EndMs = elapsedMs; activitySegments.Add(activeSegment); activeSegment = null; }
                }
                bitmap?.Dispose();
                // The deadline is measured from this tick's start, so the time spent capturing
                // does not lengthen the interval. With more than 2 ms left, the thread sleeps
                // until about 1 ms before the deadline and spins the rest. If the tick overran,
                // waitMs is negative and the next tick starts at once.
                var target = now + intervalTicks;
                var waitMs = (int)Stopwatch.GetElapsedTime(Stopwatch.GetTimestamp(), target).TotalMilliseconds;
                if (waitMs > 2) Thread.Sleep(waitMs - 1);
                var spin = default(SpinWait);
                while (Stopwatch.GetTimestamp() < target && !_stop) spin.SpinOnce();
            }
        }
        catch (Exception ex) { AddError(ex.GetBaseException().Message); }
        finally
        {
            // Everything below runs even when the loop ended by exception, so a partial session is
            // still saved.
            source?.Dispose();
            var finalElapsedMs = Stopwatch.GetElapsedTime(stopwatch).TotalMilliseconds;
            // A segment still open at stop ends at the final stopwatch time, never before its own
            // start.
            if (activeSegment is not null) { activeSegment.EndMs = Math.Max(activeSegment.StartMs, finalElapsedMs); activitySegments.Add(activeSegment); activeSegment = null; }
            // Published before CompleteAdding, so the encoder finishes the video at the full
            // gameplay length when it reads this after draining.
            Volatile.Write(ref gameplayEndMs, activitySegments.Sum(segment => segment.EndMs - segment.StartMs));
            frameQueue?.CompleteAdding();
            // The wait is capped at 30 s. If the encoder is still running, the queue is left
            // undisposed because that thread may still be reading it, and the manifest then lists
            // no video.
            if (frameWriter is not null && frameWriter.ManagedThreadId != Environment.CurrentManagedThreadId) frameWriter.Join(TimeSpan.FromSeconds(30));
            if (frameWriter?.IsAlive == true) AddError("Some captured frames could not be finalized within 30 seconds.");
            else frameQueue?.Dispose();
            // Audio is stopped before the trim step opens the WAV file.
            StopAudio();
            var hasAudio = false;
            // hasAudio reflects whether the file survives trimming, which deletes it when there
            // were no segments.
            try { TrimAudioToGameplay(directory, activitySegments); hasAudio = File.Exists(Path.Combine(directory, "game-audio.wav")); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { AddWarning($"Gameplay audio could not be trimmed: {ex.Message}"); }
            try { WriteControllerCsv(directory, gameplayStarted, activitySegments); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { AddError($"Controller input could not be saved: {ex.Message}"); }
            // Emptiness is judged by saved snapshots, not by frames that were queued.
            if (manifestFrames.Count == 0)
            {
                // Never-focused is chosen only when the loop ran at least one tick and none was
                // gameplay. Otherwise the last capture error is reported if there was one, else a
                // generic reason.
                var reason = activeTicks == 0 && ticks > 0
                    ? "Nothing was recorded because " + game.ProcessName + " was never the active foreground window. After pressing Record, click into the game so it has focus; menus, chat and other windows are intentionally skipped."
                    : lastCaptureFailure is not null
                        ? $"Nothing was recorded because Windows refused screen capture: {lastCaptureFailure}"
                        : "Nothing was recorded because no live gameplay frames were captured.";
                AddError(reason);
                // The folder is removed only if no JPEG remains anywhere inside it.
                TryDeleteEmptyCapture(directory);
            }
            else
            {
                // DurationMs counts gameplay only, while CaptureWallDurationMs below includes the
                // skipped gaps.
                var duration = activitySegments.Sum(segment => segment.EndMs - segment.StartMs);
                ReviewCaptureManifest manifest;
                // The lock keeps the encoder from appending while the list is copied and sorted by
                // sequence. The video fields are filled only when the encoder thread has ended and
                // wrote at least one sample.
                lock (manifestFramesLock) manifest = new()
                {
                    StartedAtUtc = gameplayStarted, StoppedAtUtc = DateTime.UtcNow, DurationMs = duration,
                    CaptureWallDurationMs = finalElapsedMs, Width = Math.Max(0, size.Width), Height = Math.Max(0, size.Height),
                    CaptureBackend = CaptureBackend, TargetFps = targetFps, DroppedFrames = Interlocked.Read(ref _droppedFrameCount),
                    GameName = SessionTitle(game), ProcessName = game.ProcessName, ProcessId = game.ProcessId,
                    ProcessStartedAtUtc = game.ProcessStartedAt?.ToUniversalTime(), DetectedAtUtc = game.DetectedAt.ToUniversalTime(),
                    Frames = manifestFrames.OrderBy(frame => frame.Sequence).ToList(), GameplaySegments = activitySegments,
                    Error = LastError, Warning = LastWarning,
                    AudioFile = hasAudio ? "game-audio.wav" : null,
                    VideoFile = frameWriter?.IsAlive != true && Interlocked.Read(ref persistedFrames) > 0 ? ReplayVideoFile : null,
                    VideoFrames = frameWriter?.IsAlive != true ? Interlocked.Read(ref persistedFrames) : 0,
                    SnapshotIntervalMs = frameWriter?.IsAlive != true && Interlocked.Read(ref persistedFrames) > 0 ? SnapshotSpacingMs : 0,
                    VideoEndMs = frameWriter?.IsAlive != true && Interlocked.Read(ref persistedFrames) > 0 ? Volatile.Read(ref persistedVideoEndMs) : 0,
                };
                try { AtomicFile.WriteAllText(Path.Combine(directory, "capture.json"), JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true })); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { AddError($"The recording manifest could not be saved: {ex.Message}"); }
                // Runs after the manifest, CSV and trimmed audio exist. A failure leaves those
                // files as written and is added to LastError.
                try { SecureCaptureStore.ProtectDirectory(directory, [".json", ".csv", ".wav"], false); }
                catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or IOException or UnauthorizedAccessException)
                { AddError($"Capture protection failed; plaintext remains local: {ex.Message}"); }
            }
            // Saved or Failed is decided only by whether any error accumulated during the session.
            lock (_lifecycle) State = LastError is null ? RecordingState.Saved : RecordingState.Failed;
        }
    }

    /// <summary>
    /// Also clears CurrentDirectory whenever it names this folder (compared case-insensitively),
    /// even if remaining files kept the folder from being deleted. I/O and access errors are
    /// ignored.
    /// </summary>
    private void TryDeleteEmptyCapture(string directory)
    {
        try { if (Directory.Exists(directory) && !Directory.EnumerateFiles(directory, "*.jpg", SearchOption.AllDirectories).Any()) Directory.Delete(directory, true); if (string.Equals(CurrentDirectory, directory, StringComparison.OrdinalIgnoreCase)) CurrentDirectory = null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
    private static string? AppendError(string? current, string message) => AppendMessage(current, message);
    /// <summary>
    /// Joins with one space. A null or blank current value is replaced by the message.
    /// </summary>
    private static string? AppendMessage(string? current, string message) => string.IsNullOrWhiteSpace(current) ? message : current + " " + message;
    private void AddError(string message) { lock (_messageLock) LastError = AppendError(LastError, message); }
    private void AddWarning(string message) { lock (_messageLock) LastWarning = AppendMessage(LastWarning, message); }

    /// <summary>
    /// Runs on the encoder thread and consumes the queue until CompleteAdding, disposing every
    /// bitmap it receives. The MP4 is created from the first frame's size; if it cannot be created,
    /// or fails later, frames go to JPEG only. Returns the video sample count and the video's end
    /// time, or zero for both when no video survives.
    /// </summary>
    private (long Frames, double EndMs) PersistCapturedFrames(BlockingCollection<CapturedFrame> queue, string captureDirectory,
        string framesDirectory, int targetFps, Func<double> gameplayEndMs, List<ReviewFrameEntry> manifestFrames,
        object manifestFramesLock)
    {
        var encoder = ImageCodecInfo.GetImageEncoders().First(codec => codec.FormatID == ImageFormat.Jpeg.Guid);
        // Quality 95 applies when pictures are the only record; 85 applies when they are thinned
        // snapshots beside the video.
        using var parameters = new EncoderParameters(1) { Param = { [0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 95L) } };
        using var videoParameters = new EncoderParameters(1) { Param = { [0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 85L) } };
        long framesWritten = 0;
        double writtenEndMs = 0;
        var h264Path = Path.Combine(captureDirectory, ReplayVideoFile);
        Mp4VideoWriter? h264 = null;
        var h264Started = false;
        // Negative infinity makes the first frame always pass the spacing test.
        double lastFrameMs = double.NegativeInfinity;
        try
        {
            foreach (var frame in queue.GetConsumingEnumerable())
            {
                try
                {
                    if (!h264Started)
                    {
                        h264Started = true;
                        // Created once, on the first frame. A status message is kept as a warning
                        // even when a writer is still returned.
                        h264 = Mp4VideoWriter.TryCreate(h264Path, frame.Bitmap.Size, targetFps, out var videoStatus);
                        if (videoStatus is not null) AddWarning(videoStatus + " Saving every frame as a picture instead.");
                        if (h264 is null) TryDeleteFile(h264Path);
                    }
                    if (h264 is not null)
                    {
                        try
                        {
                            h264.WriteFrame(frame.Bitmap, frame.GameplayElapsedMs);
                            framesWritten++;
                        }
                        catch (COMException ex)
                        {
                            AddWarning($"HD video stopped ({ex.Message}); saving pictures for the rest.");
                            try
                            {
                                // After a mid-stream failure, the video is finished at the failing
                                // frame's time and keeps what was already written. If finishing
                                // also fails, the whole video is discarded.
                                h264.Finish(frame.GameplayElapsedMs);
                                framesWritten = h264.SamplesWritten;
                                writtenEndMs = h264.WrittenEndMs;
                            }
                            catch (COMException) { framesWritten = 0; }
                            h264.Dispose(); h264 = null;
                            if (framesWritten == 0) TryDeleteFile(h264Path);
                        }
                    }
                    // With video active, frames at 0, 16.7, 33.3 and 50 ms keep snapshots at 0 and
                    // 33.3 only. 33.3 is at least 32.33 past 0, but 50 is only 16.7 past 33.3.
                    if (h264 is not null && frame.GameplayElapsedMs - lastFrameMs < SnapshotSpacingMs) continue;
                    lastFrameMs = frame.GameplayElapsedMs;
                    using var jpegStream = new MemoryStream();
                    frame.Bitmap.Save(jpegStream, encoder, h264 is null ? parameters : videoParameters);
                    // The hash is taken from the same bytes written to disk, so it matches the
                    // saved file.
                    var jpegBytes = jpegStream.ToArray();
                    File.WriteAllBytes(frame.Path, jpegBytes);
                    lock (manifestFramesLock) manifestFrames.Add(new ReviewFrameEntry
                    {
                        Sequence = frame.Sequence, ElapsedMs = frame.ElapsedMs,
                        GameplayElapsedMs = frame.GameplayElapsedMs, File = "frames/" + frame.FileName,
                        Sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(jpegBytes)),
                    });
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ExternalException)
                { _ = Interlocked.Increment(ref _droppedFrameCount); AddError($"Captured frame {frame.Sequence} could not be saved: {ex.GetBaseException().Message}"); }
                finally
                {
                    // Disposed in every case, including skipped snapshots and failed saves.
                    frame.Bitmap.Dispose();
                }
            }
        }
        finally
        {
            if (h264 is not null)
            {
                try
                {
                    // The end time is read only now, after the queue has drained, when the capture
                    // thread has already published the final total.
                    h264.Finish(gameplayEndMs());
                    framesWritten = h264.SamplesWritten;
                    writtenEndMs = h264.WrittenEndMs;
                    if (h264.TrailingFrameError is not null)
                        AddWarning($"The last HD frame could not be saved ({h264.TrailingFrameError}); the video ends just before it.");
                }
                catch (COMException ex)
                {
                    AddWarning($"The HD video could not be finished ({ex.Message}).");
                    framesWritten = 0;
                }
                h264.Dispose();
                // A video with no samples is deleted, so the manifest never points at an empty
                // file.
                if (framesWritten == 0) TryDeleteFile(h264Path);
            }
        }
        return (framesWritten, framesWritten > 0 ? writtenEndMs : 0);
    }

    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private bool HasRecentControllerActivity()
    {
        var cutoff = DateTime.UtcNow - TimeSpan.FromSeconds(2.5);
        lock (_controllerSamples) return _controllerSamples.Where(sample => sample.TimestampUtc >= cutoff).Any(sample =>
            sample.Actions.Count > 0 || sample.LeftStickMagnitude >= 0.08 || sample.RightStickMagnitude >= 0.08 ||
            sample.LeftStickDeltaX != 0 || sample.LeftStickDeltaY != 0 || sample.RightStickDeltaX != 0 ||
            sample.RightStickDeltaY != 0 || sample.LeftTriggerDelta != 0 || sample.RightTriggerDelta != 0);
    }

    /// <summary>
    /// Cuts game-audio.wav down to the gameplay segments, or deletes it when there were none. An
    /// IOException is retried for up to 24 attempts, 250 ms apart (about 5.75 s of waiting),
    /// removing any partial output between tries. The IOException from the last attempt reaches the
    /// caller.
    /// </summary>
    private static void TrimAudioToGameplay(string directory, IReadOnlyList<ReviewActivitySegment> segments)
    {
        var sourcePath = Path.Combine(directory, "game-audio.wav");
        if (!File.Exists(sourcePath)) return;
        if (segments.Count == 0) { File.Delete(sourcePath); return; }
        var trimmedPath = Path.Combine(directory, "game-audio.gameplay.wav");
        for (var attempt = 0; attempt < 24; attempt++)
        {
            try { TrimAudioAttempt(sourcePath, trimmedPath, segments); }
            catch (IOException) when (attempt < 23)
            {
                try { if (File.Exists(trimmedPath)) File.Delete(trimmedPath); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                Thread.Sleep(250);
                continue;
            }
            break;
        }
    }

    /// <summary>
    /// Copies each segment's byte range back to back into a temporary WAV, then replaces the source
    /// with it. Offsets are measured from the first segment's start, where the audio recording
    /// began.
    /// </summary>
    private static void TrimAudioAttempt(string sourcePath, string trimmedPath, IReadOnlyList<ReviewActivitySegment> segments)
    {
        var requestedStartMs = segments[0].StartMs;
        using (var reader = new WaveFileReader(sourcePath))
        using (var writer = new WaveFileWriter(trimmedPath, reader.WaveFormat))
        {
            var blockAlign = reader.WaveFormat.BlockAlign;
            // For 48 kHz 16-bit stereo PCM, AverageBytesPerSecond is 192,000, giving 192 bytes per
            // ms and a BlockAlign of 4. A segment starting 2,500 ms after the first then maps to
            // offset 480,000.
            var bytesPerMs = reader.WaveFormat.AverageBytesPerSecond / 1000.0;
            var buffer = new byte[65536];
            foreach (var segment in segments)
            {
                var sourceOffset = Math.Max(0L, (long)Math.Floor((segment.StartMs - requestedStartMs) * bytesPerMs));
                var segmentLength = Math.Max(0L, (long)Math.Floor((segment.EndMs - segment.StartMs) * bytesPerMs));
                // Rounding down to BlockAlign keeps every read on a whole sample frame, so
                // channels are not shifted.
                sourceOffset -= sourceOffset % blockAlign;
                var length = segmentLength - segmentLength % blockAlign;
                // Offsets past the end are clamped, so a segment beyond the recorded audio
                // contributes nothing.
                reader.Position = Math.Clamp(sourceOffset, 0, reader.Length);
                var remaining = Math.Min(length, reader.Length - reader.Position);
                while (remaining > 0)
                {
                    var read = reader.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                    // A zero-length read ends the segment early when the file is shorter than the
                    // segment.
                    if (read <= 0) break;
                    writer.Write(buffer, 0, read);
                    remaining -= read;
                }
            }
        }
        // The original is overwritten only after both reader and writer are closed.
        File.Move(trimmedPath, sourcePath, true);
    }

    /// <summary>
    /// Segments must be in time order, and bounds are inclusive. For example, with segments 0–5000
    /// and 8000–10000, 9000 maps to 6000, while 6000 lies between them and returns false with zero.
    /// </summary>
    private static bool TryMapToGameplayTimeline(double captureElapsedMs,
        IReadOnlyList<ReviewActivitySegment> segments, out double gameplayElapsedMs)
    {
        double offset = 0;
        foreach (var segment in segments)
        {
            if (captureElapsedMs >= segment.StartMs && captureElapsedMs <= segment.EndMs)
            { gameplayElapsedMs = offset + captureElapsedMs - segment.StartMs; return true; }
            // A time before a segment's start lies in a gap, so no later segment can match.
            if (captureElapsedMs < segment.StartMs) break;
            offset += segment.EndMs - segment.StartMs;
        }
        gameplayElapsedMs = 0;
        return false;
    }

    /// <summary>
    /// Disposing stops the session and can block for up to two minutes while the capture thread
    /// finishes.
    /// </summary>
    public void Dispose() => Stop();
    /// <summary>
    /// Uses the played title and falls back to the window title when the played title is blank.
    /// </summary>
    private static string SessionTitle(DetectedGame game) => string.IsNullOrWhiteSpace(game.PlayedTitle) ? game.WindowTitle : game.PlayedTitle;
    /// <summary>
    /// Shape of capture.json. Times are in milliseconds; DurationMs covers gameplay only, and the
    /// video fields are zero or null when no video was kept.
    /// </summary>
    private sealed class ReviewCaptureManifest
    {
        /// <summary>
        /// Although get-only, this value is still written to capture.json by the serializer, as is
        /// SafetyBoundary.
        /// </summary>
        public int SchemaVersion { get; } = 1;
        public DateTime StartedAtUtc { get; set; }
        public DateTime StoppedAtUtc { get; set; }
        public double DurationMs { get; set; }
        public double CaptureWallDurationMs { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string CaptureBackend { get; set; } = "";
        public int TargetFps { get; set; }
        public long DroppedFrames { get; set; }
        public string GameName { get; set; } = "";
        public string ProcessName { get; set; } = "";
        public int ProcessId { get; set; }
        public DateTime? ProcessStartedAtUtc { get; set; }
        public DateTime DetectedAtUtc { get; set; }
        public string SafetyBoundary { get; } = "Explicit local-only display review; no game memory, hidden state, injection or live assistance.";
        public List<ReviewFrameEntry> Frames { get; set; } = [];
        public List<ReviewActivitySegment> GameplaySegments { get; set; } = [];
        public string? Error { get; set; }
        public string? Warning { get; set; }
        public string? AudioFile { get; set; }
        public string? VideoFile { get; set; }
        public long VideoFrames { get; set; }
        public double SnapshotIntervalMs { get; set; }
        public double VideoEndMs { get; set; }
    }
    /// <summary>
    /// Writes, reads back and deletes a probe file. The delete runs in finally, and its own errors
    /// are ignored.
    /// </summary>
    private static bool CanReadAndWrite(string directory)
    {
        var test = Path.Combine(directory, ".permission-check");
        try { File.WriteAllText(test, "ok"); return File.ReadAllText(test) == "ok"; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
        finally { try { if (File.Exists(test)) File.Delete(test); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
    }
    /// <summary>
    /// Refuses a session when the capture drive has less than 2 GiB free, or when the drive cannot
    /// be identified or queried.
    /// </summary>
    private bool HasCaptureCapacity(out string error)
    {
        try
        {
            var root = Path.GetPathRoot(_captureDirectory) ?? throw new IOException("The capture drive could not be identified.");
            if (new DriveInfo(root).AvailableFreeSpace < 2L * 1024 * 1024 * 1024)
            { error = "At least 2 GB of free space is required for a reliable video + audio review capture. Free disk space and retry."; return false; }
            error = ""; return true;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        { error = "DorneVik could not verify capture disk capacity: " + ex.GetBaseException().Message; return false; }
    }
    /// <summary>
    /// A failed query counts as too little space, so the capture loop stops.
    /// </summary>
    private bool HasEnoughSpaceRemaining(long minimumBytes)
    {
        try { _spaceQueryFailed = false; return new DriveInfo(Path.GetPathRoot(_captureDirectory)!).AvailableFreeSpace >= minimumBytes; }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { _spaceQueryFailed = true; AddError("Disk-space monitoring failed: " + ex.Message); return false; }
    }
    /// <summary>
    /// Accepts the process only if it is still running under the same name and, when a start time
    /// was recorded, started within one second of it. This rejects an id that now belongs to a
    /// different process. Lookup and access errors count as not live.
    /// </summary>
    private static bool IsLiveGameProcess(DetectedGame game)
    {
        try
        {
            using var process = Process.GetProcessById(game.ProcessId);
            return !process.HasExited &&
                   process.ProcessName.Equals(game.ProcessName, StringComparison.OrdinalIgnoreCase) &&
                   (!game.ProcessStartedAt.HasValue || Math.Abs((process.StartTime - game.ProcessStartedAt.Value).TotalSeconds) < 1);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        { return false; }
    }

    /// <summary>
    /// One saved snapshot as listed in capture.json.
    /// </summary>
    private sealed class ReviewFrameEntry
    {
        public long Sequence { get; init; }
        /// <summary>
        /// Stopwatch time since the capture loop began, including skipped gaps.
        /// </summary>
        public double ElapsedMs { get; init; }
        /// <summary>
        /// Time inside the actual play session with every paused stretch
        /// removed. This is the timeline the finished video is laid out on.
        /// </summary>
        public double GameplayElapsedMs { get; init; }
        /// <summary>
        /// Path relative to the session folder, e.g. frames/frame-00000042.jpg.
        /// </summary>
        public string File { get; init; } = "";
        /// <summary>
        /// SHA-256 of the JPEG bytes in uppercase hex.
        /// </summary>
        public string Sha256 { get; init; } = "";
    }
    /// <summary>
    /// Passed from the capture thread to the encoder. Once queued, the encoder owns and disposes
    /// the bitmap.
    /// </summary>
    private sealed record CapturedFrame(Bitmap Bitmap, long Sequence, double ElapsedMs, double GameplayElapsedMs,
        string FileName, string Path);
    /// <summary>
    /// One gameplay stretch in stopwatch milliseconds since the capture loop started. Segments are
    /// added in time order and do not overlap.
    /// </summary>
    private sealed class ReviewActivitySegment { public double StartMs { get; set; } public double EndMs { get; set; } }
}
