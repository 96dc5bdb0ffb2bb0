/*
 * Runs one GameSession from a detected game's start to its stop. OnGameStarted opens the session,
 * records the gaming stack and controllers, and starts FPS capture on the game's process,
 * controller input capture and the 1 ms timer. Each Sample, called by the tray's monitor tick
 * while the game runs, adds the sensor snapshot, a port snapshot, a synchronized benchmark sample
 * and its live limiter verdict, drains controller input into the session and on to the review
 * recorder, and rewrites the crash checkpoint. OnGameStopped takes the final FPS figures and frame
 * times, the network figures of the session, a diagnostics snapshot and the benchmark summary,
 * saves the reports, deletes the checkpoint and raises SessionCompleted. All state sits behind
 * one lock; the event is raised after it is released.
 */
using DorneVik.Licensing;
using DorneVik.Models;
using DorneVik.Reports;

namespace DorneVik.Services;

public sealed class SessionManager
{
    /// <summary>Rewriting the whole session JSON every tick is wasteful; a crash loses at most this much.</summary>
    private static readonly TimeSpan CheckpointInterval = TimeSpan.FromSeconds(30);
    /// <summary>Live bottleneck labels are drawn from this many of the newest sensor snapshots.</summary>
    private const int LiveBottleneckWindow = 60;

    private readonly FpsMonitorService _fps;
    private readonly NetworkMonitorService _network;
    private readonly HardwareAdvisorService _advisor;
    private readonly TimerResolutionService _timerResolution;
    private readonly ReportService _reports;
    private readonly GameKnowledgeService _knowledge;
    private readonly HardwareInventoryService _inventory;
    private readonly GameSafetyPolicyService _safety;
    private readonly ControllerService _controllers;
    private readonly UserActionLogService _actionLog;
    private readonly SystemDiagnosticsService _systemDiagnostics;
    private readonly NetworkPortMonitorService _portMonitor;
    private readonly BenchmarkTelemetryService _benchmark;
    private readonly ControllerInputCaptureService _controllerInput;
    private readonly Action<IReadOnlyList<ControllerInputSample>> _controllerSamplesCaptured;
    private readonly BenchmarkAnalysisService _analysis = new();
    private readonly object _lock = new();
    private GameSession? _session;
    private GameProfile? _profile;
    private DateTime _lastCheckpoint;
    /// <summary>Set after the first port capture failure of a session, so the log gets one entry, not one per tick.</summary>
    private bool _portFailureLogged;

    public SessionManager(FpsMonitorService fps, NetworkMonitorService network, HardwareAdvisorService advisor,
        TimerResolutionService timerResolution, ReportService reports, GameKnowledgeService knowledge,
        HardwareInventoryService inventory, GameSafetyPolicyService safety, ControllerService controllers,
        LicenseTier tier, UserActionLogService actionLog, SystemDiagnosticsService systemDiagnostics,
        NetworkPortMonitorService portMonitor, BenchmarkTelemetryService benchmark,
        ControllerInputCaptureService controllerInput, Action<IReadOnlyList<ControllerInputSample>> controllerSamplesCaptured)
    {
        // Every tier records the same session; the tier only decides what the dashboard and the
        // monthly summary offer, and those read it from the tray context themselves.
        _fps = fps; _network = network; _advisor = advisor; _timerResolution = timerResolution;
        _reports = reports; _knowledge = knowledge; _inventory = inventory; _safety = safety;
        _controllers = controllers; _actionLog = actionLog; _systemDiagnostics = systemDiagnostics;
        _portMonitor = portMonitor; _benchmark = benchmark; _controllerInput = controllerInput;
        _controllerSamplesCaptured = controllerSamplesCaptured;
    }

    /// <summary>Raised with the finished session after its reports are saved.</summary>
    public event Action<GameSession>? SessionCompleted;

    /// <summary>The running session, or null between games.</summary>
    public GameSession? ActiveSession { get { lock (_lock) return _session; } }

    /// <summary>The newest live limiter verdict of the running session, or null between games.</summary>
    public LiveBenchmarkAssessment? LiveAssessment { get; private set; }

    public void OnGameStarted(DetectedGame game)
    {
        // A session still open for another game is finished first, so no game's data is lost.
        if (ActiveSession is { } open && open.ProcessId != game.ProcessId)
            OnGameStopped(new DetectedGame { ProcessId = open.ProcessId, ProcessName = open.ProcessName });
        lock (_lock)
        {
            if (_session is not null) return;
            _profile = _knowledge.Match(game.ProcessName, game.PlayedTitle);
            string title = game.PlayedTitle.Length > 0 ? game.PlayedTitle
                : string.IsNullOrWhiteSpace(game.WindowTitle) ? game.ProcessName : game.WindowTitle;
            var session = new GameSession
            {
                GameName = _profile?.Name ?? GameFamilyCatalog.CanonicalName(title, game.ProcessName),
                SubgameName = game.PlayedTitle,
                ProcessName = game.ProcessName,
                ProcessId = game.ProcessId,
                StartTime = DateTime.Now,
            };
            session.GamingStack = BuildGamingStack(game);
            session.ControllersAtStart.AddRange(_controllers.Poll());
            session.DetectedControllers.AddRange(_controllers.ReadDevices());

            _analysis.ResetLive();
            LiveAssessment = null;
            _portFailureLogged = false;
            _fps.EnsureStarted(game.ProcessId);
            _controllerInput.Start(session.StartTime);
            _timerResolution.Begin();
            _session = session;
            _reports.SaveCheckpoint(session);
            _lastCheckpoint = DateTime.UtcNow;
        }
    }

    public void Sample(HardwareSnapshot? snapshot)
    {
        lock (_lock)
        {
            var session = _session;
            if (session is null) return;
            if (snapshot is not null) session.HardwareSamples.Add(snapshot);

            var fps = _fps.GetStats();
            if (fps.CurrentFps > 0) session.FpsSamples.Add(fps.CurrentFps);
            // The session's own window, so probes from before the game never count.
            var network = _network.GetStats(DateTime.Now - session.StartTime);
            session.FinalNetworkStats = network;
            try
            {
                session.NetworkPortSamples.Add(_portMonitor.Capture());
            }
            catch (Exception ex)
            {
                // Ports are supplementary; the rest of the sample still counts.
                if (!_portFailureLogged) _actionLog.Record("port-monitor", "degraded", ex.GetBaseException().Message);
                _portFailureLogged = true;
            }

            var sample = _benchmark.Capture(session.ProcessId, snapshot, fps, network);
            session.BenchmarkSamples.Add(sample);
            var assessment = _analysis.AssessLive(sample, network);
            LiveAssessment = assessment;
            // A verdict that needs action joins the tuning timeline when it differs from the last one.
            if (assessment.ActionRequired &&
                (session.AdaptiveTuningEvents.Count == 0 || session.AdaptiveTuningEvents[^1].Limiter != assessment.Limiter))
                session.AdaptiveTuningEvents.Add(assessment);
            session.BottlenecksDetected = _advisor.AnalyzeLive(session.HardwareSamples.TakeLast(LiveBottleneckWindow).ToList());

            DrainControllerInput(session);
            if (DateTime.UtcNow - _lastCheckpoint >= CheckpointInterval)
            {
                _reports.SaveCheckpoint(session);
                _lastCheckpoint = DateTime.UtcNow;
            }
        }
    }

    public void OnGameStopped(DetectedGame game)
    {
        GameSession session;
        lock (_lock)
        {
            if (_session is null || _session.ProcessId != game.ProcessId) return;
            session = _session;
            _session = null;
            LiveAssessment = null;

            _controllerInput.Stop();
            DrainControllerInput(session);
            _timerResolution.End();
            session.EndTime = DateTime.Now;
            session.FinalFpsStats = _fps.GetFinalStats();
            session.FrameTimesMs = _fps.GetFrameTimeSnapshot();
            session.FinalNetworkStats = _network.GetStats(session.Duration);
            session.ControllersAtEnd.AddRange(_controllers.Poll());
            try
            {
                session.SystemDiagnostics.Add(_systemDiagnostics.Capture(true));
            }
            catch (Exception ex)
            {
                _actionLog.Record("system-diagnostics", "failed", ex.GetBaseException().Message);
            }
            session.BottlenecksDetected = _advisor.AnalyzeLive(session.HardwareSamples);
            session.FinalBenchmarkSummary = _analysis.Analyze(session);
            session.Recommendations = _knowledge.SessionRecommendations(session)
                .Concat(_controllers.GetAdvice(session.ControllersAtEnd))
                .Concat(_safety.Explain(_profile))
                .Distinct(StringComparer.Ordinal).ToList();
            _benchmark.Stop();

            // Reports first: if saving throws, the checkpoint stays for recovery at the next start.
            _reports.SaveReports(session);
            _reports.DeleteCheckpoint(session);
        }
        SessionCompleted?.Invoke(session);
    }

    private void DrainControllerInput(GameSession session)
    {
        var drained = new List<ControllerInputSample>();
        _controllerInput.DrainTo(drained);
        if (drained.Count == 0) return;
        session.ControllerInputTimeline.AddRange(drained);
        _controllerSamplesCaptured(drained);
    }

    /// <summary>The machine as it stood for this session, from the shared inventory read.</summary>
    private GamingStackSnapshot BuildGamingStack(DetectedGame game)
    {
        var inventory = _inventory.Read();
        var display = inventory.Monitors.FirstOrDefault(monitor => monitor.IsPrimary) ?? inventory.Monitors.FirstOrDefault();
        var system = inventory.StorageDevices.FirstOrDefault();
        return new GamingStackSnapshot
        {
            Launcher = game.Launcher == "Unknown" ? "" : game.Launcher,
            CpuModel = inventory.CpuName,
            GpuModel = inventory.GpuName,
            GpuVendor = inventory.GpuProfile.Vendor,
            GpuDriver = inventory.GpuDriverVersion,
            RamTotalGb = inventory.RamTotalGb,
            RamConfiguredSpeedMhz = inventory.RamConfiguredSpeedMhz,
            StorageClass = system is null ? "" : system.IsNvme ? "NVMe SSD" : system.IsSsd ? "SATA SSD" : "HDD",
            OsVersion = inventory.OsVersion,
            OsArchitecture = inventory.OsArchitecture,
            DisplayWidth = display?.Width ?? 0,
            DisplayHeight = display?.Height ?? 0,
            DisplayRefreshHz = display?.RefreshRateHz ?? 0,
            GameModeEnabled = inventory.WindowsGaming.GameModeEnabled,
            HagsEnabled = inventory.WindowsGaming.HagsMode == 2,
            HdrActive = inventory.WindowsGaming.HdrActive,
        };
    }
}
