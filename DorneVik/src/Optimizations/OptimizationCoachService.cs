/*
 * Runs a one-tweak trial per game, with the pending trial and the latest session as the shared
 * state. BuildPlan reads a finished session's bottleneck labels and frame statistics and picks at
 * most one tweak from a fixed allow-list. StartExperiment creates a restore point, applies that
 * tweak and saves a snapshot of the baseline metrics to a JSON file. The next session of the same
 * process goes through RecordCompletedSession to Evaluate, which either keeps the tweak or reverts
 * it, and then the file is deleted. The constructor reloads both pieces of state, so a pending
 * trial survives a restart, and only one trial can be pending at a time.
 */
using System.Text.Json;
using DorneVik.Models;
using DorneVik.Reports;
using DorneVik.Services;

namespace DorneVik.Optimizations;

/// <summary>
/// Converts completed benchmark measurements into restore-safe optimization
/// experiments. A change is only kept after a comparable second session proves
/// measurable improvement; otherwise the exact prior state is restored.
/// </summary>
public sealed class OptimizationCoachService
{
    private readonly OptimizationEngine _engine;
    private readonly BackupService _backup;
    private readonly ReportService _reports;
    private readonly string _experimentPath;
    /// <summary>
    /// The single pending trial, or null. It is mirrored by the file at _experimentPath, which is
    /// written when a trial starts and deleted when the trial is settled or cancelled.
    /// </summary>
    private ExperimentState? _experiment;
    /// <summary>
    /// The most recent session: either one recorded live, or the last of up to 5000 stored sessions
    /// returned by the report service.
    /// </summary>
    private GameSession? _latestSession;
    /// <summary>
    /// Allow-list of the tweak ids that BuildPlan may apply on its own. After Risk, the array order
    /// is the tie-breaker, so reordering it changes which tweak is tried first.
    /// </summary>
    private static readonly string[] SafeAutomaticIds =
    [
        "game-mode-on",
        "windowed-optimizations-on",
        "usb-selective-suspend-off",
        "ultimate-performance-plan",
    ];

    public OptimizationCoachService(
        OptimizationEngine engine,
        BackupService backup,
        ReportService reports,
        string dataDirectory)
    {
        _engine = engine; _backup = backup; _reports = reports;
        // The file name is fixed, so one data directory can hold only one pending experiment.
        _experimentPath = Path.Combine(dataDirectory, "optimization-experiment.json");
        // When the stored experiment file is unreadable or has an unknown schema, LoadExperiment
        // sets ExperimentRecoveryMessage and leaves no trial pending instead of failing
        // construction.
        LoadExperiment(); ReloadLatestSession();
    }

    public GameSession? LatestSession => _latestSession;
    /// <summary>
    /// Set only by LoadExperiment when the stored experiment could not be used; null otherwise.
    /// </summary>
    public string? ExperimentRecoveryMessage { get; private set; }

    /// <summary>Creates a restore point even when the user asks to make a
    /// lower-level manual change in Diagnostics.</summary>
    public bool CreateBackupForManualChanges(out string message)
    {
        // Creates a restore point only and leaves experiment state untouched, so a manual change
        // never starts or settles a trial.
        var result = _backup.CreateRestorePoint();
        message = result.message;
        return result.created;
    }

    /// <summary>Evaluates the next session of an active experiment and always
    /// keeps or rolls back its changes immediately.</summary>
    public void RecordCompletedSession(GameSession session)
    {
        // The match is by process name only. A session of any other process just becomes the
        // latest session, and the trial keeps waiting.
        if (_experiment is not null &&
            _experiment.ProcessName.Equals(session.ProcessName, StringComparison.OrdinalIgnoreCase))
        {
            // When the tweak is not kept, Evaluate reverts it itself, so the system already
            // matches the comparison's outcome before the reports are saved.
            session.Comparison = Evaluate(_experiment, session);
            _reports.SaveReports(session);
            // The trial is cleared in memory and on disk after every matching session, even one
            // too short to be comparable; such a session counts as a failed retest and its tweak
            // is rolled back.
            _experiment = null;
            TryDeleteExperiment();
        }
        _latestSession = session;
    }

    /// <summary>Removes stale baseline comparisons after a user deletes a game
    /// from the learning library. A pending retest is tied to the just-captured
    /// default session, so deleting that capture cancels the retest and removes
    /// the persisted experiment state instead of preserving a dangling file.</summary>
    public void ForgetGame(string gameName, string processName)
    {
        // Either a matching game name or a matching process name is enough. The replacement is the
        // last session the report service returns, or null when none remain.
        if (_latestSession is not null &&
            (_latestSession.GameName.Equals(gameName, StringComparison.OrdinalIgnoreCase) ||
             _latestSession.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase)))
        {
            _latestSession = _reports.LoadRecentSessions(5000).LastOrDefault();
        }

        // Drops the pending trial for the forgotten game in memory and on disk. RollBack is not
        // called here.
        if (_experiment is not null &&
            (_experiment.GameName.Equals(gameName, StringComparison.OrdinalIgnoreCase) ||
             _experiment.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase)))
        {
            _experiment = null;
            TryDeleteExperiment();
        }
    }

    /// <summary>
    /// Resynchronises the latest session from stored reports, taking the last of up to 5000.
    /// </summary>
    public void ReloadLatestSession() =>
        _latestSession = _reports.LoadRecentSessions(5000).LastOrDefault();

    public OptimizationPlan BuildPlan(GameSession session)
    {
        // The ordinal set merges tweak ids when several labels suggest the same tweak. Reasons are
        // not merged, so one reason line is added per matching label.
        var reasons = new List<string>(); var candidates = new HashSet<string>(StringComparer.Ordinal);
        foreach (var b in session.BottlenecksDetected)
        {
            // Labels are matched as text, ignoring case: a "CPU-bound" prefix, or "frame pacing"
            // or "hitch" anywhere in the label.
            if (b.StartsWith("CPU-bound", StringComparison.OrdinalIgnoreCase) ||
                b.Contains("frame pacing", StringComparison.OrdinalIgnoreCase) ||
                b.Contains("hitch", StringComparison.OrdinalIgnoreCase))
            { candidates.Add("ultimate-performance-plan"); candidates.Add("game-mode-on"); reasons.Add("Game scheduling or CPU headroom may be limiting frame-time stability."); }
        }
        // The test needs more than 100 frames. Example: an average of 120 FPS gives a limit of 90,
        // so 1% lows of 80 add both tweaks, while lows of 95 add nothing here.
        if (session.FinalFpsStats.FrameCount > 100 &&
            session.FinalFpsStats.OnePercentLowFps < session.FinalFpsStats.AverageFps * .75)
        {
            candidates.Add("game-mode-on"); candidates.Add("windowed-optimizations-on");
            reasons.Add("The gap between average FPS and 1% lows indicates frame pacing instability.");
        }
        // Either condition alone is enough. A single 120 ms frame, or 1% lows of 25 FPS, adds the
        // power plan even when the average FPS is high.
        if (session.FinalFpsStats.MaxFrameTimeMs > 100 ||
            session.FinalFpsStats.OnePercentLowFps < 30)
        { candidates.Add("ultimate-performance-plan"); reasons.Add("Long frames or low 1% FPS justify testing a higher-performance power profile."); }
        // Network problems only add advice and no candidate tweak, so they never start an
        // experiment by themselves.
        if (session.FinalNetworkStats.JitterMs > 10 || session.FinalNetworkStats.PacketLossPercent > 1)
            reasons.Add("Network jitter or loss was detected. Use Ethernet, closer servers, or router SQM; registry TCP tweaks are not applied.");
        // Keeps Reasons non-empty when no rule matched.
        if (reasons.Count == 0) reasons.Add("No reliable software change is indicated. Keep the current configuration or follow the hardware-specific recommendations.");

        // Chooses exactly one tweak, which must be on the allow-list, suggested above and
        // currently NotApplied. Lowest Risk wins, then the earliest position in SafeAutomaticIds.
        // Example: with equal Risk, game-mode-on (index 0) beats ultimate-performance-plan (index
        // 3).
        var next = _engine.Tweaks
            .Where(t => SafeAutomaticIds.Contains(t.Id) && candidates.Contains(t.Id) && _engine.GetState(t) == TweakState.NotApplied)
            .OrderBy(t => t.Risk).ThenBy(t => Array.IndexOf(SafeAutomaticIds, t.Id)).FirstOrDefault();
        // A single tweak per plan means the retest's difference can be attributed to that one
        // change.
        var tweaks = next is null ? new List<Tweak>() : new List<Tweak> { next };
        if (tweaks.Count == 0) reasons.Add("All eligible automatic fixes are already active or this run did not expose a measurable target.");
        else reasons.Add($"Next benchmark candidate: {next!.Name}. It will be tested alone against the completed baseline.");
        return new OptimizationPlan { Game = session.GameName, Reasons = reasons, Tweaks = tweaks };
    }

    public (bool Started, string Message, List<string> Failed) StartExperiment(GameSession baseline)
    {
        // Refused because one state object and one file hold the only baseline snapshot and tweak
        // ids.
        if (_experiment is not null)
            return (false, "A previous retest is still waiting. Play the same game once more before starting another optimization.", []);
        // These are the same thresholds Evaluate requires of the retest (100 frames and one
        // minute), so a baseline the retest could never be compared with is refused up front.
        if (baseline.FinalFpsStats.FrameCount < 100 || baseline.Duration < TimeSpan.FromMinutes(1))
            return (false, "The baseline is too short. Play for at least one minute with 100+ frames captured before optimizing.", []);

        // BuildPlan checks GetState again, so a tweak applied since an earlier plan was shown is
        // not picked.
        var plan = BuildPlan(baseline);
        if (!plan.HasAutomaticFixes)
            return (false, "No proven automatic fix is available for this baseline. Follow the recommendations instead.", []);

        // The restore point is created before any change; if it fails, nothing is applied and no
        // trial starts.
        var backup = _backup.CreateRestorePoint();
        if (!backup.created) return (false, backup.message, []);

        var applied = new List<string>(); var skipped = new List<string>();
        foreach (var tweak in plan.Tweaks)
        {
            // Apply returns null on success and an error text otherwise. Failures are passed back
            // as warnings rather than thrown.
            var result = _engine.Apply(tweak);
            if (result is null) applied.Add(tweak.Id);
            else skipped.Add($"{tweak.Name}: {result}");
        }
        // With nothing applied there is nothing to verify, so no trial is recorded even though the
        // restore point now exists.
        if (applied.Count == 0)
            return (false, "The restore point was created, but every proposed change failed. No optimization was started. " + backup.message, skipped);

        // The snapshot copies every baseline figure that Evaluate and ConditionsMatch read, so the
        // retest can be judged after a restart without the baseline session. Hardware averages
        // skip non-finite samples and are 0 when there are no samples.
        _experiment = new ExperimentState
        {
            SchemaVersion = 1, StartedAtUtc = DateTime.UtcNow,
            ProcessName = baseline.ProcessName, GameName = baseline.GameName,
            BaselineAverageFps = baseline.FinalFpsStats.AverageFps,
            BaselineOnePercentLowFps = baseline.FinalFpsStats.OnePercentLowFps,
            BaselineWorstFrameTimeMs = baseline.FinalFpsStats.MaxFrameTimeMs,
            BaselineAverageFrameTimeMs = baseline.FinalFpsStats.AverageFrameTimeMs,
            BaselineP95FrameTimeMs = baseline.FinalFpsStats.P95FrameTimeMs,
            BaselineStutterPercent = baseline.FinalFpsStats.StutterFramePercent,
            BaselinePingMs = baseline.FinalNetworkStats.AveragePingMs,
            BaselineJitterMs = baseline.FinalNetworkStats.JitterMs,
            BaselinePacketLossPercent = baseline.FinalNetworkStats.PacketLossPercent,
            BaselineCpuTemperatureC = Average(baseline.HardwareSamples.Select(s => s.CpuTempC)),
            BaselineGpuTemperatureC = Average(baseline.HardwareSamples.Select(s => s.GpuTempC)),
            BaselineCpuLoadPercent = Average(baseline.HardwareSamples.Select(s => s.CpuLoadPercent)),
            BaselineGpuLoadPercent = Average(baseline.HardwareSamples.Select(s => s.GpuLoadPercent)),
            BaselineInputActivity = baseline.ControllerInputTimeline.Count,
            BaselineDurationSeconds = baseline.Duration.TotalSeconds,
            BaselineDisplayWidth = baseline.GamingStack.DisplayWidth,
            BaselineDisplayHeight = baseline.GamingStack.DisplayHeight,
            BaselineRefreshHz = baseline.GamingStack.DisplayRefreshHz,
            AppliedTweakIds = applied,
            RestorePointMessage = backup.message
        };
        // Saved before returning, so that after a restart the next matching session still gets a
        // verdict.
        SaveExperiment();
        return (true, backup.message + Environment.NewLine + Environment.NewLine +
            $"Applied {applied.Count} targeted change(s). Exit and relaunch {baseline.GameName}, then play under comparable settings for at least one minute. " +
            "The next session is the verification run; changes with no proven gain are rolled back.", skipped);
    }

    private SessionComparison Evaluate(ExperimentState experiment, GameSession retest)
    {
        // Each change is relative to the baseline, in percent, and positive means the retest value
        // is higher. For FPS higher is better; for frame times, stutter, ping and jitter higher is
        // worse.
        double averageChange = PercentChange(retest.FinalFpsStats.AverageFps, experiment.BaselineAverageFps);
        double lowChange = PercentChange(retest.FinalFpsStats.OnePercentLowFps, experiment.BaselineOnePercentLowFps);
        double worstChange = PercentChange(retest.FinalFpsStats.MaxFrameTimeMs, experiment.BaselineWorstFrameTimeMs);
        double frameTimeChange = PercentChange(retest.FinalFpsStats.AverageFrameTimeMs, experiment.BaselineAverageFrameTimeMs);
        double p95FrameTimeChange = PercentChange(retest.FinalFpsStats.P95FrameTimeMs, experiment.BaselineP95FrameTimeMs);
        double stutterChange = PercentChange(retest.FinalFpsStats.StutterFramePercent, experiment.BaselineStutterPercent);
        double pingChange = PercentChange(retest.FinalNetworkStats.AveragePingMs, experiment.BaselinePingMs);
        double jitterChange = PercentChange(retest.FinalNetworkStats.JitterMs, experiment.BaselineJitterMs);
        // Packet loss and temperatures are absolute differences, in percentage points and degrees,
        // not relative changes.
        double lossChange = retest.FinalNetworkStats.PacketLossPercent - experiment.BaselinePacketLossPercent;
        double cpuTemperatureChange = Average(retest.HardwareSamples.Select(s => s.CpuTempC)) - experiment.BaselineCpuTemperatureC;
        double gpuTemperatureChange = Average(retest.HardwareSamples.Select(s => s.GpuTempC)) - experiment.BaselineGpuTemperatureC;
        double cpuLoadChange = PercentChange(Average(retest.HardwareSamples.Select(s => s.CpuLoadPercent)), experiment.BaselineCpuLoadPercent);
        double gpuLoadChange = PercentChange(Average(retest.HardwareSamples.Select(s => s.GpuLoadPercent)), experiment.BaselineGpuLoadPercent);
        double inputChange = PercentChange(retest.ControllerInputTimeline.Count, experiment.BaselineInputActivity);
        // Comparable requires the retest to meet the baseline thresholds, non-zero baseline FPS
        // and 1% lows (PercentChange returns 0 against a zero baseline), and matching conditions.
        // Keeping then needs all four: 1% lows up at least 3%, average FPS down at most 2%, and
        // p95 frame time and stutter up at most 10%. Example: lows 60→62 (+3.3%) with an average
        // of 100→99 (−1%) keep the tweak; lows 60→61 (+1.7%) do not.
        var comparable = retest.FinalFpsStats.FrameCount >= 100 && retest.Duration >= TimeSpan.FromMinutes(1) &&
            experiment.BaselineAverageFps > 0 && experiment.BaselineOnePercentLowFps > 0 && ConditionsMatch(experiment, retest);
        // Any qualified retest is decisive. Keeping an unproven change can
        // worsen responsiveness and must not be treated as a neutral outcome.
        bool improved = comparable && lowChange >= 3 && averageChange >= -2 && p95FrameTimeChange <= 10 && stutterChange <= 10;
        // Proven marks a clear regression, including a worst frame at least 15% longer. It only
        // feeds HasMeaningfulChange, which is true for a comparable retest that either passed or
        // clearly regressed, and false for a result within noise.
        bool proven = !comparable || (averageChange <= -3 || lowChange <= -3 || p95FrameTimeChange >= 10 || stutterChange >= 10 ||
            (experiment.BaselineWorstFrameTimeMs > 0 && worstChange >= 15));
        var comparison = new SessionComparison
        {
            AverageFpsChangePercent = averageChange, OnePercentLowChangePercent = lowChange,
            WorstFrameTimeChangePercent = worstChange, AverageFrameTimeChangePercent = frameTimeChange,
            P95FrameTimeChangePercent = p95FrameTimeChange, StutterRateChangePercent = stutterChange,
            PingChangePercent = pingChange, JitterChangePercent = jitterChange, PacketLossChangePercent = lossChange,
            CpuTemperatureChangeC = cpuTemperatureChange, GpuTemperatureChangeC = gpuTemperatureChange,
            CpuLoadChangePercent = cpuLoadChange, GpuLoadChangePercent = gpuLoadChange, InputActivityChangePercent = inputChange,
            IsImprovement = improved, HasMeaningfulChange = comparable && (improved || proven), ChangesRetained = improved
        };
        // Names are listed in engine order for the applied ids. Ids the engine no longer knows
        // drop out of every list.
        comparison.Actions.AddRange(_engine.Tweaks.Where(t => experiment.AppliedTweakIds.Contains(t.Id)).Select(t => t.Name));
        comparison.AppliedActions.AddRange(comparison.Actions);
        if (!improved)
        {
            // RollBack reports failures as "Name: error". An action counts as rolled back unless
            // some failure starts with its name and a colon, so the two formats must stay in step.
            var failures = RollBack(experiment.AppliedTweakIds);
            comparison.RolledBackActions.AddRange(comparison.Actions.Where(action => failures.All(failure => !failure.StartsWith(action + ":", StringComparison.Ordinal))));
            comparison.RollbackFailures.AddRange(failures);
            comparison.Summary = comparable
                ? "No sufficiently proven performance gain. The automatic changes were rolled back."
                : "The retest was not comparable enough to prove a gain. The automatic changes were rolled back.";
            if (failures.Count > 0) comparison.Summary += " Rollback failures: " + string.Join("; ", failures);
        }
        else comparison.Summary = $"Verified improvement: average FPS {averageChange:+0.0;-0.0}%, 1% low {lowChange:+0.0;-0.0}%. The tested configuration is retained.";
        // Both assessments are built from the filled comparison and are produced whether or not
        // the tweak was kept.
        comparison.LagAssessment = BuildLagAssessment(comparison);
        comparison.ReactionAssessment = BuildReactionAssessment(comparison);
        return comparison;
    }

    /// <summary>
    /// Reverts each id independently and carries on after a failure. An id the engine does not know
    /// is skipped and reported neither as reverted nor as failed.
    /// </summary>
    private List<string> RollBack(IEnumerable<string> ids)
    {
        var failures = new List<string>();
        foreach (var id in ids)
        {
            var tweak = _engine.Tweaks.FirstOrDefault(t => t.Id == id);
            if (tweak is null) continue;
            var error = _engine.Revert(tweak);
            if (error is not null) failures.Add($"{tweak.Name}: {error}");
        }
        return failures;
    }

    /// <summary>
    /// A zero or negative baseline yields 0 instead of dividing by zero. Example: a current value
    /// of 66 against a baseline of 60 gives +10.
    /// </summary>
    private static double PercentChange(double current, double baseline) =>
        baseline <= 0 ? 0 : (current - baseline) / baseline * 100;

    /// <summary>
    /// NaN and infinite readings are dropped; an empty or all-invalid sequence averages to 0.
    /// </summary>
    private static double Average(IEnumerable<double> values) => values.Where(double.IsFinite).DefaultIfEmpty(0).Average();
    private static double Average(IEnumerable<float> values) => Average(values.Select(v => (double)v));

    /// <summary>
    /// Uses a ±3% band for p95 frame time and ping. Stutter is reported only when it falls by 5% or
    /// more. Any drop in packet loss counts as an improvement, and that figure is a
    /// percentage-point difference. Jitter is not considered.
    /// </summary>
    private static string BuildLagAssessment(SessionComparison comparison)
    {
        var improvements = new List<string>();
        var regressions = new List<string>();
        if (comparison.P95FrameTimeChangePercent <= -3)
            improvements.Add($"frame-time spikes fell {Math.Abs(comparison.P95FrameTimeChangePercent):0.0}%");
        else if (comparison.P95FrameTimeChangePercent >= 3)
            regressions.Add($"frame-time spikes rose {comparison.P95FrameTimeChangePercent:0.0}%");
        if (comparison.StutterRateChangePercent <= -5)
            improvements.Add($"stutter rate fell {Math.Abs(comparison.StutterRateChangePercent):0.0}%");
        if (comparison.PingChangePercent <= -3)
            improvements.Add($"average lag fell {Math.Abs(comparison.PingChangePercent):0.0}%");
        else if (comparison.PingChangePercent >= 3)
            regressions.Add($"average network lag rose {comparison.PingChangePercent:0.0}%");
        if (comparison.PacketLossChangePercent < 0)
            improvements.Add($"packet loss fell {Math.Abs(comparison.PacketLossChangePercent):0.0}%");

        string assessment = improvements.Count > 0
            ? "Measured lag improvement: " + string.Join(", ", improvements) + "."
            : "No clear lag improvement was measured.";
        if (regressions.Count > 0) assessment += " Regressions: " + string.Join(", ", regressions) + ".";
        return assessment;
    }

    /// <summary>
    /// Uses a ±3% band on average frame time. Example: 10 ms→9.5 ms is −5% and reports faster
    /// response; a −2% change reports unchanged.
    /// </summary>
    private static string BuildReactionAssessment(SessionComparison comparison)
    {
        if (comparison.AverageFrameTimeChangePercent <= -3)
            return $"Faster visual response is indicated by {Math.Abs(comparison.AverageFrameTimeChangePercent):0.0}% lower average frame time. " +
                   "This is a render/presentation proxy; exact player reaction time requires an analyzed recording with visible input and response events.";
        if (comparison.AverageFrameTimeChangePercent >= 3)
            return $"Visual response may be slower because average frame time rose {comparison.AverageFrameTimeChangePercent:0.0}%. " +
                   "This is not proof of slower human reaction time; review the saved recording analysis.";
        return "Visual response was unchanged within the measurement margin. Human reaction time cannot be proven by FPS alone; analyze the before/after recordings for input-to-visible-response timing.";
    }

    /// <summary>
    /// The duration ratio is shorter over longer and must be at least 0.5: 60 s against 150 s gives
    /// 0.4 and fails, while 90 s against 150 s gives 0.6 and passes. Math.Max(1, …) keeps the
    /// divisor at least 1. The display and refresh checks pass whenever either side is 0, and
    /// refresh rates may differ by 1 Hz, such as 59 against 60.
    /// </summary>
    private static bool ConditionsMatch(ExperimentState experiment, GameSession retest)
    {
        bool durationOk = Math.Min(experiment.BaselineDurationSeconds, retest.Duration.TotalSeconds) / Math.Max(1,
            Math.Max(experiment.BaselineDurationSeconds, retest.Duration.TotalSeconds)) >= .5;
        bool displayOk = experiment.BaselineDisplayWidth == 0 || retest.GamingStack.DisplayWidth == 0 ||
            (experiment.BaselineDisplayWidth == retest.GamingStack.DisplayWidth &&
             experiment.BaselineDisplayHeight == retest.GamingStack.DisplayHeight);
        bool refreshOk = experiment.BaselineRefreshHz == 0 || retest.GamingStack.DisplayRefreshHz == 0 ||
            Math.Abs(experiment.BaselineRefreshHz - retest.GamingStack.DisplayRefreshHz) <= 1;
        return durationOk && displayOk && refreshOk;
    }

    /// <summary>
    /// A missing file leaves no trial pending. An unknown schema is thrown into the same catch as a
    /// parse error, so both end the same way.
    /// </summary>
    private void LoadExperiment()
    {
        try
        {
            if (!File.Exists(_experimentPath)) return;
            _experiment = JsonSerializer.Deserialize<ExperimentState>(File.ReadAllText(_experimentPath));
            if (_experiment is not null && _experiment.SchemaVersion != 1)
                throw new InvalidDataException($"Unsupported optimization experiment schema {_experiment.SchemaVersion}.");
        }
        catch (Exception)
        {
            // Never delete the recovery marker on load failure; an administrator
            // may still need it for manual restoration.
            try { File.Move(_experimentPath, _experimentPath + ".invalid-" + DateTime.Now.Ticks, true); }
            catch (IOException ex) { ExperimentRecoveryMessage = "A previous optimization experiment could not be loaded or preserved: " + ex.Message; }
            // Keeps the IOException text if the file could not be renamed aside; otherwise sets a
            // generic message. Either way no trial is pending afterwards.
            ExperimentRecoveryMessage ??= "A previous optimization experiment was invalid and was preserved for recovery.";
            _experiment = null;
        }
    }
    private void SaveExperiment()
    {
        if (_experiment is null) return;
        // Writes indented JSON through AtomicFile; does nothing when no trial is pending.
        AtomicFile.WriteAllText(_experimentPath, JsonSerializer.Serialize(_experiment, new JsonSerializerOptions { WriteIndented = true }));
    }
    private void TryDeleteExperiment()
    {
        // A file that is already gone is not treated as an error.
        if (File.Exists(_experimentPath)) File.Delete(_experimentPath);
    }

    /// <summary>
    /// Stored form of a pending trial. Property names are the JSON keys, so renaming one makes
    /// older files load that value as its default. SchemaVersion must be 1 for the file to load.
    /// </summary>
    private sealed class ExperimentState
    {
        public int SchemaVersion { get; set; }
        public DateTime StartedAtUtc { get; set; }
        public string ProcessName { get; set; } = "";
        public string GameName { get; set; } = "";
        /// <summary>
        /// Holds only the ids whose Apply succeeded, which are the only ones Evaluate lists and
        /// RollBack reverts.
        /// </summary>
        public List<string> AppliedTweakIds { get; set; } = new();
        public double BaselineAverageFps { get; set; }
        public double BaselineOnePercentLowFps { get; set; }
        public double BaselineWorstFrameTimeMs { get; set; }
        public double BaselineAverageFrameTimeMs { get; set; }
        public double BaselineP95FrameTimeMs { get; set; }
        public double BaselineStutterPercent { get; set; }
        public double BaselinePingMs { get; set; }
        public double BaselineJitterMs { get; set; }
        public double BaselinePacketLossPercent { get; set; }
        public double BaselineCpuTemperatureC { get; set; }
        public double BaselineGpuTemperatureC { get; set; }
        public double BaselineCpuLoadPercent { get; set; }
        public double BaselineGpuLoadPercent { get; set; }
        /// <summary>
        /// The count of controller input timeline entries, compared as a percent change.
        /// </summary>
        public int BaselineInputActivity { get; set; }
        /// <summary>
        /// Read by ConditionsMatch for the duration ratio.
        /// </summary>
        public double BaselineDurationSeconds { get; set; }
        /// <summary>
        /// A width of 0 on either side makes ConditionsMatch skip the resolution check.
        /// </summary>
        public int BaselineDisplayWidth { get; set; }
        public int BaselineDisplayHeight { get; set; }
        public int BaselineRefreshHz { get; set; }
        public string RestorePointMessage { get; set; } = "";
    }
}
