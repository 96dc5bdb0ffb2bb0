/*
 * Turns hardware and frame-time telemetry into limiter verdicts, both live and after a session.
 * AssessLive keeps a rolling window of the newest five samples across calls, tests it against a
 * set order of causes, and returns the first cause that matches along with its advice; ResetLive
 * empties that window between runs. Analyze works on a finished GameSession: it filters samples to
 * the session, derives coverage and stutter counts from raw frame times, builds per-metric
 * statistics and labels every sample with one limiter. It then scores stability and health and
 * writes findings. The scoring and findings steps read metric names and limiter labels written by
 * earlier steps, so the call order matters.
 */
using DorneVik.Models;

namespace DorneVik.Services;

/// <summary>
/// Correlates total system load, the actual game process, GPU process memory and
/// driver/display frame timing instead of relying on a single averaged FPS value.
/// </summary>
public sealed class BenchmarkAnalysisService
{
    /// <summary>
    /// Rolling window shared by successive AssessLive calls; it holds at most RequiredWindow
    /// samples, oldest first, and persists until ResetLive.
    /// </summary>
    private readonly Queue<BenchmarkSample> _liveWindow = new();
    /// <summary>
    /// Number of samples the live window must hold before any limiter other than network is
    /// reported; the measuring message also quotes it.
    /// </summary>
    private const int RequiredWindow = 5;

    /// <summary>
    /// Empties the live window, so the next run must refill all five samples before sustained
    /// verdicts appear again.
    /// </summary>
    public void ResetLive()
    {
        _liveWindow.Clear();
    }

    /// <summary>
    /// Adds one sample, trims the window to the newest five, and picks a single limiter by testing
    /// causes in a set order: thermal, VRAM, network, CPU, storage, GPU, frame pacing, balanced,
    /// and finally measuring. Only the first matching branch runs, so a hot system that also has
    /// full VRAM reports only THERMAL.
    /// </summary>
    public LiveBenchmarkAssessment AssessLive(BenchmarkSample sample, NetworkStats network)
    {
        _liveWindow.Enqueue(sample);
        while (_liveWindow.Count > RequiredWindow)
            _liveWindow.Dequeue();

        // Sustained is false for the first four calls after construction or ResetLive, and every
        // branch except network requires it.
        var sustained = _liveWindow.Count >= RequiredWindow;
        // Snapshot of the window used by every average and maximum below; the stability figure is
        // computed from it even before the window is full.
        var samples = _liveWindow.ToArray();
        var result = new LiveBenchmarkAssessment
        {
            Sustained = sustained,
            AveragePingMs = network.AveragePingMs,
            JitterMs = network.JitterMs,
            PacketLossPercent = network.PacketLossPercent,
            FramePacingStabilityPercent = ComputeFramePacingStability(samples),
        };

        // Detect likely limiter across the sustained window.
        if (sustained &&
            (Max(samples, sample => sample.CpuTempC) >= 90 ||
             Max(samples, sample => sample.GpuTempC) >= 88 ||
             Max(samples, sample => sample.GpuHotspotTempC) >= 100))
        {
            // One sample in the window at 90 C CPU, 88 C GPU or 100 C hotspot is enough, because
            // this test uses the window maximum rather than the average.
            Set(result, "THERMAL", "Sustained temperature pressure is limiting boost. Do not chase FPS with more power.", true,
                "Stop/exit the match before checking fan curve, airflow, dust and cooler contact.",
                "Keep the same graphics settings for a cool-baseline retest.");
        }
        else if (sustained && Average(samples, sample => sample.GpuVramTotalMb > 0
            ? sample.GpuVramUsedMb / sample.GpuVramTotalMb * 100
            : 0) >= 95)
        {
            // The percentage is computed per sample and then averaged. A sample with unknown total
            // VRAM contributes 0, so one such sample in five lowers the average by a fifth.
            // Example: 7800 of 8000 MB in every sample averages 97.5% and lands here.
            Set(result, "VRAM", "VRAM is sustained above 95%; texture fallback and traversal hitches are likely.", true,
                "At the next menu, lower texture resolution/streaming one step.",
                "Do not raise resolution scale or upscaling quality until VRAM is below 90%.");
        }
        else if (network.SampleCount >= 3 && (network.PacketLossPercent >= 1 || network.JitterMs >= 10 || network.AveragePingMs >= 100))
        {
            // Needs only three network samples, not a full window, so this branch can fire during
            // the first calls while the other causes are still measuring. Any one of 1% loss, 10
            // ms jitter or 100 ms ping qualifies.
            Set(result, "NETWORK", "Network instability is present. Lowering graphics will not repair packet loss or route jitter.", true,
                "Pause downloads/cloud sync; prefer wired Ethernet and the closest supported server/region.",
                "Keep local visual settings unchanged so rendering and network problems stay separable.",
                "After the match, retest ping/jitter without background traffic.");
        }
        else if (sustained &&
            (Average(samples, sample => sample.CpuLoadPercent) >= 92 ||
             (Average(samples, sample => sample.ProcessCpuPercent) >= 70 && Average(samples, sample => sample.GpuLoadPercent) < 85)))
        {
            // Either the whole system averages 92% or more, or the game alone averages 70% while
            // the GPU averages under 85%. The second test separates a busy game thread from a busy
            // GPU.
            Set(result, "CPU", "Sustained CPU pressure is limiting frame production.", true,
                "At the next menu, reduce CPU-heavy particles, view distance, simulation and effects one step.",
                "Pause encoders, game launchers, browsers and shader/update work before retesting.",
                "Do not lower resolution first if GPU utilization is also low.");
        }
        else if (sustained && Average(samples, sample => sample.StorageActivityPercent) >= 85 &&
            (Average(samples, sample => sample.StorageReadMBps) > 0 || Average(samples, sample => sample.StorageWriteMBps) > 0))
        {
            // Activity alone is not enough; average read or write throughput must also be above
            // zero.
            Set(result, "STORAGE", "Sustained storage saturation is overlapping with gameplay; asset streaming hitches are likely.", true,
                "Pause background downloads, Windows updates or file transfers using the game drive.",
                "If on HDD or near-full SSD, verify drive health and consider moving the title to an NVMe SSD.");
        }
        else if (sustained && (Average(samples, sample => sample.GpuLoadPercent) >= 95 || Average(samples, sample => sample.ProcessGpuPercent) >= 95))
        {
            // ActionRequired is false here: a fully loaded GPU is reported but not treated as a
            // fault.
            Set(result, "GPU", "The GPU is fully busy. This is expected at maximum image quality, but leaves no frame-time headroom.", false,
                "If 1% lows or input response are the target, lower shadows, particles and reflections one step.",
                "Keep a fixed cap slightly below a stable refresh rate only when VRR/display testing supports it.",
                "If average FPS and 1% lows are already meeting the target, do not change settings merely because utilization is 100%.");
        }
        else if (sustained && IsFramePacingDegraded(samples))
        {
            // Reached only when no resource branch matched; IsFramePacingDegraded judges averages
            // over the whole window rather than single samples.
            Set(result, "STUTTER", "CPU and GPU have headroom, but frame pacing is uneven (1% lows or stutter spikes are elevated).", true,
                "Cap FPS slightly below your sustainable 1% low or monitor refresh rate to stabilize frame delivery.",
                "Close background overlays, RGB controllers, or browsers and verify shader cache / VRR behavior.");
        }
        else if (sustained)
        {
            // A full window that failed every earlier test ends here; like the GPU case, it
            // carries no required action.
            Set(result, "BALANCED",
                "CPU and GPU have headroom and no sustained thermal, VRAM or network fault is visible.",
                false,
                "Use matched-scene retests to tune latency or image quality one variable at a time.",
                "If the display rate is not reached, inspect frame cap, V-Sync, VRR and scheduler timing before lowering quality.");
        }
        else
        {
            // Returned while fewer than five samples exist and the network test has not matched;
            // no settings are attached.
            Set(result, "MEASURING", $"Collecting a {RequiredWindow}-sample window before making a dynamic recommendation.", false);
        }

        return result;
    }

    /// <summary>
    /// Returns 0 for an empty array instead of letting Enumerable.Average throw.
    /// </summary>
    private static double Average(BenchmarkSample[] samples, Func<BenchmarkSample, double> select)
        => samples.Length == 0 ? 0 : samples.Average(select);

    /// <summary>
    /// Returns 0 for an empty array instead of letting Enumerable.Max throw.
    /// </summary>
    private static double Max(BenchmarkSample[] samples, Func<BenchmarkSample, double> select)
        => samples.Length == 0 ? 0 : samples.Max(select);

    /// <summary>
    /// Writes the verdict into the result and appends the advice lines to RecommendedSettings. Each
    /// AssessLive result passes through exactly one Set call, so advice from different limiters
    /// never mixes.
    /// </summary>
    private static void Set(LiveBenchmarkAssessment result, string limiter, string message, bool actionRequired, params string[] settings)
    {
        result.Limiter = limiter;
        result.Message = message;
        result.ActionRequired = actionRequired;
        result.RecommendedSettings.AddRange(settings);
    }

    /// <summary>
    /// Runs the session pipeline in a set order: coverage and stutter counts, metrics, limiter
    /// shares, stability, diagnostic score, findings, then sources. ComputeDiagnosticScore reads
    /// the stability and limiter shares, and AddFindings reads the metrics, score and primary
    /// limiter, so reordering these calls changes the results.
    /// </summary>
    public BenchmarkSummary Analyze(GameSession session)
    {
        // Keeps only samples stamped at or after the session start, compared in UTC; SampleCount
        // reflects this filtered list, not the raw one.
        var samples = session.BenchmarkSamples
            .Where(sample => sample.Timestamp >= session.StartTime.ToUniversalTime())
            .ToList();
        var summary = new BenchmarkSummary { SampleCount = samples.Count };
        if (samples.Count > 0)
        {
            // Pairs each sample with the next to get gaps in seconds. Gaps of zero or less and of
            // 60 s or more are discarded, so they count toward neither the average nor the
            // coverage.
            var intervals = samples.Zip(samples.Skip(1), (left, right) => (right.Timestamp - left.Timestamp).TotalSeconds)
                .Where(value => value > 0 && value < 60).ToArray();
            summary.AverageSampleIntervalSeconds = intervals.Length == 0 ? 0 : intervals.Average();
            // Coverage counts the kept gaps plus one average interval for the last sample, divided
            // by the session length with a 1 s floor. Example: ten samples one second apart in a
            // 10 s session give (9 + 1) / 10 = 100%.
            summary.CoveragePercent = Math.Clamp(
                (intervals.Sum() + summary.AverageSampleIntervalSeconds) / Math.Max(1, session.Duration.TotalSeconds) * 100,
                0, 100);
        }

        // Frame times that are not finite, not positive, or above 2000 ms are left out of all
        // stutter statistics and of the frame count used by the findings.
        var finiteFrameTimes = session.FrameTimesMs.Where(value => double.IsFinite(value) && value > 0 && value <= 2000).ToArray();
        if (finiteFrameTimes.Length > 0)
        {
            var ordered = finiteFrameTimes.OrderBy(value => value).ToArray();
            // For an even count this takes the upper of the two middle values; with 4, 5, 6 and 20
            // ms it picks 6.
            var median = ordered[ordered.Length / 2];
            // A stutter event is any frame longer than 1.5 times the median; with a 10 ms median,
            // every frame above 15 ms counts.
            summary.StutterEventCount = finiteFrameTimes.Count(value => value > median * 1.5);
            summary.LongHitchCount = finiteFrameTimes.Count(value => value > 100);
            // The duration is floored at one second (1/60 minute) so the division cannot be by
            // zero; 30 events in a 2-minute session give 15 per minute.
            summary.StutterEventsPerMinute = summary.StutterEventCount / Math.Max(1.0 / 60.0, session.Duration.TotalMinutes);
        }

        AddMetrics(summary, samples);
        ClassifyLimiters(summary, samples);

        summary.FramePacingStabilityPercent = ComputeSessionStability(summary, session, samples);
        summary.DiagnosticScore = ComputeDiagnosticScore(summary, session, samples);

        AddFindings(summary, session, finiteFrameTimes);
        AddCoverageDetails(summary, samples);
        return summary;
    }

    /// <summary>
    /// Adds one statistics row per telemetry field. The names are the keys that AddFindings looks
    /// up, so renaming one silently disables the finding that reads it. Each name must also be
    /// unique, because AddFindings builds a dictionary from them.
    /// </summary>
    private static void AddMetrics(BenchmarkSummary summary, IReadOnlyList<BenchmarkSample> samples)
    {
        AddMetric(summary, samples, "FPS", "FPS", sample => sample.CurrentFps);
        AddMetric(summary, samples, "1% low FPS", "FPS", sample => sample.OnePercentLowFps);
        AddMetric(summary, samples, "0.1% low FPS", "FPS", sample => sample.PointOnePercentLowFps);
        AddMetric(summary, samples, "Frame time", "ms", sample => sample.AverageFrameTimeMs);
        AddMetric(summary, samples, "Frame-time p95", "ms", sample => sample.P95FrameTimeMs);
        AddMetric(summary, samples, "Frame-time p99", "ms", sample => sample.P99FrameTimeMs);
        AddMetric(summary, samples, "Frame-time std dev", "ms", sample => sample.FrameTimeStdDevMs);

        // Game CPU rows draw only on samples flagged with available process rates, so an unflagged
        // sample cannot enter them even with a positive value.
        var processSamples = samples.Where(sample => sample.ProcessRateMetricsAvailable).ToList();
        AddMetric(summary, processSamples, "Game CPU", "% of system", sample => sample.ProcessCpuPercent);
        AddMetric(summary, processSamples, "Game kernel CPU", "% of system", sample => sample.ProcessKernelCpuPercent);
        AddMetric(summary, samples, "Game private memory", "MB", sample => sample.ProcessPrivateMemoryMb);
        AddMetric(summary, samples, "Game working set", "MB", sample => sample.ProcessWorkingSetMb);
        AddMetric(summary, samples, "Game threads", "", sample => sample.ProcessThreadCount);
        AddMetric(summary, samples, "Game read", "MB/s", sample => sample.ProcessReadMBps);
        AddMetric(summary, samples, "Game write", "MB/s", sample => sample.ProcessWriteMBps);
        AddMetric(summary, samples, "Game I/O operations", "/s", sample => sample.ProcessIoOperationsPerSecond);

        // Per-process GPU rows likewise draw only on samples flagged with GPU process metrics.
        var gpuProcessSamples = samples.Where(sample => sample.GpuProcessMetricsAvailable).ToList();
        AddMetric(summary, gpuProcessSamples, "Game GPU engines (summed, capped 100)", "%", sample => sample.ProcessGpuPercent);
        AddMetric(summary, gpuProcessSamples, "Game dedicated VRAM", "MB", sample => sample.ProcessDedicatedGpuMemoryMb);
        AddMetric(summary, gpuProcessSamples, "Game shared GPU memory", "MB", sample => sample.ProcessSharedGpuMemoryMb);

        AddMetric(summary, samples, "CPU utilization", "%", sample => sample.CpuLoadPercent);
        AddMetric(summary, samples, "CPU temperature", "C", sample => sample.CpuTempC);
        AddMetric(summary, samples, "CPU clock", "MHz", sample => sample.CpuClockMhz);
        AddMetric(summary, samples, "CPU power", "W", sample => sample.CpuPowerWatts);
        AddMetric(summary, samples, "GPU utilization", "%", sample => sample.GpuLoadPercent);
        AddMetric(summary, samples, "GPU temperature", "C", sample => sample.GpuTempC);
        AddMetric(summary, samples, "GPU hotspot", "C", sample => sample.GpuHotspotTempC);
        AddMetric(summary, samples, "GPU core clock", "MHz", sample => sample.GpuCoreClockMhz);
        AddMetric(summary, samples, "GPU memory clock", "MHz", sample => sample.GpuMemoryClockMhz);
        AddMetric(summary, samples, "GPU power", "W", sample => sample.GpuPowerWatts);
        AddMetric(summary, samples, "VRAM used", "MB", sample => sample.GpuVramUsedMb);
        AddMetric(summary, samples, "System RAM used", "GB", sample => sample.RamUsedGb);
        AddMetric(summary, samples, "Storage activity", "%", sample => sample.StorageActivityPercent);
        AddMetric(summary, samples, "Storage read", "MB/s", sample => sample.StorageReadMBps);
        AddMetric(summary, samples, "Storage write", "MB/s", sample => sample.StorageWriteMBps);
        AddMetric(summary, samples, "Network upload", "KB/s", sample => sample.NetworkUploadKBps);
        AddMetric(summary, samples, "Network download", "KB/s", sample => sample.NetworkDownloadKBps);
        AddMetric(summary, samples, "Network ping", "ms", sample => sample.NetworkPingMs);
        AddMetric(summary, samples, "Network jitter", "ms", sample => sample.NetworkJitterMs);
        AddMetric(summary, samples, "Network packet loss", "%", sample => sample.NetworkPacketLossPercent);
    }

    /// <summary>
    /// Builds one row from the positive, finite values of a field. Zeros are treated as missing
    /// readings, so a field that was never reported produces no row at all.
    /// </summary>
    private static void AddMetric(BenchmarkSummary summary, IReadOnlyList<BenchmarkSample> samples,
        string name, string unit, Func<BenchmarkSample, double> select)
    {
        var values = samples.Select(select).Where(value => double.IsFinite(value) && value > 0).OrderBy(value => value).ToArray();
        if (values.Length == 0) return;
        // P95 is the nearest-rank element at ceil(n × 0.95) − 1 in the sorted values. Twenty
        // values give index 18; a single value gives index 0, so minimum, P95 and maximum
        // coincide.
        summary.ComponentMetrics.Add(new BenchmarkMetricSummary
        {
            Name = name,
            Unit = unit,
            Minimum = values[0],
            Average = values.Average(),
            P95 = values[(int)Math.Ceiling(values.Length * 0.95) - 1],
            Maximum = values[^1],
            Samples = values.Length
        });
    }

    /// <summary>
    /// Labels every sample with one limiter and records each label's share of the samples, then
    /// names the most frequent label as the primary limiter.
    /// </summary>
    private static void ClassifyLimiters(BenchmarkSummary summary, IReadOnlyList<BenchmarkSample> samples)
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var sample in samples)
        {
            var label = Classify(sample);
            counts[label] = counts.GetValueOrDefault(label) + 1;
        }

        // Empty only when there are no samples; the limiter shares and primary limiter are then
        // left untouched.
        if (counts.Count == 0)
        {
            return;
        }

        foreach (var item in counts.OrderByDescending(item => item.Value))
        {
            // Shares are percentages of all filtered samples and sum to 100 across the labels.
            summary.LimiterTimePercent[item.Key] = item.Value * 100.0 / samples.Count;
        }

        var primary = counts.MaxBy(item => item.Value);
        summary.PrimaryLimiter = primary.Key;
        // When several labels tie for the top count, the primary limiter becomes their names,
        // sorted and joined with " / ", for example "CPU / GPU".
        if (counts.Count(item => item.Value == primary.Value) > 1)
        {
            summary.PrimaryLimiter = string.Join(" / ",
                counts.Where(item => item.Value == primary.Value).Select(item => item.Key).Order());
        }
        // Confidence is the top label's share, capped at 50% below 30 samples. Example: 16 GPU
        // samples out of 20 give 80%, which is reported as 50.
        summary.PrimaryLimiterConfidencePercent = summary.SampleCount >= 30
            ? primary.Value * 100.0 / samples.Count
            : Math.Min(50, primary.Value * 100.0 / samples.Count);
    }

    /// <summary>
    /// Returns the first matching label in a set priority, so a sample that is both GPU-bound and
    /// CPU-bound is labelled GPU because the GPU test runs first. Thresholds differ from
    /// AssessLive: VRAM needs 97% in a single sample, and GPU needs 90% rather than a 95% average.
    /// ComputeDiagnosticScore and AddFindings read these strings back as keys.
    /// </summary>
    private static string Classify(BenchmarkSample sample)
    {
        if (sample.CpuTempC >= 90 || sample.GpuTempC >= 88 || sample.GpuHotspotTempC >= 100)
        {
            return "Thermal limit";
        }

        if (sample.GpuVramTotalMb > 0 && sample.GpuVramUsedMb / sample.GpuVramTotalMb >= 0.97)
        {
            return "VRAM pressure";
        }

        if (sample.StorageActivityPercent >= 85 &&
            (sample.StorageReadMBps > 0 || sample.StorageWriteMBps > 0))
        {
            return "Storage";
        }

        if (sample.GpuLoadPercent >= 90 || sample.ProcessGpuPercent >= 90)
        {
            return "GPU";
        }

        // Reached only when the GPU test failed, so GPU load is already under 90 at this point.
        if (sample.CpuLoadPercent >= 90 ||
            (sample.ProcessCpuPercent >= 70 && sample.GpuLoadPercent < 85))
        {
            return "CPU";
        }

        if (sample.RamLoadPercent >= 95)
        {
            return "System memory";
        }

        // Frame pacing is judged only after every resource test has failed.
        if (IsSampleStuttering(sample))
        {
            return "Frame pacing";
        }

        return "Balanced/headroom";
    }

    /// <summary>
    /// Judges the live window as a whole. Any one of three averaged tests marks pacing as uneven,
    /// checked in this order: average stutter share, 1%-low ratio, and p99-to-average frame time.
    /// </summary>
    private static bool IsFramePacingDegraded(IReadOnlyList<BenchmarkSample> samples)
    {
        if (samples.Count == 0) return false;

        if (samples.Average(s => s.StutterFramePercent) >= 3.0)
            return true;

        // Only samples at 30 FPS or more with a known 1% low enter the ratio. Example: 60 FPS with
        // a 30 FPS low gives 0.5, which is below the 0.55 limit.
        var lowFpsSamples = samples.Where(s => s.CurrentFps >= 30 && s.OnePercentLowFps > 0).ToList();
        if (lowFpsSamples.Count > 0)
        {
            var avgRatio = lowFpsSamples.Average(s => s.OnePercentLowFps / s.CurrentFps);
            if (avgRatio < 0.55)
                return true;
        }

        // A p99 frame time at least 2.5 times the average, such as 40 ms against 16 ms, marks
        // uneven delivery.
        var pacingSamples = samples.Where(s => s.AverageFrameTimeMs > 0 && s.P99FrameTimeMs > 0).ToList();
        if (pacingSamples.Count > 0)
        {
            return pacingSamples.Average(s => s.P99FrameTimeMs / s.AverageFrameTimeMs) >= 2.5;
        }

        return false;
    }

    /// <summary>
    /// Applies the same three tests and limits as IsFramePacingDegraded, but to one sample alone
    /// instead of to averages.
    /// </summary>
    private static bool IsSampleStuttering(BenchmarkSample sample)
    {
        if (sample.StutterFramePercent >= 3.0)
            return true;

        if (sample.CurrentFps >= 30 && sample.OnePercentLowFps > 0 && sample.OnePercentLowFps < sample.CurrentFps * 0.55)
            return true;

        if (sample.AverageFrameTimeMs > 0 && sample.P99FrameTimeMs >= sample.AverageFrameTimeMs * 2.5)
            return true;

        return false;
    }

    /// <summary>
    /// Scores samples from 0 to 100. It starts from the average ratio of 1% low to current FPS, as
    /// a percentage, and subtracts half of a stutter penalty worth five points per stutter percent,
    /// capped at 45. Example: a 0.6 ratio with 4% stutter gives 60 − 20 × 0.5 = 50.
    /// </summary>
    private static double ComputeFramePacingStability(IReadOnlyList<BenchmarkSample> samples)
    {
        var active = samples.Where(s => s.CurrentFps > 0).ToList();
        // With no frames being produced there is nothing to judge, so the samples are reported as
        // fully stable.
        if (active.Count == 0) return 100;

        var avgStutter = active.Average(s => s.StutterFramePercent);
        // Without any 1% low data the ratio part defaults to 100, leaving only the stutter
        // penalty.
        var lowFpsSamples = active.Where(s => s.OnePercentLowFps > 0).ToList();
        var lowFpsRatio = lowFpsSamples.Count > 0
            ? Math.Clamp(lowFpsSamples.Average(s => s.OnePercentLowFps / s.CurrentFps) * 100.0, 0, 100)
            : 100;

        var stutterPenalty = Math.Min(45, avgStutter * 5.0);
        var stability = lowFpsRatio - stutterPenalty * 0.5;
        return Math.Clamp(Math.Round(stability, 1), 0, 100);
    }

    /// <summary>
    /// Prefers the session's final FPS statistics and falls back to the per-sample formula only
    /// when the final average or 1% low is missing. The final-stats formula charges four points per
    /// stutter percent, capped at 40, and subtracts 40% of that. Example: a 70% ratio with 5%
    /// stutter gives 70 − 20 × 0.4 = 62.
    /// </summary>
    private static double ComputeSessionStability(BenchmarkSummary summary, GameSession session, IReadOnlyList<BenchmarkSample> samples)
    {
        if (session.FinalFpsStats.AverageFps > 0 && session.FinalFpsStats.OnePercentLowFps > 0)
        {
            var lowFpsRatio = session.FinalFpsStats.OnePercentLowFps / session.FinalFpsStats.AverageFps * 100.0;
            var stutterFramePercent = session.FinalFpsStats.StutterFramePercent;
            var stutterPenalty = Math.Min(40, stutterFramePercent * 4.0);
            return Math.Clamp(Math.Round(lowFpsRatio - stutterPenalty * 0.4, 1), 0, 100);
        }

        return ComputeFramePacingStability(samples);
    }

    /// <summary>
    /// Starts at 100 and subtracts capped penalties for thermal, VRAM, storage and system-memory
    /// time shares, poor pacing, long hitches and packet loss, then rounds and clamps to 0–100.
    /// Example: 40% thermal time costs 20, a stability of 60 costs 10 and four hitches cost 6,
    /// leaving 64.
    /// </summary>
    private static int ComputeDiagnosticScore(BenchmarkSummary summary, GameSession session, IReadOnlyList<BenchmarkSample> samples)
    {
        // A session without samples scores 0 rather than 100.
        if (samples.Count == 0) return 0;

        double score = 100;

        // Each lookup uses the exact label strings returned by Classify; a label that never
        // occurred costs nothing.
        if (summary.LimiterTimePercent.TryGetValue("Thermal limit", out var thermalPercent))
            score -= Math.Min(35, thermalPercent * 0.5);

        if (summary.LimiterTimePercent.TryGetValue("VRAM pressure", out var vramPercent))
            score -= Math.Min(25, vramPercent * 0.4);

        if (summary.LimiterTimePercent.TryGetValue("Storage", out var storagePercent))
            score -= Math.Min(20, storagePercent * 0.35);

        if (summary.LimiterTimePercent.TryGetValue("System memory", out var memoryPercent))
            score -= Math.Min(25, memoryPercent * 0.4);

        // A stability of exactly 0 is not penalized here, because the test requires a positive
        // value.
        if (summary.FramePacingStabilityPercent > 0 && summary.FramePacingStabilityPercent < 80)
            score -= Math.Min(25, (80 - summary.FramePacingStabilityPercent) * 0.5);

        if (summary.LongHitchCount > 0)
            score -= Math.Min(15, summary.LongHitchCount * 1.5);

        // samples is non-empty after the early return, so Max cannot fail. The peak packet loss of
        // any single sample drives this penalty.
        var maxPacketLoss = samples.Max(s => s.NetworkPacketLossPercent);
        if (maxPacketLoss >= 1.0)
            score -= Math.Min(15, maxPacketLoss * 3.0);

        return (int)Math.Clamp(Math.Round(score), 0, 100);
    }

    /// <summary>
    /// Appends readable findings, each guarded by its own metric lookup. A row that AddMetric
    /// skipped for lack of positive values suppresses every finding that depends on it.
    /// </summary>
    private static void AddFindings(BenchmarkSummary summary, GameSession session, IReadOnlyList<double> frameTimes)
    {
        var metrics = summary.ComponentMetrics.ToDictionary(metric => metric.Name, StringComparer.Ordinal);
        if (metrics.TryGetValue("CPU temperature", out var cpuTemp) && cpuTemp.Maximum >= 90)
            summary.Findings.Add($"CPU reached {cpuTemp.Maximum:0} C. Thermal headroom is limiting boost consistency.");
        if (metrics.TryGetValue("GPU hotspot", out var gpuHotspot) && gpuHotspot.Maximum >= 100)
            summary.Findings.Add($"GPU hotspot reached {gpuHotspot.Maximum:0} C. Investigate cooler contact, fan curve, case airflow and power limit.");
        // AddMetric keeps only positive values, so P95 is positive whenever the row exists; this
        // finding therefore appears whenever both memory rows were recorded.
        if (metrics.TryGetValue("Game private memory", out var gameMemory) && metrics.TryGetValue("System RAM used", out var systemMemory)
            && systemMemory.P95 > 0)
            summary.Findings.Add($"The game consumed up to {gameMemory.Maximum:0} MB private memory while system RAM reached {systemMemory.Maximum:0.0} GB.");
        // Combines the session-wide final stutter percentage with a game I/O P95 of at least 100
        // operations per second.
        if (metrics.TryGetValue("Game I/O operations", out var gameIo) && gameIo.P95 >= 100
            && session.FinalFpsStats.StutterFramePercent > 2)
            summary.Findings.Add($"Game I/O and frame-time spikes overlapped; peak I/O activity reached {gameIo.Maximum:0} operations/sec. Asset streaming may be contributing to stutter.");
        if (metrics.TryGetValue("VRAM used", out var gameVram))
        {
            // Total VRAM comes from the last sample of the unfiltered session list; a missing or
            // zero total skips this finding.
            var lastSample = session.BenchmarkSamples.LastOrDefault();
            if (lastSample is { GpuVramTotalMb: > 0 } && gameVram.Maximum / lastSample.GpuVramTotalMb >= 0.95)
                summary.Findings.Add($"VRAM use reached {gameVram.Maximum:0}/{lastSample.GpuVramTotalMb:0} MB. Texture and shared-memory fallback can produce traversal hitches.");
        }
        // Needs more than 30 valid frame times, so the stutter counts computed in Analyze rest on
        // enough frames.
        if (frameTimes.Count > 30)
            summary.Findings.Add($"{summary.StutterEventCount:N0} frames exceeded 1.5x median frame time and {summary.LongHitchCount:N0} exceeded 100 ms. " +
                $"Observed stutter rate: {summary.StutterEventsPerMinute:0.00} events/minute.");
        // Fires only when per-process GPU data was flagged as available yet peaked under 10%
        // across a run of more than 100 frames.
        if (metrics.TryGetValue("Game GPU engines (summed, capped 100)", out var gameGpu) &&
            session.BenchmarkSamples.Any(sample => sample.GpuProcessMetricsAvailable) && gameGpu.Maximum < 10 && session.FinalFpsStats.FrameCount > 100)
            summary.Findings.Add("Windows could not attribute meaningful GPU-engine utilization to this process. GPU limiter conclusions rely on whole-GPU sensors instead.");
        if (metrics.TryGetValue("Game kernel CPU", out var kernelCpu) && kernelCpu.Average >= 15)
            summary.Findings.Add($"High kernel-mode CPU time in game process ({kernelCpu.Average:0.0}% avg, {kernelCpu.Maximum:0.0}% peak). " +
                $"Driver, audio, network, or anti-cheat overhead may be adding frame latency.");

        // Background CPU is whole-system load minus the game's share, floored at zero and averaged
        // over at least five samples with process rates. Example: 60% system and 20% game give 40%
        // background, above the 25% limit.
        var processSamples = session.BenchmarkSamples.Where(s => s.Timestamp >= session.StartTime.ToUniversalTime()
            && s.ProcessRateMetricsAvailable && s.CpuLoadPercent > 0).ToList();
        if (processSamples.Count >= 5)
        {
            var avgBackgroundCpu = processSamples.Average(s =>
                Math.Max(0, s.CpuLoadPercent - s.ProcessCpuPercent));
            if (avgBackgroundCpu >= 25)
                summary.Findings.Add($"Background CPU contention detected: non-game processes consumed an average of " +
                    $"{avgBackgroundCpu:0}% system CPU during gameplay.");
        }

        // Requires a peak clock above 500 MHz, a GPU temperature of 80 C or more, and a minimum
        // below 80% of the peak. Example: a 2500 MHz peak with a 1900 MHz minimum qualifies,
        // because 1900 is under 2000.
        if (metrics.TryGetValue("GPU core clock", out var gpuClk) && metrics.TryGetValue("GPU temperature", out var gpuTempLive)
            && gpuClk.Maximum > 500 && gpuTempLive.Maximum >= 80 && gpuClk.Minimum < gpuClk.Maximum * .80)
            summary.Findings.Add($"GPU core clock dropped from {gpuClk.Maximum:0} MHz to {gpuClk.Minimum:0} MHz while reaching {gpuTempLive.Maximum:0} C. " +
                $"Check thermal headroom and power limits.");

        // Either a packet-loss peak of 1% or a jitter P95 of 10 ms is enough; the second lookup
        // runs only when the first condition fails.
        if ((metrics.TryGetValue("Network packet loss", out var packetLoss) && packetLoss.Maximum >= 1) ||
            (metrics.TryGetValue("Network jitter", out var jitter) && jitter.P95 >= 10))
            summary.Findings.Add("Network instability (packet loss or route jitter) was captured during the session; online rubber-banding can resemble local stutter.");

        // A stability of 0 produces no score line.
        if (summary.FramePacingStabilityPercent > 0)
        {
            summary.Findings.Add($"Frame-pacing stability score: {summary.FramePacingStabilityPercent:0.0}% (diagnostic health {summary.DiagnosticScore}/100).");
        }

        // Compared as an exact string, so a tie that joined this label with another one does not
        // produce this finding.
        if (summary.PrimaryLimiter == "Balanced/headroom")
            summary.Findings.Add("No component was consistently saturated. A frame cap, V-Sync, display timing, or a short scheduler/display stall is the most likely limiting factor.");
    }

    /// <summary>
    /// Lists the three fixed telemetry sources in every report and records which optional readings
    /// never appeared. A reading counts as present when any filtered sample has a positive value
    /// for it.
    /// </summary>
    private static void AddCoverageDetails(BenchmarkSummary summary, IReadOnlyList<BenchmarkSample> samples)
    {
        summary.TelemetrySources.Add("Microsoft-Windows-DXGI / D3D9 ETW presents");
        summary.TelemetrySources.Add("Windows process APIs and I/O counters");
        summary.TelemetrySources.Add("LibreHardwareMonitor component sensors");

        if (samples.Any(sample => sample.ProcessGpuPercent > 0 || sample.ProcessDedicatedGpuMemoryMb > 0 || sample.ProcessSharedGpuMemoryMb > 0))
            summary.TelemetrySources.Add("Windows GPU Engine / GPU Process Memory counters");
        else
            summary.UnavailableMetrics.Add("Per-game GPU engine utilization and process VRAM");

        if (!samples.Any(sample => sample.CpuTempC > 0))
            summary.UnavailableMetrics.Add("CPU temperature");
        if (!samples.Any(sample => sample.CpuPowerWatts > 0))
            summary.UnavailableMetrics.Add("CPU package power");
        if (!samples.Any(sample => sample.GpuPowerWatts > 0))
            summary.UnavailableMetrics.Add("GPU power");
    }
}
