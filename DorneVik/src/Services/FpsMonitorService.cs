/*
 * Captures present events from two graphics ETW providers on a background thread and turns them
 * into frame-time statistics. With process ID 0 it only discovers which processes are presenting
 * and how recently. Otherwise it records the gap between consecutive presents of the target
 * process. Gaps go into a short queue for current FPS and a long list for aggregate statistics.
 * The long list is summarized at most every five seconds into a cached FpsStats, which GetStats
 * copies. A generation counter, bumped by Start and Stop, lets a late capture thread detect that
 * it was superseded.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Session;
using DorneVik.Models;

namespace DorneVik.Services;

public sealed class FpsMonitorService : IDisposable
{
    /// <summary>
    /// Only events from these two providers are counted; OnEtwEvent filters on them.
    /// </summary>
    private static readonly Guid DxgiProvider = new("CA11C036-0102-4A2D-A6AD-F03CFED5D3C9");
    private static readonly Guid D3D9Provider = new("783ACA0A-790E-4D7F-8451-AA850511C6B9");
    /// <summary>
    /// Fixed session name: Start disposes any session already registered under this name before
    /// creating its own.
    /// </summary>
    private const string SessionName = "DorneVikFpsSession";
    /// <summary>
    /// Caps the recent-frame queue, which bounds the work of each current-FPS calculation.
    /// </summary>
    private const int MaxSamples = 2400;
    private readonly object _sessionLock = new();
    /// <summary>
    /// Filled only in discovery mode, keyed by process ID.
    /// </summary>
    private readonly ConcurrentDictionary<int, PresentingProcess> _presentingProcesses = new();
    private readonly ConcurrentQueue<double> _frameTimes = new();
    private readonly object _statsLock = new();
    /// <summary>
    /// Every frame gap since the last Start, guarded by _statsLock. Stop does not clear it, so
    /// snapshots still work after a capture ends.
    /// </summary>
    private readonly List<double> _allFrameTimes = new();
    private FpsStats _cachedAggregate = new();
    private DateTime _lastAggregateRefresh = DateTime.MinValue;
    private static readonly TimeSpan AggregateRefreshInterval = TimeSpan.FromSeconds(5);
    private TraceEventSession? _session;
    private System.Threading.Thread? _etwThread;
    private int _generation;
    private volatile int _targetPid;
    /// <summary>
    /// Zero means no present has been seen yet for the current target.
    /// </summary>
    private long _lastPresentTimestampTicks;
    private volatile bool _discovering;
    /// <summary>
    /// Tracks the queue length, because ConcurrentQueue has no cheap count to use during trimming.
    /// </summary>
    private int _recentFrameCount;

    /// <summary>
    /// True only between the capture thread installing its session and that session ending.
    /// </summary>
    public bool IsRunning { get { lock (_sessionLock) return _session is not null; } }

    public bool IsDiscovering => _discovering;

    public void EnsureStarted(int processId)
    {
        // Same target with a live thread is a no-op. Any other case restarts capture, which
        // discards collected frames.
        lock (_sessionLock) { if (_targetPid == processId && _etwThread?.IsAlive == true) return; }
        Start(processId);
    }

    public void StartDiscovery()
    {
        lock (_sessionLock) { if (_discovering && (_session is not null || _etwThread?.IsAlive == true)) return; }
        Start(0);
    }

    public void Start(int processId)
    {
        Stop();
        System.Threading.Thread? starting;
        lock (_sessionLock)
        {
            // A stopped ETW source can take a moment to finish busy PID lookups. Do not
            // abandon that thread; a later Start would create a second ETW consumer.
            if (_etwThread is { IsAlive: true })
            {
                // The old thread stays in _etwThread, so every Start refuses until it has exited.
                LastError = "The previous ETW capture did not stop; a new capture was not started.";
                return;
            }
        }
        LastError = null;
        // State is reset before the new thread exists, so no event from the new session sees old
        // data.
        _targetPid = processId;
        _discovering = processId <= 0;
        _presentingProcesses.Clear();
        _lastPresentTimestampTicks = 0;
        lock (_statsLock) _allFrameTimes.Clear();
        while (_frameTimes.TryDequeue(out _)) { }
        Interlocked.Exchange(ref _recentFrameCount, 0);
        var generation = Interlocked.Increment(ref _generation);
        starting = new System.Threading.Thread(() =>
        {
            TraceEventSession? captureSession = null;
            try
            {
                TraceEventSession.GetActiveSession(SessionName)?.Dispose();
                var next = new TraceEventSession(SessionName,
                    TraceEventSessionOptions.Create)
                    { StopOnDispose = true };
                captureSession = next;
                lock (_sessionLock)
                {
                    // A Stop or another Start since this thread began has bumped the generation,
                    // so this session is discarded instead of installed.
                    if (generation != _generation) { next.Dispose(); return; }
                    _session = next;
                }

                next.EnableProvider(DxgiProvider, TraceEventLevel.Verbose,
                    ulong.MaxValue);
                next.EnableProvider(D3D9Provider, TraceEventLevel.Verbose,
                    ulong.MaxValue);
                next.Source.AllEvents += OnEtwEvent;
                // Blocks this thread until the session is disposed, which Stop does.
                next.Source.Process();
            }
            catch (Exception ex) { LastError = ex.Message; }
            finally
            {
                lock (_sessionLock)
                {
                    // Clears the shared field only if a newer capture has not replaced it.
                    if (ReferenceEquals(_session, captureSession)) _session = null;
                }
                captureSession?.Dispose();
            }
        })
        {
            // A background thread does not keep the process alive at exit.
            IsBackground = true,
            Name = "FpsEtwCapture",
            Priority = System.Threading.ThreadPriority.BelowNormal
        };
        lock (_sessionLock)
        {
            _etwThread = starting;
        }
        starting.Start();
    }

    private void OnEtwEvent(Microsoft.Diagnostics.Tracing.TraceEvent evt)
    {
        var eventName = evt.EventName ?? "";
        // A present event is matched by provider plus either a known event ID or its event name.
        if (!(evt.ProviderGuid == DxgiProvider && (evt.ID == (TraceEventID)42 || IsPresentEventName(eventName)) ||
              evt.ProviderGuid == D3D9Provider && (evt.ID == (TraceEventID)1 || IsPresentEventName(eventName))))
            return;
        var timestamp = evt.TimeStamp.Ticks;

        // Discovery uses wall-clock UtcNow, not the event timestamp, because
        // GetPresentingProcessId compares against UtcNow.
        if (_discovering)
        {
            if (evt.ProcessID > 0)
            {
                var discoveredAtTicks = DateTime.UtcNow.Ticks;
                _presentingProcesses.AddOrUpdate(evt.ProcessID,
                    _ => new PresentingProcess(discoveredAtTicks),
                    (_, current) =>
                    {
                        current.Record(discoveredAtTicks);
                        return current;
                    });
            }
            return;
        }
        if (evt.ProcessID != _targetPid) return;

        var previous = Interlocked.Exchange(ref _lastPresentTimestampTicks, timestamp);
        // The first present only sets the reference point.
        if (previous == 0) return;
        // Ticks are 100 ns, so 10,000 make one millisecond. For example, a gap of 166,667 ticks
        // gives 16.67 ms.
        var delta = (timestamp - previous) / 10000.0;
        // Non-positive gaps and gaps over 2 seconds, such as pauses or alt-tab, are not counted as
        // frames.
        if (delta <= 0 || delta > 2000) return;
        _frameTimes.Enqueue(delta);
        // Once the queue passes 2400 entries, each new gap removes the oldest one.
        if (Interlocked.Increment(ref _recentFrameCount) > MaxSamples && _frameTimes.TryDequeue(out _))
            Interlocked.Decrement(ref _recentFrameCount);
        lock (_statsLock)
        {
            _allFrameTimes.Add(delta);
            // Past 500,000 entries the oldest 100,000 are dropped, leaving 400,000. Aggregates
            // therefore cover only the most recent frames.
            if (_allFrameTimes.Count > 500_000) _allFrameTimes.RemoveRange(0, 100_000);
        }
    }

    private static bool IsPresentEventName(string eventName) =>
        eventName.Equals("Present_Start", StringComparison.OrdinalIgnoreCase) ||
        eventName.Equals("PresentStart", StringComparison.OrdinalIgnoreCase) ||
        eventName.Equals("Present", StringComparison.OrdinalIgnoreCase);

    public FpsStats GetStats()
    {
        var samples = _frameTimes.ToArray();
        var stats = new FpsStats();
        if (samples.Length == 0) return stats;
        double window = 0; int frames = 0;
        // Walks back from the newest gap until at least 1000 ms is summed. For example, 60 gaps of
        // 16.7 ms sum to 1002 ms, giving about 59.9 FPS.
        for (int i = samples.Length - 1; i >= 0 && window < 1000; i--) { window += samples[i]; frames++; }
        if (window > 0) stats.CurrentFps = frames * 1000.0 / window;
        // Aggregate fields come from the cache and may be up to five seconds old, or zero before
        // the first refresh.
        CopyAggregate(stats, _cachedAggregate);
        return stats;
    }

    public void RefreshAggregates()
    {
        // Throttled so sorting up to 500,000 values happens at most every five seconds.
        // GetFinalStats bypasses this by resetting the timestamp.
        if (DateTime.UtcNow - _lastAggregateRefresh < AggregateRefreshInterval) return;
        lock (_statsLock)
        {
            if (_allFrameTimes.Count == 0) return;
            // Sorted slowest first, so low index means worst frame.
            var sorted = _allFrameTimes.OrderByDescending(t => t).ToArray();
            // For 5000 frames, idx1 = 50, idx01 = 5 and idx95 = 250. P99 is then the 50th-slowest
            // frame, and the 1% low is 1000 divided by the mean of the 50 slowest. Math.Max keeps
            // at least one frame when the count is under 100.
            int idx1 = Math.Max(1, sorted.Length / 100), idx01 = Math.Max(1, sorted.Length / 1000), idx95 = Math.Max(1, sorted.Length / 20);
            double avgMs = _allFrameTimes.Average();
            double medianMs = sorted[sorted.Length / 2];
            // Population variance: the mean of squared deviations from the average.
            var variance = _allFrameTimes.Select(frameTime => frameTime - avgMs).Select(delta => delta * delta).Average();
            // Thresholds scale with the median. A 16 ms median marks frames over 24 ms as stutter
            // and over 40 ms as severe stutter.
            double stutterThreshold = medianMs * 1.5;
            _cachedAggregate = new FpsStats
            {
                FrameCount = _allFrameTimes.Count,
                AverageFrameTimeMs = avgMs,
                MedianFrameTimeMs = medianMs,
                P95FrameTimeMs = sorted[idx95 - 1],
                P99FrameTimeMs = sorted[idx1 - 1],
                P999FrameTimeMs = sorted[idx01 - 1],
                FrameTimeStandardDeviationMs = Math.Sqrt(variance),
                FrameTimeCoefficientOfVariationPercent = avgMs > 0 ? Math.Sqrt(variance) * 100 / avgMs : 0,
                StutterFramePercent = sorted.Count(t => t > stutterThreshold) * 100.0 / sorted.Length,
                SevereStutterFramePercent = sorted.Count(t => t > medianMs * 2.5) * 100.0 / sorted.Length,
                MaxFrameTimeMs = sorted[0],
                AverageFps = 1000.0 / avgMs,
                OnePercentLowFps = 1000.0 / sorted.Take(idx1).Average(),
                PointOnePercentLowFps = 1000.0 / sorted.Take(idx01).Average()
            };
            _lastAggregateRefresh = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Returns the active presenter only when its recent frame cadence, rather than an arbitrary first
    /// event, justifies it. Helper/overlay processes usually fail this short-history activity test.
    /// </summary>
    public int? GetPresentingProcessId()
    {
        // A candidate needs a present within the last 3 seconds and at least 6 presents since its
        // last 3-second gap.
        var cutoff = DateTime.UtcNow.Ticks - TimeSpan.FromSeconds(3).Ticks;
        PresentingProcess? winner = null;
        var winnerPid = 0;
        foreach (var entry in _presentingProcesses)
        {
            var candidate = entry.Value;
            if (candidate.LastPresentTicks < cutoff || candidate.PresentCount < 6) continue;
            // Among qualifying candidates, the most recent presenter wins.
            if (winner is null || candidate.LastPresentTicks > winner.LastPresentTicks)
            {
                winner = candidate;
                winnerPid = entry.Key;
            }
        }
        return winnerPid > 0 ? winnerPid : null;
    }

    public FpsStats GetFinalStats()
    {
        // Forces an immediate refresh so the final result includes every frame recorded so far.
        _lastAggregateRefresh = DateTime.MinValue;
        RefreshAggregates();
        return GetStats();
    }

    private sealed class PresentingProcess
    {
        private long _lastPresentTicks;
        private int _presentCount;

        public PresentingProcess(long firstPresentTicks)
        {
            _lastPresentTicks = firstPresentTicks;
            _presentCount = 1;
        }

        public long LastPresentTicks => Interlocked.Read(ref _lastPresentTicks);
        public int PresentCount => Volatile.Read(ref _presentCount);

        public void Record(long timestampTicks)
        {
            var previous = LastPresentTicks;
            Interlocked.Exchange(ref _lastPresentTicks, timestampTicks);
            // A gap over 3 seconds restarts the count. PresentCount is therefore the length of the
            // current unbroken burst.
            if (timestampTicks - previous > TimeSpan.FromSeconds(3).Ticks)
                Interlocked.Exchange(ref _presentCount, 1);
            else
                Interlocked.Increment(ref _presentCount);
        }
    }

    public List<double> GetRecentFrameTimes(int count)
    {
        lock (_statsLock)
        {
            // Count is clamped to 0 through the list size, and the newest gaps are returned.
            var safeCount = Math.Min(Math.Max(0, count), _allFrameTimes.Count);
            return _allFrameTimes.GetRange(_allFrameTimes.Count - safeCount, safeCount);
        }
    }

    public List<double> GetFrameTimeSnapshot()
    {
        // Do not consume the live queue: polling must not change FPS, limiter, graph, or report data.
        lock (_statsLock) return _allFrameTimes.ToList();
    }

    /// <summary>
    /// CurrentFps is not copied, so GetStats keeps its live value.
    /// </summary>
    private static void CopyAggregate(FpsStats target, FpsStats source)
    {
        target.AverageFps = source.AverageFps;
        target.OnePercentLowFps = source.OnePercentLowFps;
        target.PointOnePercentLowFps = source.PointOnePercentLowFps;
        target.AverageFrameTimeMs = source.AverageFrameTimeMs;
        target.MedianFrameTimeMs = source.MedianFrameTimeMs;
        target.P95FrameTimeMs = source.P95FrameTimeMs;
        target.P99FrameTimeMs = source.P99FrameTimeMs;
        target.P999FrameTimeMs = source.P999FrameTimeMs;
        target.FrameTimeStandardDeviationMs = source.FrameTimeStandardDeviationMs;
        target.FrameTimeCoefficientOfVariationPercent = source.FrameTimeCoefficientOfVariationPercent;
        target.StutterFramePercent = source.StutterFramePercent;
        target.SevereStutterFramePercent = source.SevereStutterFramePercent;
        target.MaxFrameTimeMs = source.MaxFrameTimeMs;
        target.FrameCount = source.FrameCount;
    }

    public void Stop()
    {
        // Bumping the generation first makes a capture thread that has not yet installed its
        // session discard it.
        Interlocked.Increment(ref _generation);
        TraceEventSession? session;
        System.Threading.Thread? starting;
        lock (_sessionLock) { session = _session; starting = _etwThread; }
        // Disposing the session ends Source.Process on the capture thread.
        try { session?.Dispose(); } catch (Exception ex) { LastError = ex.Message; }
        // The join is skipped when Stop runs on the capture thread itself, which could not wait
        // for itself. After 3 seconds it gives up.
        if (starting is not null && starting.ManagedThreadId != Environment.CurrentManagedThreadId)
            starting.Join(3000);
        lock (_sessionLock)
        {
            if (ReferenceEquals(_session, session)) _session = null;
            // A thread still alive stays recorded, which makes the next Start refuse.
            if (ReferenceEquals(_etwThread, starting) && starting?.IsAlive != true) _etwThread = null;
        }
        _targetPid = 0;
        _discovering = false;
        _presentingProcesses.Clear();
        // The cached aggregate and throttle are reset, but _allFrameTimes is kept until the next
        // Start.
        _cachedAggregate = new FpsStats();
        _lastAggregateRefresh = DateTime.MinValue;
    }

    public string? LastError { get; private set; }
    /// <summary>
    /// Dispose only stops capture, so the object can be started again afterwards.
    /// </summary>
    public void Dispose() => Stop();
}
