/*
 * Runs the optimization engine, the coach, the report service, the action log and the command
 * runner against Mono's file registry and a per-test data folder. The constructor deletes the
 * registry keys these tweaks write, so each test starts with no values there. The engine keeps the
 * ids of tweaks it applied in applied-tweaks.json in the data folder; a new engine built on the
 * same folder reads that file back, which is how these tests act out a restart. Session builds a
 * finished GameSession with chosen FPS figures for the coach and report tests.
 */
using DorneVik.Licensing;
using DorneVik.Models;
using DorneVik.Optimizations;
using DorneVik.Reports;
using DorneVik.Services;
using Microsoft.Win32;

namespace DorneVik.Tests;

/// <summary>
/// The optimizer, coach, reports and action log, run against Mono's file registry (HOME and
/// MONO_REGISTRY_PATH point at a temporary folder in test.sh) and the stubs/bin command stand-ins.
/// </summary>
public class OptimizationTests : IDisposable
{
    /// <summary>
    /// Registry paths the tests read back or clear; the first two are under the current user, the
    /// last two under the local machine.
    /// </summary>
    private const string DirectXKey = @"Software\Microsoft\DirectX\UserGpuPreferences";
    private const string GameBarKey = @"Software\Microsoft\GameBar";
    private const string HagsKey = @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers";
    private const string HvciKey = @"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity";
    private readonly string _data = Path.Combine(Path.GetTempPath(), "dornevik-optim-" + Guid.NewGuid().ToString("N"));

    public OptimizationTests()
    {
        Directory.CreateDirectory(_data);
        // With false, DeleteSubKeyTree does not throw when a key is already absent.
        Registry.CurrentUser.DeleteSubKeyTree(DirectXKey, false);
        Registry.CurrentUser.DeleteSubKeyTree(GameBarKey, false);
        Registry.LocalMachine.DeleteSubKeyTree(HagsKey, false);
        Registry.LocalMachine.DeleteSubKeyTree(HvciKey, false);
    }

    public void Dispose() => Directory.Delete(_data, true);

    /// <summary>
    /// First throws if the catalog has no tweak with this id, which fails the test at once.
    /// </summary>
    private static Tweak TweakById(string id) => TweakCatalog.All.First(t => t.Id == id);

    /// <summary>
    /// Gives null when the key or the value is missing, so a test can assert that nothing was
    /// written.
    /// </summary>
    private static object? Value(RegistryKey hive, string key, string name)
    {
        using var k = hive.OpenSubKey(key);
        return k?.GetValue(name);
    }

    private string Journal => File.ReadAllText(Path.Combine(_data, "applied-tweaks.json"));

    [Fact]
    public void ApplyAndRevertRegistryTweak_ChangeValueAndJournal()
    {
        // A value with one setting already in place lets the test check that Apply appends its own
        // setting and that Revert restores exactly the original string.
        using (var key = Registry.CurrentUser.CreateSubKey(DirectXKey)) key.SetValue("DirectXUserGlobalSettings", "VRROptimizeEnable=0;");
        var engine = new OptimizationEngine(_data);

        // Apply and Revert return null on success and an explanatory message otherwise.
        Assert.Null(engine.Apply(TweakById("windowed-optimizations-on")));
        Assert.Equal("VRROptimizeEnable=0;SwapEffectUpgradeEnable=1;", Value(Registry.CurrentUser, DirectXKey, "DirectXUserGlobalSettings"));
        // A second engine on the same folder sees the tweak through the journal file.
        Assert.True(new OptimizationEngine(_data).WasAppliedByUs("windowed-optimizations-on"));

        Assert.Null(engine.Revert(TweakById("windowed-optimizations-on")));
        Assert.Equal("VRROptimizeEnable=0;", Value(Registry.CurrentUser, DirectXKey, "DirectXUserGlobalSettings"));
        Assert.DoesNotContain("windowed-optimizations-on", Journal);
    }

    [Fact]
    public void TurnOff_SetsTheOffStateOrRefusesAWindowsDefault()
    {
        var engine = new OptimizationEngine(_data);
        // With no registry value present, game-mode-on already reads as Applied, matching the
        // default-on state the coach test relies on.
        Assert.Equal(TweakState.Applied, engine.GetState(TweakById("game-mode-on")));
        Assert.Null(engine.Disable(TweakById("game-mode-on")));
        Assert.Equal(0, Value(Registry.CurrentUser, GameBarKey, "AutoGameModeEnabled"));
        Assert.Equal(TweakState.NotApplied, engine.GetState(TweakById("game-mode-on")));
        // Disabling a tweak whose purpose is keeping the Windows default is refused with a
        // message.
        Assert.Contains("Windows default", engine.Disable(TweakById("mpo-leave-default")));
    }

    [Fact]
    public void ProTweakIsRefusedOnFree_AndHvciAlways()
    {
        var engine = new OptimizationEngine(_data);
        // An engine built without setting LicenseTier refuses a Pro tweak, and nothing is written
        // to the registry.
        Assert.Contains("requires DorneVik Pro", engine.Apply(TweakById("hags-on")));
        Assert.Null(Value(Registry.LocalMachine, HagsKey, "HwSchMode"));

        // The preset still applies its two allowed tweaks and lists the refused one among its
        // errors.
        var (applied, errors, _) = engine.ApplyPreset(engine.Presets.First(p => p.Name == "Safe Essentials"));
        Assert.Equal(2, applied);
        Assert.Contains("Hardware-accelerated GPU scheduling: DorneVik Pro required", errors);

        engine.LicenseTier = LicenseTier.Elite;
        // The HVCI tweak stays blocked even at the Elite tier; neither the registry nor the
        // journal records it.
        Assert.StartsWith("Blocked by DorneVik safety policy", engine.Apply(TweakById("vbs-hvci-off")));
        Assert.Null(Value(Registry.LocalMachine, HvciKey, "Enabled"));
        Assert.DoesNotContain("vbs-hvci-off", Journal);
    }

    [Fact]
    public void TrayPreset_AppliesItsTweaksAfterARestorePoint()
    {
        var engine = new OptimizationEngine(_data) { LicenseTier = LicenseTier.Pro };
        var (created, message) = new BackupService().CreateRestorePoint();
        // The message is shown as the assertion text if the restore point fails.
        Assert.True(created, message);

        var preset = engine.Presets.First(p => p.Name == "Competitive (Recommended)");
        var (applied, errors, needsRestart) = engine.ApplyPreset(preset);
        Assert.Empty(errors);
        Assert.Equal(preset.TweakIds.Count, applied);
        Assert.True(needsRestart);
        Assert.All(preset.TweakIds, id => Assert.Equal(TweakState.Applied, engine.GetState(TweakById(id))));
        Assert.Contains("usb-selective-suspend-off", preset.TweakIds);
        // HwSchMode value 2 is what the preset's HAGS tweak leaves under the local machine.
        Assert.Equal(2, Value(Registry.LocalMachine, HagsKey, "HwSchMode"));
    }

    [Fact]
    public void RestoreDefaults_RevertsWhatTheAppAppliedAfterARestart()
    {
        // The journal starts with an id that has no catalog tweak; RestoreDefaults still reports
        // only the five real tweaks and leaves the journal as an empty array.
        File.WriteAllText(Path.Combine(_data, "applied-tweaks.json"), "[\"retired-tweak\"]");
        var engine = new OptimizationEngine(_data) { LicenseTier = LicenseTier.Pro };
        var ids = new[] { "hags-on", "ultimate-performance-plan", "usb-selective-suspend-off", "dynamic-tick-off", "memory-compression-off" };
        foreach (var id in ids)
            Assert.Null(engine.Apply(TweakById(id)));

        // A new engine on the same folder reverts what the earlier one applied, using only the
        // journal.
        var restarted = new OptimizationEngine(_data) { LicenseTier = LicenseTier.Pro };
        var (reverted, errors) = restarted.RestoreDefaults();
        Assert.Empty(errors);
        Assert.Equal(ids.Length, reverted);
        Assert.Null(Value(Registry.LocalMachine, HagsKey, "HwSchMode"));
        Assert.All(ids, id => Assert.Equal(TweakState.NotApplied, restarted.GetState(TweakById(id))));
        Assert.Equal("[]", Journal.Trim());
    }

    /// <summary>
    /// Average frame time is derived from the FPS: 120 FPS gives 1000 / 120 ≈ 8.33 ms; the three
    /// frame times make the frame-times CSV four lines long.
    /// </summary>
    private static GameSession Session(string id, DateTime start, double averageFps, double onePercentLow) => new()
    {
        SessionId = id, GameName = "Arena Game", ProcessName = "arena", StartTime = start, EndTime = start.AddMinutes(5),
        FinalFpsStats = new FpsStats
        {
            FrameCount = 30_000, AverageFps = averageFps, OnePercentLowFps = onePercentLow, AverageFrameTimeMs = 1000 / averageFps,
            P95FrameTimeMs = 12, MaxFrameTimeMs = 40, StutterFramePercent = 1,
        },
        FrameTimesMs = [8.3, 8.4, 12.1],
    };

    [Theory]
    [InlineData(66, true)]   // 1% lows +10 %: the change is kept
    [InlineData(61, false)]  // +1.7 % is within noise: the change is rolled back
    public void CoachTrial_StartsFromBaseline_AndRetestDecides(double retestLow, bool kept)
    {
        var engine = new OptimizationEngine(_data);
        var reports = new ReportService(_data);
        var coach = new OptimizationCoachService(engine, new BackupService(), reports, _data);
        // Sessions start an hour in the past so the retest, ten minutes later, still lies in the
        // past.
        var start = DateTime.Now.AddHours(-1);

        // Game Mode is already on by default, so the frame-pacing gap selects windowed optimizations.
        var result = coach.StartExperiment(Session("baseline01", start, 120, 60));
        Assert.True(result.Started, result.Message);
        Assert.Equal(TweakState.Applied, engine.GetState(TweakById("windowed-optimizations-on")));
        // A second experiment is refused while the first one waits for its retest.
        Assert.False(coach.StartExperiment(Session("baseline02", start, 120, 60)).Started);

        var retest = Session("retest001", start.AddMinutes(10), 121, retestLow);
        // Recording the retest sets its Comparison and keeps or rolls back the trial change.
        coach.RecordCompletedSession(retest);
        Assert.Equal(kept, retest.Comparison!.ChangesRetained);
        Assert.Equal(kept ? TweakState.Applied : TweakState.NotApplied, engine.GetState(TweakById("windowed-optimizations-on")));
        Assert.Equal(kept ? Array.Empty<string>() : new[] { "Optimizations for windowed games" }, retest.Comparison.RolledBackActions);
        // The experiment file is removed whether the change is kept or rolled back.
        Assert.False(File.Exists(Path.Combine(_data, "optimization-experiment.json")));
        // Report names use the process name, the start time and the first eight characters of the
        // session id, so retest001 becomes retest00, as march0001 becomes march000 below.
        Assert.Contains("Optimization Retest", File.ReadAllText(Directory.GetFiles(reports.ReportsDirectory, "arena_*_retest00.html").Single()));
    }

    [Fact]
    public void SaveReports_WritesSessionFiles_AndMonthlySummaryListsThatMonth()
    {
        var reports = new ReportService(_data);
        var march = Session("march0001", new DateTime(2026, 3, 10, 20, 0, 0), 144, 101);
        var april = Session("april0001", new DateTime(2026, 4, 2, 20, 0, 0), 90, 60);
        // The second session gets other names so the monthly summary can be shown to exclude it.
        april.GameName = "Other Game"; april.ProcessName = "other";

        var (json, html) = reports.SaveReports(march);
        reports.SaveReports(april);
        Assert.Equal(Path.Combine(reports.ReportsDirectory, "arena_2026-03-10_20-00-00_march000.json"), json);
        Assert.Contains("Arena Game", File.ReadAllText(html));
        Assert.Equal("march0001", reports.LoadRecentSessions().First().SessionId);
        foreach (var export in new[] { "benchmark-timeline", "controller-input", "sensor-timeline" })
            Assert.True(File.Exists(json.Replace(".json", $"-{export}.csv")), export);
        // Four lines for the three frame times in Session.
        Assert.Equal(4, File.ReadAllLines(json.Replace(".json", "-frame-times.csv")).Length);

        // Any day inside the month selects that month; here it is the month of the first session.
        var monthly = File.ReadAllText(reports.GenerateMonthlySummary(new DateTime(2026, 3, 15)));
        Assert.Contains("Arena Game", monthly);
        Assert.DoesNotContain("Other Game", monthly);
    }

    [Fact]
    public void ActionLog_RecordsAndReadsBack_BesideTheSetupProgramsEntries()
    {
        // The same LocalApplicationData folder that the setup program's static log writes to.
        var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorneVik");
        // Written first, so it is the oldest of the three and comes last in ReadRecent's
        // newest-first order.
        DorneVik.Setup.SetupActionLog.Record("repair-installation", "completed");
        var log = new UserActionLogService(data);
        log.Record("preset:Safe Essentials", "started");
        // Details of 2,500 characters are expected back cut to 2,000.
        log.Record("restore-defaults", "completed-with-failures", new string('x', 2500));

        var entries = log.ReadRecent(3);
        Assert.Equal(new[] { "restore-defaults", "preset:Safe Essentials", "repair-installation" }, entries.Select(e => e.Action));
        Assert.Equal("completed", entries[2].Phase);
        Assert.Equal(2000, entries[0].Details!.Length);
        // Each of the last three JSONL lines must start with timestamp, action, phase and details
        // in that order.
        Assert.All(File.ReadLines(Path.Combine(data, "user-actions.jsonl")).Reverse().Take(3),
            line => Assert.Matches("^\\{\"timestamp\":\"[^\"]+\",\"action\":\"[^\"]+\",\"phase\":\"[^\"]+\",\"details\":", line));
        Assert.Null(log.LastError);
    }

    [Fact]
    public void CommandRunner_ReturnsExitCodeAndOutput_AndStopsAnOverrun()
    {
        // The exit code comes back with stdout and stderr text together, here "out\n" then
        // "err\n".
        Assert.Equal((3, "out\nerr\n"), CommandRunner.Run("sh", "-c \"echo out; echo err >&2; exit 3\"", 10_000));
        // The sleep outlasts the 300 ms limit, so Run throws TimeoutException.
        Assert.Throws<TimeoutException>(() => CommandRunner.Run("sleep", "5", 300));
    }
}
