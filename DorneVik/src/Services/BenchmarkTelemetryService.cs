/*
 * Turns one FPS summary, an optional hardware snapshot and optional network stats into a
 * BenchmarkSample, and adds per-process CPU, memory, disk I/O and GPU figures for the target
 * process. Rates come from deltas against a ProcessBaseline that each Capture call advances, so
 * the interval between calls is the measurement window. GPU figures come from Windows performance
 * counters whose instances are matched to the process id and rebuilt at most every five seconds.
 * All state is guarded by one lock. Switching the process id or calling Stop discards the baseline
 * and counters, so the next Capture starts fresh.
 */
using System.ComponentModel;
using System.Diagnostics;
using DorneVik.Models;
using DorneVik.Native;

namespace DorneVik.Services;

public sealed class BenchmarkTelemetryService : IDisposable
{
    /// <summary>
    /// Serializes Capture and Stop so the baseline and counter lists are never read and replaced at
    /// the same time.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Counters for the current process's GPU instances. Engine counters are summed into one
    /// utilization figure and the memory counters into byte totals. All three lists are rebuilt by
    /// RefreshGpuCounters and disposed together by DisposeGpuCounters.
    /// </summary>
    private readonly List<PerformanceCounter> _gpuEngineCounters = [];
    private readonly List<PerformanceCounter> _dedicatedMemoryCounters = [];
    private readonly List<PerformanceCounter> _sharedMemoryCounters = [];
    /// <summary>
    /// Null until the first successful Capture for the current process. It holds the previous
    /// call's CPU time, kernel time and I/O totals so the next call can compute per-second rates.
    /// </summary>
    private ProcessBaseline? _baseline;
    private int _processId;
    /// <summary>
    /// MinValue forces a counter rebuild on the next GPU capture.
    /// </summary>
    private DateTime _nextCounterRefresh = DateTime.MinValue;
    private bool _gpuCountersAvailable = true;

    /// <summary>
    /// Message of the most recent capture failure. It is cleared when a sample has both process and
    /// GPU metrics, or when the process id changes.
    /// </summary>
    public string? LastError { get; private set; }
    public bool GpuCountersAvailable => _gpuCountersAvailable;

    public BenchmarkSample Capture(int processId, HardwareSnapshot? hardware, FpsStats fps, NetworkStats? network = null)
    {
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            // A different process id drops the baseline and GPU counters, so rates never mix two
            // processes' totals.
            if (processId != _processId) Reset(processId, now);

            var sample = new BenchmarkSample
            {
                Timestamp = now,
                CurrentFps = fps.CurrentFps,
                AverageFrameTimeMs = fps.AverageFrameTimeMs,
                P95FrameTimeMs = fps.P95FrameTimeMs,
                P99FrameTimeMs = fps.P99FrameTimeMs,
                FrameTimeStdDevMs = fps.FrameTimeStandardDeviationMs,
                OnePercentLowFps = fps.OnePercentLowFps,
                PointOnePercentLowFps = fps.PointOnePercentLowFps,
                StutterFramePercent = fps.StutterFramePercent,
                SevereStutterFramePercent = fps.SevereStutterFramePercent,
                FrameCount = fps.FrameCount,
                NetworkPingMs = network?.SampleCount > 0 ? network.AveragePingMs : 0,
                NetworkJitterMs = network?.SampleCount > 0 ? network.JitterMs : 0,
                NetworkPacketLossPercent = network?.SampleCount > 0 ? network.PacketLossPercent : 0
            };
            // Sensor fields keep their defaults when no hardware snapshot is given.
            CopyHardware(hardware, sample);

            try
            {
                using var process = Process.GetProcessById(processId);
                // On the first sample for this process the baseline is taken now. Rates from this
                // call would cover almost no time, so it carries none.
                var firstSample = _baseline is null;
                if (firstSample)
                {
                    _baseline = CreateBaseline(process, now);
                    sample.ProcessMetricsAvailable = true;
                }

                // Seconds since the baseline was last advanced, measured with the stopwatch
                // timestamp rather than the wall-clock now.
                var elapsed = (Stopwatch.GetElapsedTime(_baseline.Timestamp)).TotalSeconds;
                var cpuTime = process.TotalProcessorTime;
                var kernelTime = process.PrivilegedProcessorTime;
                // A first sample, a CPU or kernel time lower than the baseline, or no elapsed time
                // cannot give a valid rate. The baseline restarts and this sample carries no CPU or
                // I/O rates, so ProcessRateMetricsAvailable stays false.
                if (firstSample || cpuTime < _baseline.CpuTime || kernelTime < _baseline.KernelCpuTime || elapsed <= 0)
                {
                    _baseline.Reset(process, now);
                }
                else
                {
                    elapsed = Math.Max(.001, elapsed);
                    // CPU percent is normalized to all logical processors. With 8 processors, 2 s
                    // elapsed and 4000 ms of new CPU time: 4000 / (2 × 1000 × 8) × 100 = 25. Clamp
                    // maps NaN or infinity to 0 and limits the result to 0–100.
                    sample.ProcessCpuPercent = Clamp((cpuTime - _baseline.CpuTime).TotalMilliseconds / (elapsed * 1000 * Environment.ProcessorCount) * 100);
                    sample.ProcessKernelCpuPercent = Clamp((kernelTime - _baseline.KernelCpuTime).TotalMilliseconds / (elapsed * 1000 * Environment.ProcessorCount) * 100);
                    sample.ProcessRateMetricsAvailable = true;
                }

                // Refresh drops the cached process data so the memory, thread and handle values
                // read below are current.
                process.Refresh();
                sample.ProcessMetricsAvailable = true;
                sample.ProcessPrivateMemoryMb = process.PrivateMemorySize64 / 1048576.0;
                sample.ProcessWorkingSetMb = process.WorkingSet64 / 1048576.0;
                sample.ProcessThreadCount = process.Threads.Count;
                sample.ProcessHandleCount = process.HandleCount;

                // I/O totals are cumulative, so a rate needs the previous totals. The first call
                // that obtains them only stores them.
                if (NativeMethods.GetProcessIoCounters(process.Handle, out var io))
                {
                    if (_baseline.HasIoCounters)
                    {
                        // The totals are unsigned, so a value below the baseline would wrap on
                        // subtraction; such deltas become 0 instead.
                        var readBytes = io.ReadTransferCount >= _baseline.ReadBytes ? io.ReadTransferCount - _baseline.ReadBytes : 0UL;
                        var writeBytes = io.WriteTransferCount >= _baseline.WriteBytes ? io.WriteTransferCount - _baseline.WriteBytes : 0UL;
                        // Operations count reads plus writes, and are 0 unless neither total
                        // dropped below the baseline.
                        var ops = io.ReadOperationCount >= _baseline.ReadOperations && io.WriteOperationCount >= _baseline.WriteOperations
                            ? io.ReadOperationCount + io.WriteOperationCount - _baseline.ReadOperations - _baseline.WriteOperations : 0UL;
                        sample.ProcessReadMBps = Math.Max(0, readBytes / elapsed / 1048576d);
                        sample.ProcessWriteMBps = Math.Max(0, writeBytes / elapsed / 1048576d);
                        sample.ProcessIoOperationsPerSecond = Math.Max(0, ops / elapsed);
                    }
                    // Advancing the baseline here makes the next call measure only the interval
                    // since this one.
                    _baseline.Update(now, cpuTime, kernelTime, io);
                }
                else
                {
                    // Without I/O totals only the CPU times advance; HasIoCounters keeps its
                    // previous value.
                    _baseline.Update(now, cpuTime, kernelTime);
                }
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception or NotSupportedException)
            {
                // Only these exception types are recorded; ArgumentException is a process that has
                // exited or never ran. The sample is marked as lacking process metrics, and GPU
                // capture still runs below.
                LastError = ex.GetBaseException().Message;
                sample.ProcessMetricsAvailable = false;
            }

            CaptureGpu(processId, now, sample);
            // LastError is cleared only when both process and GPU metrics were produced, so a
            // partial failure keeps its message.
            if (sample.ProcessMetricsAvailable && sample.GpuProcessMetricsAvailable) LastError = null;
            return sample;
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            // A zero process id makes the next Capture with any real id go through Reset.
            _processId = 0;
            _baseline = null;
            DisposeGpuCounters();
            _nextCounterRefresh = DateTime.MinValue;
        }
    }

    private void CaptureGpu(int processId, DateTime now, BenchmarkSample sample)
    {
        if (!_gpuCountersAvailable) return;
        try
        {
            // Utilization is summed over every engine instance of the process and then clamped to
            // 100; DefaultIfEmpty gives 0 when no counters exist. Memory counters report bytes and
            // are converted to MB.
            double gpu = _gpuEngineCounters.Select(ReadCounter).DefaultIfEmpty().Sum();
            sample.ProcessGpuPercent = Math.Clamp(gpu, 0, 100);
            sample.ProcessDedicatedGpuMemoryMb = _dedicatedMemoryCounters.Select(ReadCounter).DefaultIfEmpty().Sum() / 1048576d;
            sample.ProcessSharedGpuMemoryMb = _sharedMemoryCounters.Select(ReadCounter).DefaultIfEmpty().Sum() / 1048576d;
            // Reported as available only when at least one counter matched the process.
            sample.GpuProcessMetricsAvailable = _gpuEngineCounters.Count > 0 || _dedicatedMemoryCounters.Count > 0 || _sharedMemoryCounters.Count > 0;

            // Counter instances are re-enumerated at most every five seconds. This picks up
            // engines the process opens later without paying for enumeration on every sample.
            // The rebuild follows the reads, so a rebuilt counter is first read at the next
            // capture and its rate covers the interval since this one; the first sample for a
            // process therefore has no GPU figures.
            if (now >= _nextCounterRefresh)
            {
                RefreshGpuCounters(processId);
                _nextCounterRefresh = now.AddSeconds(5);
            }
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            // On failure the counters are dropped and rebuilding waits five seconds, so a failing
            // category is not enumerated again on every sample.
            LastError = ex.GetBaseException().Message;
            DisposeGpuCounters();
            _nextCounterRefresh = now.AddSeconds(5);
        }
    }

    private void RefreshGpuCounters(int processId)
    {
        DisposeGpuCounters();
        foreach (var instance in SafeInstances("GPU Engine"))
            if (InstanceBelongsToPid(instance, processId)) AddCounter("GPU Engine", "Utilization Percentage", instance, _gpuEngineCounters);
        foreach (var instance in SafeInstances("GPU Process Memory"))
            if (InstanceBelongsToPid(instance, processId))
            {
                AddCounter("GPU Process Memory", "Dedicated Usage", instance, _dedicatedMemoryCounters);
                AddCounter("GPU Process Memory", "Shared Usage", instance, _sharedMemoryCounters);
            }
        // A rate counter's first NextValue has no earlier reading to compare with. Each new
        // counter is therefore read once here to prime it, so that later reads return real values.
        foreach (var counter in _gpuEngineCounters.Concat(_dedicatedMemoryCounters).Concat(_sharedMemoryCounters)) counter.NextValue();
    }

    private static IEnumerable<string> SafeInstances(string category)
    {
        // Returns an empty list when the category is missing or unreadable, so the refresh simply
        // finds no matches.
        try { return new PerformanceCounterCategory(category).GetInstanceNames(); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or PlatformNotSupportedException) { return []; }
    }

    private static bool InstanceBelongsToPid(string instance, int processId)
    {
        // Parses the digits between "pid_" and the next underscore, so "pid_1234_luid_x" gives
        // 1234. A name that lacks the prefix, has no following underscore or has non-numeric text
        // there does not match.
        var start = instance.IndexOf("pid_", StringComparison.OrdinalIgnoreCase);
        if (start < 0) return false;
        start += "pid_".Length;
        var end = instance.IndexOf('_', start);
        return end > start && int.TryParse(instance[start..end], out var pid) && pid == processId;
    }

    private static void AddCounter(string category, string counterName, string instance, List<PerformanceCounter> counters)
    {
        // A counter that cannot be created is skipped, which leaves the list shorter instead of
        // failing the refresh.
        try { counters.Add(new PerformanceCounter(category, counterName, instance, readOnly: true)); }
        catch (Exception ex) when (ex is ArgumentException or Win32Exception or InvalidOperationException or PlatformNotSupportedException) { }
    }

    private static double ReadCounter(PerformanceCounter counter)
    {
        // Negative readings are floored at 0 and read errors count as 0, so one bad instance does
        // not fail the sum.
        try { return Math.Max(0, counter.NextValue()); }
        catch (InvalidOperationException) { return 0; }
        catch (Win32Exception) { return 0; }
    }

    private static void CopyHardware(HardwareSnapshot? source, BenchmarkSample target)
    {
        if (source is null) return;
        target.CpuLoadPercent = source.CpuLoadPercent;
        target.CpuTempC = source.CpuTempC;
        target.CpuClockMhz = source.CpuClockMhz;
        target.CpuPowerWatts = source.CpuPowerWatts;
        target.GpuLoadPercent = source.GpuLoadPercent;
        target.GpuTempC = source.GpuTempC;
        target.GpuHotspotTempC = source.GpuHotspotTempC;
        target.GpuCoreClockMhz = source.GpuCoreClockMhz;
        target.GpuMemoryClockMhz = source.GpuMemoryClockMhz;
        target.GpuPowerWatts = source.GpuPowerWatts;
        target.GpuVramUsedMb = source.GpuVramUsedMb;
        target.GpuVramTotalMb = source.GpuVramTotalMb;
        target.RamUsedGb = source.RamUsedGb;
        target.RamTotalGb = source.RamTotalGb;
        target.RamLoadPercent = source.RamLoadPercent;
        target.StorageActivityPercent = source.StorageActivityPercent;
        target.StorageReadMBps = source.StorageReadMBps;
        target.StorageWriteMBps = source.StorageWriteMBps;
        target.StorageTempC = source.StorageTempC;
        target.NetworkUploadKBps = source.NetworkUploadKBps;
        target.NetworkDownloadKBps = source.NetworkDownloadKBps;
    }

    private void Reset(int processId, DateTime now)
    {
        // Besides dropping the old baseline and counters, this re-enables GPU capture and forces a
        // counter rebuild for the new process.
        _processId = processId;
        _baseline = null;
        LastError = null;
        _gpuCountersAvailable = true;
        _nextCounterRefresh = DateTime.MinValue;
        DisposeGpuCounters();
    }

    private static ProcessBaseline CreateBaseline(Process process, DateTime now)
    {
        // Refresh first so the baseline CPU times are current. The baseline records I/O totals
        // only when the native call succeeds.
        process.Refresh();
        return NativeMethods.GetProcessIoCounters(process.Handle, out var io)
            ? new ProcessBaseline(process.TotalProcessorTime, process.PrivilegedProcessorTime, io)
            : new ProcessBaseline(process.TotalProcessorTime, process.PrivilegedProcessorTime);
    }

    /// <summary>
    /// Non-finite values, such as those from an invalid interval, map to 0.
    /// </summary>
    private static double Clamp(double value) => double.IsFinite(value) ? Math.Clamp(value, 0, 100) : 0;
    private void DisposeGpuCounters()
    {
        foreach (var counter in _gpuEngineCounters.Concat(_dedicatedMemoryCounters).Concat(_sharedMemoryCounters)) counter.Dispose();
        _gpuEngineCounters.Clear(); _dedicatedMemoryCounters.Clear(); _sharedMemoryCounters.Clear();
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Previous reading used to turn cumulative process totals into per-second rates. Timestamp is
    /// a Stopwatch tick count, and the DateTime arguments are not stored.
    /// </summary>
    private sealed class ProcessBaseline
    {
        public ProcessBaseline(TimeSpan cpuTime, TimeSpan kernelCpuTime) { Timestamp = Stopwatch.GetTimestamp(); CpuTime = cpuTime; KernelCpuTime = kernelCpuTime; }
        public ProcessBaseline(TimeSpan cpuTime, TimeSpan kernelCpuTime, NativeMethods.IO_COUNTERS io) : this(cpuTime, kernelCpuTime)
        {
            HasIoCounters = true;
            ReadBytes = io.ReadTransferCount;
            WriteBytes = io.WriteTransferCount;
            ReadOperations = io.ReadOperationCount;
            WriteOperations = io.WriteOperationCount;
        }
        public long Timestamp { get; private set; }
        public TimeSpan CpuTime { get; private set; }
        public TimeSpan KernelCpuTime { get; private set; }
        public bool HasIoCounters { get; private set; }
        public ulong ReadBytes { get; private set; }
        public ulong WriteBytes { get; private set; }
        public ulong ReadOperations { get; private set; }
        public ulong WriteOperations { get; private set; }
        public void Update(DateTime timestamp, TimeSpan cpuTime, TimeSpan kernelCpuTime, NativeMethods.IO_COUNTERS io)
        {
            Update(timestamp, cpuTime, kernelCpuTime);
            HasIoCounters = true;
            ReadBytes = io.ReadTransferCount;
            WriteBytes = io.WriteTransferCount;
            ReadOperations = io.ReadOperationCount;
            WriteOperations = io.WriteOperationCount;
        }
        public void Update(DateTime timestamp, TimeSpan cpuTime, TimeSpan kernelCpuTime)
        {
            Timestamp = Stopwatch.GetTimestamp();
            CpuTime = cpuTime;
            KernelCpuTime = kernelCpuTime;
        }
        public void Reset(Process process, DateTime now)
        {
            // Restarts the CPU times and forgets the I/O totals, so the next call that reads I/O
            // only stores them.
            process.Refresh();
            Update(now, process.TotalProcessorTime, process.PrivilegedProcessorTime);
            HasIoCounters = false;
        }
    }
}
