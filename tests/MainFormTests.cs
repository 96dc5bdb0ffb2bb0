/*
 * Drives the real dashboard form on the UI thread: each test builds it through Show against a
 * fresh temporary data directory, switches pages by clicking the navigation buttons, and checks
 * controls found by walking the control tree. A 100 ms WinForms timer started in the constructor
 * scans every visible form other than the dashboard, records its title in _dialogs, and closes it
 * unless the test's _onDialog handler returns true, so modal message boxes and file dialogs cannot
 * block a test. Tests set _onDialog before the action that opens a window and read _dialogs after
 * it. Dispose stops both timers, clears the capture-directory variable and removes the data
 * directory.
 */
using System.Reflection;
using DorneVik.Licensing;
using DorneVik.Models;
using DorneVik.Optimizations;
using DorneVik.Reports;
using DorneVik.Services;
using DorneVik.UI;
using Microsoft.Win32;

namespace DorneVik.Tests;

/// <summary>
/// The dashboard under Xvfb, built with the services and delegates TrayApplicationContext hands it
/// (TrayApplicationContext.cs:185-316), from a licence grant as the licence check returns it.
/// Modal windows the dashboard opens are answered by a timer that runs inside their modal loop.
/// </summary>
public sealed class MainFormTests : IDisposable
{
    /// <summary>
    /// Shared by Show and SaveSession so that saved sessions belong to the game the library
    /// imported.
    /// </summary>
    private const string GameName = "Test Arena";
    /// <summary>
    /// A GUID in "N" format makes the directory unique per test instance, so files written by one
    /// test's services are never read by another.
    /// </summary>
    private readonly string _data = Path.Combine(Path.GetTempPath(), "dornevik-mainform-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// A window closed by the timer is recorded once, but a window the handler keeps open is
    /// recorded again on every tick it stays visible.
    /// </summary>
    private readonly List<string> _dialogs = [];
    private System.Windows.Forms.Timer _answer = null!;
    /// <summary>
    /// The default answer of false means every dialog is closed as soon as the timer sees it.
    /// </summary>
    private Func<Form, bool> _onDialog = _ => false;
    private ReportService _reports = null!;
    private MainForm _form = null!;
    /// <summary>
    /// Read and written by the monitoring delegates handed to MainForm, so tests can see whether
    /// the dashboard switched monitoring on.
    /// </summary>
    private bool _monitoring;

    /// <summary>
    /// Built on the UI thread because the timer raises Tick through that thread's message loop,
    /// which a modal dialog's own loop keeps pumping.
    /// </summary>
    public MainFormTests() => UiThread.Run(() =>
    {
        Directory.CreateDirectory(_data);
        _answer = new() { Interval = 100 };
        _answer.Tick += (_, _) =>
        {
            // ToList takes a snapshot because closing a form changes Application.OpenForms while
            // it is being enumerated.
            foreach (Form open in Application.OpenForms.Cast<Form>().Where(open => open != _form && open.Visible).ToList())
            {
                _dialogs.Add(open.Text);
                // A true answer means the handler has already dealt with the window, for example
                // by clicking one of its buttons.
                if (!_onDialog(open)) open.Close();
            }
        };
        _answer.Start();
    });

    public void Dispose() => UiThread.Run(() =>
    {
        // Disposed first so the timer stops closing forms while the dashboard is being taken down.
        _answer.Dispose();
        CloseDashboard();
        Environment.SetEnvironmentVariable("DORNEVIK_CAPTURE_DIR", null);
        // The dashboard's background work may still be writing its last file.
        try { Directory.Delete(_data, true); } catch (IOException) { }
    });

    /// <summary>The dashboard lives as long as the tray, so nothing stops its refresh timer but this.</summary>
    private void CloseDashboard()
    {
        // The refresh timer is private, so it is reached by reflection through the field name
        // "_uiTimer"; the null-forgiving casts throw if that field is absent.
        if (_form is not null) { ((System.Windows.Forms.Timer)typeof(MainForm).GetField("_uiTimer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_form)!).Stop(); _form.Hide(); _form.Dispose(); }
    }

    /// <summary>
    /// Depth-first walk in which each child comes before its own descendants; First and Last calls
    /// in the tests depend on this order.
    /// </summary>
    private static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

    /// <summary>
    /// Timing out does not throw, so the assertion that follows reports the failure; the final
    /// DoEvents handles messages posted after the last check.
    /// </summary>
    private static void PumpUntil(Func<bool> done, int timeoutMs = 20000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!done() && DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(15); }
        Application.DoEvents();
    }

    /// <summary>
    /// Builds the licence grant the way the licence check would, then passes every service and
    /// delegate to MainForm; with withGame the imported profile's entitlement id is added so the
    /// grant covers that game.
    /// </summary>
    private void Show(bool withGame, string tier = "free", string gameName = GameName)
    {
        var grant = new LicenseGrant { Issuer = "DorneVik.example", Tier = tier };
        var knowledge = new GameKnowledgeService();
        var library = new UserGameLibraryService(_data, knowledge);
        if (withGame)
        {
            var game = new InstalledGameProfile { GameName = gameName, ProcessName = "testarena", ExecutablePath = "/bin/true", Launcher = "Steam" };
            library.ImportGame(game);
            grant.EntitledGameIds.Add(GameEntitlementIdentity.For(game));
        }
        // The parsed tier goes both to the optimization engine and to the review capture limit, so
        // the tier argument changes what the Reports page lists.
        var licenseTier = grant.Tier.Parse();
        var inventory = new HardwareInventoryService();
        var games = new GameDetectionService(inventory);
        var fps = new FpsMonitorService();
        var network = new NetworkMonitorService();
        var diagnostics = new SystemDiagnosticsService();
        var ports = new NetworkPortMonitorService();
        var advisor = new HardwareAdvisorService();
        var actionLog = new UserActionLogService(_data);
        var engine = new OptimizationEngine(_data) { LicenseTier = licenseTier };
        _reports = new ReportService(_data);
        var review = new ReviewAnalysisService(_data, _reports);
        var fleet = new FleetIntelligenceService(_data, _reports);
        var coach = new OptimizationCoachService(engine, new BackupService(), _reports, _data);
        // The monitoring getter and setter and the final delegate all work on _monitoring; the
        // review delegates forward to a ReviewAnalysisService over the same _data and _reports.
        _form = new MainForm(engine, inventory, advisor, new ExpertAuditService(advisor), new CapabilityAssessmentService(),
            new HardwareUpgradeAdvisorService(), new FeedbackService(_data), actionLog, new UpdateService(_data), coach,
            new ControllerService(), _reports, knowledge, new GameDiagnosticService(), library, new OverlaySettingsService(_data),
            new GameSafetyPolicyService(), licenseTier, grant, new LicenseService(_data), () => null!, () => games.GetActiveGame(),
            () => fps.GetStats(), () => null, () => network.GetStats(TimeSpan.FromMinutes(5)), () => ports.Latest,
            () => diagnostics.Capture(true), () => "Monitor: idle", () => { }, () => _monitoring, enabled => _monitoring = enabled,
            () => fleet.IsEnabled, fleet.SetEnabled, () => false, () => null, () => null, _ => false,
            () => review.ListCaptures(), directory => (review.AddCaptureRoot(directory, out string? message), message!),
            review.GetVerificationOptions, review.SaveVerification, review.DeleteCapture,
            (capture, progress, token) => review.AnalyzeCaptureAsync(capture.Directory, token, progress),
            (capture, question) => review.AskCoachAsync(capture, question, CancellationToken.None),
            (progress, token) => review.AnalyzeLatestAsync(token, progress),
            () => review.CaptureLimit(licenseTier), _ => { }, _ => _monitoring = true);
        _form.Show();
        // Waits at most 5 seconds for the form to become visible.
        PumpUntil(() => _form.Visible, 5000);
    }

    /// <summary>
    /// The page TabControl is recognised as the one with seven tabs, matching the seven page names
    /// the first test visits.
    /// </summary>
    private TabControl Pages => All(_form).OfType<TabControl>().First(tabs => tabs.TabCount == 7);

    private void Open(string page)
    {
        // Navigation buttons carry the page name in upper case, and only those inside a
        // FlowLayoutPanel count, so other buttons with the same caption are skipped; Single throws
        // if none or several match.
        All(_form).OfType<Button>().Single(button => button.Text == page.ToUpperInvariant() && button.Parent is FlowLayoutPanel).PerformClick();
        PumpUntil(() => Pages.SelectedTab?.Text == page, 5000);
    }

    /// <summary>
    /// For minutesAgo 300 the session starts five hours ago and ends twenty minutes later; the 1%
    /// low is half the average, and the "0" format turns 133.25 into "Cap the frame rate below 133
    /// FPS.".
    /// </summary>
    private void SaveSession(int minutesAgo, double averageFps) => _reports.SaveReports(new GameSession
    {
        GameName = GameName,
        ProcessName = "testarena",
        StartTime = DateTime.Now.AddMinutes(-minutesAgo),
        EndTime = DateTime.Now.AddMinutes(-minutesAgo + 20),
        FinalFpsStats = new FpsStats { AverageFps = averageFps, OnePercentLowFps = averageFps / 2, MaxFrameTimeMs = 40, FrameCount = 5000 },
        Recommendations = { "Cap the frame rate below " + averageFps.ToString("0") + " FPS." }
    });

    /// <summary>
    /// Visits every page and finally returns to Overview, and each page must show a visible
    /// non-empty label plus a visible heading carrying its own name.
    /// </summary>
    [Fact]
    public void EachPageOpensFromItsNavigationButton() => UiThread.Run(() =>
    {
        Show(withGame: false);
        Assert.Equal("Overview", Pages.SelectedTab!.Text);
        foreach (string page in new[] { "Games", "Optimize", "Telemetry", "Review", "Reports", "Settings", "Overview" })
        {
            Open(page);
            Assert.Equal(page, Pages.SelectedTab!.Text);
            Assert.True(Pages.SelectedTab.Visible && All(Pages.SelectedTab).Any(control => control is Label && control.Visible && control.Text.Length > 0), page);
            Assert.Contains(All(_form).OfType<Label>(), label => label.Text == page && label.Visible);
        }
        // Entering Optimize read every tweak's state into its card.
        PumpUntil(() => All(_form).OfType<Label>().Any(label => label.Text.StartsWith("ON / APPLIED", StringComparison.Ordinal)));
        Assert.Contains(All(_form).OfType<Label>(), label => label.Text.StartsWith("ON / APPLIED", StringComparison.Ordinal));
    });

    [Fact]
    public void OverviewBanner_SwitchesMonitoringAndTheSavedOverlay() => UiThread.Run(() =>
    {
        Show(withGame: false);
        // The button list is taken once; the monitoring button may carry either caption.
        var banner = All(_form).OfType<Button>().ToList();
        banner.Single(button => button.Text is "MONITOR GAMES" or "START MONITORING").PerformClick();
        Assert.True(_monitoring);
        // The overlay switch must save Enabled as false in the overlay settings file and show the
        // "In-game overlay" message.
        banner.Single(button => button.Text == "OVERLAY").PerformClick();
        Assert.False(new OverlaySettingsService(_data).Current.Enabled);
        Assert.Contains("In-game overlay", _dialogs);
    });

    [Fact]
    public void TweakToggledOnOptimizePage_ChangesItsRegistryValue() => UiThread.Run(() =>
    {
        // Sets the current user's GameBar value to 1 before the dashboard starts, so the Game Mode
        // card reads the tweak as on and the click switches it off.
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\GameBar")) key.SetValue("AutoGameModeEnabled", 1, RegistryValueKind.DWord);
        Show(withGame: false);
        Open("Optimize");
        var card = All(_form).OfType<Panel>().Single(panel => panel.Tag as string == "game-mode-on");
        var toggle = All(card).OfType<Button>().Single();
        // The toggle shows "WAIT" until the card's state has been read; clicking earlier would act
        // on an unknown state.
        PumpUntil(() => toggle.Text != "WAIT");
        toggle.PerformClick();
        // Reopens the key on every call so each poll reads the current value.
        static object? GameMode() { using var gameBar = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\GameBar")!; return gameBar.GetValue("AutoGameModeEnabled"); }
        PumpUntil(() => Equals(GameMode(), 0));
        Assert.Equal(0, GameMode());
        // The toggle must change the value without raising any dialog.
        Assert.Empty(_dialogs);
    });

    [Fact]
    public void ReportsPage_ComparesTheTwoLatestSessions() => UiThread.Run(() =>
    {
        // The later session's 133.25 is expected as "133.3" after the "AFTER" marker, and the
        // earlier 101.5 must appear before that marker.
        Show(withGame: true);
        SaveSession(300, 101.5);
        SaveSession(60, 133.25);
        Open("Reports");
        var report = All(_form).OfType<TextBox>().Single(box => box.Text.StartsWith("FINAL GAME REPORT", StringComparison.Ordinal));
        string text = report.Text;
        Assert.True(text.IndexOf("Average FPS: 101.5", StringComparison.Ordinal) < text.IndexOf("AFTER", StringComparison.Ordinal));
        Assert.Contains("Average FPS: 133.3", text.Substring(text.IndexOf("AFTER", StringComparison.Ordinal)));
    });

    [Fact]
    public void ReportsPage_ListsTheTiersReviewRecordings_AndDeletesOneFromItsMenu() => UiThread.Run(() =>
    {
        const string Mw4 = "Call of Duty: Modern Warfare 4";
        string captures = Path.Combine(_data, "captures");
        // Points the review service at a capture folder under _data; Dispose clears the variable
        // again.
        Environment.SetEnvironmentVariable("DORNEVIK_CAPTURE_DIR", captures);
        // The first capture is timestamped an hour earlier, so it is the older of the two.
        string older = ReviewTests.MakeCapture(captures, "2026-01-01_09-00-00-000-111111", DateTime.UtcNow.AddHours(-1));
        ReviewTests.MakeCapture(captures, "2026-01-01_10-00-00-000-222222");
        // The recordings list follows the report list on the page.
        ListBox Recordings() => All(Pages.SelectedTab!).OfType<ListBox>().Last();
        Show(withGame: true, "free", Mw4);
        Open("Reports");
        // On the free tier the list holds one entry, and it must be a capture object rather than a
        // text row.
        Assert.IsNotType<string>(Assert.Single(Recordings().Items.Cast<object>()));
        CloseDashboard();

        // Reopened on the pro tier, both captures are listed.
        Show(withGame: true, "pro", Mw4);
        Open("Reports");
        var list = Recordings();
        Assert.Equal(2, list.Items.Count);
        // The handler clicks Yes on the delete confirmation and still returns false, so the timer
        // also closes that window.
        _onDialog = dialog => { if (dialog.Text == "Delete review capture") Answer(dialog, DialogResult.Yes); return false; };
        // Row 1 is the one the right click targets; the later check that the older directory is
        // gone shows that row holds the older capture.
        var row = list.GetItemRectangle(1);
        // OnMouseDown is protected, so reflection raises the right click at a point 4 by 2 pixels
        // inside the row.
        typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(list, [new MouseEventArgs(MouseButtons.Right, 1, row.X + 4, row.Y + 2, 0)]);
        ShownMenuItem("Delete recording").PerformClick();
        Assert.False(Directory.Exists(older));
        Assert.IsNotType<string>(Assert.Single(list.Items.Cast<object>()));
    });

    [Fact]
    public void GamesPage_SuggestionsCard_ShowsTheLatestSessionAndOpensItsFindings() => UiThread.Run(() =>
    {
        Show(withGame: true);
        Open("Games");
        var button = All(_form).OfType<Button>().Single(candidate => candidate.Text == "VIEW SUGGESTIONS");
        // The card title is the first top-docked label within the button's grandparent container.
        var title = All(button.Parent!.Parent!).OfType<Label>().First(label => label.Dock == DockStyle.Top);
        PumpUntil(() => title.Text == "MONITOR ONE COMPLETE GAME SESSION");
        Assert.Equal("MONITOR ONE COMPLETE GAME SESSION", title.Text);
        // With no saved session the title asks for a full session and the button stays disabled.
        Assert.False(button.Enabled);

        SaveSession(60, 133.25);
        // The card picks up the newly saved session by itself; the wait ends once the button is
        // enabled.
        PumpUntil(() => button.Enabled);
        Assert.Equal("READY // " + GameName, title.Text);
        Assert.Contains("Average FPS: 133.3", All(button.Parent!.Parent!).OfType<TextBox>().Single().Text);
        string findings = "";
        // The findings text box is read while the suggestions dialog is open, before the timer
        // closes it.
        _onDialog = dialog => { if (dialog.Text == GameName + " suggestions") findings = All(dialog).OfType<TextBox>().Single().Text; return false; };
        button.PerformClick();
        Assert.Contains("- Cap the frame rate below 133 FPS.", findings);

        // A session saved while Games is not shown rebuilds the game card there; on the next visit
        // its monitor button, START RECORDING and OPTIONS stand side by side.
        Open("Overview");
        // Called while Overview is shown, so the Games card is rebuilt off-screen.
        _form.RefreshCompletedSession();
        Open("Games");
        // The buttons sharing a parent with OPTIONS are sorted left to right, and each must end
        // before the next one begins.
        var actions = All(_form).OfType<Button>().First(options => options.Text == "OPTIONS").Parent!.Controls.OfType<Button>().OrderBy(action => action.Left).ToList();
        Assert.Equal("START RECORDING", actions[1].Text);
        Assert.True(actions[0].Right < actions[1].Left && actions[1].Right < actions[2].Left);
        // A click focuses the card's button, which enters the page and rebuilds the card under it.
        actions[2].Select();
        Assert.Single(All(_form).OfType<Button>(), options => options.Text == "OPTIONS" && !options.IsDisposed);
    });

    [Fact]
    public void SystemDetails_ScanWindowsDrive_ShowsTheChkdskAnswerOnEveryClick() => UiThread.Run(() =>
    {
        Show(withGame: false);
        // Returning true keeps System Details open so its scan button can be clicked, while the
        // timer still closes the scan result boxes it opens.
        _onDialog = dialog => dialog.Text == "System Details";
        _form.ShowSystemDetails();
        PumpUntil(() => _dialogs.Contains("System Details"));
        var scan = All(Application.OpenForms.Cast<Form>().Single(form => form.Text == "System Details")).OfType<Button>().Single(button => button.Text == "SCAN WINDOWS DRIVE");
        for (int run = 1; run <= 2; run++)
        {
            scan.PerformClick();
            // Each click must add exactly one "Windows drive scan" title, so the second pass
            // expects two.
            PumpUntil(() => _dialogs.Count(title => title == "Windows drive scan") == run);
            Assert.Equal(run, _dialogs.Count(title => title == "Windows drive scan"));
        }
        // The scan's reply is also written to the user action log in user-actions.jsonl.
        Assert.Contains("KB total disk space", File.ReadAllText(Path.Combine(_data, "user-actions.jsonl")));
    });

    [Fact]
    public void GameOptionsMenu_ExportsAndImportsGameData_AndSavesOverlayLayouts() => UiThread.Run(() =>
    {
        Show(withGame: true);
        SaveSession(300, 90);
        SaveSession(60, 120);
        // One package path is used for both export and import, so the import reads exactly what
        // the export wrote.
        string package = Path.Combine(_data, "arena.mgfgame");
        _onDialog = dialog =>
        {
            // The file dialogs: the package path goes into the name box, then SAVE / OPEN.
            if (!dialog.Text.StartsWith("Export " + GameName) && !dialog.Text.StartsWith("Import " + GameName)) return false;
            // The last visible editable combo box in the file dialog is taken as its file name
            // box.
            All(dialog).OfType<ComboBox>().Last(box => box.Visible && box.DropDownStyle == ComboBoxStyle.DropDown).Text = package;
            // Captions are matched with and without the "&" accelerator mark; returning true
            // leaves the dialog to close through its own button.
            All(dialog).OfType<Button>().First(button => button.Text is "Save" or "Open" or "&Save" or "&Open").PerformClick();
            return true;
        };
        Open("Games");
        PumpUntil(() => All(_form).OfType<Button>().Any(button => button.Text == "OPTIONS" && button.Visible));
        var options = All(_form).OfType<Button>().First(button => button.Text == "OPTIONS" && button.Visible);

        MenuItem("Export monitored data...", options).PerformClick();
        Assert.True(File.Exists(package));
        Assert.Contains("Game data exported", _dialogs);

        // Emptying the reports directory means both sessions found afterwards come from the import
        // alone.
        foreach (string file in Directory.GetFiles(_reports.ReportsDirectory)) File.Delete(file);
        MenuItem("Import monitored data...", options).PerformClick();
        Assert.Contains("Game data imported", _dialogs);
        // Both averages, 90 and 120, must come back from the package.
        Assert.Equal([90.0, 120.0], _reports.LoadAllSessions().Select(session => session.FinalFpsStats.AverageFps).OrderBy(fps => fps));

        // An over-long layout name is refused with a message, and the dashboard goes on.
        string layoutName = new('L', 61);
        _onDialog = dialog =>
        {
            if (dialog.Text != "Save overlay layout") return false;
            All(dialog).OfType<TextBox>().Single().Text = layoutName;
            Answer(dialog, DialogResult.OK);
            return true;
        };
        options.PerformClick();
        ShownMenuItem("Save current overlay layout...").PerformClick();
        Assert.Contains("Overlay settings", _dialogs);
        // The refusal must leave the dashboard open.
        Assert.True(_form.Visible);
        layoutName = "Raid";
        options.PerformClick();
        ShownMenuItem("Save current overlay layout...").PerformClick();
        Assert.Contains("Overlay layout saved", _dialogs);
        Assert.Equal(["Raid"], new OverlaySettingsService(_data).Layouts.Select(layout => layout.Name));
    });

    [Fact]
    public void GameChosenInThePicker_RefusedByTheLicenceServer_IsNotMonitored() => UiThread.Run(() =>
    {
        Show(withGame: true);
        // Keeps the picker from clicking USE THIS GAME again on later ticks.
        bool chosen = false;
        // The picker stays open until the licence answer has been shown, then closes.
        _onDialog = dialog =>
        {
            if (dialog.Text != "Choose a game for this license") return false;
            // Posted, so the licence answer's message box opens outside this timer tick.
            if (!chosen) { chosen = true; dialog.BeginInvoke(new Action(All(dialog).OfType<Button>().Single(button => button.Text == "USE THIS GAME").PerformClick)); }
            // Keeps the picker open until the refusal title has been recorded; after that the
            // timer closes it.
            return !_dialogs.Contains("Game license refresh required");
        };
        All(_form).OfType<Button>().Single(button => button.Text == "CHOOSE A GAME").PerformClick();
        Assert.Contains("Game license refresh required", _dialogs);
        // A refused game must not turn monitoring on.
        Assert.False(_monitoring);
    });

    /// <summary>Clicks OPTIONS and finds the item in the "Game data" part of the menu it shows.</summary>
    private static ToolStripItem MenuItem(string text, Button options)
    {
        // The menu is built on this click; its "Game data" entry holds a submenu with the export
        // and import items.
        options.PerformClick();
        return ((ToolStripMenuItem)ShownMenuItem("Game data")).DropDownItems.Cast<ToolStripItem>().Single(entry => entry.Text == text);
    }

    /// <summary>The item with this text in the newest menu shown that holds one.</summary>
    private static ToolStripItem ShownMenuItem(string text)
    {
        // Mono keeps every tool strip in ToolStripManager's private list; menus are built on each
        // click, so the newest one with the entry is the one just shown.
        var strips = (IEnumerable<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var menu = strips.Select(strip => strip.Target).OfType<ContextMenuStrip>().Last(strip => strip.Items.Cast<ToolStripItem>().Any(entry => entry.Text == text));
        var item = menu.Items.Cast<ToolStripItem>().Single(entry => entry.Text == text);
        // The menu is closed before its item is returned; PerformClick is then called on the item
        // directly.
        menu.Close();
        return item;
    }

    /// <summary>Answers a dialog with the button whose caption names this result (Yes, OK).</summary>
    private static void Answer(Form box, DialogResult result) =>
        All(box).OfType<Button>().First(button => button.Text.Replace("&", "") == result.ToString()).PerformClick();
}
