/*
 * Builds one sorted performance checklist from three sources and returns it with a one-line
 * summary. Findings from the hardware advisor always become action items. Live readings are then
 * graded against fixed thresholds into action, good, verify or unavailable states. Last, a fixed
 * catalogue of expert checks is added, all marked for manual verification. Every item goes into a
 * single list on the audit, which is sorted by state rank, then priority from high to low, then
 * category, before the summary counts the groups. Only the injected advisor is shared between
 * calls, so Analyze can be called repeatedly with fresh readings.
 */
using DorneVik.Models;

namespace DorneVik.Services;

/// <summary>
/// Builds a new OptimizationAudit on each Analyze call and keeps no results between calls; the only
/// per-instance state is the advisor passed to the constructor.
/// </summary>
public sealed class ExpertAuditService
{
    /// <summary>
    /// Supplies hardware advisories for the inventory; set once in the constructor and only read
    /// after that.
    /// </summary>
    private readonly HardwareAdvisorService _advisor;

    /// <summary>
    /// The advisor is stored as given, with no null check here, so a null advisor fails only when
    /// Analyze first calls it.
    /// </summary>
    public ExpertAuditService(HardwareAdvisorService advisor)
    {
        _advisor = advisor;
    }

    /// <summary>
    /// Items are gathered in three passes (advisor findings, measured state, catalogue rules) and
    /// then reordered by one sort, so the order of the passes only matters among items that tie on
    /// every sort key. The live snapshot is handed to AddMeasuredState, which accepts null and then
    /// skips all four sensor items.
    /// </summary>
    public OptimizationAudit Analyze(HardwareInventory inventory, HardwareSnapshot live, FpsStats fps, NetworkStats network)
    {
        // A fresh audit per call, so items never pile up across repeated analyses.
        var audit = new OptimizationAudit();

        // Each advisory becomes exactly one item, and its state is always Action, whatever its
        // severity. Severity is copied straight into Priority, so it sorts on the same scale as
        // the measured and catalogue priorities. Remediation is stored as the text of the
        // advisory's Remediation value, and only these items and the Game Mode item can carry a
        // TweakId.
        foreach (var advice in _advisor.Analyze(inventory))
        {
            audit.Items.Add(new OptimizationAuditItem
            {
                Category = advice.Component,
                Title = advice.Issue,
                State = AuditState.Action,
                Priority = advice.Severity,
                Evidence = $"Detected: {advice.Issue}",
                Action = advice.Suggestion,
                ExpectedImpact = advice.Impact,
                Remediation = advice.Remediation.ToString(),
                TweakId = advice.TweakId,
                OfficialUrl = advice.OfficialUrl
            });
        }

        // Runs after the advisories and before the catalogue so that all measured items exist
        // before the sort. The same topic can show up twice, once measured and once as a catalogue
        // check: measured pagefile state and the "Paging file" rule, for example.
        AddMeasuredState(audit, inventory, live, fps, network);

        // The catalogue is static and identical on every run. This loop adds one Verify item per
        // rule, so the verify count in the summary is always at least the number of rules.
        foreach (var rule in Rules)
        {
            // Catalogue items get generic evidence text and no TweakId, and Remediation is fixed
            // to "Guided". So only advisor findings and measured items can point at an automatic
            // tweak.
            audit.Items.Add(new OptimizationAuditItem
            {
                Category = rule.Category,
                Title = rule.Title,
                State = AuditState.Verify,
                Priority = rule.Priority,
                Evidence = "Manual or external verification is required before changing this item.",
                Action = rule.Action,
                ExpectedImpact = rule.Impact,
                Remediation = "Guided",
                OfficialUrl = rule.Url
            });
        }

        // The comparison has three keys in order: state rank from StateOrder, priority with the
        // higher number first, and category compared ordinally. List.Sort is not stable, so items
        // that tie on all three keys (two catalogue rules in one category with one priority, for
        // example) keep no guaranteed relative order.
        audit.Items.Sort((left, right) =>
        {
            // Ranks states instead of comparing the enum values themselves, so the display order
            // is Action, Verify, Unavailable, Good, DoNotChange whatever numbers the enum assigns.
            var byState = StateOrder(left.State).CompareTo(StateOrder(right.State));
            if (byState != 0) return byState;
            // The arguments are swapped to get descending order. A priority-3 item sorts ahead of
            // a priority-1 item in the same state, because 3.CompareTo(1) is positive when right
            // is the 3.
            var priority = right.Priority.CompareTo(left.Priority);
            if (priority != 0) return priority;
            // Ordinal comparison is case-sensitive and culture-independent. Identical category
            // strings group together, but near-identical ones such as "Display" and "Display &
            // Presentation" stay separate groups, ordered by their characters.
            return string.Compare(left.Category, right.Category, StringComparison.Ordinal);
        });

        // Counts only the Action, Verify and Good states, so Unavailable and DoNotChange items
        // appear in the list but not in the summary numbers. The closing sentence is fixed text
        // and is added whatever the items contain.
        audit.Summary =
            $"{audit.Items.Count(i => i.State == AuditState.Action)} detected action items, " +
            $"{audit.Items.Count(i => i.State == AuditState.Verify)} expert checks to verify, " +
            $"{audit.Items.Count(i => i.State == AuditState.Good)} confirmed good states. " +
            "Nothing in this audit silently weakens security, anti-cheat protection, driver signing, Secure Boot or VBS.";
        return audit;
    }

    /// <summary>
    /// Lower numbers sort first. Any state not listed maps to 5 and sorts after DoNotChange rather
    /// than throwing.
    /// </summary>
    private static int StateOrder(AuditState state) => state switch
    {
        AuditState.Action => 0,
        AuditState.Verify => 1,
        AuditState.Unavailable => 2,
        AuditState.Good => 3,
        AuditState.DoNotChange => 4,
        _ => 5,
    };

    /// <summary>
    /// Every check grades one reading against a fixed threshold and adds exactly one item through
    /// Add. Game Mode, pagefile, storage, frame capture and network items are always added. The
    /// display item needs at least one monitor, and the four sensor items need a non-null live
    /// snapshot, so the item count varies from 6 to 11.
    /// </summary>
    private static void AddMeasuredState(OptimizationAudit audit, HardwareInventory inventory, HardwareSnapshot? live, FpsStats fps, NetworkStats network)
    {
        // The one measured item with an automatic remediation and a tweak identifier, which lets a
        // disabled Game Mode link to a reversible tweak. When Game Mode is enabled the item is
        // Good and the action reads "No action.", but the tweak identifier is still attached.
        Add(audit, inventory.GameModeEnabled ? AuditState.Good : AuditState.Action, 2, "Windows", "Windows Game Mode", "Registry state: " + (inventory.GameModeEnabled ? "enabled" : "disabled") + ".", inventory.GameModeEnabled ? "No action." : "Enable Game Mode through the verified, reversible optimization.", "Helps prioritize a detected game and prevent driver/update interruptions.", "Automatic", "game-mode-on");
        // Graded only on the system-managed flag. A manual pagefile is always Action, and no
        // particular size is checked.
        Add(audit, inventory.PageFileSystemManaged ? AuditState.Good : AuditState.Action, 2, "Memory", "System-managed pagefile", inventory.PageFileSystemManaged ? "Windows manages paging file size." : "A manual paging-file setting was detected.", inventory.PageFileSystemManaged ? "No action." : "Restore automatic paging-file management unless a diagnosed exception requires otherwise.", "Avoids commit-limit crashes and paging stalls.");
        // Each status matches "Healthy" or "OK" without regard to case; any other text counts as
        // unhealthy. All returns true on an empty collection, so with no drives storageOk is true
        // and the item is Good. Equals is called on each HealthStatus, so each one must be
        // non-null.
        var storageOk = inventory.StorageDevices.All(d => d.HealthStatus.Equals("Healthy", StringComparison.OrdinalIgnoreCase) || d.HealthStatus.Equals("OK", StringComparison.OrdinalIgnoreCase));
        // With drives, the evidence joins every model and status, for example "DiskA: Healthy;
        // DiskB: Warning", and that pair grades the item Action. The action text is the same
        // whether the state is Good or Action.
        Add(audit, storageOk ? AuditState.Good : AuditState.Action, 3, "Storage", "Drive health", inventory.StorageDevices.Count == 0 ? "No storage health data was exposed." : string.Join("; ", inventory.StorageDevices.Select(d => $"{d.Model}: {d.HealthStatus}")), "Back up immediately and use the vendor diagnostic for any warning/unhealthy drive.", "Prevents data loss and storage-stall misdiagnosis.");
        // Prefers the monitor flagged primary and falls back to the first in the list. With no
        // monitors, primary is null and no display item is added.
        var primary = inventory.Monitors.FirstOrDefault(m => m.IsPrimary) ?? inventory.Monitors.FirstOrDefault();
        if (primary is not null)
        {
            // Allows a 5 Hz margin before flagging, so small rate differences do not count. Active
            // 144 with maximum 165 gives 165 > 149, so lowerRefresh is true; active 60 with
            // maximum 64 gives 64 > 65, so it is false.
            var lowerRefresh = primary.MaximumRefreshRateHz > primary.RefreshRateHz + 5;
            // The lower-refresh test comes first, so an active rate of 0 with a reported maximum
            // above 5 is still Action. An active rate of 0 otherwise gives Unavailable, and any
            // positive rate without the gap gives Good.
            Add(audit, lowerRefresh ? AuditState.Action : (primary.RefreshRateHz > 0 ? AuditState.Good : AuditState.Unavailable), 3, "Display", "Active versus supported refresh rate", $"{primary.Name}: {primary.RefreshRateHz} Hz active, {primary.MaximumRefreshRateHz} Hz reported maximum.", "Set the highest stable native refresh supported by the monitor, cable and GPU port.", "Higher refresh reduces display latency and visible frame intervals.");
        }
        // A missing snapshot skips CPU, GPU, RAM and VRAM grading completely, rather than adding
        // Unavailable items for them.
        if (live is not null)
        {
            // Temperatures above 87 C are Action, anything from just above 0 up to 87 is Good, and
            // 0 or below is read as no sensor and is Unavailable. A reading of 90 gives Action;
            // exactly 87 gives Good.
            Add(audit, live.CpuTempC > 87 ? AuditState.Action : (live.CpuTempC > 0 ? AuditState.Good : AuditState.Unavailable), 3, "CPU & Cooling", "Live CPU temperature", live.CpuTempC > 0 ? $"Current CPU sensor: {live.CpuTempC:0} C." : "No CPU temperature sensor was available.", "Improve cooling before changing power/clock limits if sustained temperature exceeds the CPU's safe envelope.", "Avoids thermal throttling and clock collapse.");
            // The whole OR is the condition, because ?: binds looser than ||. A hotspot above 105
            // C or a core above 85 C is Action, even when the core reads 0. Otherwise a positive
            // core reading is Good and zero is Unavailable. The evidence always prints all three
            // values, zeros included.
            Add(audit, live.GpuHotspotTempC > 105 || live.GpuTempC > 85 ? AuditState.Action : (live.GpuTempC > 0 ? AuditState.Good : AuditState.Unavailable), 3, "GPU & Cooling", "Live GPU temperature", $"Core {live.GpuTempC:0} C; hotspot {live.GpuHotspotTempC:0} C; fan {live.GpuFanRpm:0} RPM.", "Increase airflow/fan response or diagnose mount/thermal-pad condition before tuning power.", "Avoids GPU thermal throttling.");
            // RAM load above 92% is Action, a positive load up to 92% is Good, and 0 is
            // Unavailable. A 94% reading of 15.0 of 16.0 GB gives Action.
            Add(audit, live.RamLoadPercent > 92 ? AuditState.Action : (live.RamLoadPercent > 0 ? AuditState.Good : AuditState.Unavailable), 3, "Memory", "Live RAM pressure", $"RAM usage: {live.RamLoadPercent:0}% ({live.RamUsedGb:0.0}/{live.RamTotalGb:0.0} GB).", "Close background workloads or add capacity when the game approaches the paging threshold.", "Prevents paging stutter and out-of-memory crashes.");
            // The && short-circuits, so the division runs only when total VRAM is positive and
            // never divides by zero. A used-to-total ratio above 0.95 is Action, any other
            // positive total is Good, and a zero total is Unavailable.
            Add(audit, live.GpuVramTotalMb > 0 && live.GpuVramUsedMb / live.GpuVramTotalMb > 0.95 ? AuditState.Action : (live.GpuVramTotalMb > 0 ? AuditState.Good : AuditState.Unavailable), 3, "GPU & Memory", "Live VRAM headroom", $"VRAM usage: {live.GpuVramUsedMb:0}/{live.GpuVramTotalMb:0} MB.", "Lower texture quality one step if the game regularly exceeds about 95% of VRAM.", "Prevents system-memory swap and traversal stalls.");
        }
        // Grades sample depth, not frame rate. 3,000 or more frames is Good, 1 to 2,999 is Verify
        // (2,999 frames gives Verify), and 0 is Unavailable. Low FPS or heavy stutter never makes
        // this item Action; those figures appear only in the evidence text.
        Add(audit, fps.FrameCount >= 3000 ? AuditState.Good : (fps.FrameCount > 0 ? AuditState.Verify : AuditState.Unavailable), 2, "Benchmark Method", "Frame capture sample depth", fps.FrameCount > 0 ? $"{fps.FrameCount:N0} frames; average {fps.AverageFps:0.0} FPS; 1% low {fps.OnePercentLowFps:0.0}; 0.1% low {fps.PointOnePercentLowFps:0.0}; p99 {fps.P99FrameTimeMs:0.00} ms; p99.9 {fps.P999FrameTimeMs:0.00} ms; deviation {fps.FrameTimeStandardDeviationMs:0.00} ms; stutter {fps.StutterFramePercent:0.00}%; worst {fps.MaxFrameTimeMs:0.0} ms." : "No active frame capture is available.", "Use at least three 60-180 second runs and compare the median average, 1% low, 0.1% low and worst frame time.", "Improves benchmark confidence and exposes stutter.");
        // All three conditions must hold: at least 12 probes, loss below 1% and jitter below 10
        // ms. For example, 12 probes with 0.5% loss and 9 ms jitter is OK, while 11 perfect probes
        // is not.
        var latencyOk = network.SampleCount >= 12 && network.PacketLossPercent < 1 && network.JitterMs < 10;
        // Any samples that fail latencyOk give Action, including a short run with too few probes,
        // so 5 clean probes still grade Action. Only a sample count of 0 is Unavailable.
        Add(audit, latencyOk ? AuditState.Good : (network.SampleCount > 0 ? AuditState.Action : AuditState.Unavailable), 2, "Network", "Live latency quality", network.SampleCount > 0 ? $"{network.SampleCount} probes; {network.AveragePingMs:0.0} ms average, {network.JitterMs:0.0} ms jitter, {network.PacketLossPercent:0.0}% loss." : "No network probe samples are available.", "Diagnose packet loss/jitter over Ethernet and Wi-Fi and test the actual game region under load.", "Separates network responsiveness from rendering FPS.");
    }

    /// <summary>
    /// Shared by all measured checks. Remediation defaults to "Guided" and TweakId to null unless
    /// given, and OfficialUrl is never set, so measured items carry no link.
    /// </summary>
    private static void Add(OptimizationAudit audit, AuditState state, int priority, string category, string title, string evidence, string action, string impact, string remediation = "Guided", string? tweakId = null)
        => audit.Items.Add(new OptimizationAuditItem { Category = category, Title = title, State = state, Priority = priority, Evidence = evidence, Action = action, ExpectedImpact = impact, Remediation = remediation, TweakId = tweakId });

    /// <summary>
    /// One catalogue entry. Priority uses the same 1-to-3 scale as the measured items so that the
    /// sort mixes them in, and Url is null for most entries.
    /// </summary>
    private sealed record AuditRule(string Category, int Priority, string Title, string Action, string Impact, string? Url = null);
    /// <summary>
    /// A static, read-only reference to a fixed catalogue shared by every instance; the loop in
    /// Analyze only reads it. Each entry becomes one Verify item, and array order matters only
    /// among ties after the sort. Category text must match exactly, character for character, for
    /// entries to group together in the sort. Only a few entries carry an official URL.
    /// </summary>
    private static readonly AuditRule[] Rules =
    [
        new("Windows & Drivers", 3, "Windows update and pending restart", "Install supported Windows cumulative and servicing-stack updates, restart, then establish a fresh baseline. Review optional preview updates rather than installing them only for FPS.", "Stability, anti-cheat compatibility and up-to-date scheduler/security fixes.", "https://support.microsoft.com/windows/windows-update"),
        new("Windows & Drivers", 3, "GPU driver health", "Use the stable driver recommended by NVIDIA, AMD or Intel for the installed GPU. Prefer a clean install only after a repeatable crash or corruption; avoid driver-updater bundles.", "Game compatibility, crash fixes and frame-pacing improvements.", null),
        new("Windows & Drivers", 2, "Chipset and platform driver", "Install the current motherboard/processor-chipset driver from AMD, Intel or the OEM support page.", "Correct CPU power, PCIe, USB, storage and scheduler behavior.", null),
        new("Windows & Drivers", 2, "BIOS and CPU microcode", "Review official board-vendor release notes. Update firmware only with stable power and a backup; enable new fixes one at a time.", "Memory stability, security fixes and modern processor support.", null),
        new("Windows & Drivers", 2, "Network adapter driver", "Use a stable NIC/Wi-Fi driver from the motherboard or adapter vendor and retest ping/loss.", "Fewer disconnects, retransmits and latency spikes.", null),
        new("Windows & Drivers", 2, "Audio, USB and controller drivers", "Update audio, USB controller and gamepad drivers from the device/OEM vendor; remove abandoned controller filters only if they cause input faults.", "Lower crackling, disconnect and polling failures.", null),
        new("Windows & Drivers", 2, "Unsigned or faulting device drivers", "In Device Manager, resolve warning/error states with signed vendor drivers. Never disable driver-signature enforcement.", "Reliability and diagnostics without weakening Windows security.", null),
        new("Windows & Drivers", 3, "Game, launcher and anti-cheat updates", "Update the game, launcher and supported anti-cheat/redistributable components before benchmarking; do not automate bypasses or exclusions.", "Prevents false diagnoses and compatibility failures.", null),
        new("Windows & Drivers", 2, "DirectX and Visual C++ runtimes", "Repair the runtimes requested by the specific game or launcher; use official Microsoft or vendor installers.", "Prevents crashes and startup failures.", null),
        new("Windows & Drivers", 2, "Game file integrity", "Verify local game files after crashes, shader corruption or missing assets. Restore mods after confirming the clean build is stable.", "Removes corrupted assets and one-off launch issues.", null),
        new("Windows & Drivers", 1, "Monitor firmware and EDID", "Check the monitor vendor for fixes to VRR, HDR, bandwidth or wake behavior; follow its firmware recovery instructions exactly.", "More reliable high-refresh/HDR modes.", null),
        new("Windows & Drivers", 2, "Restore point and personal backup", "Create a Windows restore point and keep a separate personal-file backup before BIOS, driver, service or registry changes.", "Safe rollback and data protection.", null),
        new("CPU & Cooling", 3, "CPU thermal headroom", "Under a representative game load, inspect sustained package/core temperatures, fan behavior and frequency. Improve case airflow, cooler mounting and dust removal before changing limits.", "Prevents thermal throttling and clock collapse.", null),
        new("CPU & Cooling", 3, "CPU frequency and power limits", "Compare clocks and package power across gameplay. If clocks repeatedly collapse with high temperature, fix cooling and vendor power limits before applying OS tweaks.", "Better sustained frame rates and 1% lows.", null),
        new("CPU & Cooling", 2, "CPU core/thread balance", "Check per-core and E/P-core utilization in the game. Confirm scheduler/driver updates before changing affinities; avoid permanent process priority hacks.", "More stable game threads and reduced contention.", null),
        new("CPU & Cooling", 2, "CPU-heavy game settings", "When CPU-bound, reduce crowd density, simulation, physics, draw distance, shadow distance and excessive view distance one step at a time.", "Higher and steadier FPS without reducing GPU image work unnecessarily.", null),
        new("CPU & Cooling", 2, "Background contention", "Close actual CPU hogs, pause updates, scans, encoders, browsers and benchmark tools, then rerun the same scene.", "Reduces frame-time spikes and benchmark variance.", null),
        new("CPU & Cooling", 2, "Power plan", "A/B test the vendor/OEM gaming or High Performance plan against Balanced. Keep the plan that improves measured frame time; avoid blanket hidden power changes.", "May reduce clock-ramp latency.", null),
        new("CPU & Cooling", 2, "Core parking and frequency ramp", "Change only if logs show parking/ramp latency in the title; revert if the benchmark does not improve.", "Possible reduction in burst-load hitching.", null),
        new("CPU & Cooling", 3, "CPU overclock and undervolt stability", "Keep BIOS overclocks, undervolts and curve optimizers disabled during diagnosis. Validate them with official stress and crash-free gaming tests, one variable at a time.", "Separates hardware instability from software bottlenecks.", null),
        new("CPU & Cooling", 2, "Case airflow and GPU heat recirculation", "Confirm front/bottom intake, rear/top exhaust, clear vents and sensible cable routing. Match fan direction and pressure to the case.", "Lower GPU/CPU temperatures and quieter sustained operation.", null),
        new("CPU & Cooling", 2, "Repaste and cooler mount", "Only repaste or remount a cooler when temperatures/mounting evidence justify it; follow hardware vendor service guidance.", "Restores thermal transfer on degraded or poorly mounted coolers.", null),
        new("Memory", 3, "RAM capacity headroom", "Compare in-game committed memory, RAM usage and paging. Increase capacity before lowering pagefile protections if modern titles consistently exceed available RAM.", "Eliminates paging stutter and crashes.", null),
        new("Memory", 3, "XMP or EXPO", "Verify the rated memory profile is active in BIOS/UEFI and stable. Use the motherboard vendor's supported profile; reset to defaults if training fails.", "Improves memory bandwidth and CPU-fed 1% lows.", "https://www.amd.com/en/products/processors/technologies/expo.html"),
        new("Memory", 3, "Dual-channel configuration", "Use matched memory modules in the motherboard's recommended A2/B2 slots and verify all channels are active.", "Large bandwidth and 1% low improvement, especially on iGPU and memory-sensitive CPUs.", null),
        new("Memory", 2, "Mixed RAM kits and timings", "Prefer a matched kit. Do not combine aggressive XMP/EXPO with mixed capacity, rank or part numbers.", "Improves stability and repeatable frame times.", null),
        new("Memory", 2, "Paging file", "Keep Windows system-managed pagefile sizing unless a diagnosed workload requires a documented exception.", "Avoids commit-limit crashes and paging misconfiguration.", null),
        new("Memory", 2, "Memory compression", "Measure before disabling memory compression. Re-enable it if RAM pressure increases; it is not universally a gaming improvement.", "Can trade CPU work for memory capacity; game-dependent.", null),
        new("Memory", 3, "VRAM usage", "While GPU-bound, lower texture quality first if VRAM approaches the limit. Avoid extrapolating VRAM-only usage into a universal FPS claim.", "Prevents texture swap and asset-streaming stalls.", null),
        new("Memory", 2, "Resizable BAR / Smart Access Memory", "Confirm supported CPU, GPU, motherboard, BIOS and driver support in vendor settings. Enable as an integrated supported feature, not via unofficial registry edits.", "Potential asset-transfer and GPU performance improvement.", null),
        new("Display & Presentation", 3, "Monitor native refresh rate", "Set every monitor to the intended refresh rate in Windows Advanced Display. Select the highest stable native rate supported by the current cable, port and GPU.", "Lower display latency and visibly smoother motion.", null),
        new("Display & Presentation", 3, "Display cable, port and bandwidth", "Use a certified DisplayPort or HDMI cable with enough bandwidth for resolution, refresh, color depth and VRR; retest alternate ports if modes disappear.", "Restores missing refresh/HDR/VRR modes and eliminates link dropouts.", null),
        new("Display & Presentation", 2, "Native resolution and scaling mode", "Use native panel resolution for clarity. Configure GPU scaling only for intentional lower-resolution modes and document the scaler used.", "Predictable image quality and input/display latency.", null),
        new("Display & Presentation", 3, "G-SYNC / FreeSync / adaptive sync", "Enable VRR in Windows, the GPU driver and monitor. Verify the active range and keep an in-game cap inside it.", "Less tearing and smoother variable frame delivery.", null),
        new("Display & Presentation", 3, "Frame-rate cap", "For VRR displays, cap slightly below maximum refresh; for fixed refresh, test a stable cap the PC can sustain. Avoid uncapped power/latency tradeoffs during comparison.", "Stable frame pacing and fewer presentation spikes.", null),
        new("Display & Presentation", 2, "V-Sync choice", "Test V-Sync only in the mode required by the display/VRR setup. Avoid stacking game, driver and compositor V-Sync controls blindly.", "Balanced tearing and latency.", null),
        new("Display & Presentation", 2, "HDR and Auto HDR", "Enable HDR only on a capable panel and verify peak brightness, black level and per-game calibration. Disable Auto HDR per title if it washes out the image or changes latency.", "Correct image quality and consistent A/B tests.", null),
        new("Display & Presentation", 2, "Color depth, chroma and output format", "Use the highest stable RGB/bit-depth mode supported by the display. Drop to a supported format rather than accepting intermittent link failures.", "Avoids signal fallback, flicker and banding.", null),
        new("Display & Presentation", 2, "Hardware-accelerated GPU scheduling", "A/B test HAGS after a reboot. Keep it only when the current game/driver is stable and frame times improve.", "May reduce submission overhead; some frame-generation paths require it.", null),
        new("Display & Presentation", 2, "Windowed and borderless presentation", "Test exclusive fullscreen versus borderless with Windows windowed optimizations. Keep the mode that gives the best frame times and desired Alt-Tab behavior.", "Presentation model and latency varies by title.", null),
        new("Display & Presentation", 1, "Game on the correct display/GPU output", "Confirm the game opens on the high-refresh primary monitor and the intended discrete GPU. Remove stale EDID/caching only after a measured detection issue.", "Avoids 60 Hz, iGPU or wrong-display fallbacks.", null),
        new("Display & Presentation", 2, "Multi-monitor desktop load", "During testing, close high-refresh background video or mixed-refresh workloads. Do not assume multiple monitors always reduce FPS; measure the specific setup.", "Reduces unexplained compositor/GPU contention.", null),
        new("Display & Presentation", 2, "Overdrive and display response mode", "Use the monitor's stable response/overdrive preset; retest for inverse ghosting at the actual frame-rate range.", "Clear motion without overshoot artifacts.", null),
        new("GPU & Game Settings", 3, "Bottleneck diagnosis", "Use CPU, GPU, VRAM and frame-time evidence to classify the limit. Change only CPU-heavy, GPU-heavy or memory-heavy settings that match the evidence.", "Avoids harmful random tuning.", null),
        new("GPU & Game Settings", 2, "Upscaling quality tier", "Test native, DLSS/FSR/XeSS Quality and Balanced at the target resolution. Pick the lowest latency option that meets image-quality and FPS goals.", "Largest safe FPS improvement for GPU-bound games.", null),
        new("GPU & Game Settings", 2, "Frame generation", "Use generated frames only from a stable high base FPS with the game/vendor low-latency feature enabled. Retest input feel; never treat generated FPS as rendered base FPS.", "Higher displayed smoothness while controlling added latency.", null),
        new("GPU & Game Settings", 2, "Low-latency mode / Reflex / Anti-Lag / XeLL", "Use each title's supported vendor feature instead of stacking overlapping modes. Follow the game's anti-cheat policy.", "Lower input-to-display latency.", null),
        new("GPU & Game Settings", 2, "Ray tracing and path tracing", "Reduce ray/path-tracing quality, bounces or denoising before crushing other visual settings. Compare FPS and frame-time cost at the same scene.", "Large GPU savings in ray-traced games.", null),
        new("GPU & Game Settings", 2, "Shadows, reflections and ambient occlusion", "Reduce high-cost shadows/reflections first when GPU-bound; change one setting at a time.", "High FPS/quality efficiency.", null),
        new("GPU & Game Settings", 2, "Texture quality and VRAM pressure", "Keep texture quality high until measured VRAM pressure appears, then drop one tier.", "Avoids avoidable image loss and allocation stutter.", null),
        new("GPU & Game Settings", 2, "Geometry, particles and volumetrics", "Reduce volumetric fog, particles and geometry when GPU time rises without CPU saturation.", "Reduces expensive rendering workloads.", null),
        new("GPU & Game Settings", 2, "Shader compilation and cache", "Complete in-game shader precompilation, warm the cache, keep the game on a healthy fast drive, and reset/rebuild only when shader artifacts recur.", "Fewer first-run stutters and shorter load transitions.", null),
        new("GPU & Game Settings", 2, "GPU power and fan curve", "Use a stable stock or vendor-tested profile. If tuning, compare temperature, clock, power, crash-free runtime and frame time; restore stock on instability.", "Sustained clocks without thermal throttling.", null),
        new("GPU & Game Settings", 3, "GPU unstable overclock or undervolt", "Return to stock while diagnosing black screens, driver resets, shader errors or benchmark crashes. Reintroduce tuning only after the stock baseline is stable.", "Separates hardware instability from game issues.", null),
        new("GPU & Game Settings", 2, "Per-game vendor profile", "Prefer a per-game profile over global performance settings and keep display/VRR/scaling behavior explicit.", "Prevents unrelated applications from inheriting aggressive settings.", null),
        new("GPU & Game Settings", 2, "Overlay and capture overhead", "A/B test vendor, platform, Discord, recording and performance overlays. Disable only what is measured to cost FPS or add presentation stutter.", "Lower background GPU/CPU and overlay presentation overhead.", null),
        new("GPU & Game Settings", 1, "API choice", "Where a game offers DirectX 11/12 or Vulkan, test the same scene under both on current drivers and keep the more stable result.", "Driver and CPU threading differences vary by title.", null),
        new("Storage", 3, "Drive health and SMART/NVMe status", "Back up immediately on warnings; use the drive vendor's diagnostic. Do not stress a failing drive with benchmarks.", "Prevents data loss and severe streaming stalls.", null),
        new("Storage", 3, "Game library location", "Move stutter-prone games and DirectStorage-enabled titles to the fastest healthy NVMe SSD with adequate free space.", "Faster load/asset streaming and lower I/O stalls.", "https://learn.microsoft.com/windows/win32/dstorage/dstorage-portal"),
        new("Storage", 2, "Free space headroom", "Keep at least 15-20% free on active OS/game drives, including shader caches and virtual memory growth.", "Preserves SSD write performance and update headroom.", null),
        new("Storage", 2, "Drive temperature", "Add a compatible heatsink/airflow for high sustained NVMe temperatures. Verify the exact drive's thermal-throttle behavior before buying hardware.", "Avoids thermal throttling during asset-heavy sessions.", null),
        new("Storage", 2, "TRIM and SSD optimization", "Leave Windows optimize/TRIM enabled for SSDs; do not run legacy defragmentation on SSDs.", "Maintains SSD housekeeping and lifespan.", null),
        new("Storage", 2, "HDD defragmentation scope", "Defragment only mechanical HDDs through Windows, and avoid benchmarking concurrently with drive maintenance.", "Predictable sequential access without SSD wear.", null),
        new("Storage", 2, "Background disk writes", "Pause downloads, cloud sync, backups, indexing storms and capture writes while benchmarking.", "Removes unrelated disk contention.", null),
        new("Storage", 1, "Firmware and storage drivers", "Use stable vendor/NVMe controller firmware and official storage drivers; apply critical firmware with backups and no interruption.", "Corrects compatibility and stability issues.", null),
        new("Network", 3, "Ping, jitter and packet loss", "Test against the actual game region where possible. Diagnose spikes by timestamp and compare wired versus Wi-Fi runs.", "Separates ISP/server loss from local frame-rate issues.", null),
        new("Network", 2, "Ethernet cabling and link state", "Prefer wired Ethernet and verify the negotiated rate, cable, switch port and power-saving state.", "Lower jitter and retransmission.", null),
        new("Network", 2, "Wi-Fi band and placement", "Prefer 5/6 GHz near the access point, avoid congestion/channel overlap, and update router/adaptor firmware.", "Lower interference and more stable game traffic.", null),
        new("Network", 3, "Bufferbloat under load", "Run an idle and fully loaded latency test. If latency spikes, enable Smart Queue/QoS/SQM on a capable router rather than tweaking game TCP registry values.", "Improves responsiveness during household traffic.", null),
        new("Network", 2, "Background downloads and cloud sync", "Pause launchers, Windows delivery, backups and media uploads during online play and benchmarks.", "Frees link capacity and reduces loaded latency.", null),
        new("Network", 2, "VPN, proxy and traffic routing", "Compare direct routing to the VPN/proxy. Keep it only when the actual path to the game server is measurably better and supported.", "Avoids extra hops and encryption overhead.", null),
        new("Network", 1, "DNS expectations", "Use a reputable resolver for name lookup, but do not expect DNS changes to lower established game-session ping.", "Faster connection/setup without false latency claims.", null),
        new("Network", 2, "Router/NAT and firmware", "Keep supported router firmware, avoid double NAT where practical, and verify the game's required ports using official documentation.", "Fewer matchmaking/connectivity failures.", null),
        new("Input & Audio", 2, "Mouse acceleration and raw input", "Disable Enhance Pointer Precision for consistency when the game lacks a required gesture mode; keep in-game raw input/sensitivity settings deliberate.", "Repeatable aiming and cursor movement.", null),
        new("Input & Audio", 2, "Mouse polling rate", "Test 500/1000 Hz (or higher only when CPU margin permits). Reduce it if a polling-rate CPU spike appears.", "Lower event latency without adding CPU contention.", null),
        new("Input & Audio", 2, "USB power and ports", "Connect high-poll controllers/mice to a direct motherboard USB port, avoid overloaded hubs, and test selective suspend if devices disconnect.", "Reduces dropouts and wake delays.", null),
        new("Input & Audio", 2, "Controller mode and connection", "Use the mode expected by the title (XInput/DirectInput) and compare wired versus stable wireless performance. Update firmware from the controller vendor.", "Correct capability detection and input consistency.", null),
        new("Input & Audio", 2, "Deadzone, stick calibration and trigger settings", "Calibrate once per device/game; do not mask stick drift with excessively large deadzones during diagnosis.", "Responsive and repeatable control.", null),
        new("Input & Audio", 1, "Keyboard debounce and repeat", "Keep debounce/repeat changes per-device and reversible; do not apply values that harm typing or trigger anti-cheat concerns.", "Consistent key response without system-wide side effects.", null),
        new("Input & Audio", 2, "Audio device sample rate/bit depth", "Use a stable standard format supported by the device and game. Disable unneeded resampling/enhancements if crackling appears.", "Removes audio stutter and hidden device load.", null),
        new("Input & Audio", 2, "Spatial audio and enhancements", "A/B test Windows/vendor spatial audio and exclusive mode per headset/game; keep the lower-latency stable setup.", "Predictable positional audio and fewer glitches.", null),
        new("Input & Audio", 1, "Bluetooth controller/headset contention", "Keep Bluetooth devices close, update radio drivers, and use wired mode or a dedicated 2.4 GHz receiver when packet loss is visible.", "Improves input/audio dropouts.", null),
        new("Software & Safety", 2, "Startup apps and background services", "Use Task Manager Startup and Settings to remove unneeded user software. Review the service's purpose before changing it; do not apply generic debloat lists.", "Lower background CPU, disk and network contention.", null),
        new("Software & Safety", 2, "Overlay stack", "A/B test game bar, Steam, Discord, EA, Xbox, vendor and recording overlays one group at a time. Keep required anti-cheat/launcher services intact.", "Reduces injection/presentation overhead and compatibility issues.", null),
        new("Software & Safety", 2, "RGB, monitoring and overclock utilities", "Close overlapping polling tools, RGB controllers and hardware monitors during benchmark runs. Keep one trusted telemetry source.", "Avoids sensor/USB contention and benchmark variance.", null),
        new("Software & Safety", 2, "Browser, capture and download load", "Close heavy browser workloads, encoders, game-streaming tools and active downloads unless they are part of the measurement.", "Cleaner CPU/GPU/network baseline.", null),
        new("Software & Safety", 2, "Notifications and Focus", "Configure Focus or Do Not Disturb while playing; retain security and device notifications that matter.", "Fewer interruptions without hiding warnings.", null),
        new("Software & Safety", 3, "Security controls", "Keep Microsoft Defender, Secure Boot, driver signing, VBS/HVCI and anti-cheat services on supported settings. Never fix FPS by weakening security.", "Preserves security, update and anti-cheat compatibility.", null),
        new("Software & Safety", 3, "Registry cleaners and debloat scripts", "Do not run opaque tune-up packs, registry cleaners or unsigned optimization scripts. Use only documented, reversible settings with backups.", "Avoids malware, broken updates and non-recoverable settings.", null),
        new("Software & Safety", 2, "Power, sleep and fast-start behavior", "Retest after a full shutdown/start if drivers or timers behave incorrectly; document whether Fast Startup affects the symptom before changing policy.", "Clears stale driver state without random tuning.", null),
        new("Benchmark Method", 3, "Repeatable scene", "Use the same map, route, weather, save state and time of day. Prefer a repeatable scene with the target CPU/GPU workload.", "Comparable runs instead of anecdotal FPS.", null),
        new("Benchmark Method", 3, "Warm-up and shader cache", "Warm the engine and shaders before timed captures. Exclude known first-run compilation from steady-state comparisons unless load-time stutter is the target.", "Reduces first-run noise.", null),
        new("Benchmark Method", 3, "Run count and duration", "Run at least three captures, preferably five, for 60-180 seconds each. Reject contaminated runs and report the median.", "Statistical confidence and repeatability.", null),
        new("Benchmark Method", 3, "One variable at a time", "Change one setting/profile per A/B test. Revert between tests and keep game/driver/OS versions fixed.", "Identifies what actually changed performance.", null),
        new("Benchmark Method", 3, "Frame-time metrics", "Review average FPS, 1% low, 0.1% low, worst frame time and frame-time variance. Percentile frame time exposes stutter hidden by average FPS.", "Measures real smoothness and hitching.", null),
        new("Benchmark Method", 2, "CPU/GPU utilization and clocks", "Record CPU/GPU load, clocks, power, temperature and VRAM throughout every run, not only current readings.", "Explains GPU-bound, CPU-bound, memory and thermal limits.", null),
        new("Benchmark Method", 2, "Input/display latency", "Use Reflex/FrameView/PresentMon-compatible latency tools where supported; otherwise note that FPS alone does not prove responsiveness.", "Separates FPS gains from input latency.", null),
        new("Benchmark Method", 2, "Network isolation", "For online games, benchmark on the same server/region and record ping, jitter and loss. Exclude high-latency runs from local rendering conclusions.", "Avoids confusing network delays with client FPS.", null),
        new("Benchmark Method", 2, "Thermal stabilization", "Begin each run at a documented temperature and verify sustained limits over several runs.", "Prevents order/heat bias between configurations.", null),
        new("Benchmark Method", 2, "Background equality", "Freeze updates, overlays, capture tools and sync services consistently across baseline and retest.", "Prevents hidden workload differences.", null),
        new("Benchmark Method", 2, "Confidence and rollback", "Keep a change only when repeated results show meaningful frame-time improvement without new crashes, temperatures or latency. Roll back noisy or harmful changes.", "Evidence-based optimization.", null),
        new("Benchmark Method", 1, "Report full hardware context", "Save OS/build, GPU/driver, BIOS, RAM profile, storage, display mode, game version, settings and date with the benchmark.", "Makes future results reproducible and debuggable.", null),
        new("Benchmark Method", 2, "Upgrade decision", "Only recommend hardware after a clear sustained limit is measured, compatibility is checked, and the expected uplift matches the workload.", "Avoids unnecessary purchases.", null)
    ];
}
