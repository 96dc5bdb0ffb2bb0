/*
 * Turns a hardware inventory and optional gameplay telemetry into a ranked list of upgrade
 * recommendations. Analyze picks one sample source, reduces it to averages and peaks, and derives
 * two mutually exclusive CPU-bound and GPU-bound flags. It then runs one rule method per component
 * area, and each one appends zero or more entries through Add. The shared plan's list is sorted
 * once, after every rule has run. The plan's summary texts are set around the rule calls, so an
 * empty list gets its own "no strong upgrade" message.
 */
using DorneVik.Models;

namespace DorneVik.Services;

/// <summary>
/// Deterministic, local hardware advisor. It recommends an upgrade only when measured
/// game evidence and component inventory point to a concrete bottleneck.
/// </summary>
public sealed class HardwareUpgradeAdvisorService
{
    /// <summary>
    /// The session's samples are preferred whenever the session has at least one; otherwise the
    /// single live snapshot is used, and with neither the analysis runs on inventory alone. A null
    /// session makes the null-conditional count comparison false, so it falls through to the live
    /// branch.
    /// </summary>
    public HardwareUpgradePlan Analyze(HardwareInventory inventory, HardwareSnapshot? live, GameSession? latestSession)
    {
        var plan = new HardwareUpgradePlan();
        IReadOnlyList<HardwareSnapshot> samples = latestSession?.HardwareSamples.Count > 0
            ? latestSession.HardwareSamples
            : live is null ? Array.Empty<HardwareSnapshot>() : [live];

        // Loads are averaged over the whole capture, but temperatures, RAM and VRAM use peaks,
        // because one spike is enough to indicate throttling or memory pressure. Every aggregate
        // is guarded by the sample count, so an empty set yields zeros rather than an exception.
        double cpuLoad = samples.Count > 0 ? samples.Average(s => s.CpuLoadPercent) : 0;
        double gpuLoad = samples.Count > 0 ? samples.Average(s => s.GpuLoadPercent) : 0;
        double maximumCpuTemp = samples.Count > 0 ? samples.Max(s => s.CpuTempC) : 0;
        // The GPU peak is the higher of core and hotspot readings, so a hotspot of 108 C with a
        // core of 80 C reports 108 and later crosses the cooling threshold of 105.
        double maximumGpuTemp = samples.Count > 0 ? Math.Max(samples.Max(s => s.GpuTempC), samples.Max(s => s.GpuHotspotTempC)) : 0;
        double maximumRamLoad = samples.Count > 0 ? samples.Max(s => s.RamLoadPercent) : 0;
        // Each sample's ratio is computed on its own and a zero total counts as 0. For example,
        // 7400 of 8000 MB gives 0.925, which the GPU rule treats as VRAM pressure above 0.9.
        double maximumVramRatio = samples.Count > 0 ? samples.Max(s => s.GpuVramTotalMb > 0 ? s.GpuVramUsedMb / s.GpuVramTotalMb : 0) : 0;
        // The two flags can never both be true, because each requires the other load to be under
        // 72. For example, CPU 90% with GPU 60% is CPU-bound, while 80% on both sets neither flag.
        bool cpuBound = samples.Count >= 1 && cpuLoad > 85 && gpuLoad < 72;
        bool gpuBound = samples.Count >= 1 && gpuLoad > 90 && cpuLoad < 72;

        plan.EvidenceSummary = samples.Count == 0
            ? "No gameplay telemetry was available. Estimates below use inventory-only rules and require a measured session before buying hardware."
            : $"Used {samples.Count} telemetry sample(s): CPU {cpuLoad:0}% average, GPU {gpuLoad:0}% average, RAM {maximumRamLoad:0}% peak, CPU/GPU temperature {maximumCpuTemp:0}/{maximumGpuTemp:0} C.";

        // Call order only sets insertion order; the final ranking comes from the sort below. Every
        // rule method appends to the same plan list, so one component area can produce several
        // entries.
        AddRamRecommendations(plan, inventory, maximumRamLoad);
        AddStorageRecommendations(plan, inventory);
        AddGpuRecommendations(plan, inventory, gpuBound, maximumVramRatio);
        AddCpuRecommendations(plan, inventory, cpuBound);
        AddDisplayRecommendation(plan, inventory);
        AddCoolingRecommendations(plan, inventory, maximumCpuTemp, maximumGpuTemp);
        AddNetworkRecommendations(plan, inventory);
        AddPowerRecommendation(plan, inventory, live, latestSession);

        // Sorts by descending priority and then descending confidence. For example, SSD (3, 95)
        // ranks above RAM (3, 94), and storage capacity (2, 98) still ranks below every priority-3
        // entry. List.Sort is not stable, so entries tied on both keys may change relative order.
        plan.Recommendations.Sort((left, right) => right.Priority.CompareTo(left.Priority) is var byPriority && byPriority != 0
            ? byPriority : right.Confidence.CompareTo(left.Confidence));

        plan.Summary = plan.Recommendations.Count == 0
            ? "No strong inventory-based hardware upgrade is indicated. Benchmark before replacing working components."
            : $"{plan.Recommendations.Count} upgrade or capacity options ranked by measured need. Ranges describe typical workload-sensitive gains, not guaranteed FPS; they are most reliable after a sustained-game baseline.";
        return plan;
    }

    private static void AddRamRecommendations(HardwareUpgradePlan plan, HardwareInventory inventory, double maximumRamLoad)
    {
        // A zero total means capacity is unknown, so no capacity entry is added. An 8 GB system
        // always gets this entry, and only its evidence text depends on whether the measured peak
        // exceeded 85%.
        if (inventory.RamTotalGb > 0 && inventory.RamTotalGb < 16)
        {
            Add(plan, "RAM", 3, 94, $"{inventory.RamTotalGb:0} GB installed; {inventory.RamSticks} module(s).",
                "Move to at least 16 GB for basic play or 32 GB (prefer a matched 2x16 GB kit) for current games and multitasking.",
                "Often 5-40% average FPS and 20-100% better 1% lows when RAM pressure causes paging; 0-10% if the game never fills memory.",
                maximumRamLoad > 85 ? $"Measured RAM peak reached {maximumRamLoad:0}%." : "Inventory shows capacity below the practical threshold for current games.",
                "Verify DDR generation, motherboard supported capacity/frequency, DIMM slots, CPU memory controller and the board's QVL/support list.",
                "More capacity can still require a BIOS RAM profile and careful installation; used kits can introduce stability risk.");
        }
        else if (inventory.RamTotalGb is >= 16 and < 32 && maximumRamLoad > 85)
        {
            Add(plan, "RAM", 3, 90, $"{inventory.RamTotalGb:0} GB installed with {maximumRamLoad:0}% peak usage.",
                "Upgrade to 32 GB using a matched kit at a supported, stable XMP/EXPO profile.",
                "Roughly 0-15% average FPS but potentially 20-100% fewer severe stutters when the current system pages or fills commit.",
                "A captured session approached the memory-pressure threshold.",
                "Confirm DDR type, slots, board capacity, memory rank and supported timing profile.",
                "Higher capacity alone does not raise peak FPS if the game is GPU-bound.");
        }

        // This check runs independently of the capacity checks, so a single 8 GB stick produces
        // two separate RAM entries.
        if (inventory.RamSticks == 1)
        {
            Add(plan, "RAM", 3, 88, "Single memory module detected.",
                "Use a matched two-module kit in the motherboard's recommended A2/B2 slots for dual channel.",
                "Typically 5-20% average FPS and 10-30% better 1% lows on bandwidth-sensitive or CPU/iGPU systems; near 0% on some GPU-bound games.",
                "Single-channel memory halves available memory-channel bandwidth.",
                "Do not add an arbitrary stick; match capacity, DDR generation, rank, timing and part number where possible.",
                "Mixed modules can lose XMP/EXPO stability and require slower settings.");
        }

        // Both speeds must be known, and the configured speed must trail the rating by more than
        // 100 MHz. For example, 3600 rated at 2133 configured fires, but 3200 rated at 3133
        // configured does not.
        if (inventory.RamSpeedMhz > 0 && inventory.RamConfiguredSpeedMhz > 0 && inventory.RamConfiguredSpeedMhz < inventory.RamSpeedMhz - 100)
        {
            Add(plan, "RAM profile", 2, 96, $"Modules rated {inventory.RamSpeedMhz} MHz, configured at {inventory.RamConfiguredSpeedMhz} MHz.",
                "Enable the board's supported XMP/EXPO profile before buying faster RAM; reset it if training is unstable.",
                "Commonly 0-15% average FPS and 5-20% better 1% lows in memory-sensitive games; little effect when GPU-bound.",
                "The configured speed is materially below the module rating.",
                "Verify BIOS support, QVL guidance, power stability and exact DDR generation. Back up before a BIOS change.",
                "This is a firmware configuration change, not a guaranteed need for a new kit.");
            // Returning here suppresses the "buy faster RAM" entry below, so a disabled profile is
            // never answered with a new kit.
            return;
        }

        // Only reached when no profile gap was found. It applies to at least 16 GB running under
        // 3200 MHz and gets the lowest priority with 55 confidence.
        if (inventory.RamConfiguredSpeedMhz > 0 && inventory.RamConfiguredSpeedMhz < 3200 && inventory.RamTotalGb >= 16)
        {
            Add(plan, "RAM speed", 1, 55, $"Memory is running at {inventory.RamConfiguredSpeedMhz} MHz.",
                "Consider a faster matched, board-supported XMP/EXPO kit only after capacity/channel fixes and a measured CPU-bound baseline.",
                "Usually 0-12% average FPS and 0-20% better 1% lows; the gain can be near zero in GPU-bound games.",
                "Lower memory frequency may limit CPU-fed workloads, but no live memory bottleneck was established.",
                "Confirm the DDR generation, two-slot layout, QVL, BIOS version and stable supported frequency; do not buy based on MHz alone.",
                "Faster RAM raises platform cost and can reduce stability if the CPU/board memory controller cannot sustain it.");
        }
    }

    private static void AddStorageRecommendations(HardwareUpgradePlan plan, HardwareInventory inventory)
    {
        // Any device not flagged as SSD is treated as mechanical, including devices whose type
        // could not be classified.
        var hdds = inventory.StorageDevices.Where(d => !d.IsSsd).ToList();
        if (hdds.Count > 0)
        {
            Add(plan, "SSD", 3, 95,
                $"{hdds.Count} mechanical drive(s): {string.Join(", ", hdds.Select(d => d.Model))}.",
                "Move the OS and game libraries to a reliable NVMe SSD. For a full-System replacement, clone or reinstall from a known-good backup.",
                "Typically 2-10x faster loading and asset access, 50-90% fewer HDD traversal stalls, but usually 0-5% average FPS once assets are resident.",
                "Mechanical storage can become the dominant source of texture/traversal stutter and loading time.",
                "Verify motherboard M.2 slot size/key, PCIe support, free lanes, heatsink clearance, firmware support and backup procedure.",
                "Sequential benchmark numbers do not guarantee better game latency; random I/O, capacity and thermals matter too.");
        }
        else if (inventory.StorageDevices.Any(d => d.IsSsd) && !inventory.StorageDevices.Any(d => d.IsNvme))
        {
            Add(plan, "NVMe storage", 1, 60,
                "SATA SSD storage detected without an NVMe game drive.",
                "Move only streaming-heavy or DirectStorage games to a quality NVMe drive; keep the current SATA SSD if it is healthy and capacity is sufficient.",
                "Loading/patching often improves 1.3-3x; average FPS usually 0-2%, with larger gains in specific storage-bound traversal scenarios.",
                "No mechanical drive limitation is present, so the upgrade is a load-time rather than frame-rate priority.",
                "Verify an available M.2 slot, PCIe generation/lanes, NAND/controller quality, thermal solution and drive capacity.",
                "Current games may not exercise the extra bandwidth; SATA SSDs remain low-latency for many titles.");
        }

        // Each volume under 15% free gets its own entry, so two nearly full drives produce two
        // "Storage capacity" recommendations.
        foreach (var volume in inventory.StorageVolumes.Where(v => v.FreePercent < 15))
        {
            Add(plan, "Storage capacity", 2, 98,
                $"{volume.DriveLetter} has {volume.FreeGb:0} GB free ({volume.FreePercent:0}%).",
                "Add/migrate to a healthy larger drive before complex software cleanup, and retain at least 15-20% free space.",
                "0 FPS when no throttling occurs, but can remove large update/shader-cache stalls and capacity-related slowdowns.",
                "The active volume is below recommended capacity headroom.",
                "Check game-library location, drive health, form factor and sustained-write endurance.",
                "A larger unhealthy or slow drive is not an upgrade; move data only after verifying backups.");
        }
    }

    private static void AddGpuRecommendations(HardwareUpgradePlan plan, HardwareInventory inventory, bool gpuBound, double maximumVramRatio)
    {
        // The rule runs when the GPU was the bound side, the VRAM peak reached 0.9, or installed
        // VRAM is known and under 8 GB. An unknown VRAM value of 0 alone does not pass.
        if (!gpuBound && maximumVramRatio < 0.9 && (inventory.GpuVramGb >= 8 || inventory.GpuVramGb <= 0)) return;
        // A ratio of exactly 0.9 passes the gate above but fails the strict greater-than test
        // here, so it gets 65 confidence. For example, a 6 GB card at a 0.5 peak ratio that is not
        // GPU-bound gets priority 3 and confidence 65.
        int confidence = gpuBound ? 95 : maximumVramRatio > 0.9 ? 93 : 65;
        // Low installed VRAM alone raises the entry to priority 3, the same as a measured GPU
        // bottleneck. This is the only rule that passes a URL, taken from the inventory's GPU
        // profile.
        Add(plan, "Graphics card", gpuBound || inventory.GpuVramGb < 8 ? 3 : 2, confidence,
            $"{inventory.GpuName}; {inventory.GpuVramGb:0.#} GB VRAM.",
            "Consider a current GPU one or two performance tiers higher with at least 12 GB VRAM for 1440p, or 16 GB+ for demanding 4K/ray-traced games. Target the actual game FPS goal, not a model-name tier.",
            gpuBound ? "Typical range: 20-100% higher average FPS and 15-80% better 1% lows from a true next-tier GPU; the exact gain depends on the CPU, resolution and game."
                : "If VRAM/texture pressure is the limiter: 20-100% fewer severe asset stalls and 10-50% FPS in affected scenes; otherwise little benefit.",
            gpuBound ? "The captured session was GPU-bound with CPU headroom." : $"Measured peak VRAM ratio {maximumVramRatio * 100:0}% or low installed VRAM indicates a texture/asset limit.",
            "Verify PSU capacity and connectors, physical case length/height, motherboard slot, display outputs, driver support, CPU balance and monitor resolution/refresh.",
            "A faster GPU adds cost/power/heat and may move the bottleneck to the CPU; verify real game reviews at the target resolution.",
            inventory.GpuProfile.DriverDownloadUrl);
    }

    private static void AddCpuRecommendations(HardwareUpgradePlan plan, HardwareInventory inventory, bool cpuBound)
    {
        int cores = inventory.CpuCores;
        // A core count of 0 is treated as unknown, not as low, so an unreadable CPU only gets an
        // entry when the session is CPU-bound.
        bool oldOrLowCore = cores > 0 && cores < 6;
        if (!cpuBound && !oldOrLowCore) return;
        // For example, 4 cores without a CPU-bound session gives priority 2 and confidence 60, and
        // a CPU-bound session gives priority 3 and confidence 92.
        int confidence = cpuBound ? 92 : 60;
        Add(plan, "CPU / platform", cpuBound ? 3 : 2, confidence,
            $"{inventory.CpuName}; {inventory.CpuCores} cores / {inventory.CpuThreads} threads at {inventory.CpuMaxClockGhz:0.0} GHz.",
            "Compare " + (inventory.CpuCores < 6 ? "a current 6-8+ core gaming CPU supported by the platform" : "a same-socket or fully justified platform CPU with materially higher single-thread and cache performance") + ". Keep the GPU fixed and use measured minimum/1% FPS and frametime tests when evaluating reviews.",
            cpuBound ? "Typical CPU-limited range: 10-60% better 1% lows and 5-40% average FPS; GPU-bound average FPS may gain 0%." : "Usually 5-30% in CPU-heavy games; no reliable gain in GPU-limited workloads.",
            cpuBound ? "The captured session saturated the CPU while leaving GPU headroom." : "Core count/platform age indicates a potential CPU-side limit, but gameplay evidence is still needed.",
            "Verify socket (" + inventory.CpuSocket + "), chipset, BIOS/microcode, RAM/DDR generation, CPU power delivery, cooling and Windows support before purchasing.",
            "A socket/platform change can require a new motherboard, RAM, cooler and OS reactivation; benchmark the current CPU with a supported BIOS first.");
    }

    private static void AddDisplayRecommendation(HardwareUpgradePlan plan, HardwareInventory inventory)
    {
        // Prefers the primary monitor and falls back to the first one listed. An empty list yields
        // null and the rule adds nothing.
        var monitor = inventory.Monitors.FirstOrDefault(m => m.IsPrimary) ?? inventory.Monitors.FirstOrDefault();
        // A refresh rate of 0 means unknown and is skipped, so only a known rate up to 60 Hz
        // triggers the entry.
        if (monitor is not null && monitor.RefreshRateHz is > 0 and <= 60)
        {
            Add(plan, "Gaming monitor", 2, 95, $"{monitor.Name}: {monitor.Width}x{monitor.Height} at {monitor.RefreshRateHz} Hz.",
                "Move to a 144-240+ Hz adaptive-sync display only if the GPU sustains the matching frame rate in the user's main games.",
                "No change to average rendered FPS, but 2-4x more visible display updates and typically lower motion/display latency at matching frame rates.",
                "The active monitor is capped at 60 Hz even if rendering can exceed 60 FPS.",
                "Verify resolution, panel type, G-SYNC/FreeSync range, HDR peak/brightness, response behavior, GPU display ports and certified cable bandwidth.",
                "A higher refresh panel exposes CPU/GPU requirements and can increase cost, brightness/contrast tradeoffs and motion-clarity risks.");
        }
    }

    private static void AddCoolingRecommendations(HardwareUpgradePlan plan, HardwareInventory inventory, double maximumCpuTemperature, double maximumGpuTemperature)
    {
        // Uses the combined core/hotspot GPU peak. Without samples both peaks are 0, so only the
        // validation branch below can fire.
        if (maximumCpuTemperature > 90 || maximumGpuTemperature > 105)
        {
            Add(plan, "Cooling / airflow", 3, 92, $"Measured CPU/GPU peak: {maximumCpuTemperature:0}/{maximumGpuTemperature:0} C.",
                "Improve case airflow, add correctly directed fans or use a compatible higher-capacity cooler/heatspreader as diagnosed.",
                "0% if clocks are already stable; commonly 5-25% sustained recovery when thermal throttling is present, with fewer clock drops.",
                "Temperatures are in a thermal-throttling range or close to common conservative limits.",
                "Verify cooler socket, case/radiator/fan clearance, RAM height, GPU clearance, fan headers and manufacturer temperature guidance.",
                "Cooling cannot overcome a CPU/GPU power limit or fix unstable overclocks; clean and validate mounting first.");
        }
        else if (inventory.ActivePowerPlan == "Unknown" || inventory.IsVirtualMachine)
        {
            Add(plan, "Cooling validation", 1, 50, "Thermal/power behavior is uncertain from current inventory.",
                "Do not buy cooling hardware until sustained CPU/GPU clocks and temperatures have been measured in the target game.",
                "Unknown until throttling is demonstrated; avoid assuming a cooling upgrade creates FPS.",
                "No conclusive thermal limiter was measured.",
                "Compare vendor thermal limits, cooler mounting, case airflow and sensor quality.",
                "Additional fans and radiators add noise, dust and installation complexity without guaranteed FPS.");
        }
    }

    private static void AddNetworkRecommendations(HardwareUpgradePlan plan, HardwareInventory inventory)
    {
        if (!inventory.IsWifi) return;
        Add(plan, "Network path", 2, 82, "Active adapter appears to be Wi-Fi: " + inventory.NetworkAdapterName + ".",
            "Prefer an Ethernet cable first; if cabling is impossible, compare a wired-equivalent 2.5 GbE adapter, powerline/MoCA or a supported Wi-Fi 6E/7 router/client upgrade.",
            "0% rendering FPS, but often 10-70% lower jitter/loss and more stable packet timing versus a weak wireless link.",
            "The active gaming path is wireless and therefore susceptible to interference and contention.",
            "Verify router bands, cabling/building constraints, adapter drivers, antenna placement and the actual game server route before buying.",
            "A better Wi-Fi device cannot fix ISP routing, server issues or household bufferbloat.");
    }

    private static void AddPowerRecommendation(HardwareUpgradePlan plan, HardwareInventory inventory, HardwareSnapshot? live, GameSession? latestSession)
    {
        // A symptom counts if any detected bottleneck text contains "crash" or "reset", ignoring
        // case. The comparison with true maps a null session to false.
        bool reported = latestSession?.BottlenecksDetected.Any(text => text.Contains("crash", StringComparison.OrdinalIgnoreCase) || text.Contains("reset", StringComparison.OrdinalIgnoreCase)) == true;
        // Without such a symptom, the entry needs a positive GPU power reading from the live
        // snapshot, not from the session samples. A null snapshot counts as 0 and adds nothing.
        if (!reported && (live?.GpuPowerWatts ?? 0) <= 0) return;
        Add(plan, "Power supply / cabling", 2, 55, "GPU power is measurable, but PSU model/age/headroom is not reported reliably.",
            "Replace the PSU only after diagnosing shutdowns, driver resets or inadequate connectors. Choose a reputable continuous-rated unit with the GPU maker's documented capacity and native cables.",
            "0% FPS by itself; can restore expected peak performance and prevent resets only when the old PSU is actually limiting/unstable.",
            reported ? "Recent diagnostics include a possible power/reset symptom." : "A GPU power draw was observed, but no PSU fault was confirmed.",
            "Check PSU age, wattage, transient capability, 80 PLUS/certification quality, native GPU connectors, cable condition, wall circuit and GPU vendor guidance.",
            "Do not replace a PSU for a frame-rate claim alone, and do not use questionable adapter daisy chains or mixed modular cables.");
    }

    /// <summary>
    /// Builds every entry in one place, so all rules share the same field mapping. The URL is
    /// optional and stays null for every rule except the GPU one.
    /// </summary>
    private static void Add(HardwareUpgradePlan plan, string component, int priority, int confidence, string current, string upgrade, string benefit,
        string evidence, string compatibility, string tradeoffs, string? officialUrl = null)
    {
        plan.Recommendations.Add(new()
        {
            Component = component,
            Priority = priority,
            Confidence = confidence,
            CurrentSystem = current,
            RecommendedUpgrade = upgrade,
            EstimatedBenefit = benefit,
            Evidence = evidence,
            CompatibilityChecks = compatibility,
            Tradeoffs = tradeoffs,
            OfficialUrl = officialUrl
        });
    }
}
