/*
 * Builds the main window: the constructor stores the injected services and the host's getter and
 * setter delegates, builds seven pages, hands them to an application shell with navigation, and
 * opens on Overview. The form holds no monitoring state of its own. A one-second timer pulls fresh
 * values through the delegates and refreshes game rows, suggestions, the dashboard, the telemetry
 * chart (only on the Telemetry page) and every recording button. Closing the window by the user
 * hides it and asks the host to shut down instead of letting the form close itself.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using DorneVik.Models;
using DorneVik.Licensing;
using DorneVik.Optimizations;
using DorneVik.Native;
using DorneVik.Reports;
using DorneVik.Services;

namespace DorneVik.UI;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Services are held in readonly fields for the form's whole lifetime; nothing in the
    /// constructor replaces or disposes them.
    /// </summary>
    private readonly OptimizationEngine _engine;
    private readonly HardwareInventoryService _inventoryService;
    private readonly HardwareAdvisorService _advisor;
    private readonly ExpertAuditService _expertAudit;
    private readonly CapabilityAssessmentService _capability;
    private readonly HardwareUpgradeAdvisorService _upgradeAdvisor;
    private readonly FeedbackService _feedback;
    private readonly UserActionLogService _actionLog;
    private readonly UpdateService _updates;
    private readonly OptimizationCoachService _coach;
    private readonly ControllerService _controllers;
    private readonly ReportService _reports;
    private readonly GameKnowledgeService _knowledge;
    private readonly GameDiagnosticService _diagnostics;
    private readonly UserGameLibraryService _gameLibrary;
    private readonly OverlaySettingsService _overlaySettings;
    private readonly GameSafetyPolicyService _safety;
    private readonly LicenseTier _licenseTier;
    private readonly LicenseService _licenseService;
    /// <summary>
    /// Unlike the tier and the license service, the grant is not readonly, so the class can replace
    /// it while the form is open; the tier stays fixed at construction.
    /// </summary>
    private LicenseGrant _licenseGrant;
    /// <summary>
    /// Each delegate returns current host state at the moment it is called, so repeated calls from
    /// the timer see new snapshots, game, FPS and session values without the form caching them.
    /// </summary>
    private readonly Func<HardwareSnapshot> _latestSnapshot;
    private readonly Func<DetectedGame?> _currentGame;
    private readonly Func<FpsStats> _fpsStats;
    private readonly Func<GameSession?> _activeSession;
    private readonly Func<NetworkStats?> _networkStats;
    private readonly Func<NetworkPortSnapshot?> _networkPorts;
    private readonly Func<SystemDiagnosticSnapshot?> _captureSystemDiagnostics;
    private readonly Func<string> _backgroundStatus;
    /// <summary>
    /// Invoked from FormClosing when the user closes the window, so the host decides how the
    /// application actually exits.
    /// </summary>
    private readonly Action _shutdownRequested;
    private readonly Func<bool> _monitoringEnabled;
    private readonly Action<bool> _setMonitoringEnabled;
    private readonly Func<bool> _fleetComparisonEnabled;
    private readonly Func<bool, bool> _setFleetComparisonEnabled;
    private readonly Func<bool> _reviewRecording;
    private readonly Func<string?> _reviewRecordingStatus;
    private readonly Func<string?> _reviewRecordingError;
    private readonly Func<bool, bool> _setReviewRecording;
    /// <summary>
    /// Review analysis takes a progress sink and a cancellation token, so callers can report
    /// progress and stop a long analysis; the capture variant also takes the capture to analyse.
    /// </summary>
    private readonly Func<IProgress<ReviewAnalysisProgress>, CancellationToken, Task<ReviewAnalysisResult>> _analyzeReview;
    private readonly Func<int> _reviewCaptureLimit;
    private readonly Func<IReadOnlyList<ReviewCaptureInfo>> _reviewCaptures;
    private readonly Func<string, (bool Success, string Message)> _addCaptureRoot;
    private readonly Func<ReviewCaptureInfo, ReviewMapVerificationOptions?> _reviewVerificationOptions;
    private readonly Func<ReviewCaptureInfo, string, string, string, bool> _saveReviewVerification;
    private readonly Func<ReviewCaptureInfo, bool> _deleteReviewCapture;
    private readonly Func<ReviewCaptureInfo, IProgress<ReviewAnalysisProgress>, CancellationToken, Task<ReviewAnalysisResult>> _analyzeCapture;
    private readonly Func<ReviewCaptureInfo, string, Task<CoachQueryResult>> _askCoach;
    private readonly Action<bool> _setReviewMode;
    private readonly Action<InstalledGameProfile?> _monitorGameSelected;
    /// <summary>
    /// These controls are declared with null! to silence nullable warnings; the constructor never
    /// assigns them itself, so they must be set before anything reads them or a
    /// NullReferenceException follows.
    /// </summary>
    private DarkTabControl _pageHost = null!;
    private Label _pageEyebrowLabel = null!;
    private Label _pageTitleLabel = null!;
    /// <summary>
    /// A Windows Forms timer raises Tick on the UI thread, so the tick handler can update controls
    /// directly; 1000 ms sets the base refresh rate of the whole window.
    /// </summary>
    private readonly System.Windows.Forms.Timer _uiTimer = new() { Interval = 1000 };
    /// <summary>
    /// Page and navigation lookups ignore case, so "overview" and "Overview" find the same entry.
    /// </summary>
    private readonly Dictionary<string, TabPage> _mainPages = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Button> _navigationButtons = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts as "Overview", the same string later passed to SelectMainPage; the tick handler
    /// compares this value with "Telemetry" to decide whether to redraw the chart.
    /// </summary>
    private string _currentPageTitle = "Overview";
    /// <summary>
    /// MinValue makes the first two-second check pass at once, so the chart refreshes on the first
    /// tick while Telemetry is current.
    /// </summary>
    private DateTime _lastPerformanceRefresh = DateTime.MinValue;
    private Label _gameLabel = null!;
    private Label _fpsLabel = null!;
    private Label _fpsDetailLabel = null!;
    private Label _cpuLabel = null!;
    private Label _gpuLabel = null!;
    private Label _ramLabel = null!;
    private Label _netLabel = null!;
    private Label _controllerLabel = null!;
    private Label _fanLabel = null!;
    private Label _fanDetailLabel = null!;
    private Label _cpuDetailLabel = null!;
    private Label _gpuDetailLabel = null!;
    private Label _ramDetailLabel = null!;
    private Label _netDetailLabel = null!;
    private Label _controllerDetailLabel = null!;
    private Button _monitorButton = null!;
    private Button _chooseGameButton = null!;
    private ActiveGameBanner _activeGameBanner = null!;
    private SessionHistoryChart _sessionHistoryChart = null!;
    private GameArtStrip _overviewGameStrip = null!;
    private bool _overviewHistoryLoading;
    private bool _simpleGameRowsRebuilding;
    /// <summary>
    /// Image cache for overview game art, keyed by string; nothing in the constructor clears or
    /// disposes it.
    /// </summary>
    private readonly Dictionary<string, Image> _overviewArtCache = new();
    /// <summary>
    /// An empty signature differs from any real one, so the first comparison against it counts as a
    /// change.
    /// </summary>
    private string _overviewStripSignature = "";
    private DateTime _overviewHistoryLoadedAt = DateTime.MinValue;
    private FlowLayoutPanel _tweakList = null!;
    /// <summary>
    /// Each tweak key maps to its toggle or button plus a badge label, so one row can be updated by
    /// key without searching the layout.
    /// </summary>
    private readonly Dictionary<string, (CheckBox Box, Label State)> _tweakRows = new();
    private readonly Dictionary<string, (Button Apply, Label State)> _systemTweakRows = new();
    private readonly Dictionary<string, Panel> _systemTweakCards = new();
    private Label _optimizationSummaryLabel = null!;
    private Button _optimizationSummaryButton = null!;
    private OptimizationCoverageChart _optimizationCoverageChart = null!;
    private ListBox _reportList = null!;
    private ListBox _reviewCaptureList = null!;
    private ReviewReportViewer _reviewReportViewer = null!;
    private SystemOverviewPanel _systemOverview = null!;
    private HardwareInventory? _latestHardwareInventory;
    private Form? _systemDetailsWindow;
    private Label _autoStatusLabel = null!;
    private PerformanceChart _performanceChart = null!;
    private TextBox _controllerText = null!;
    private TextBox _auditText = null!;
    private TextBox _upgradeText = null!;
    private TextBox _actionLogText = null!;
    private Label _backgroundStatusLabel = null!;
    private Label _updateStatusLabel = null!;
    private Button _installUpdateButton = null!;
    private FlowLayoutPanel _simpleGamesList = null!;
    private DarkTabControl _licensedGamesTabs = null!;
    private Label _simpleScanStatus = null!;
    private Label _simpleSessionStatus = null!;
    private string? _monitoringTargetGame;
    private TextBox _simpleSuggestionsText = null!;
    private Label _simpleSuggestionsTitle = null!;
    private Button _gameSuggestionButton = null!;
    private LiveTelemetryPanel _gamesTelemetryPanel = null!;
    private LiveTelemetryPanel _overviewTelemetryPanel = null!;
    private LiveTelemetryPanel _telemetryPageLivePanel = null!;
    private SensorMatrixPanel _overviewSensors = null!;
    private ListBox _workflowCaptureList = null!;
    private TextBox _finalReportText = null!;
    /// <summary>
    /// Lock object declared beside a set of running operation names that uses ordinal,
    /// case-sensitive comparison.
    /// </summary>
    private readonly object _operationsLock = new();
    private readonly HashSet<string> _runningOperations = new(StringComparer.Ordinal);
    private OptimizationAudit? _latestAudit;
    private readonly List<SimpleGameRow> _simpleGameRows = [];

    /// <summary>
    /// Every dependency comes in through parameters; none is checked for null, so a null argument
    /// is stored as is and only fails when it is first used.
    /// </summary>
    public MainForm(
        OptimizationEngine engine,
        HardwareInventoryService inventoryService,
        HardwareAdvisorService advisor,
        ExpertAuditService expertAudit,
        CapabilityAssessmentService capability,
        HardwareUpgradeAdvisorService upgradeAdvisor,
        FeedbackService feedback,
        UserActionLogService actionLog,
        UpdateService updates,
        OptimizationCoachService coach,
        ControllerService controllers,
        ReportService reports,
        GameKnowledgeService knowledge,
        GameDiagnosticService diagnostics,
        UserGameLibraryService gameLibrary,
        OverlaySettingsService overlaySettings,
        GameSafetyPolicyService safety,
        LicenseTier licenseTier,
        LicenseGrant licenseGrant,
        LicenseService licenseService,
        Func<HardwareSnapshot> latestSnapshot,
        Func<DetectedGame?> currentGame,
        Func<FpsStats> fpsStats,
        Func<GameSession?> activeSession,
        Func<NetworkStats?> networkStats,
        Func<NetworkPortSnapshot?> networkPorts,
        Func<SystemDiagnosticSnapshot?> captureSystemDiagnostics,
        Func<string> backgroundStatus,
        Action shutdownRequested,
        Func<bool> monitoringEnabled,
        Action<bool> setMonitoringEnabled,
        Func<bool> fleetComparisonEnabled,
        Func<bool, bool> setFleetComparisonEnabled,
        Func<bool> reviewRecording,
        Func<string?> reviewRecordingStatus,
        Func<string?> reviewRecordingError,
        Func<bool, bool> setReviewRecording,
        Func<IReadOnlyList<ReviewCaptureInfo>> reviewCaptures,
        Func<string, (bool Success, string Message)> addCaptureRoot,
        Func<ReviewCaptureInfo, ReviewMapVerificationOptions?> reviewVerificationOptions,
        Func<ReviewCaptureInfo, string, string, string, bool> saveReviewVerification,
        Func<ReviewCaptureInfo, bool> deleteReviewCapture,
        Func<ReviewCaptureInfo, IProgress<ReviewAnalysisProgress>, CancellationToken, Task<ReviewAnalysisResult>> analyzeCapture,
        Func<ReviewCaptureInfo, string, Task<CoachQueryResult>> askCoach,
        Func<IProgress<ReviewAnalysisProgress>, CancellationToken, Task<ReviewAnalysisResult>> analyzeReview,
        Func<int> reviewCaptureLimit,
        Action<bool> setReviewMode,
        Action<InstalledGameProfile?> monitorGameSelected)
    {
        Icon = AppBranding.Icon;
        _engine = engine;
        _inventoryService = inventoryService;
        _advisor = advisor;
        _expertAudit = expertAudit;
        _capability = capability;
        _upgradeAdvisor = upgradeAdvisor;
        _feedback = feedback;
        _actionLog = actionLog;
        _updates = updates;
        _coach = coach;
        _controllers = controllers;
        _reports = reports;
        _knowledge = knowledge;
        _diagnostics = diagnostics;
        _gameLibrary = gameLibrary;
        _overlaySettings = overlaySettings;
        _safety = safety;
        _licenseTier = licenseTier;
        _licenseGrant = licenseGrant;
        _licenseService = licenseService;
        _latestSnapshot = latestSnapshot;
        _currentGame = currentGame;
        _fpsStats = fpsStats;
        _activeSession = activeSession;
        _networkStats = networkStats;
        _networkPorts = networkPorts;
        _captureSystemDiagnostics = captureSystemDiagnostics;
        _backgroundStatus = backgroundStatus;
        _shutdownRequested = shutdownRequested;
        _monitoringEnabled = monitoringEnabled;
        _setMonitoringEnabled = setMonitoringEnabled;
        _fleetComparisonEnabled = fleetComparisonEnabled;
        _setFleetComparisonEnabled = setFleetComparisonEnabled;
        _reviewRecording = reviewRecording;
        _reviewRecordingStatus = reviewRecordingStatus;
        _reviewRecordingError = reviewRecordingError;
        _setReviewRecording = setReviewRecording;
        _reviewCaptures = reviewCaptures;
        _addCaptureRoot = addCaptureRoot;
        _reviewVerificationOptions = reviewVerificationOptions;
        _saveReviewVerification = saveReviewVerification;
        _deleteReviewCapture = deleteReviewCapture;
        _analyzeCapture = analyzeCapture;
        _askCoach = askCoach;
        _analyzeReview = analyzeReview;
        _reviewCaptureLimit = reviewCaptureLimit;
        _setReviewMode = setReviewMode;
        _monitorGameSelected = monitorGameSelected;

        // The window chrome call needs a real window handle, which exists only after
        // HandleCreated; if the handle is recreated, the handler runs again.
        HandleCreated += (_, _) => NativeMethods.TryEnableModernWindowChrome(Handle);
        // When demo access is available, the title shows the demo label instead of the license
        // tier; otherwise the tier label is shown upper-cased.
        bool demoAvailable = new DemoAccessService().IsAvailable;
        Text = "DorneVik - " + (demoAvailable
            ? "PRO DEVELOPMENT DEMO"
            : TierLabel(_licenseTier).ToUpperInvariant()) + " - product-site.example";
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Theme.BodyFont;
        // DPI scaling resizes the form for the monitor; the 1600x960 client area is the starting
        // size, and the window can shrink to no less than 900x620.
        AutoScaleMode = AutoScaleMode.Dpi;
        DoubleBuffered = true;
        MinimumSize = new Size(900, 620);
        ClientSize = new Size(1600, 960);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        MinimizeBox = true;
        ShowInTaskbar = true;

        // Each page is built first and then given its Text; that Text later serves as the page key
        // for SelectMainPage and for the title check in the timer.
        var overview = BuildDashboardTab();
        overview.Text = "Overview";
        var games = BuildSimpleGamesTab();
        games.Text = "Games";
        var telemetry = BuildPerformanceTab();
        telemetry.Text = "Telemetry";
        var optimize = BuildAutoOptimizeTab();
        optimize.Text = "Optimize";
        var review = BuildRetestWorkflowTab();
        review.Text = "Review";
        var reportsPage = BuildFinalReportTab();
        reportsPage.Text = "Reports";
        var settings = BuildSimpleSettingsTab();
        settings.Text = "Settings";

        // Accessible names give screen readers the four-step flow: Games, Optimize, Review,
        // Reports, with Overview, Telemetry and Settings outside the numbered steps.
        overview.AccessibleName = "Overview: live system performance dashboard";
        games.AccessibleName = "Step 1: scan, select and record a baseline game session";
        telemetry.AccessibleName = "Telemetry: session performance history and charts";
        optimize.AccessibleName = "Step 2: review and apply safe system optimizations";
        review.AccessibleName = "Step 3: record, review and analyze the optimized game session";
        reportsPage.AccessibleName = "Step 4: compare and open the final report";
        settings.AccessibleName = "Settings, account, and support tools";

        // Each tuple pairs a page with its navigation label and subtitle. The shell receives them
        // in this order, not in build order, so Telemetry comes after Optimize here.
        Control shell = BuildApplicationShell(
        [
            (overview, "Overview", "Live performance command center"),
            (games, "Games", "Library, sessions and capture"),
            (optimize, "Optimize", "Safe measured Windows tuning"),
            (telemetry, "Telemetry", "Live sensors, FPS and history"),
            (review, "Review", "Replay and post-match coaching"),
            (reportsPage, "Reports", "Compare verified before and after"),
            (settings, "Settings", "Updates, account and preferences")
        ]);
        Controls.Add(shell);
        // Called only after the shell is added to Controls; "Overview" matches the initial
        // _currentPageTitle value.
        SelectMainPage(overview.Text);
        // Tick order: game row states, suggestions and the dashboard update on every tick, then
        // the chart is redrawn if due, and the recording buttons update last.
        _uiTimer.Tick += (_, _) =>
        {
            RefreshSimpleGameStates();
            RefreshSimpleSuggestions();
            RefreshDashboard();
            // The chart is redrawn only while Telemetry is the current page and at least two
            // seconds have passed since _lastPerformanceRefresh. This handler never writes that
            // timestamp itself, so the actual spacing depends on whatever code records the last
            // refresh.
            if (_currentPageTitle.Equals("Telemetry", StringComparison.OrdinalIgnoreCase) &&
                DateTime.UtcNow - _lastPerformanceRefresh >= TimeSpan.FromSeconds(2))
            {
                RefreshPerformanceChart();
            }
            // Every tick walks the whole control tree through FindControls and refreshes each
            // button tagged "recording-button". The work grows with the number of controls, but no
            // button list needs updating when pages add or remove such buttons.
            foreach (var control in Controls.OfType<Control>().SelectMany(FindControls))
            {
                if (control is Button button && control.Tag is string tag && tag == "recording-button")
                {
                    RefreshRecordingButton(button);
                }
            }
        };
        // Started last, after all pages and handlers exist; ticks are processed only once the
        // message loop runs.
        _uiTimer.Start();
        // Only a user close (title bar, Alt+F4) is cancelled and turned into hide plus a shutdown
        // request; closes for other reasons, such as Windows shutting down or Application.Exit,
        // pass through unchanged.
        FormClosing += (_, e) =>
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                _shutdownRequested();
            }
        };
        // Shown fires once, on first display; VisibleChanged fires on both show and hide, so the
        // Visible guard skips hides. On first display both events can fire, which calls
        // RefreshCompletedSession twice.
        Shown += (_, _) => RefreshCompletedSession();
        VisibleChanged += (_, _) =>
        {
            if (Visible) RefreshCompletedSession();
        };
    }

    /// <summary>
    /// The window's frame: a navigation column with one button per page, a header with the current
    /// page's subtitle and title, and the page host, whose own tab strip is hidden because the
    /// navigation buttons switch the pages.
    /// </summary>
    private Control BuildApplicationShell(IReadOnlyList<(TabPage Page, string Title, string Subtitle)> pages)
    {
        var shell = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background, Size = ClientSize };
        _pageHost = new DarkTabControl { Dock = DockStyle.Fill, HideTabs = true, Size = ClientSize };
        var header = new Panel { Dock = DockStyle.Top, Height = 74, BackColor = Theme.Background, Padding = new Padding(24, 10, 24, 6) };
        _pageEyebrowLabel = Theme.MakeLabel("", Theme.SmallFont, Theme.Accent);
        _pageEyebrowLabel.Location = new Point(24, 12);
        _pageTitleLabel = Theme.MakeLabel("", Theme.HeroFont, Theme.Text);
        _pageTitleLabel.Location = new Point(22, 30);
        header.Controls.Add(_pageEyebrowLabel);
        header.Controls.Add(_pageTitleLabel);
        var navigation = new FlowLayoutPanel { Dock = DockStyle.Left, Width = 196, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Theme.Surface, Padding = new Padding(12, 18, 12, 12) };
        var brand = Theme.MakeLabel("DORNEVIK", Theme.TitleFont, Theme.Accent);
        brand.Margin = new Padding(6, 0, 0, 18);
        navigation.Controls.Add(brand);
        foreach (var (page, title, subtitle) in pages)
        {
            _mainPages[title] = page;
            page.Tag = subtitle;
            _pageHost.TabPages.Add(page);
            var button = Theme.MakeButton(title.ToUpperInvariant(), (_, _) => SelectMainPage(title));
            button.AutoSize = false;
            button.Size = new Size(172, 42);
            button.TextAlign = ContentAlignment.MiddleLeft;
            button.Margin = new Padding(0, 0, 0, 6);
            _navigationButtons[title] = button;
            navigation.Controls.Add(button);
        }
        // Docking runs from the last control added: the navigation takes the full height, the
        // header the top of the rest, and the page host fills what remains.
        shell.Controls.Add(_pageHost);
        shell.Controls.Add(header);
        shell.Controls.Add(navigation);
        return shell;
    }

    /// <summary>
    /// Shows the page with this navigation title, marks its button and writes the header. Focus
    /// moves to the page host, which raises the page's Enter so the page refreshes itself, as when
    /// the user clicks into it.
    /// </summary>
    private void SelectMainPage(string title)
    {
        if (!_mainPages.TryGetValue(title, out var page)) return;
        _currentPageTitle = _mainPages.Keys.First(key => key.Equals(title, StringComparison.OrdinalIgnoreCase));
        _pageEyebrowLabel.Text = (page.Tag as string ?? "").ToUpperInvariant();
        _pageTitleLabel.Text = _currentPageTitle;
        foreach (var (key, button) in _navigationButtons)
        {
            bool current = ReferenceEquals(_mainPages[key], page);
            button.BackColor = current ? Theme.SurfaceRaised : Theme.Surface;
            button.ForeColor = current ? Theme.Accent : Theme.Text;
            button.FlatAppearance.BorderColor = current ? Theme.Accent : Theme.Border;
        }
        _pageHost.SelectedTab = page;
        if (IsHandleCreated && !_pageHost.ContainsFocus) _pageHost.Select();
    }
}
