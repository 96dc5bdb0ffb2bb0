/*
 * Exercises the monitoring, detection, inventory and game-session services against the live
 * machine, its /proc files and environment variables set inside each test. StartGameLikeProcess
 * and EndProcess are shared helpers, also used by GameSessionTests and ReviewTests: the first runs
 * a copy of /bin/sleep under a chosen name from its own temp folder, and the second ends that
 * process and deletes the folder. GameSessionTests connects a GameDetectionService's start and
 * stop events to a SessionManager. It then polls, feeds hardware samples, ends the game and polls
 * again, and checks the reports written to a per-test data folder. Because xUnit builds a new
 * instance for each test, each session test gets its own folder, pad file and game process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using DorneVik.Models;
using DorneVik.Services;

namespace DorneVik.Tests;

/// <summary>
/// Monitoring through the program's own services on this machine, with the native stand-ins
/// (stubs/native) and the command stand-ins (stubs/bin) that test.sh puts on the paths.
/// </summary>
public class MonitoringTests
{
    /// <summary>Starts a copy of /bin/sleep named like a game process, so it is found by that name.</summary>
    internal static Process StartGameLikeProcess(string processName)
    {
        // A GUID-named folder per call keeps parallel copies apart and lets EndProcess remove
        // everything by deleting this one folder; the file inside is named exactly processName
        // because Linux takes the process name from the executable's file name.
        var folder = Path.Combine(Path.GetTempPath(), "dornevik-game-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var executable = Path.Combine(folder, processName);
        // The copy runs with argument 120, so it stays alive for up to two minutes unless
        // EndProcess kills it first.
        File.Copy("/bin/sleep", executable);
        // chmod is awaited so the start below never races the permission change.
        Process.Start("chmod", $"+x \"{executable}\"")!.WaitForExit();
        // StartInfo.FileName keeps the full executable path, which EndProcess reads back to find
        // the folder to delete.
        var process = Process.Start(new ProcessStartInfo(executable, "120") { UseShellExecute = false })!;
        // Until its exec completes the child still carries the test runner's name.
        for (var wait = Stopwatch.StartNew(); wait.Elapsed < TimeSpan.FromSeconds(20); Thread.Sleep(20))
        {
            // A new Process object is fetched each round so the name is read anew rather than from
            // an earlier lookup.
            using var current = Process.GetProcessById(process.Id);
            // If the name never matches within 20 seconds the loop just ends and the process is
            // returned anyway; the caller's assertions then fail.
            if (current.ProcessName == processName) break;
        }
        return process;
    }

    internal static void EndProcess(Process process)
    {
        // The HasExited guard, the wait on an already ended process and the Directory.Exists check
        // let EndProcess be called twice on the same process, as the detection test does in its
        // body and again in its finally block.
        if (!process.HasExited) process.Kill();
        process.WaitForExit();
        // Only processes started by StartGameLikeProcess have their own folder here; the recursive
        // delete also removes the copied executable.
        var folder = Path.GetDirectoryName(process.StartInfo.FileName)!;
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    [Fact]
    public void SensorReadGivesThisMachinesCpuLoadAndMemory()
    {
        using var hardware = new HardwareMonitorService();
        hardware.Read();
        // The first Read's result is dropped; this busy loop then keeps the test's own thread
        // running for 300 ms so the load in the second reading clears the 0.01 floor checked
        // below, which an idle sleep would not guarantee.
        var spin = Stopwatch.StartNew();
        while (spin.ElapsedMilliseconds < 300) { }
        var snapshot = hardware.Read();

        // The expected total comes from the MemTotal line of /proc/meminfo, independently of the
        // service.
        var memory = File.ReadLines("/proc/meminfo").First(line => line.StartsWith("MemTotal:"));
        // Splitting on whitespace leaves the kB figure at index 1, and dividing by 1024 twice
        // gives GB: 16,384,000 kB becomes about 15.6.
        double totalGb = double.Parse(memory.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)[1]) / 1024 / 1024;
        Assert.Null(hardware.LastError);
        // Allows 5 % either side of the /proc figure.
        Assert.InRange(snapshot.RamTotalGb, totalGb * 0.95, totalGb * 1.05);
        Assert.InRange(snapshot.RamUsedGb, 0.01, snapshot.RamTotalGb);
        Assert.InRange(snapshot.CpuLoadPercent, 0.01f, 100f);
        Assert.Contains(snapshot.Sensors, sensor => sensor.SensorType == "Load" && sensor.Unit == "%");
    }

    [Fact]
    public async Task PingProbeToTheConfiguredTargetIsRecorded()
    {
        // The test fails at once unless DORNEVIK_PING_TARGETS is set to exactly this one address
        // outside the test.
        Assert.Equal("127.0.0.1", Environment.GetEnvironmentVariable("DORNEVIK_PING_TARGETS"));
        // The window opens a second before Start so that a probe sent as soon as monitoring begins
        // falls inside it.
        var since = DateTime.Now.AddSeconds(-1);
        var network = new NetworkMonitorService();
        network.Start();
        try
        {
            var wait = Stopwatch.StartNew();
            // Polls for up to 10 seconds in 100 ms steps; if no probe arrives, Assert.Single below
            // fails on the empty list.
            while (network.GetProbesSince(since).Count == 0 && wait.Elapsed < TimeSpan.FromSeconds(10))
                await Task.Delay(100);
            // Exactly one probe is expected in the window.
            var probe = Assert.Single(network.GetProbesSince(since));
            Assert.Equal("127.0.0.1", probe.Host);
            Assert.True(probe.Success);
            var stats = network.GetStats(TimeSpan.FromMinutes(1));
            Assert.Equal(0, stats.PacketLossPercent);
            Assert.Equal("Monitoring", network.Status);
        }
        finally
        {
            // Stopping in finally ends the monitor even when an assertion has thrown.
            await network.StopAsync();
        }
    }

    [Fact]
    public void SystemDiagnosticsCaptureReportsWhatThisMachineGivesAndNamesWhatItCannot()
    {
        var snapshot = new SystemDiagnosticsService().Capture(true);

        // The live process list must include this test runner with a non-zero working set.
        Assert.Contains(snapshot.Processes, process => process.Id == Environment.ProcessId && process.WorkingSetMb > 0);
        Assert.True(snapshot.Resources.ThreadCount > 0);
        // WMI and the Windows event log do not exist here; each shows as a warning, not a failure.
        Assert.Contains(snapshot.CollectionWarnings, warning => warning.StartsWith("OperatingSystem:"));
        Assert.Contains(snapshot.CollectionWarnings, warning => warning.StartsWith("Windows event history:"));
        Assert.NotNull(snapshot.Issues);
    }

    [Fact]
    public void PortSnapshotListsThisProcessListeningSocket()
    {
        // Port 0 lets the OS choose a free port, which is read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var monitor = new NetworkPortMonitorService();
            // The first snapshot is discarded; the asserts check the second, and Latest must be
            // that same object.
            monitor.Capture();
            var snapshot = monitor.Capture();

            // Exactly one row may carry this loopback address and port.
            var row = Assert.Single(snapshot.Ports, item => item.LocalAddress == $"127.0.0.1:{port}");
            Assert.Equal("LISTENING", row.State);
            Assert.Equal(Environment.ProcessId, row.ProcessId);
            Assert.True(snapshot.ListeningTcpPorts >= 1);
            Assert.Same(snapshot, monitor.Latest);
        }
        finally
        {
            // Stopping in finally frees the port whatever the asserts do.
            listener.Stop();
        }
    }

    [Fact]
    public void ForegroundKnownGameIsDetectedAndReportedStoppedWhenItExits()
    {
        var game = StartGameLikeProcess("cs2");
        // The game's id is put in DORNEVIK_STANDIN_FOREGROUND_PID before polling, and the first
        // poll is expected to find that process as a known game.
        Environment.SetEnvironmentVariable("DORNEVIK_STANDIN_FOREGROUND_PID", game.Id.ToString());
        try
        {
            var detection = new GameDetectionService(new HardwareInventoryService());
            DetectedGame? started = null, stopped = null;
            detection.GameStarted += item => started = item;
            detection.GameStopped += item => stopped = item;

            detection.Poll(null);
            Assert.NotNull(started);
            Assert.Equal(game.Id, started!.ProcessId);
            Assert.Equal("cs2", started.ProcessName);
            Assert.Equal("Known game", started.DetectionReason);
            // GetActiveGame returns the same object that GameStarted delivered.
            Assert.Same(started, detection.GetActiveGame());

            // A poll while the game runs keeps it and raises nothing.
            detection.Poll(null);
            Assert.Null(stopped);

            EndProcess(game);
            // After the process has ended, GetActiveGame already returns null before any poll,
            // while GameStopped is raised only by the next Poll.
            Assert.Null(detection.GetActiveGame());
            detection.Poll(null);
            Assert.Same(started, stopped);
            // That poll also clears CurrentGame.
            Assert.Null(detection.CurrentGame);
        }
        finally
        {
            // The variable is cleared so later tests in this process do not see the ended game's
            // id.
            Environment.SetEnvironmentVariable("DORNEVIK_STANDIN_FOREGROUND_PID", null);
            EndProcess(game);
        }
    }

    [Fact]
    public void BenchmarkSampleReadsTheIoCountersOfALiveProcess()
    {
        using var telemetry = new BenchmarkTelemetryService();
        int pid = Environment.ProcessId;
        // For a pid with no earlier capture, rate metrics are reported unavailable; the later
        // capture of the same pid is expected to report them, so this first call also primes it.
        Assert.False(telemetry.Capture(pid, null, new FpsStats()).ProcessRateMetricsAvailable);
        var file = Path.GetTempFileName();
        try
        {
            // Sixty-four write-through blocks of 65,536 bytes (4 MiB) reach the disk, so this
            // process's write counters move measurably between the two captures.
            using (var stream = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                for (int block = 0; block < 64; block++) stream.Write(new byte[65536], 0, 65536);
            // The pause keeps the time between captures clearly above zero for the per-second
            // rates.
            Thread.Sleep(200);
            // The CPU load and FPS values passed in are expected to reappear unchanged in the
            // sample.
            var sample = telemetry.Capture(pid, new HardwareSnapshot { CpuLoadPercent = 42 }, new FpsStats { CurrentFps = 60 });

            Assert.True(sample.ProcessMetricsAvailable);
            Assert.True(sample.ProcessRateMetricsAvailable);
            Assert.True(sample.ProcessWriteMBps > 0, $"write rate {sample.ProcessWriteMBps}");
            Assert.True(sample.ProcessIoOperationsPerSecond > 0);
            Assert.True(sample.ProcessWorkingSetMb > 0);
            Assert.Equal(42, sample.CpuLoadPercent);
            Assert.Equal(60, sample.CurrentFps);

            // A game that has exited gives a sample without process metrics.
            using var exited = Process.Start("true");
            exited.WaitForExit();
            Assert.False(telemetry.Capture(exited.Id, null, new FpsStats()).ProcessMetricsAvailable);
        }
        finally
        {
            // GetTempFileName creates the file, so it is deleted even when an assertion fails.
            File.Delete(file);
        }
    }
}

/// <summary>
/// Reads a full hardware inventory after registering a launcher path under HKEY_CURRENT_USER and a
/// library file under that path, then checks cached reads and launcher detection by path.
/// </summary>
public class HardwareInventoryTests
{
    [Fact]
    public void InventoryReadsDrivesDisplaysAndLaunchersAndKeepsTheFullRead()
    {
        var steam = Path.Combine(Path.GetTempPath(), "dornevik-steam-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
        // The file lists one library whose path is written with doubled backslashes; once those
        // are read back as single ones, it must match the single library path checked below.
        File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
            "\"libraryfolders\"\n{\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"E:\\\\Games\\\\Steam\"\n\t}\n}\n");
        // The registry value points at the temp folder that holds the steamapps file written
        // above.
        Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", steam);
        try
        {
            var service = new HardwareInventoryService();
            var inventory = service.Read(true);

            Assert.Equal(Environment.ProcessorCount, inventory.CpuThreads);
            Assert.Contains(inventory.StorageVolumes, volume => volume.DriveLetter == "/" && volume.TotalGb > 0);
            var display = Assert.Single(inventory.Monitors, monitor => monitor.IsPrimary);
            // The primary monitor's width must equal the screen width that the forms library
            // reports.
            Assert.Equal(Screen.PrimaryScreen!.Bounds.Width, display.Width);
            // WMI does not exist here: its sources are named as missing and stay empty.
            Assert.Contains(inventory.CollectionWarnings, warning => warning.StartsWith("Processor:"));
            Assert.Equal("", inventory.CpuName);
            var client = Assert.Single(inventory.GameClients, item => item.Name == "Steam");
            Assert.Equal(@"E:\Games\Steam", Assert.Single(client.LibraryPaths));

            // Later reads, with or without expensive probes, return the same object as the full
            // read instead of reading again.
            Assert.Same(inventory, service.Read());
            Assert.Same(inventory, service.Read(includeExpensiveProbes: false));
            // DetectLauncher works from the path alone; a path with no known launcher folder, and
            // null, give "Unknown".
            Assert.Equal("Steam", service.DetectLauncher(@"E:\Games\Steam\common\Game\game.exe"));
            Assert.Equal("Epic Games", service.DetectLauncher(@"C:\Program Files\Epic Games\Game\game.exe"));
            Assert.Equal("Unknown", service.DetectLauncher("/usr/bin/game"));
            Assert.Equal("Unknown", service.DetectLauncher(null));
        }
        finally
        {
            // With false, deleting the tree does not throw if the key is already gone.
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Valve", false);
            Directory.Delete(steam, true);
        }
    }
}

/// <summary>A game session run the way the tray runs it: detection events drive the session manager.</summary>
public sealed class GameSessionTests : IDisposable
{
    /// <summary>
    /// Field initializers run per test, so each test gets a fresh data folder, pad file and game
    /// process named cs2.
    /// </summary>
    private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "dornevik-sessions-" + Guid.NewGuid().ToString("N"));
    private readonly string _pads = Path.GetTempFileName();
    private readonly Process _game = MonitoringTests.StartGameLikeProcess("cs2");
    private readonly FpsMonitorService _fps = new();
    private readonly ControllerInputCaptureService _controllerInput = new();
    private readonly TimerResolutionService _timer = new();
    /// <summary>
    /// Collects the controller samples that SessionManager hands to its callback; the callback
    /// appends under a lock on this list.
    /// </summary>
    private readonly List<ControllerInputSample> _forwarded = [];

    public GameSessionTests()
    {
        // DORNEVIK_STANDIN_PADS is pointed at this file with its first state, and the session test
        // overwrites the file to change the pad state between samples.
        File.WriteAllText(_pads, "0 1 0 0 0 0 0 0 0 1 3\n");
        Environment.SetEnvironmentVariable("DORNEVIK_STANDIN_PADS", _pads);
        Environment.SetEnvironmentVariable("DORNEVIK_STANDIN_FOREGROUND_PID", _game.Id.ToString());
    }

    /// <summary>
    /// Clears the variables first, then disposes the shared services and only then ends the game
    /// and deletes its files and folder.
    /// </summary>
    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DORNEVIK_STANDIN_FOREGROUND_PID", null);
        Environment.SetEnvironmentVariable("DORNEVIK_STANDIN_PADS", null);
        _controllerInput.Dispose();
        _fps.Dispose();
        _timer.Dispose();
        MonitoringTests.EndProcess(_game);
        File.Delete(_pads);
        Directory.Delete(_dataDir, true);
    }

    /// <summary>
    /// SessionManager receives the shared FPS, timer and controller-input fields plus fresh
    /// services at the Free tier; the detection service shares the same inventory instance, and its
    /// start and stop events are wired straight to the session manager.
    /// </summary>
    private SessionManager CreateSessions(Reports.ReportService reports, out GameDetectionService detection)
    {
        var inventory = new HardwareInventoryService();
        var sessions = new SessionManager(_fps, new NetworkMonitorService(), new HardwareAdvisorService(), _timer, reports,
            new GameKnowledgeService(), inventory, new GameSafetyPolicyService(), new ControllerService(), Licensing.LicenseTier.Free,
            new UserActionLogService(_dataDir), new SystemDiagnosticsService(), new NetworkPortMonitorService(),
            new BenchmarkTelemetryService(), _controllerInput, samples => { lock (_forwarded) _forwarded.AddRange(samples); });
        detection = new GameDetectionService(inventory);
        detection.GameStarted += sessions.OnGameStarted;
        detection.GameStopped += sessions.OnGameStopped;
        return sessions;
    }

    [Fact]
    public void SessionFromGameStartToStopEndsInReportsWithItsSamples()
    {
        var reports = new Reports.ReportService(_dataDir);
        var sessions = CreateSessions(reports, out var detection);
        GameSession? completed = null;
        sessions.SessionCompleted += session => completed = session;
        using var hardware = new HardwareMonitorService();

        // The poll raises GameStarted, which opens ActiveSession and writes one checkpoint file.
        detection.Poll(null);
        var active = Assert.IsType<GameSession>(sessions.ActiveSession);
        Assert.Equal("cs2", active.ProcessName);
        Assert.Equal("Counter-Strike 2", active.GameName);
        Assert.Single(Directory.GetFiles(reports.CheckpointDirectory));
        for (int tick = 0; tick < 3; tick++)
        {
            // A pad change between ticks is an input the session keeps and hands on.
            File.WriteAllText(_pads, $"0 {tick + 2} 0x{(tick % 2 == 0 ? 0x1000 : 0):x} 0 0 0 0 0 0 1 3\n");
            // The pause makes the file change fall between two separate Sample calls.
            Thread.Sleep(150);
            sessions.Sample(hardware.Read());
        }
        Assert.NotNull(sessions.LiveAssessment);

        MonitoringTests.EndProcess(_game);
        // Ending the process and polling raises GameStopped, which completes the session.
        detection.Poll(null);

        Assert.Null(sessions.ActiveSession);
        Assert.Same(active, completed);
        // Completing the session removes its checkpoint file.
        Assert.Empty(Directory.GetFiles(reports.CheckpointDirectory));
        var files = Directory.GetFiles(reports.ReportsDirectory).Select(Path.GetFileName).ToList();
        // The completed session leaves six files: one JSON, an HTML file with the same base name
        // and the CSV exports.
        Assert.Equal(6, files.Count);
        var baseName = Path.GetFileNameWithoutExtension(Assert.Single(files, name => name!.EndsWith(".json")))!;
        Assert.Contains(baseName + ".html", files);
        // The benchmark CSV has four lines for the three Sample calls.
        Assert.Equal(4, File.ReadAllLines(Path.Combine(reports.ReportsDirectory, baseName + "-benchmark-timeline.csv")).Length);
        Assert.True(File.ReadAllLines(Path.Combine(reports.ReportsDirectory, baseName + "-sensor-timeline.csv")).Length > 3);

        var saved = Assert.Single(reports.LoadAllSessions());
        Assert.Equal(active.SessionId, saved.SessionId);
        Assert.Equal(3, saved.HardwareSamples.Count);
        Assert.Equal(3, saved.BenchmarkSamples.Count);
        Assert.Equal(3, saved.FinalBenchmarkSummary.SampleCount);
        Assert.Single(saved.SystemDiagnostics);
        Assert.NotEmpty(saved.Recommendations);
        // The pad changes must show up in the timeline as the action controller-1:a-press.
        Assert.Contains(saved.ControllerInputTimeline, sample => sample.Actions.Contains("controller-1:a-press"));
        // Every timeline sample was also forwarded through the callback.
        Assert.Equal(saved.ControllerInputTimeline.Count, _forwarded.Count);
        Assert.True(saved.EndTime >= saved.StartTime);
        // The timer resolution is no longer active once the session ends.
        Assert.False(_timer.IsActive);
    }

    [Fact]
    public void CheckpointOfACrashedRunIsRecoveredAtTheNextStart()
    {
        // A session is opened and never stopped, so only its checkpoint remains.
        var sessions = CreateSessions(new Reports.ReportService(_dataDir), out var detection);
        detection.Poll(null);
        var crashed = sessions.ActiveSession!;
        // The run ends here without a stop, as a crash would; the next start builds its reports.

        var reports = new Reports.ReportService(_dataDir);
        var recovered = Assert.Single(reports.RecoverInterruptedSessions(out var failures));
        Assert.Empty(failures);
        Assert.Equal(crashed.SessionId, recovered.SessionId);
        Assert.Equal("cs2", recovered.ProcessName);
        // Recovery gives the interrupted session an end time.
        Assert.NotNull(recovered.EndTime);
        // Recovery removes the checkpoint and saves the session as an ordinary report.
        Assert.Empty(Directory.GetFiles(reports.CheckpointDirectory));
        Assert.Equal(crashed.SessionId, Assert.Single(reports.LoadAllSessions()).SessionId);
    }
}
