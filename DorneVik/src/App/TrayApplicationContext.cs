/*
 * Hosts the app in the notification area. The constructor builds every monitoring, reporting,
 * licensing and UI service, wires them together through delegates and events, and then shows the
 * dashboard. A Windows Forms timer drives MonitorTick every 4 seconds, or every second while a
 * game runs. Each tick reads sensors and polls game detection on one worker task, guarded by an
 * interlocked flag and the lifecycle lock. Game start, game stop and session completion then
 * update sessions, the game library, the action log and the tray icon, with UI work marshalled
 * through PostToUiThread. Named events let a second launch raise the dashboard or request
 * shutdown, and ShutdownAsync drains running work in a fixed order before exiting.
 */
using DorneVik.Models;
using DorneVik.Optimizations;
using DorneVik.UI;
using DorneVik.Services;
using DorneVik.Native;
using System.Diagnostics;
using DorneVik.Reports;
using DorneVik.Licensing;
using System.Collections.Concurrent;
using System.Text.Json;

namespace DorneVik.App;

/// <summary>
/// System-tray UX layer. No user-facing console windows are spawned anywhere.
/// </summary>
public sealed class TrayApplicationContext : ApplicationContext
{
    /// <summary>
    /// Session-local named events. A later launch sets the request event and then waits for this
    /// instance to set the acknowledged event, as TryShowExistingDashboard shows.
    /// </summary>
    internal const string DashboardEventName = @"Local\DorneVikDashboardRequested";
    internal const string DashboardAcknowledgedEventName = @"Local\DorneVikDashboardAcknowledged";
    /// <summary>
    /// Fallback frame rate passed to ReadReviewVideoFps when the app shell shows the analysis video
    /// instead of the full-quality replay.
    /// </summary>
    private const int ReviewVideoFps = 20;

    private readonly NotifyIcon _trayIcon;
    /// <summary>
    /// Made once and swapped in as sessions start and stop, so no icon is made per session.
    /// </summary>
    private readonly Icon _idleTrayIcon = CreateTrayIcon(active: false), _activeTrayIcon = CreateTrayIcon(active: true);
    /// <summary>
    /// Assigned in BuildTrayMenu, which the constructor calls before any handler that changes this
    /// item's text can run.
    /// </summary>
    private ToolStripMenuItem _monitorMenuItem = null!;
    private readonly HardwareMonitorService _hardware;
    private readonly GameDetectionService _games;
    private readonly FpsMonitorService _fps;
    private readonly NetworkMonitorService _network;
    private readonly SystemDiagnosticsService _systemDiagnostics;
    private readonly NetworkPortMonitorService _portMonitor;
    private readonly BenchmarkTelemetryService _benchmark;
    private readonly ControllerInputCaptureService _controllerInput;
    private readonly ReviewRecordingService _reviewRecording;
    private readonly ReviewAnalysisService _reviewAnalysis;
    private readonly FleetIntelligenceService _fleet;
    private readonly ControllerService _controllers;
    private readonly TimerResolutionService _timerRes;
    private readonly HardwareInventoryService _inventory;
    private readonly HardwareAdvisorService _advisor;
    private readonly ExpertAuditService _expertAudit;
    private readonly CapabilityAssessmentService _capability;
    private readonly HardwareUpgradeAdvisorService _upgradeAdvisor;
    private readonly FeedbackService _feedback;
    private readonly UserActionLogService _actionLog;
    private readonly UpdateService _updates;
    private readonly System.Threading.SynchronizationContext _uiContext;
    private readonly System.Threading.Tasks.Task? _externalShutdownListener;
    private readonly GameKnowledgeService _knowledge;
    private readonly GameDiagnosticService _diagnostics;
    private readonly UserGameLibraryService _gameLibrary;
    private readonly OverlaySettingsService _overlaySettings;
    private readonly GameSafetyPolicyService _safety;
    private readonly OptimizationEngine _engine;
    private readonly BackupService _backup;
    private readonly OptimizationCoachService _coach;
    private readonly ReportService _reports;
    private readonly SessionManager _sessions;
    private readonly MainForm _mainForm;
    private readonly GameOverlayForm _gameOverlay;
    private readonly LicenseTier _licenseTier;
    /// <summary>
    /// Holds the most recent MonitorTick worker, so shutdown can wait for a sensor read in flight
    /// before it disposes the hardware monitor.
    /// </summary>
    private System.Threading.Tasks.Task? _monitorTask;
    /// <summary>
    /// Not readonly because it is replaced whenever the dashboard raises LicenseGrantChanged. Every
    /// entitlement check reads it at call time, so a new grant takes effect immediately.
    /// </summary>
    private LicenseGrant _licenseGrant;
    /// <summary>
    /// Interval in milliseconds. It stays at 4000 while no game is active, OnGameStarted switches
    /// it to 1000, and OnGameStopped switches it back.
    /// </summary>
    private readonly System.Windows.Forms.Timer _monitorTimer = new() { Interval = 4000 };
    /// <summary>
    /// Tasks registered through TrackBackgroundTask. ShutdownAsync waits up to three seconds for
    /// the ones not yet finished.
    /// </summary>
    private readonly List<System.Threading.Tasks.Task> _backgroundTasks = [];
    /// <summary>
    /// Replay exports started from the app shell. Completed entries are pruned on each add, and
    /// shutdown awaits the rest with no timeout before it disposes the recorder.
    /// </summary>
    private readonly List<System.Threading.Tasks.Task> _replayExports = [];
    /// <summary>
    /// Serializes ExportReplay calls from both the classic dashboard and the app shell, so two
    /// exports never run at the same time.
    /// </summary>
    private readonly object _exportLock = new();
    /// <summary>
    /// Guards both task lists. They are changed from UI-thread callbacks and read during shutdown.
    /// </summary>
    private readonly object _taskLock = new();
    /// <summary>
    /// Held around every change to monitoring state and game detection: enabling or pausing,
    /// restricting to a game, and a polling pass. This stops a pause from interleaving with a poll
    /// already in progress.
    /// </summary>
    private readonly object _monitorLifecycleLock = new();
    /// <summary>
    /// Auto-reset events. Each Set releases a single wait in ListenForExternalShutdown, and the
    /// event resets itself after that.
    /// </summary>
    private readonly System.Threading.EventWaitHandle _externalShutdownSignal = new(false, System.Threading.EventResetMode.AutoReset, @"Local\DorneVikShutdownRequested");
    private readonly System.Threading.EventWaitHandle _dashboardRequestSignal = new(false, System.Threading.EventResetMode.AutoReset, DashboardEventName);
    private readonly System.Threading.EventWaitHandle _dashboardAcknowledgedSignal = new(false, System.Threading.EventResetMode.AutoReset, DashboardAcknowledgedEventName);
    private readonly System.Threading.CancellationTokenSource _externalShutdownCancellation = new();
    private readonly System.Threading.CancellationTokenSource _backgroundCancellation = new();
    /// <summary>
    /// Latest sensor read. The worker writes it, and the dashboard, overlay and app-shell callbacks
    /// read it. A read that throws leaves the previous value in place.
    /// </summary>
    private HardwareSnapshot _latestSnapshot;
    private string _monitorStatus = "Starting";
    /// <summary>
    /// Holds 0 or 1. MonitorTick swaps in 1 to claim the only worker slot, and the worker sets it
    /// back to 0 in finally. Ticks that arrive during a slow pass are therefore dropped, not
    /// queued.
    /// </summary>
    private int _reading;
    /// <summary>
    /// Volatile because worker-thread and UI-thread code read it while SetMonitoringEnabled and
    /// ShutdownAsync write it.
    /// </summary>
    private volatile bool _monitoringEnabled;
    /// <summary>
    /// Set once, by ExitApplication. After that, new ticks, posted UI work, review-mode changes and
    /// app-shell exports are all refused.
    /// </summary>
    private bool _stopping;
    /// <summary>
    /// Replay directories that the user was shown before the current recording started.
    /// StopAndKeepRecording removes them only after that recording is saved with gameplay frames.
    /// </summary>
    private IReadOnlyList<string> _replaysToReplace = [];
    /// <summary>
    /// Directories from the dashboard's most recent SavedReplays call. The next recording start
    /// takes this list and clears it.
    /// </summary>
    private IReadOnlyList<string> _offeredReplays = [];

    /// <summary>
    /// While true, MonitorTick returns at once, so playback runs without FPS capture or sensor
    /// polling.
    /// </summary>
    private volatile bool _reviewMode;
    /// <summary>
    /// Overlay window handle, kept current by the overlay's handle events. IsActiveGameplay reads
    /// it with an interlocked operation.
    /// </summary>
    private nint _overlayHandle;
    /// <summary>
    /// When true, every entitlement check passes and the capture limit becomes int.MaxValue.
    /// </summary>
    private readonly bool _developmentDemo;

    /// <summary>
    /// Must run on the UI thread, because it captures SynchronizationContext.Current and throws
    /// when there is none. Services are built in dependency order, and the slow inventory reads
    /// start on the thread pool so startup is not held up by them.
    /// </summary>
    public TrayApplicationContext(LicenseGrant licenseGrant, string dataDir)
    {
        _licenseGrant = licenseGrant;
        var tier = licenseGrant.Tier.Parse();
        _licenseTier = tier;
        _developmentDemo = new DemoAccessService().IsAvailable;

        Directory.CreateDirectory(dataDir);
        // Read before any service starts. A missing, unreadable or non-boolean preference file
        // means monitoring starts paused.
        _monitoringEnabled = LoadMonitoringPreference(dataDir);
        _hardware = new HardwareMonitorService();
        _inventory = new HardwareInventoryService();
        // The first inventory read runs in the background. It is tracked so that a failure shows
        // in the status text and shutdown can wait for it.
        TrackBackgroundTask("Hardware inventory", Task.Run(() => _inventory.Read(true, default)));
        _games = new GameDetectionService(_inventory);
        _fps = new FpsMonitorService();
        _network = new NetworkMonitorService();
        _systemDiagnostics = new SystemDiagnosticsService();
        _portMonitor = new NetworkPortMonitorService();
        _benchmark = new BenchmarkTelemetryService();
        _controllerInput = new ControllerInputCaptureService();
        // The recorder receives IsActiveGameplay. That method reports whether the game's own
        // window is in front and its title does not look like a menu or social screen.
        _reviewRecording = new ReviewRecordingService(dataDir, IsActiveGameplay);
        _controllers = new ControllerService();
        TrackBackgroundTask("Controller inventory", Task.Run(() => _controllers.ReadDevices()));
        _timerRes = new TimerResolutionService();
        _advisor = new HardwareAdvisorService();
        _expertAudit = new ExpertAuditService(_advisor);
        _capability = new CapabilityAssessmentService();
        _upgradeAdvisor = new HardwareUpgradeAdvisorService();
        _feedback = new FeedbackService(dataDir);
        _actionLog = new UserActionLogService(dataDir);
        _updates = new UpdateService(dataDir);
        _actionLog.Record("application", "started", $"Version {Application.ProductVersion}, tier {tier}, " +
            $"game monitoring {(_monitoringEnabled ? "active" : "paused")}");
        _knowledge = new GameKnowledgeService();
        _diagnostics = new GameDiagnosticService();
        _gameLibrary = new UserGameLibraryService(dataDir, _knowledge);
        // If the license names a selected game and the user's library has it, detection is
        // narrowed to that game from the start. With no selected id, or no match in the library,
        // detection stays unrestricted.
        if (_gameLibrary.Games.FirstOrDefault(game => !string.IsNullOrEmpty(licenseGrant.SelectedGameId) &&
                GameEntitlementIdentity.IsSameGame(licenseGrant.SelectedGameId!, GameEntitlementIdentity.For(game))) is { } selectedGame)
        {
            _games.RestrictToGame(selectedGame, _knowledge.Match(selectedGame.ProcessName, selectedGame.GameName));
        }
        _overlaySettings = new OverlaySettingsService(dataDir);
        _safety = new GameSafetyPolicyService();
        _engine = new OptimizationEngine(dataDir);
        _engine.LicenseTier = tier;
        _backup = new BackupService();
        _reports = new ReportService(dataDir);
        _reviewAnalysis = new ReviewAnalysisService(dataDir, _reports);
        _fleet = new FleetIntelligenceService(dataDir, _reports);
        _coach = new OptimizationCoachService(_engine, _backup, _reports, dataDir);
        // The final argument forwards controller input samples from sessions into the active
        // review recording.
        _sessions = new SessionManager(_fps, _network, _advisor, _timerRes, _reports, _knowledge,
            _inventory, _safety, _controllers, tier, _actionLog, _systemDiagnostics, _portMonitor,
            _benchmark, _controllerInput, samples => _reviewRecording.AddControllerSamples(samples));
        // Sessions left open by an earlier run are rebuilt from report storage, passed to the
        // coach and logged. Each recovery failure is logged on its own, and none of them stops
        // startup.
        var recoveredSessions = _reports.RecoverInterruptedSessions(out var recoveryFailures);
        foreach (GameSession recovered in recoveredSessions)
        {
            _coach.RecordCompletedSession(recovered);
            _actionLog.Record("game-session", "recovered",
                $"{recovered.ProcessName}: {recovered.Duration:hh\\:mm\\:ss}, {recovered.FinalFpsStats.FrameCount} frames");
        }
        foreach (string recoveryFailure in recoveryFailures)
        {
            _actionLog.Record("game-session", "recovery-failed", recoveryFailure);
        }
        // The dashboard gets no reference to this context. It reads live state and starts actions
        // only through these delegates, so each call sees current values, including the grant and
        // monitoring flag at that moment.
        _mainForm = new MainForm(_engine, _inventory, _advisor, _expertAudit, _capability, _upgradeAdvisor,
            _feedback, _actionLog, _updates, _coach, _controllers, _reports, _knowledge, _diagnostics,
            _gameLibrary, _overlaySettings, _safety,
            tier, licenseGrant, new LicenseService(dataDir), () => _latestSnapshot, () => _games.GetActiveGame(),
            () => _fps.GetStats(), () => _sessions.ActiveSession, () => _network.GetStats(TimeSpan.FromMinutes(5)),
            () => _portMonitor.Latest, () => _systemDiagnostics.Capture(true), GetBackgroundStatus, ExitApplication,
            () => _monitoringEnabled, enabled => SetMonitoringEnabled(dataDir, enabled),
            () => _fleet.IsEnabled, enabled =>
            {
                // Returns whether the opt-in setting changed. When it did not change, the fleet
                // service's last error is logged as the detail.
                bool changed = _fleet.SetEnabled(enabled);
                _actionLog.Record("fleet-benchmark", enabled ? "opted-in" : "opted-out", changed ? "" : _fleet.LastError);
                return changed;
            },
            () => _reviewRecording.IsRecording, () => _reviewRecording.StatusText, () => _reviewRecording.LastError,
            SetReviewRecording, () => _reviewAnalysis.ListCaptures(),
            (string directory) => (_reviewAnalysis.AddCaptureRoot(directory, out string? message), message),
            _reviewAnalysis.GetVerificationOptions,
            _reviewAnalysis.SaveVerification, _reviewAnalysis.DeleteCapture,
            async (capture, progress, cancellationToken) =>
            {
                // Linking the caller's token with the background token lets an analysis stop on
                // shutdown as well as on the user's own cancel.
                using var linked = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(_backgroundCancellation.Token, cancellationToken);
                return await _reviewAnalysis.AnalyzeCaptureAsync(capture.Directory, linked.Token, progress);
            },
            (capture, question) => _reviewAnalysis.AskCoachAsync(capture, question, _backgroundCancellation.Token),
            async (progress, cancellationToken) =>
            {
                using var linked = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(_backgroundCancellation.Token, cancellationToken);
                var result = await _reviewAnalysis.AnalyzeLatestAsync(linked.Token, progress);
                // The report opens in its shell handler on the UI thread, but only when the
                // analysis succeeded and produced a report path.
                if (result.Success && result.ReportPath != null)
                    PostToUiThread(() => OpenExternalTarget(result.ReportPath));
                _actionLog.Record("review-analysis", result.Success ? "completed" : "failed", result.Message);
                return result;
            },
            () => _developmentDemo ? int.MaxValue : _reviewAnalysis.CaptureLimit(_licenseTier),
            SetReviewMode,
            game =>
            {
                // Restricting detection takes the lifecycle lock so it cannot race a poll already
                // running. Enabling monitoring afterwards starts a scan at once, or does nothing
                // if monitoring was already on.
                lock (_monitorLifecycleLock)
                {
                    _games.RestrictToGame(game, _knowledge.Match(game.ProcessName, game.GameName));
                }
                SetMonitoringEnabled(dataDir, true);
            });
        // Listing replays also records their directories. The next recording start then knows
        // which replays the user has seen and may replace.
        _mainForm.SavedReplays = () =>
        {
            var replays = _reviewAnalysis.SavedReplays();
            _offeredReplays = replays.Select(replay => replay.Directory).ToList();
            return replays;
        };
        // Only the grant used by later entitlement checks changes. The tier parsed at startup, and
        // the engine's copy of it, stay the same.
        _mainForm.LicenseGrantChanged += grant => _licenseGrant = grant;
        _mainForm.ExportReplay = capture =>
        {
            lock (_exportLock)
            {
                return _reviewAnalysis.ExportReplay(capture, out string? exportedPath, out string error)
                    ? (true, exportedPath!)
                    : (false, error);
            }
        };
        // Kept for PostToUiThread and for the final Application.Exit post.
        _uiContext = System.Threading.SynchronizationContext.Current
            ?? throw new InvalidOperationException("DorneVik requires a Windows Forms synchronization context.");
        _gameOverlay = new GameOverlayForm(_overlaySettings, _games.GetActiveGame, () => _monitoringEnabled,
            () => _latestSnapshot, () => _fps.GetStats(), () => _network.GetStats(TimeSpan.FromMinutes(5)),
            () => _sessions.LiveAssessment, () => _reviewRecording.IsRecording, () => _reviewRecording.StatusText,
            enabled =>
            {
                // Turning recording on from the overlay first asks the user to confirm replacing
                // the current replay. If they refuse, nothing changes and false is returned.
                if (enabled && !_reviewRecording.IsRecording &&
                    !_mainForm.ConfirmReplaceCurrentReplay(_gameOverlay))
                {
                    return false;
                }
                bool changed = SetReviewRecording(enabled);
                // Only a failed start shows an error balloon, and only when the recorder supplied
                // a reason.
                if (!changed && enabled)
                {
                    string? reason = _reviewRecording.LastError;
                    if (reason != null)
                        ShowReviewBalloon(8000, "Recording could not start", reason, ToolTipIcon.Error);
                }
                return changed;
            },
            preferenceException => _actionLog.Record("overlay", "position-save-failed",
                preferenceException.GetBaseException().Message));
        // Keeps the handle in step with the overlay window's lifetime, so IsActiveGameplay can
        // tell the overlay apart from the game. The check below covers a handle created before
        // these handlers were attached.
        _gameOverlay.HandleCreated += (_, _) => System.Threading.Interlocked.Exchange(ref _overlayHandle, _gameOverlay.Handle);
        _gameOverlay.HandleDestroyed += (_, _) => System.Threading.Interlocked.Exchange(ref _overlayHandle, IntPtr.Zero);
        if (_gameOverlay.IsHandleCreated) _overlayHandle = _gameOverlay.Handle;
        // Game and session events go to the handlers below, which post any tray or dashboard
        // changes through PostToUiThread.
        _games.GameStarted += OnGameStarted;
        _games.GameStopped += OnGameStopped;
        _sessions.SessionCompleted += OnSessionCompleted;

        // The tray icon appears at once. Its menu is built here, which is also where
        // _monitorMenuItem gets assigned.
        _trayIcon = new NotifyIcon
        {
            Icon = _idleTrayIcon,
            Text = _monitoringEnabled ? "DorneVik - monitoring" : "DorneVik - monitoring paused",
            Visible = true,
            ContextMenuStrip = BuildTrayMenu(dataDir)
        };
        // Double-clicking the tray icon reopens or restores the classic dashboard.
        _trayIcon.DoubleClick += (_, _) => ShowDashboard();

        // Network monitoring starts whatever the game-monitoring preference is.
        _network.Start();
        // Pending fleet uploads are retried only when the user has opted in.
        if (_fleet.IsEnabled)
            TrackBackgroundTask("Fleet benchmark retry", _fleet.RetryPendingAsync(_backgroundCancellation.Token));
        TrackBackgroundTask("Feedback retry", Task.Run(() => _feedback.RetryQueuedAsync(_backgroundCancellation.Token)));
        TrackBackgroundTask("Update check", CheckForUpdateOnStartup());
        // The timer ticks on the UI thread, and MonitorTick hands the real work to a worker task.
        _monitorTimer.Tick += (_, _) => MonitorTick();
        _monitorTimer.Start();

        // Paid tiers rebuild the summary for every month that has recent sessions, in the
        // background.
        if (tier.IsPaid())
        {
            TrackBackgroundTask("Monthly report generation", Task.Run(GenerateCompletedMonthSummaries));
        }

        _trayIcon.ShowBalloonTip(4000, "DorneVik",
            _monitoringEnabled
                ? "Running in the notification area. Game monitoring is active."
                : "Running in the notification area. Choose Monitor Games to begin capture.",
            ToolTipIcon.Info);
        // The listener blocks on wait handles, so it gets a dedicated long-running thread instead
        // of a pool thread. It exits once shutdown cancels its token.
        _externalShutdownListener = Task.Factory.StartNew(ListenForExternalShutdown,
            _externalShutdownCancellation.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        // Opening the dashboard also sets the acknowledged event, so a second launch made during
        // startup can find this instance.
        ShowDashboard();
    }

    /// <summary>
    /// Goes through PostToUiThread so any thread can request a balloon. Once shutdown has started,
    /// the balloon is dropped.
    /// </summary>
    private void ShowReviewBalloon(int timeout, string title, string text, ToolTipIcon icon)
    {
        PostToUiThread(() => _trayIcon.ShowBalloonTip(timeout, title, text, icon));
    }

    /// <summary>
    /// Holds at most one app-shell window. It is cleared when the window closes, so the next
    /// request builds a new one.
    /// </summary>
    private UI.Shell.AppShellForm? _appShell;

    private void ShowAppShell()
    {
        // An existing shell is restored from minimized and brought forward instead of opening a
        // second window.
        if (_appShell is { IsDisposed: false })
        {
            if (_appShell.WindowState == FormWindowState.Minimized)
                _appShell.WindowState = FormWindowState.Normal;
            _appShell.Show();
            _appShell.Activate();
            return;
        }
        _appShell = new UI.Shell.AppShellForm(BuildAppShellHost());
        // If the shell reports that it cannot run, the reason is logged and shown, and the classic
        // dashboard opens in its place.
        _appShell.Unavailable += reason =>
        {
            _actionLog.Record("app-shell", "unavailable", reason);
            ShowReviewBalloon(8000, "Opening the classic dashboard", reason, ToolTipIcon.Info);
            ShowDashboard();
        };
        _appShell.FormClosed += (_, _) => _appShell = null;
        _appShell.Show();
    }

    /// <summary>
    /// Reads a positive integer TargetFps from capture.json in the capture folder. A missing or
    /// unreadable file, bad JSON, a missing or non-integer property, or a value of zero or less all
    /// give 60. For example, TargetFps 144 returns 144 and TargetFps 0 returns 60.
    /// </summary>
    private static int CaptureTargetFps(string captureDirectory)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(captureDirectory, "capture.json")));
            if (document.RootElement.TryGetProperty("TargetFps", out var value) && value.TryGetInt32(out var fps) && fps > 0)
                return fps;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        return 60;
    }

    /// <summary>Wires the native shell to the tray's live services. Every callback's
    /// data is read fresh on each render; none of this copies the engine's internal state.</summary>
    private UI.Shell.AppShellHost BuildAppShellHost() => new()
    {
        State = () =>
        {
            // The display name comes from the matching library profile and falls back to the
            // window title. With no active game, activeGame is null.
            var active = _games.GetActiveGame();
            string? name = active == null ? null
                : (_gameLibrary.Games.FirstOrDefault(profile => GameEntitlementIdentity.Matches(profile, active))
                    ?.GameName ?? active.WindowTitle);
            return new
            {
                plan = _licenseGrant.Tier, monitoring = _monitoringEnabled,
                activeGame = active == null ? null : new
                {
                    name, process = active.ProcessName, licensed = IsLiveGameEntitled(active)
                },
                recording = _reviewRecording.IsRecording, recordingStatus = _reviewRecording.StatusText,
                recordedFrames = _reviewRecording.CapturedGameplayFrameCount,
            };
        },
        Games = () => _gameLibrary.Games.Where(game => game.VerifiedThisScan).Select(game => new
        {
            name = game.GameName, launcher = game.Launcher, version = game.Version,
            lastPlayed = game.LastPlayedAt, playCount = game.PlayCount, art = ArtworkDataUrl(game.ArtworkPath),
            licensed = _developmentDemo || IsGameIdEntitled(GameEntitlementIdentity.For(game)),
        }).OrderByDescending(game => game.licensed).ThenByDescending(game => game.lastPlayed).ToList(),
        Replay = () =>
        {
            // Only the first saved replay is considered. If there is none, or it is not entitled
            // for its game, the view is null.
            var latest = _reviewAnalysis.SavedReplays().FirstOrDefault();
            if (latest == null || !IsReplayEntitled(latest)) return null;
            // The full-quality replay.mp4 is preferred over the analysis video, and each source
            // gets its frame rate in a different way.
            string hd = Path.Combine(latest.Directory, "replay.mp4");
            string analyzed = Path.Combine(latest.Directory, "analysis", "review.mp4");
            string coachingPath = Path.Combine(latest.Directory, "analysis", "coaching.json");
            JsonElement? coaching = null;
            // Coaching data is optional. A missing or unreadable file leaves Coaching null instead
            // of failing the whole view.
            try
            {
                if (File.Exists(coachingPath))
                {
                    using var document = JsonDocument.Parse(File.ReadAllText(coachingPath));
                    // Clone detaches the element from the document, which is disposed when this
                    // block ends.
                    coaching = document.RootElement.Clone();
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException) { }
            // When replay.mp4 exists, VideoFile is "replay.mp4", IsHd is true and Fps comes from
            // capture.json. With only analysis/review.mp4, IsHd is false and ReadReviewVideoFps
            // gets 20 as its fallback. With neither file, VideoFile is null.
            return new UI.Shell.ReplayView
            {
                Directory = latest.Directory, GameName = latest.GameName, CapturedAtUtc = latest.CapturedAtUtc,
                FrameCount = latest.FrameCount, HasAudio = latest.HasAudio, Analyzed = latest.ReportPath != null,
                VideoFile = File.Exists(hd) ? "replay.mp4" : File.Exists(analyzed) ? "analysis/review.mp4" : null,
                IsHd = File.Exists(hd),
                Fps = File.Exists(hd) ? CaptureTargetFps(latest.Directory)
                    : ReviewAnalysisService.ReadReviewVideoFps(Path.GetDirectoryName(analyzed), ReviewVideoFps),
                Coaching = coaching
            };
        },
        Performance = () =>
        {
            // FPS figures are published only while capture runs and discovery has finished.
            // Otherwise fps is null and the frame-time list is empty.
            var stats = _fps.GetStats();
            bool live = _fps.IsRunning && !_fps.IsDiscovering;
            // Copied to a local so that the null check and every field read use the same snapshot,
            // even if the worker replaces it in between.
            var snap = _latestSnapshot;
            return new
            {
                fps = live ? new { current = stats.CurrentFps, average = stats.AverageFps, onePercentLow = stats.OnePercentLowFps,
                    frameTimeMs = stats.AverageFrameTimeMs, p99FrameTimeMs = stats.P99FrameTimeMs, stutterPercent = stats.StutterFramePercent } : null,
                recentFrameTimesMs = live ? _fps.GetRecentFrameTimes(120) : new List<double>(),
                hardware = snap == null ? null : new
                {
                    cpuLoad = snap.CpuLoadPercent, cpuTemp = snap.CpuTempC, gpuLoad = snap.GpuLoadPercent,
                    gpuTemp = snap.GpuTempC, vramUsedMb = snap.GpuVramUsedMb, vramTotalMb = snap.GpuVramTotalMb,
                    ramUsedGb = snap.RamUsedGb, ramTotalGb = snap.RamTotalGb
                }
            };
        },
        SetRecording = (owner, on) =>
        {
            // A request that matches the current state returns a message and leaves the recorder
            // alone.
            if (on == _reviewRecording.IsRecording)
                return on ? "Already recording." : "Not recording.";
            // Starting requires the user to confirm replacing the current replay, in a dialog
            // owned by the calling window.
            if (on && !_mainForm.ConfirmReplaceCurrentReplay(owner))
                return "Recording not started. Your replay is unchanged.";
            // Recording can start by another route while the dialog is open, so the state is
            // checked again before starting.
            if (on && _reviewRecording.IsRecording)
                return "Already recording.";
            bool changed = SetReviewRecording(on);
            if (on)
            {
                return changed ? "Recording armed. Click into your game to start capturing."
                    : _reviewRecording.LastError ?? "Recording could not start.";
            }
            // After a stop, a recorder error replaces the plain "saved" message with one that
            // carries the error.
            string? error = _reviewRecording.LastError;
            return error == null ? "Recording saved." : "Recording stopped: " + error;
        },
        ExportReplay = () =>
        {
            // Exports are refused once shutdown begins, because the recorder is disposed after the
            // running exports drain.
            if (_stopping) return Task.FromResult((false, "DorneVik is closing. Export the replay after it restarts."));
            // The export runs on the thread pool so the shell stays responsive. The shared lock
            // keeps it from overlapping an export started from the dashboard.
            var task = Task.Run(() =>
            {
                var latest = _reviewAnalysis.SavedReplays().FirstOrDefault();
                if (latest == null) return (false, "There is no saved replay to export yet.");
                lock (_exportLock)
                {
                    return _reviewAnalysis.ExportReplay(latest, out string? path, out string error)
                        ? (true, path!) : (false, error);
                }
            });
            // The task goes into both lists. _backgroundTasks gives a status line and the timed
            // final wait, and _replayExports gives the untimed wait before the recorder is
            // disposed.
            TrackBackgroundTask("Replay export", task);
            lock (_taskLock)
            {
                // Pruning completed entries keeps the list limited to exports that are still
                // running.
                _replayExports.RemoveAll(task => task.IsCompleted);
                _replayExports.Add(task);
            }
            return task;
        },
        OpenClassic = ShowDashboard
    };

    /// <summary>
    /// A replay is entitled when some library profile lists its directory among its review
    /// captures, or has the same game name ignoring case, and that profile's game id is entitled.
    /// With no matching profile the replay is not entitled, except in demo mode.
    /// </summary>
    private bool IsReplayEntitled(ReviewCaptureInfo replay)
    {
        if (_developmentDemo) return true;
        var profile = _gameLibrary.Games.FirstOrDefault(item =>
            item.ReviewCaptureDirectories.Any(directory => directory.Equals(replay.Directory, StringComparison.OrdinalIgnoreCase)) ||
            item.GameName.Equals(replay.GameName, StringComparison.OrdinalIgnoreCase));
        return profile != null && IsGameIdEntitled(GameEntitlementIdentity.For(profile));
    }

    /// <summary>
    /// Checks every entitled id and then the selected game, comparing with IsSameGame instead of
    /// plain string equality.
    /// </summary>
    private bool IsGameIdEntitled(string gameId)
    {
        return _licenseGrant.EntitledGameIds.Any(id => GameEntitlementIdentity.IsSameGame(id, gameId)) ||
               (_licenseGrant.SelectedGameId is { } selected && GameEntitlementIdentity.IsSameGame(selected, gameId));
    }

    /// <summary>
    /// A running game is entitled when any library profile matches it and that profile's id is
    /// entitled.
    /// </summary>
    private bool IsLiveGameEntitled(DetectedGame game)
    {
        return _developmentDemo || _gameLibrary.Games.Any(profile =>
            GameEntitlementIdentity.Matches(profile, game) && IsGameIdEntitled(GameEntitlementIdentity.For(profile)));
    }

    /// <summary>
    /// Embeds artwork as a data URL. It returns null for an empty path, a missing file, a file over
    /// 1,500,000 bytes or a read error. .png and .webp get their own MIME type and any other
    /// extension is labelled image/jpeg, so a 900 KB cover.png becomes "data:image/png;base64,…".
    /// </summary>
    private static string? ArtworkDataUrl(string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) || new FileInfo(path).Length > 1_500_000) return null;
            string mime = Path.GetExtension(path).ToLowerInvariant() switch { ".png" => "image/png", ".webp" => "image/webp", _ => "image/jpeg" };
            return "data:" + mime + ";base64," + Convert.ToBase64String(File.ReadAllBytes(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Menu handlers run on the UI thread. The preset list is read from the engine once, when the
    /// menu is built.
    /// </summary>
    private ContextMenuStrip BuildTrayMenu(string dataDir)
    {
        var menu = Theme.MakeMenu();

        menu.Items.Add("Open dashboard", null, (_, _) => ShowDashboard());
        menu.Items.Add("Open the new app (preview)", null, (_, _) => ShowAppShell());
        menu.Items.Add("System details", null, (_, _) => { ShowDashboard(); _mainForm.ShowSystemDetails(); });
        menu.Items.Add("Past review recordings", null, (_, _) => ShowReviewRecordings());
        _monitorMenuItem = new ToolStripMenuItem(_monitoringEnabled ? "Pause game monitoring" : "Monitor games");
        _monitorMenuItem.Click += (_, _) => SetMonitoringEnabled(dataDir, !_monitoringEnabled);
        menu.Items.Add(_monitorMenuItem);
        menu.Items.Add("Visit DorneVik.com", null, (_, _) => OpenExternalTarget("https://DorneVik.com"));
        menu.Items.Add(new ToolStripSeparator());

        var profiles = new ToolStripMenuItem("Manual advanced presets");
        foreach (var preset in _engine.Presets)
        {
            // Each item's handler captures its own preset from the loop variable.
            profiles.DropDownItems.Add(preset.Name, null, (_, _) =>
            {
                _actionLog.Record($"preset:{preset.Name}", "started");
                // Presets are refused while any game is detected, so no system change is applied
                // during a running game.
                if (_games.GetActiveGame() != null)
                {
                    _trayIcon.ShowBalloonTip(6000, "DorneVik - anti-cheat safety",
                        "Close the game before applying a system preset. DorneVik does not alter a live protected game process.",
                        ToolTipIcon.Warning);
                    return;
                }
                // A restore point must succeed before anything is applied. If it fails, the preset
                // is abandoned and the backup message is shown.
                var backup = _backup.CreateRestorePoint();
                if (!backup.created)
                {
                    _trayIcon.ShowBalloonTip(7000, "DorneVik - backup required", backup.message, ToolTipIcon.Warning);
                    return;
                }

                // The result gives the applied count, the failures and a reboot flag. For example,
                // 12 applied with 2 failures logs completed-with-failures, and the balloon reads
                // "<name>: applied 12 tweaks. 2 failed." with " Restart required for some."
                // inserted when a reboot is needed.
                var (applied, failures, rebootRequired) = _engine.ApplyPreset(preset);
                _actionLog.Record($"preset:{preset.Name}", failures.Count == 0 ? "completed" : "completed-with-failures",
                    $"{applied} applied; {failures.Count} failed");
                string msg = $"{preset.Name}: applied {applied} tweaks." +
                    (rebootRequired ? " Restart required for some." : "") +
                    (failures.Count > 0 ? $" {failures.Count} failed." : "");
                _trayIcon.ShowBalloonTip(5000, "DorneVik", msg, ToolTipIcon.Info);
            });
        }
        menu.Items.Add(profiles);
        // Restoring defaults skips the active-game check and the restore point that presets
        // require.
        menu.Items.Add("Restore all defaults", null, (_, _) =>
        {
            _actionLog.Record("restore-defaults", "started");
            var (reverted, failures) = _engine.RestoreDefaults();
            _actionLog.Record("restore-defaults", failures.Count == 0 ? "completed" : "completed-with-failures",
                $"{reverted} reverted; {failures.Count} failed");
            _trayIcon.ShowBalloonTip(5000, "DorneVik",
                $"Restored {reverted} tweaks to Windows defaults." + (failures.Count > 0 ? $" {failures.Count} failed." : ""),
                ToolTipIcon.Info);
        });

        menu.Items.Add(new ToolStripSeparator());
        // The folder opens through the shell, and any failure becomes a balloon instead of an
        // exception.
        menu.Items.Add("Open reports folder", null, (_, _) => OpenExternalTarget(_reports.ReportsDirectory));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => ExitApplication());
        return menu;
    }

    /// <summary>
    /// Called by the timer, after monitoring is enabled and when review mode ends, and every caller
    /// shares one worker slot. The enable flag is read once here and checked again under the
    /// lifecycle lock, so a pause made in between ends the pass before detection.
    /// </summary>
    private void MonitorTick()
    {
        if (_stopping || _reviewMode) return;
        bool monitoringGames = _monitoringEnabled;
        // Exchange returns the old value. A nonzero value means a pass is still running, so this
        // call is skipped.
        if (System.Threading.Interlocked.Exchange(ref _reading, 1) != 0) return;

        // Only the latest worker is kept. A new worker starts only after the previous one has
        // reset _reading, so at most one pass runs at a time.
        _monitorTask = Task.Run(() =>
        {
            try
            {
                _monitorStatus = "Checkpoint: reading sensors";
                HardwareSnapshot? snapshot = null;
                // If a sensor read fails, _latestSnapshot keeps its old value while detection and
                // sampling get null for this pass.
                try
                {
                    snapshot = _hardware.Read();
                    _latestSnapshot = snapshot;
                }
                catch (Exception ex)
                {
                    // Sensor drivers are diagnostic, never a reason to lose completed gameplay telemetry.
                    _monitorStatus = "Sensor degraded; continuing gameplay telemetry: " + ex.GetBaseException().Message;
                    _actionLog.Record("hardware-monitor", "degraded", ex.Message);
                }
                // While monitoring is paused, only sensors are read, and the status shows the
                // sensor count and the time of the read.
                if (!monitoringGames)
                {
                    _monitorStatus = _latestSnapshot is { } current
                        ? $"{current.Sensors.Count:N0} live sensors  //  game monitoring paused  //  updated {current.Timestamp:T}"
                        : "Hardware sensors unavailable; game monitoring paused";
                    return;
                }
                _monitorStatus = "Checkpoint: detecting games";
                lock (_monitorLifecycleLock)
                {
                    // Checked again under the lock, because monitoring may have been paused or
                    // shutdown begun after this pass was scheduled.
                    if (!_monitoringEnabled || _stopping) return;
                    if (_games.CurrentGame == null)
                    {
                        // Start frame discovery before polling game candidates so frames presented
                        // while detection runs are not lost.
                        _fps.StartDiscovery();
                    }
                    // Detection receives the snapshot and the id of the process currently
                    // presenting frames as evidence for choosing the game.
                    _games.Poll(snapshot, _fps.GetPresentingProcessId());
                    if (_games.CurrentGame != null)
                    {
                        // Aggregates are refreshed and a session sample taken only while a game is
                        // current after this poll.
                        _fps.RefreshAggregates();
                        _sessions.Sample(snapshot);
                    }
                }
                // A pass that finished without a snapshot still reports monitoring as active.
                _monitorStatus = _latestSnapshot is { } healthy
                    ? $"Healthy; last checkpoint {healthy.Timestamp:T}"
                    : "Gameplay monitoring active; hardware sensors unavailable this pass";
            }
            catch (Exception ex)
            {
                _monitorStatus = "Degraded: " + ex.GetBaseException().Message;
            }
            finally
            {
                // Released in finally so that an exception can never leave the slot claimed, which
                // would stop every later pass.
                System.Threading.Interlocked.Exchange(ref _reading, 0);
            }
        });
    }

    /// <summary>
    /// Entering review mode stops FPS capture and makes MonitorTick return early. Leaving it runs
    /// one pass at once instead of waiting for the timer. Requests are ignored once shutdown has
    /// begun.
    /// </summary>
    private void SetReviewMode(bool enabled)
    {
        if (_stopping)
            return;
        _reviewMode = enabled;
        if (enabled)
        {
            _fps.Stop();
            _monitorStatus = "Paused for exclusive review playback";
            _actionLog.Record("review-mode", "entered",
                "Gameplay ETW and sensor polling paused for local review playback.");
        }
        else
        {
            MonitorTick();
            _actionLog.Record("review-mode", "exited", "Gameplay monitoring resumed.");
        }
    }

    /// <summary>
    /// A library write failure only updates the status. A session-start failure is logged and shown
    /// as a warning, and returns before the switch to the active profile, so the timer stays at 4
    /// seconds.
    /// </summary>
    private void OnGameStarted(DetectedGame game)
    {
        _actionLog.Record("game-session", "started", game.ProcessName);
        try
        {
            // The game is marked with sessionCompleted false here and true in OnGameStopped.
            _gameLibrary.MarkPlayed(game, sessionCompleted: false);
        }
        catch (Exception ex)
        {
            _monitorStatus = "User game profile write failed: " + ex.Message;
        }
        try
        {
            _sessions.OnGameStarted(game);
        }
        catch (Exception ex)
        {
            // The game has already launched; preserved monitoring state is safer than
            // closing the tray app and losing the asynchronous capture session.
            _monitorStatus = "Session start failed: " + ex.Message;
            _actionLog.Record("game-session", "failed", game.ProcessName + ": " + ex.GetBaseException().Message);
            PostToUiThread(() => _trayIcon.ShowBalloonTip(6000, "Monitoring degraded", ex.Message, ToolTipIcon.Warning));
            return;
        }
        // Tray and timer changes are posted to the UI thread. The overlay is refreshed at once
        // instead of waiting for its next update.
        PostToUiThread(() =>
        {
            // Fast telemetry only while a game session is active.
            _monitorTimer.Interval = 1000;
            _trayIcon.Icon = _activeTrayIcon;
            // The tooltip is cut to 63 characters, so a 70-character process line keeps only its
            // first 63.
            _trayIcon.Text = Truncate("DorneVik - " + game.ProcessName, 63);
            _gameOverlay.RefreshNow();
            _trayIcon.ShowBalloonTip(3000, "Game detected",
                $"Monitoring {game.ProcessName} ({game.DetectionReason}). " +
                "DorneVik runs below normal priority to preserve game responsiveness.", ToolTipIcon.Info);
        });
    }

    /// <summary>
    /// Each step has its own try, so a failure in the recording stop, the library update or session
    /// finalization does not skip the steps after it, and the timer always goes back to 4 seconds.
    /// </summary>
    private void OnGameStopped(DetectedGame game)
    {
        try
        {
            // A game can exit through paths other than Stop (Alt+F4, Task Manager, a launcher
            // swap). Never leave a recording armed for a game that is gone.
            if (_reviewRecording.HasActiveCapture && _reviewRecording.ActiveProcessName.Equals(game.ProcessName, StringComparison.OrdinalIgnoreCase))
                SetReviewRecording(false);
        }
        catch (Exception ex)
        {
            _actionLog.Record("review-recording", "stop-failed", ex.GetBaseException().Message);
        }
        try
        {
            _gameLibrary.MarkPlayed(game, sessionCompleted: true);
        }
        catch (Exception ex)
        {
            _actionLog.Record("game-library", "session-count-failed", ex.GetBaseException().Message);
        }
        // Logged before finalization, so a failure during it still leaves a record that the
        // session was being closed.
        _actionLog.Record("game-session", "finishing", game.ProcessName);
        try
        {
            _sessions.OnGameStopped(game);
            _actionLog.Record("game-session", "completed", game.ProcessName);
        }
        catch (Exception ex)
        {
            // Preserve telemetry monitoring even if finalization fails; the tray host must remain reachable.
            _monitorStatus = "Session finalization failed: " + ex.Message;
            _actionLog.Record("game-session", "failed", game.ProcessName + ": " + ex.GetBaseException().Message);
            PostToUiThread(() => _trayIcon.ShowBalloonTip(6000, "Session finalization failed", ex.Message, ToolTipIcon.Warning));
        }
        PostToUiThread(() =>
        {
            // Return to the deliberately slower no-game profile only after finalization has
            // completed, so an active session is never starved of process/window evidence.
            _monitorTimer.Interval = 4000;
            _trayIcon.Icon = _idleTrayIcon;
            _trayIcon.Text = "DorneVik - monitoring";
        });
    }

    /// <summary>Finalizes the capture and the user's decision before reporting its real outcome.</summary>
    private string? StopAndKeepRecording(out bool saved)
    {
        // Read before Stop so that these values describe the capture being stopped.
        string? directory = _reviewRecording.CurrentDirectory;
        string gameName = _reviewRecording.ActiveGameName;
        string processName = _reviewRecording.ActiveProcessName;
        _reviewRecording.Stop();
        // A capture counts as saved only when its directory holds capture.json. A null directory
        // means not saved.
        saved = directory is not null && File.Exists(Path.Combine(directory, "capture.json"));
        if (saved)
        {
            // Every saved capture is registered with the game library, including ones that ended
            // with a problem.
            _gameLibrary.RecordReviewCapture(gameName, processName, directory!);
            // A capture that ended with a problem or without gameplay frames does not
            // replace the earlier replay.
            if (_reviewRecording.LastError != null || _reviewRecording.CapturedGameplayFrameCount <= 0)
            {
                _actionLog.Record("review-recording", "kept-previous",
                    "Recording ended with a problem, so the earlier replay was kept.");
                return directory;
            }
            // A new replay replaces the previous ones: don't leave duplicates behind.
            var replaced = _replaysToReplace;
            // The list is taken and cleared before removal, so it applies to this recording only.
            // Only the replays the user was offered when recording started can be removed.
            _replaysToReplace = [];
            // Returns how many replays were removed. Cleanup that could not finish is reported
            // through LastCleanupError and logged as pending.
            var removed = _reviewAnalysis.RemoveOtherReplays(directory!, replaced);
            if (removed > 0)
                _actionLog.Record("review-recording", "replaced-previous", $"{removed} earlier replay(s) removed to keep one replay");
            if (_reviewAnalysis.LastCleanupError is { } pending)
                _actionLog.Record("review-recording", "cleanup-pending", pending);
        }
        return directory;
    }

    /// <summary>Starts or truthfully stops native observation. The UI never stops unless resources stop.</summary>
    private bool SetReviewRecording(bool enabled)
    {
        // Returns false only when a start fails. A stop always returns true, even when nothing was
        // saved, and its outcome goes to the balloon and the log instead.
        if (enabled)
        {
            // Resolve the current source before flipping UI state: friendly launchers can
            // expose the real game process only after their process tree has been indexed.
            var liveGame = _games.GetActiveGame();
            if (liveGame == null)
            {
                ShowReviewBalloon(6000, "No active game", "Start and select the game first. DorneVik records only a live, verified game session.", ToolTipIcon.Warning);
                return false;
            }
            // The game is licensed when a library profile matches the live game and an entitled or
            // selected id Covers that profile's id, and demo mode always counts as licensed. The
            // flag is passed to Start either way.
            bool licensed = _developmentDemo || _gameLibrary.Games.Any(profile =>
                GameEntitlementIdentity.Matches(profile, liveGame) &&
                (_licenseGrant.EntitledGameIds.Any(id => GameEntitlementIdentity.Covers(id, GameEntitlementIdentity.For(profile))) ||
                 _licenseGrant.SelectedGameId is { } selected && GameEntitlementIdentity.Covers(selected, GameEntitlementIdentity.For(profile))));
            // The offered list is used up even if Start fails, so a later start only replaces
            // replays the user lists again.
            var offeredReplays = _offeredReplays;
            _offeredReplays = [];
            if (!_reviewRecording.Start(liveGame, licensed))
            {
                _actionLog.Record("review-recording", "start-failed", _reviewRecording.LastError);
                return false;
            }
            // Stored only after a successful start, for StopAndKeepRecording to remove later.
            _replaysToReplace = offeredReplays;
            _actionLog.Record("review-recording", "started", _reviewRecording.CurrentDirectory ?? "unknown directory");
            ShowReviewBalloon(6000, "Recording armed - click into your game",
                "Capture runs while the game window is focused and pauses in menus, chat and other windows. Saving to: " + _reviewRecording.CaptureRoot,
                ToolTipIcon.Info);
            return true;
        }
        string? directory = StopAndKeepRecording(out bool saved);
        _actionLog.Record("review-recording", saved ? "stopped" : "not-saved",
            (directory ?? "capture folder unavailable") + (_reviewRecording.LastError is { } reason ? " - " + reason : ""));
        // A clean save is shown as Info with the frame count and folder, for example "1,234 frames
        // saved to <folder>". A save with an error shows the error as a warning. An unsaved
        // capture shows the error, or "No gameplay frames were captured.", as a warning.
        ShowReviewBalloon(9000,
            saved ? _reviewRecording.LastError == null ? "Review capture saved" : "Review capture saved with problems" : "Recording not saved",
            saved
                // LastError is set when the saved capture is NOT guaranteed complete
                // (an artifact failed to save) - flag it honestly as a warning
                ? _reviewRecording.LastError ?? $"{_reviewRecording.CapturedGameplayFrameCount:N0} frames saved to {directory}"
                : _reviewRecording.LastError ?? "No gameplay frames were captured.",
            saved && _reviewRecording.LastError == null ? ToolTipIcon.Info : ToolTipIcon.Warning);
        return true;
    }

    /// <summary>
    /// Zero never matches, the game's own id matches at once, and this process never matches, which
    /// keeps its own windows out. Any other id is resolved once per pair of game id and candidate
    /// id and then cached. The whole cache is cleared when it grows past 256 entries.
    /// </summary>
    private static bool IsGameProcess(DetectedGame game, uint processId)
    {
        if (processId == 0)
            return false;
        // The native id is unsigned while process ids in .NET are int, so it is cast before
        // comparing.
        if ((int)processId == game.ProcessId)
            return true;
        if ((int)processId == Environment.ProcessId)
            return false;
        if (GameProcessCache.Count > 256)
            GameProcessCache.Clear();
        return GameProcessCache.GetOrAdd((game.ProcessId, processId),
            key => MatchesGameProcess(game, key.CandidateProcessId));
    }

    /// <summary>
    /// A candidate matches when its process name equals the game's, ignoring case, or when its
    /// executable is in the same directory as the game's executable. A process that cannot be
    /// opened or inspected returns false.
    /// </summary>
    private static bool MatchesGameProcess(DetectedGame game, uint processId)
    {
        // Same executable name or executable directory: deliberately reject unrelated software.
        try
        {
            using var process = Process.GetProcessById((int)processId);
            if (process.ProcessName.Equals(game.ProcessName, StringComparison.OrdinalIgnoreCase))
                return true;
            string? gameDirectory = string.IsNullOrWhiteSpace(game.ExecutablePath)
                ? null : Path.GetDirectoryName(game.ExecutablePath);
            // Reading MainModule can throw Win32Exception for processes this one cannot inspect,
            // and the catch below handles that.
            string? processPath = process.MainModule?.FileName;
            return gameDirectory != null && processPath != null &&
                string.Equals(Path.GetDirectoryName(processPath), gameDirectory, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or NotSupportedException or System.ComponentModel.Win32Exception)
        {
            return false; // process may have exited or belongs to an inaccessible session
        }
    }

    /// <summary>
    /// This is the gate handed to the recorder. It returns false when detection has moved to a game
    /// with a different id and name, when no window or the overlay is in front, when the front
    /// window belongs to an unrelated process, or when the game's window title names a menu or
    /// social screen.
    /// </summary>
    private bool IsActiveGameplay(DetectedGame game)
    {
        var active = _games.GetActiveGame();
        if (active != null && active.ProcessId != game.ProcessId &&
            !active.ProcessName.Equals(game.ProcessName, StringComparison.OrdinalIgnoreCase))
            return false;
        IntPtr foreground = NativeMethods.GetForegroundWindow();
        if (foreground == IntPtr.Zero) return false;
        // The overlay sits on top of the game; while it is the foreground window no
        // gameplay is being captured.
        if (foreground == System.Threading.Interlocked.CompareExchange(ref _overlayHandle, IntPtr.Zero, IntPtr.Zero)) return false;
        // The front window's owning process id is what links it back to the game.
        NativeMethods.GetWindowThreadProcessId(foreground, out uint processId);
        if (!IsGameProcess(game, processId)) return false;
        try
        {
            using var process = Process.GetProcessById((int)processId);
            string title = process.MainWindowTitle;
            // Matched as substrings of the title, ignoring case, so a title such as "Settings -
            // Graphics" returns false. A title with none of these terms counts as gameplay.
            string[] pausedTerms = ["chat", "lobby", "loadout", "main menu", "pause menu", "settings",
                "social", "matchmaking", "queue", "server browser"];
            return !pausedTerms.Any(term =>
                title.Contains(term, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // A process that exits between the id lookup and reading its title counts as not
            // gameplay.
            return false;
        }
    }

    /// <summary>
    /// Logs the session and feeds the coach, with a coach failure only logged. It starts a fleet
    /// comparison when the user has opted in, posts the summary balloon and dashboard refresh, and
    /// for paid tiers rebuilds last month's summary during the first three days of a month. A
    /// session that ends on the 2nd rebuilds the previous month; one that ends on the 4th does not.
    /// </summary>
    private void OnSessionCompleted(GameSession session)
    {
        _actionLog.Record("game-session", "saved",
            $"{session.ProcessName}: {session.Duration:hh\\:mm\\:ss}, " +
            $"{session.FinalFpsStats.FrameCount} frames, {session.HardwareSamples.Count} hardware samples");
        try
        {
            _coach.RecordCompletedSession(session);
        }
        catch (Exception ex)
        {
            _actionLog.Record("game-session", "coaching-save-failed", ex.GetBaseException().Message);
        }
        if (_fleet.IsEnabled)
            TrackBackgroundTask("Fleet benchmark comparison", CompareWithFleetAsync(session, _backgroundCancellation.Token));
        PostToUiThread(() =>
        {
            // FPS details appear only when an average above zero was recorded.
            _trayIcon.ShowBalloonTip(6000, "Session report ready",
                $"{session.ProcessName}: {session.Duration:hh\\:mm\\:ss} played" +
                (session.FinalFpsStats.AverageFps > 0
                    ? $", avg {session.FinalFpsStats.AverageFps:0} FPS (1% low {session.FinalFpsStats.OnePercentLowFps:0})."
                    : ".") +
                " Double-click to review findings and the next safe improvement.", ToolTipIcon.Info);
            _mainForm.RefreshCompletedSession();
        });

        // Auto-generate monthly summary
        if (_licenseTier.IsPaid())
        {
            var prevMonth = DateTime.Now.AddMonths(-1);
            if (DateTime.Now.Day <= 3) // First few days of new month
                _reports.GenerateMonthlySummary(prevMonth);
        }
    }

    /// <summary>
    /// A null comparison that comes with an error is logged as queued. Otherwise the session is
    /// saved once with the comparison attached and saved again after the recommendations are
    /// appended.
    /// </summary>
    private async Task CompareWithFleetAsync(GameSession session, CancellationToken cancellationToken)
    {
        var comparison = await _fleet.CompareAsync(session, cancellationToken);
        if (comparison is null)
        {
            if (_fleet.LastError is not null)
                _actionLog.Record("fleet-benchmark", "queued", _fleet.LastError);
            return;
        }

        session.FleetComparison = comparison;
        // The session is already saved. Store the asynchronous comparison beside it so an
        // application exit cannot replace the session with a comparison-less object in memory.
        _reports.SaveReports(session);
        // A confidence of 87.4 gives "FLEET 87% confidence: <title>. <action>".
        foreach (var recommendation in comparison.Recommendations)
            session.Recommendations.Add(
                $"FLEET {recommendation.ConfidencePercent:0}% confidence: {recommendation.Title}. {recommendation.Action}");
        // The second save stores the appended recommendations with the report.
        _reports.SaveReports(session);
        _actionLog.Record("fleet-benchmark", "compared",
            $"{comparison.Cohort}: percentile {comparison.AverageFpsPercentile:0}, {comparison.CohortSampleCount} comparable runs");
        PostToUiThread(() => _mainForm.RefreshCompletedSession());
    }

    /// <summary>
    /// Also answers a second launch: setting the acknowledged event tells TryShowExistingDashboard
    /// that this instance is alive. After shutdown has disposed the event, the Set is skipped.
    /// </summary>
    private void ShowDashboard()
    {
        _mainForm.Show();
        if (_mainForm.WindowState == FormWindowState.Minimized)
            _mainForm.WindowState = FormWindowState.Normal;
        _mainForm.Activate();
        try
        {
            _dashboardAcknowledgedSignal.Set();
        }
        catch (ObjectDisposedException) { }
    }

    private void ShowReviewRecordings()
    {
        ShowDashboard();
        _mainForm.ShowReviewRecordings();
    }

    /// <summary>
    /// Failures are shown as a status line and a balloon instead of being thrown. A null Process
    /// returned by Start counts as a failure.
    /// </summary>
    private void OpenExternalTarget(string target)
    {
        try
        {
            // Finding/report paths are non-executable data. Let Windows resolve them via
            // its registered shell handlers instead of making DorneVik the process owner. A null
            // process means an already running handler took the request.
            var startInfo = new ProcessStartInfo(target) { UseShellExecute = true };
            using var process = Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            _monitorStatus = "Open action failed: " + ex.Message;
            _trayIcon.ShowBalloonTip(6000, "Could not open item", ex.Message, ToolTipIcon.Warning);
        }
    }

    /// <summary>
    /// Only the first call starts shutdown. The returned task is not awaited, because ShutdownAsync
    /// posts Application.Exit itself when it finishes.
    /// </summary>
    private void ExitApplication()
    {
        if (_stopping)
            return;
        _stopping = true;
        _ = ShutdownAsync();
    }

    /// <summary>
    /// The order matters. Detection stops and the open session is finalized first, then the tray
    /// icon is removed. Running work then drains (the monitor pass, dashboard operations and replay
    /// exports) before the services it uses are disposed. Last, the signals are released and
    /// Application.Exit is posted. Each wait is capped at three seconds, except the one for replay
    /// exports.
    /// </summary>
    private async Task ShutdownAsync()
    {
        DetectedGame? finalizingGame;
        // Done under the lifecycle lock so that no poll can start a session after monitoring has
        // been switched off.
        lock (_monitorLifecycleLock)
        {
            _monitoringEnabled = false;
            finalizingGame = _games.StopMonitoring();
        }
        try
        {
            _monitorTimer.Stop();
            // Cancels the fleet, feedback, update and analysis work that received the background
            // token.
            _backgroundCancellation.Cancel();
            _monitorStatus = "Stopping";
            _actionLog.Record("application", "stopping");
            if (finalizingGame is not null)
            {
                try
                {
                    _sessions.OnGameStopped(finalizingGame);
                }
                catch (Exception ex)
                {
                    _monitorStatus = "Session finalization: " + ex.Message;
                }
            }
            _trayIcon.Visible = false;
            _trayIcon.Dispose();

            // The recurring tick must observe cancellation; the hardware object must outlive
            // that already-running read before LibreHardwareMonitor's unmanaged handles close.
            bool monitorCompleted = true;
            // If the worker does not finish within three seconds, the hardware monitor is left
            // undisposed, so a read still running never meets closed handles.
            if (_monitorTask != null)
            {
                try
                {
                    await _monitorTask.WaitAsync(TimeSpan.FromSeconds(3));
                }
                catch (TimeoutException ex)
                {
                    monitorCompleted = false;
                    _monitorStatus = "Monitor stop: " + ex.Message;
                }
            }
            try
            {
                await _mainForm.WaitForOperationsAsync(TimeSpan.FromSeconds(3));
            }
            catch (Exception ex)
            {
                _monitorStatus = "UI operation stop: " + ex.Message;
            }
            Task[] activeReplayExports;
            lock (_taskLock)
                activeReplayExports = _replayExports.Where(task => !task.IsCompleted).ToArray();
            try
            {
                // Keep the recorder alive while running replay exports finish.
                await Task.WhenAll(activeReplayExports);
            }
            catch (Exception ex)
            {
                _monitorStatus = "Replay export stop: " + ex.Message;
            }
            _timerRes.Dispose();
            _fps.Dispose();
            _benchmark.Dispose();
            _controllerInput.Dispose();
            // A recording still running is saved through the same path as a user stop, before the
            // recorder is disposed.
            if (_reviewRecording.IsRecording)
            {
                try { StopAndKeepRecording(out _); }
                catch (Exception ex) { _actionLog.Record("review-recording", "shutdown-save-failed", ex.GetBaseException().Message); }
            }
            _reviewRecording.Dispose();
            await _network.StopAsync();
            if (monitorCompleted)
                _hardware.Dispose();

            // Any remaining background work gets three more seconds, and a timeout only changes
            // the status.
            Task[] activeBackgroundTasks;
            lock (_taskLock)
                activeBackgroundTasks = _backgroundTasks.Where(task => !task.IsCompleted).ToArray();
            if (activeBackgroundTasks.Length > 0)
            {
                try
                {
                    await Task.WhenAll(activeBackgroundTasks).WaitAsync(TimeSpan.FromSeconds(3));
                }
                catch (Exception ex)
                {
                    _monitorStatus = "Background shutdown: " + ex.Message;
                }
            }
        }
        catch (Exception ex)
        {
            _monitorStatus = "Shutdown failed: " + ex.Message;
        }
        finally
        {
            // The listener wakes on the signal or its 500 ms timeout, sees the cancellation and
            // returns. The wait for it is capped at one second before the handles are disposed.
            _externalShutdownCancellation.Cancel();
            try { _externalShutdownSignal.Set(); }
            catch (ObjectDisposedException) { }
            try { _externalShutdownListener?.Wait(TimeSpan.FromSeconds(1)); }
            catch (AggregateException) { }
            _dashboardRequestSignal.Dispose();
            _dashboardAcknowledgedSignal.Dispose();
            _externalShutdownSignal.Dispose();
            _externalShutdownCancellation.Dispose();
            _backgroundCancellation.Dispose();
            _actionLog.Record("application", "completed", "Shutdown completed after tracked operations drained or timed out.");
            // Posted directly instead of through PostToUiThread, which would drop it now that
            // _stopping is set.
            _uiContext.Post(_ => Application.Exit(), null);
        }
    }

    /// <summary>
    /// WaitAny returns 0 for shutdown, 1 for a dashboard request and WaitTimeout after 500 ms,
    /// which simply rechecks cancellation. A shutdown signal posts ExitApplication and ends the
    /// loop. The Set made during shutdown also lands here, and its posted exit is dropped because
    /// _stopping is already set.
    /// </summary>
    private void ListenForExternalShutdown()
    {
        var cancellation = _externalShutdownCancellation.Token;
        while (!cancellation.IsCancellationRequested)
        {
            var index = WaitHandle.WaitAny([_externalShutdownSignal, _dashboardRequestSignal], 500);
            if (index == 0)
            {
                PostToUiThread(ExitApplication);
                return;
            }
            if (index == 1)
                PostToUiThread(ShowDashboard);
        }
    }

    /// <summary>
    /// Called by a new launch to hand off to a running instance. Returns true only when both events
    /// exist and the running instance acknowledges within one second. Missing events, no
    /// acknowledgement and denied access all return false.
    /// </summary>
    internal static bool TryShowExistingDashboard()
    {
        try
        {
            using var request = EventWaitHandle.OpenExisting(DashboardEventName);
            using var acknowledged = EventWaitHandle.OpenExisting(DashboardAcknowledgedEventName);
            acknowledged.Reset();
            request.Set();
            // A second launch has no object reference to the older process. Only surrender its
            // activation rights after the older process proves that its tray context is alive.
            return acknowledged.WaitOne(TimeSpan.FromSeconds(1));
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            // A non-elevated launcher cannot claim an elevated instance's administrator lifetime.
            return false;
        }
    }

    /// <summary>
    /// Tasks stay in the list after they finish, and readers filter on IsCompleted. The
    /// continuation writes the final outcome to the status, for example "Update check failed:
    /// &lt;message&gt;" or "Hardware inventory completed".
    /// </summary>
    private void TrackBackgroundTask(string name, Task task)
    {
        lock (_taskLock)
            _backgroundTasks.Add(task);
        _ = task.ContinueWith(completed =>
        {
            _monitorStatus = completed.IsFaulted
                ? name + " failed: " + completed.Exception?.GetBaseException().Message
                : completed.IsCanceled ? name + " cancelled" : name + " completed";
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Errors are logged and then rethrown, so the tracked task faults and its failure shows in the
    /// status.
    /// </summary>
    private async Task CheckForUpdateOnStartup()
    {
        try
        {
            var (updateAvailable, update, message) = await _updates.CheckAsync(_backgroundCancellation.Token);
            if (updateAvailable && update is not null)
            {
                _actionLog.Record("startup-update-check", "completed", $"Update {update.Version} is available.");
                _trayIcon.ShowBalloonTip(7000, "DorneVik update available",
                    $"Version {update.Version} is ready. Open Updates & Repair to install it.", ToolTipIcon.Info);
            }
            else
            {
                _actionLog.Record("startup-update-check", "completed", message);
            }
        }
        catch (Exception ex)
        {
            _actionLog.Record("startup-update-check", "failed", ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Built fresh on every call from current service state. While monitoring is paused, only the
    /// paused message is returned.
    /// </summary>
    private string GetBackgroundStatus()
    {
        if (!_monitoringEnabled)
            return "GAME MONITORING PAUSED\nActivate Monitor Games to detect gameplay and collect FPS, temperature, fan, network and hardware telemetry.";

        // The FPS line is chosen in this order: running with discovery finished, then discovering,
        // then a stored error, then waiting.
        string fps = _fps.IsRunning && !_fps.IsDiscovering
            ? "FPS capture active"
            : _fps.IsDiscovering ? "FPS signal active; waiting for a game process to present frames"
            : _fps.LastError != null ? "FPS unavailable: " + _fps.LastError : "FPS waiting for game";
        return "Monitor: " + _monitorStatus +
               "\nNetwork: " + _network.Status + (_network.LastError != null ? " (" + _network.LastError + ")" : "") +
               "\n" + fps +
               "\nTimer: " + (_timerRes.LastError ?? (_timerRes.IsActive ? "Active" : "Inactive")) +
               "\nUpdates: " + _updates.Status +
               "\nFeedback: " + _feedback.Status +
               (_actionLog.LastError != null ? "\nAction log: " + _actionLog.LastError : "") +
               (_engine.LastPersistenceError != null ? "\nOptimization journal: " + _engine.LastPersistenceError : "");
    }

    /// <summary>
    /// A request for the state already in effect does nothing. The flag is flipped and any open
    /// game detached under the lock, while the preference file, menu text, session finalization and
    /// tray changes happen after it. Enabling runs a pass at once.
    /// </summary>
    private void SetMonitoringEnabled(string dataDir, bool enabled)
    {
        if (_monitoringEnabled == enabled) return;
        DetectedGame? playedSession = null;
        lock (_monitorLifecycleLock)
        {
            _monitoringEnabled = enabled;
            // Resolve only monitoring's last reference inside this short lock; the
            // resulting detached game is finalized below.
            if (!enabled)
                playedSession = _games.StopMonitoring();
        }
        _monitorMenuItem.Text = enabled ? "Pause game monitoring" : "Monitor games";
        // A failed save is only logged, so the choice holds for this run but not the next one.
        try { File.WriteAllText(Path.Combine(dataDir, "monitoring-enabled.txt"), enabled ? "true" : "false"); }
        catch (Exception ex) { _actionLog.Record("game-monitoring", "preference-save-failed", ex.GetBaseException().Message); }
        _actionLog.Record("game-monitoring", enabled ? "activated" : "paused");
        if (enabled)
        {
            _monitorStatus = "Monitoring activated; next scan will detect active games";
            MonitorTick();
            _trayIcon.Text = "DorneVik - monitoring";
            _trayIcon.ShowBalloonTip(4000, "Game monitoring active",
                "DorneVik is now watching for games and collecting full telemetry.", ToolTipIcon.Info);
        }
        else
        {
            // A running game/session remains a user fact; pausing only stops future
            // automatic capture.
            if (playedSession is { } playedGame)
            {
                try
                {
                    // A session still open when monitoring is paused is finalized and counted as
                    // played instead of being dropped.
                    _gameLibrary.MarkPlayed(playedGame, sessionCompleted: true);
                    _sessions.OnGameStopped(playedGame);
                    _actionLog.Record("game-session", "completed-before-monitor-pause", playedGame.ProcessName);
                }
                catch (Exception ex)
                {
                    _actionLog.Record("game-session", "pause-failed", ex.GetBaseException().Message);
                }
            }
            // FPS capture stops after the session has been finalized, so the session's last frames
            // are not cut off first.
            _fps.Stop();
            _monitorStatus = "Paused - activate Monitor in the dashboard to detect games";
            _trayIcon.Icon = _idleTrayIcon;
            _trayIcon.Text = "DorneVik - monitoring paused";
            _trayIcon.ShowBalloonTip(4000, "Game monitoring paused",
                "Game detection and gameplay telemetry capture have stopped.", ToolTipIcon.Info);
        }
    }

    /// <summary>
    /// Queues work on the captured UI context without waiting for it. Work that throws is written
    /// to the status and the action log instead of propagating.
    /// </summary>
    private void PostToUiThread(Action action)
    {
        _uiContext.Post(_ =>
        {
            // Do not start UI work once shutdown has begun.
            if (_stopping)
                return;
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // Windows Forms posted-callback exceptions can be routed through a generic
                // application exception path. Let telemetry finalization make progress and
                // surface the failed view update as ordinary application state instead.
                _monitorStatus = "The session completed, but a dashboard refresh failed: " + ex.GetBaseException().Message;
                _actionLog.Record("ui-refresh", "failed", ex.ToString());
            }
        }, null);
    }

    /// <summary>
    /// Keyed by game id and candidate id, so a candidate id reused under a new game is checked
    /// again. It is static, so all instances share it.
    /// </summary>
    private static readonly ConcurrentDictionary<(int GameProcessId, uint CandidateProcessId), bool> GameProcessCache = new();

    /// <summary>
    /// Any read failure, or a value that bool.TryParse does not read as true, gives false.
    /// bool.TryParse ignores case and surrounding whitespace, so "True\n" counts as enabled.
    /// </summary>
    private static bool LoadMonitoringPreference(string dataDir)
    {
        string file = Path.Combine(dataDir, "monitoring-enabled.txt");
        try { return File.Exists(file) && bool.TryParse(File.ReadAllText(file), out bool enabled) && enabled; }
        catch { return false; }
    }

    /// <summary>
    /// While a game session runs, the icon carries a dot in the Good colour. The bitmap stays
    /// alive, because the icon made from its handle draws from it.
    /// </summary>
    private static Icon CreateTrayIcon(bool active)
    {
        var icon = new Icon(AppBranding.Icon, new Size(32, 32));
        if (!active) return icon;
        var bitmap = icon.ToBitmap();
        icon.Dispose();
        using (var graphics = Graphics.FromImage(bitmap))
        using (var brush = new SolidBrush(Theme.Good))
            graphics.FillEllipse(brush, 18, 18, 13, 13);
        return Icon.FromHandle(bitmap.GetHicon());
    }

    /// <summary>
    /// Keeps the first max characters, so Truncate("abcdef", 4) returns "abcd" and shorter strings
    /// come back as they are.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max];

    /// <summary>
    /// Takes up to 500 recent sessions, reduces each start time to the first of its month, and
    /// builds one summary per distinct month.
    /// </summary>
    private void GenerateCompletedMonthSummaries()
    {
        // Generate a summary for every month that has recent sessions.
        var completedMonths = _reports.LoadRecentSessions(500)
            .Select(session => new DateTime(session.StartTime.Year, session.StartTime.Month, 1))
            .Distinct();
        foreach (DateTime month in completedMonths)
            _reports.GenerateMonthlySummary(month);
    }

    /// <summary>
    /// On a disposing call, releases the tray icon, overlay, timer, dashboard request signal and
    /// the listed services before the base class disposes.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _trayIcon.Dispose();
            _idleTrayIcon.Dispose();
            _activeTrayIcon.Dispose();
            _gameOverlay.Dispose();
            _monitorTimer.Dispose();
            _dashboardRequestSignal.Dispose();
            _benchmark.Dispose();
            _controllerInput.Dispose();
            _reviewRecording.Dispose();
            _backgroundCancellation.Dispose();
        }
        base.Dispose(disposing);
    }
}
