using System.Diagnostics;
using System.Reflection;
using DorneVik.App;
using DorneVik.Licensing;
using DorneVik.UI;

namespace DorneVik.Tests;

/// <summary>
/// The program's start: Main and its licence window against the stand-in licence server (which
/// always refuses), and, behind the licence check, the tray host built with a grant made here.
/// Mono's Windows Forms hands all posted UI work to the thread that made the app domain's first
/// control, so each run gets a fresh app domain with its own UI thread, as a new process would.
/// </summary>
public class StartTests
{
    private static ProgramRun NewRun()
    {
        var domain = AppDomain.CreateDomain("start-" + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
        return (ProgramRun)domain.CreateInstanceAndUnwrap(typeof(ProgramRun).Assembly.FullName!, typeof(ProgramRun).FullName!);
    }

    [Fact]
    public void MainShowsTheLicenceWindowWithTheServersRefusalAndExitEndsTheProgram()
    {
        var seen = NewRun().RefuseAtTheLicenceWindowThenExit("MGF-ABCDEFGH-JKLMNPQR-STUVWXYZ-23456789");

        Assert.Equal("The license key ending 6789 is not known to this server. No access was granted.", seen["refusal"]);
        Assert.Equal("True", seen["open after refusal"]);
        Assert.Equal("", seen["grant"]);
        Assert.Equal("True", seen["ended after EXIT"]);
        Assert.Equal("", seen["failures"]);
        Assert.Equal("0", seen["dashboards"]);
    }

    [Fact]
    public void TrayHostWithATestGrantRunsAGameSessionToItsReportsAndShutsDownCleanly()
    {
        string dataDir = Path.Combine(Path.GetTempPath(), "dornevik-start-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dataDir);
        File.WriteAllText(Path.Combine(dataDir, "monitoring-enabled.txt"), "true");
        var game = MonitoringTests.StartGameLikeProcess("cs2");
        Environment.SetEnvironmentVariable("DORNEVIK_STANDIN_FOREGROUND_PID", game.Id.ToString());
        try
        {
            var run = NewRun();
            var seen = run.StartWithAGameRunning(dataDir);
            MonitoringTests.EndProcess(game);
            foreach (var item in run.SessionSavedThenShutdown()) seen.Add(item.Key, item.Value);

            Assert.Equal("True", seen["dashboard shown"]);
            Assert.Equal("True", seen["second launch handed over"]);
            var reports = new Reports.ReportService(dataDir);
            var session = Assert.Single(reports.LoadAllSessions());
            Assert.Equal("cs2", session.ProcessName);
            Assert.NotEmpty(session.HardwareSamples);
            Assert.Single(reports.ListReports());
            Assert.Equal("false", seen["monitoring preference"]);
            Assert.Equal("True", seen["ended"]);
            Assert.Equal("", seen["failures"]);
            string actions = File.ReadAllText(Path.Combine(dataDir, "user-actions.jsonl"));
            Assert.Contains("\"action\":\"game-session\",\"phase\":\"saved\"", actions);
            Assert.Contains("\"action\":\"application\",\"phase\":\"completed\"", actions);
        }
        finally
        {
            Environment.SetEnvironmentVariable("DORNEVIK_STANDIN_FOREGROUND_PID", null);
            MonitoringTests.EndProcess(game);
        }
    }
}

/// <summary>Runs one start of the program inside its own app domain and reports what it saw.</summary>
public sealed class ProgramRun : MarshalByRefObject
{
    private readonly List<Exception> _failures = [];

    private static IEnumerable<Control> Walk(Control root) =>
        root.Controls.Cast<Control>().SelectMany(child => Walk(child).Prepend(child));

    private T WaitFor<T>(Func<T?> probe, string what) where T : class
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed < TimeSpan.FromSeconds(60))
        {
            if (probe() is { } found) return found;
            Thread.Sleep(100);
        }
        throw new TimeoutException("Timed out waiting for " + what + " " + Failures());
    }

    private Thread StartUiThread(Action body)
    {
        var thread = new Thread(() =>
        {
            try { body(); }
            catch (Exception ex) { lock (_failures) _failures.Add(ex); }
        });
        thread.SetApartmentState(ApartmentState.STA);
        // A run that fails leaves no window thread to keep the test runner alive.
        thread.IsBackground = true;
        thread.Start();
        return thread;
    }

    private string Failures() { lock (_failures) return string.Join("\n", _failures); }

    public Dictionary<string, string> RefuseAtTheLicenceWindowThenExit(string key)
    {
        var seen = new Dictionary<string, string>();
        var main = StartUiThread(() => typeof(TrayApplicationContext).Assembly.EntryPoint!.Invoke(null, null));
        // Until its window exists Mono runs Invoke on the calling thread, so the test waits for it to show.
        var form = WaitFor(() => Application.OpenForms.OfType<LicenseForm>().FirstOrDefault(shown => shown.IsHandleCreated && shown.Visible), "the licence window");
        form.Invoke(() =>
        {
            Walk(form).OfType<TextBox>().Single().Text = key;
            Walk(form).OfType<Button>().Single(button => button.Text.StartsWith("ACTIVATE")).PerformClick();
        });
        seen["refusal"] = WaitFor(() => (string?)form.Invoke(() => Walk(form).OfType<Label>()
            .FirstOrDefault(label => label.Text.Contains("No access was granted"))?.Text), "the refusal");
        seen["open after refusal"] = main.IsAlive.ToString();
        seen["grant"] = form.Grant?.Tier ?? "";
        form.Invoke(() => Walk(form).OfType<Button>().Single(button => button.Text == "EXIT").PerformClick());
        seen["ended after EXIT"] = main.Join(TimeSpan.FromSeconds(20)).ToString();
        seen["failures"] = Failures();
        seen["dashboards"] = Application.OpenForms.OfType<MainForm>().Count().ToString();
        return seen;
    }

    private string _dataDir = "";
    private TrayApplicationContext? _tray;
    private SynchronizationContext? _ui;
    private Thread? _uiThread;

    private bool Logged(string entry)
    {
        string actions = Path.Combine(_dataDir, "user-actions.jsonl");
        return File.Exists(actions) && File.ReadAllText(actions).Contains(entry);
    }

    public Dictionary<string, string> StartWithAGameRunning(string dataDir)
    {
        var seen = new Dictionary<string, string>();
        _dataDir = dataDir;
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // A grant made by the test alone; the program only ever takes one from the licence server.
        var grant = new LicenseGrant { Status = "active", Tier = "pro", IssuedAtUnix = now, ExpiresAtUnix = now + 600, SubscriptionEndUnix = now + 3600 };
        _uiThread = StartUiThread(() =>
        {
            // Main shows the licence window first. Mono starts its window system on the thread that
            // first uses it (else a background service reading the screens) and sends
            // Application.Exit's quit message to that thread, so a window comes first here too.
            using (var first = new Form()) first.CreateControl();
            _tray = new TrayApplicationContext(grant, dataDir);
            _ui = SynchronizationContext.Current;
            Application.Run(_tray);
        });
        WaitFor(() => _ui, "the tray host");
        seen["dashboard shown"] = Application.OpenForms.OfType<MainForm>().Any(form => form.Visible).ToString();
        WaitFor(() => Logged("\"phase\":\"started\",\"details\":\"cs2\"") ? "" : null, "the game session");
        // A second launch finds this instance and raises its dashboard instead of starting again.
        seen["second launch handed over"] = typeof(TrayApplicationContext).GetMethod("TryShowExistingDashboard",
            BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!.ToString();
        return seen;
    }

    public Dictionary<string, string> SessionSavedThenShutdown()
    {
        var seen = new Dictionary<string, string>();
        WaitFor(() => Logged("\"action\":\"game-session\",\"phase\":\"saved\"") ? "" : null, "the saved session");

        // The tray's monitor item pauses detection and keeps that choice in the data folder.
        var trayIcon = (NotifyIcon)typeof(TrayApplicationContext).GetField("_trayIcon", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_tray);
        _ui!.Send(_ => trayIcon.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(item => item.Text == "Pause game monitoring").PerformClick(), null);
        seen["monitoring preference"] = File.ReadAllText(Path.Combine(_dataDir, "monitoring-enabled.txt"));

        // The setup program's stop request ends the host through ShutdownAsync.
        using (var stop = EventWaitHandle.OpenExisting(@"Local\DorneVikShutdownRequested"))
            stop.Set();
        seen["ended"] = _uiThread!.Join(TimeSpan.FromSeconds(30)).ToString();
        seen["failures"] = Failures();
        return seen;
    }
}
