/*
 * Checks the hardware advisory services against two fixed machines, a weak one and a strong one,
 * and checks the controller services against a pad state read from a temporary file. Weak and
 * Strong build a new inventory on each call, so a test can change one without touching the others.
 * The advisor, capability, ranking, upgrade and audit tests compare verdicts from these same
 * inventories. The benchmark test feeds synthetic load samples, and the controller tests rewrite
 * the pad file between waits so each state is captured in turn.
 */
using DorneVik.Models;
using DorneVik.Services;

namespace DorneVik.Tests;

public class AdvisoryTests
{
    /// <summary>
    /// Small CPU, 8 GB in one stick, an unhealthy hard disk with 10 percent free and a Wi-Fi link
    /// give the advisory services weak inputs on several fronts at once.
    /// </summary>
    private static HardwareInventory Weak() => new()
    {
        CpuName = "Dual Core", CpuCores = 2, CpuThreads = 4, CpuMaxClockGhz = 2.0,
        GpuName = "Entry GPU", GpuVramGb = 2, RamTotalGb = 8, RamSticks = 1, RamConfiguredSpeedMhz = 2400,
        StorageDevices = [new() { Model = "Disk", MediaType = "HDD", HealthStatus = "Unhealthy" }],
        StorageVolumes = [new() { DriveLetter = "C:", FreePercent = 10, FreeGb = 20 }],
        Monitors = [new() { Name = "Panel", IsPrimary = true, RefreshRateHz = 60, MaximumRefreshRateHz = 60 }],
        IsWifi = true, NetworkLinkSpeedMbps = 300
    };

    /// <summary>
    /// High values in each area, plus Game Mode on, a system-managed page file and a high
    /// performance plan, so the strong machine should draw no RAM or storage advice and no upgrade
    /// recommendation.
    /// </summary>
    private static HardwareInventory Strong() => new()
    {
        CpuName = "Sixteen Core", CpuCores = 16, CpuThreads = 32, CpuMaxClockGhz = 5.7,
        GpuName = "NVIDIA GeForce RTX 4090", GpuVramGb = 24, RamTotalGb = 64, RamSticks = 2,
        RamSpeedMhz = 6000, RamConfiguredSpeedMhz = 6000, RamChannelConfig = "Dual channel",
        StorageDevices = [new() { Model = "Fast", MediaType = "SSD", IsSsd = true, IsNvme = true, HealthStatus = "Healthy" }],
        StorageVolumes = [new() { DriveLetter = "C:", FreePercent = 50, FreeGb = 1000 }],
        Monitors = [new() { Name = "Panel", IsPrimary = true, RefreshRateHz = 240, MaximumRefreshRateHz = 240 }],
        NetworkLinkSpeedMbps = 1000, GameModeEnabled = true, PageFileSystemManaged = true, ActivePowerPlan = "High performance"
    };

    [Fact]
    public void SystemDetailsGiveWeakAndStrongVerdicts()
    {
        var advisor = new HardwareAdvisorService();
        Assert.Contains(advisor.Analyze(Weak()), a => a.Component == "RAM" && a.Severity == 3);
        Assert.DoesNotContain(advisor.Analyze(Strong()), a => a.Component.StartsWith("RAM") || a.Component.StartsWith("Storage"));

        var capability = new CapabilityAssessmentService();
        var weak = capability.Analyze(Weak());
        Assert.Equal(CapabilityLevel.Limited, weak.OverallLevel);
        // Memory is expected to be named the limiting component, not the two-core CPU or the 2 GB
        // GPU.
        Assert.Equal("System memory", weak.LimitingComponent);
        var strong = capability.Analyze(Strong());
        Assert.Equal(CapabilityLevel.Enthusiast, strong.OverallLevel);
        // The strong machine is expected to rate as likely at 1440p but only realistic at 4K.
        Assert.StartsWith("Likely", strong.Targets.Single(t => t.Name == "Modern AAA / 1440p").Expectation);
        Assert.StartsWith("Realistic", strong.Targets.Single(t => t.Name == "Modern AAA / 4K").Expectation);

        var ranking = new HardwareCompetitiveRankingService();
        var weakRank = ranking.Rank(Weak());
        Assert.Equal(2, weakRank.OverallScore);
        Assert.Equal(3, weakRank.Components.Single(c => c.Component == "Storage").Score); // no health bonus when unhealthy
        Assert.Equal(10, ranking.Rank(Strong()).OverallScore);
    }

    [Fact]
    public void UpgradePlanRanksWeakMachineNeedsAndLeavesStrongOneAlone()
    {
        var advisor = new HardwareUpgradeAdvisorService();
        // The two null arguments leave the advisor with the inventory alone, and the test expects
        // the first recommendation to carry priority 3.
        var weak = advisor.Analyze(Weak(), null, null);
        Assert.Equal(3, weak.Recommendations[0].Priority);
        Assert.Contains(weak.Recommendations, r => r.Component == "SSD");
        Assert.Contains(weak.Recommendations, r => r.Component == "Graphics card");

        var strong = advisor.Analyze(Strong(), null, null);
        Assert.Empty(strong.Recommendations);
        Assert.StartsWith("No strong inventory-based hardware upgrade", strong.Summary);

        // With GpuVramGb set to 0 instead of 2, the graphics card recommendation must disappear,
        // so a zero VRAM reading is not treated as a small card.
        var unknownVram = Weak();
        unknownVram.GpuVramGb = 0;
        Assert.DoesNotContain(advisor.Analyze(unknownVram, null, null).Recommendations, r => r.Component == "Graphics card");
    }

    [Fact]
    public void ExpertAuditListsActionsMeasuredStateAndChecks()
    {
        // A 95 °C CPU reading with empty FPS and network stats makes live temperature an action
        // item, and Game Mode left off in the inventory yields an action tied to the game-mode-on
        // tweak.
        var audit = new ExpertAuditService(new HardwareAdvisorService())
            .Analyze(Weak(), new HardwareSnapshot { CpuTempC = 95 }, new FpsStats(), new NetworkStats());

        Assert.Equal(AuditState.Action, audit.Items[0].State);
        Assert.Contains(audit.Items, i => i.Title == "Windows Game Mode" && i.State == AuditState.Action && i.TweakId == "game-mode-on");
        Assert.Contains(audit.Items, i => i.Title == "Live CPU temperature" && i.State == AuditState.Action);
        // Besides the actions, the audit must hold at least 100 items in the Verify state, and its
        // summary opens with the action count.
        Assert.True(audit.Items.Count(i => i.State == AuditState.Verify) >= 100);
        Assert.StartsWith($"{audit.Items.Count(i => i.State == AuditState.Action)} detected action items", audit.Summary);
    }

    [Fact]
    public void BenchmarkAnalysisNamesCpuAndGpuLimiters()
    {
        // Each case fixes CPU and GPU load for all five samples: 97 and 50 percent should name the
        // CPU, and 40 and 99 should name the GPU.
        foreach (var (limiter, cpu, gpu) in new[] { ("CPU", 97.0, 50.0), ("GPU", 40.0, 99.0) })
        {
            var start = DateTime.UtcNow.AddMinutes(-1);
            // Samples sit one second apart, from one to five seconds after start, inside the
            // six-second session used below.
            var samples = Enumerable.Range(0, 5).Select(i => new BenchmarkSample
            {
                Timestamp = start.AddSeconds(i + 1), CpuLoadPercent = cpu, GpuLoadPercent = gpu, CurrentFps = 60
            }).ToList();
            var service = new BenchmarkAnalysisService();
            var live = samples.Select(s => service.AssessLive(s, new NetworkStats())).ToList();
            // The fourth live assessment still reports MEASURING and the fifth names the limiter,
            // so the live view needs five samples before it names one.
            Assert.Equal("MEASURING", live[3].Limiter);
            Assert.Equal(limiter, live[4].Limiter);

            var summary = service.Analyze(new GameSession { StartTime = start, EndTime = start.AddSeconds(6), BenchmarkSamples = samples });
            Assert.Equal(limiter, summary.PrimaryLimiter);
            Assert.Equal(100, summary.LimiterTimePercent[limiter]);
        }
    }

    [Fact]
    public void ControllerServiceListsConnectedPadWithBattery()
    {
        WithPads("1 5 0 0 0 0 0 0 0 3 1", pads =>
        {
            var service = new ControllerService();
            var pad = Assert.Single(service.Poll(), c => c.Connected);
            Assert.Equal((1, 5u, "NiMH", "Low"), (pad.Index, pad.PacketNumber, pad.BatteryType, pad.BatteryLevel));
            // The advice text counts controllers from one, so the pad at index 1 appears as
            // Controller 2.
            Assert.Contains(service.GetAdvice([pad]), line => line.StartsWith("Controller 2 battery is Low"));
            Assert.Empty(service.ReadDevices(true)); // WMI throws under Mono; the service catches it
        });
    }

    [Fact]
    public void ControllerInputCaptureTurnsPadChangesIntoSamples()
    {
        WithPads("0 1 0 0 0 0 0 0 0 1 3", pads =>
        {
            // Each WaitFor below blocks until the capture has queued one more sample than before,
            // so every file rewrite is seen before the next one replaces it.
            using var capture = new ControllerInputCaptureService();
            var samples = new List<ControllerInputSample>();
            capture.Start(DateTime.Now);
            WaitFor(() => capture.PendingSampleCount >= 1);
            File.WriteAllText(pads, "0 2 0x1000 255 0 0 32767 0 0 1 3\n");
            WaitFor(() => capture.PendingSampleCount >= 2);
            // A stick pushed fully left reads the lowest short value.
            File.WriteAllText(pads, "0 3 0x1000 255 0 -32768 0 0 0 1 3\n");
            WaitFor(() => capture.PendingSampleCount >= 3);
            capture.Stop();
            capture.DrainTo(samples);

            Assert.Null(capture.LastError);
            Assert.Equal(3, samples.Count);
            // The first sample, taken from the unchanged state, carries no actions; the second
            // carries the button, trigger and stick actions of the first rewrite, and the third
            // only the left-stick action.
            Assert.Empty(samples[0].Actions);
            Assert.Equal(["controller-1:a-press", "controller-1:left-trigger-press", "controller-1:left-stick-up"], samples[1].Actions);
            Assert.Equal((short)32767, samples[1].LeftStickDeltaY);
            Assert.Equal(["controller-1:left-stick-left"], samples[2].Actions);
        });
    }

    /// <summary>
    /// The environment variable is process-wide, so the finally block clears it and deletes the
    /// file even when the test fails.
    /// </summary>
    private static void WithPads(string line, Action<string> test)
    {
        var pads = Path.GetTempFileName();
        File.WriteAllText(pads, line + "\n");
        Environment.SetEnvironmentVariable("DORNEVIK_STANDIN_PADS", pads);
        try { test(pads); }
        finally { Environment.SetEnvironmentVariable("DORNEVIK_STANDIN_PADS", null); File.Delete(pads); }
    }

    private static void WaitFor(Func<bool> condition)
    {
        // Polls every 10 ms for at most five seconds and returns quietly on timeout, so a wait
        // that never succeeds shows up as a failed count assertion afterwards.
        for (var until = DateTime.UtcNow.AddSeconds(5); !condition() && DateTime.UtcNow < until;) Thread.Sleep(10);
    }
}
