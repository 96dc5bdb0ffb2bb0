/*
 * Rates a machine's gaming capability from its hardware inventory. CPU, GPU, memory and storage
 * each get a small integer score. The weaker of CPU and GPU, plus memory and storage, gives one
 * total that selects the level and summary text and, through Expectation, how reachable each fixed
 * target is. Separate checks on RAM, memory modules, VRAM, SSD presence and monitor refresh add
 * plain-language limits independently of the score.
 */
using DorneVik.Models;

namespace DorneVik.Services;

public sealed class CapabilityAssessmentService
{
    public CapabilityAssessment Analyze(HardwareInventory hardware)
    {
        int cpu = CpuScore(hardware), gpu = GpuScore(hardware), memory = MemoryScore(hardware), storage = hardware.StorageDevices.Any(d => d.IsSsd) ? 3 : 1;
        // Only the weaker of CPU and GPU counts. Example: 8 cores at 4.2 GHz give CPU 6, 8 GB VRAM
        // with no name match gives GPU 5, 16 GB RAM gives memory 2 and an SSD gives storage 3. The
        // total is 5 + 2 + 3 = 10, which is Entry.
        int score = Math.Min(cpu, gpu) + memory + storage;
        CapabilityLevel level = score switch { >= 14 => CapabilityLevel.Enthusiast, >= 13 => CapabilityLevel.Mainstream, >= 9 => CapabilityLevel.Entry, _ => CapabilityLevel.Limited };
        // A tie names the CPU. A memory score of 1 (under 16 GB) overrides this. Storage is named
        // only when there is no SSD and the level compares at or below Entry.
        string limiter = cpu <= gpu ? "CPU and platform" : "GPU and video memory";
        if (memory <= 1) limiter = "System memory"; else if (storage <= 1 && level <= CapabilityLevel.Entry) limiter = "Storage";

        var assessment = new CapabilityAssessment
        {
            OverallLevel = level,
            LimitingComponent = limiter,
            Summary = level switch
            {
                CapabilityLevel.Enthusiast => "This PC has the component headroom expected for high-refresh competitive play and demanding high-resolution gaming.",
                CapabilityLevel.Mainstream => "This PC should handle current 1080p and many 1440p games with tuned settings; frame-rate targets will vary by title.",
                CapabilityLevel.Entry => "This PC is best suited to esports, older titles, and modern games at 1080p with selective quality reductions.",
                _ => "This PC has hard platform limits. Optimization can improve stability and responsiveness, but cannot make unsuitable hardware reach modern performance targets."
            }
        };
        // Each target passes its own playable and strong thresholds. The total reaches at most 14
        // (the weaker of CPU and GPU 8, memory 3, storage 3), so 1440p is playable from Mainstream
        // and strong at Enthusiast, and 4K gets at most the middle text. With the total of 10
        // above, the esports target (9, 13) gets the middle text and the other targets the lowest.
        assessment.Targets.Add(new() { Name = "Competitive esports / 1080p", Expectation = Expectation(score, 9, 13), RecommendedSettings = "Medium or low detail, disable expensive post effects, prioritize a stable uncapped frame rate.", Confidence = Confidence(hardware) });
        assessment.Targets.Add(new() { Name = "Modern AAA / 1080p", Expectation = Expectation(score, 12, 14), RecommendedSettings = "Start with medium, then lower shadows, volumetrics, ray tracing and resolution scale first.", Confidence = Confidence(hardware) });
        assessment.Targets.Add(new() { Name = "Modern AAA / 1440p", Expectation = Expectation(score, 13, 14), RecommendedSettings = "Use upscaling when available; target 60 FPS before increasing visual effects.", Confidence = Confidence(hardware) });
        assessment.Targets.Add(new() { Name = "Modern AAA / 4K", Expectation = Expectation(score, 14, 15), RecommendedSettings = "Favor quality upscaling, low ray tracing, and a 60 FPS target unless the GPU is a high-end model.", Confidence = Confidence(hardware) });
        // A RAM or VRAM size of 0 is treated as unknown and adds no limit.
        if (hardware.RamTotalGb > 0 && hardware.RamTotalGb < 16) assessment.Limits.Add("Under 16 GB RAM can cause paging and traversal stutter in current games.");
        if (hardware.RamSticks == 1) assessment.Limits.Add("One memory module limits memory bandwidth and CPU-bound frame times.");
        if (hardware.GpuVramGb > 0 && hardware.GpuVramGb < 8) assessment.Limits.Add("Less than 8 GB VRAM restricts textures and modern high-resolution workloads.");
        if (!hardware.StorageDevices.Any(d => d.IsSsd)) assessment.Limits.Add("Games installed on a hard drive can have slow loading and streaming stalls.");
        // All returns true for an empty monitor list, so this limit is also added when no monitors
        // are listed.
        if (hardware.Monitors.All(m => m.RefreshRateHz <= 60)) assessment.Limits.Add("A 60 Hz display caps visible refresh even if the game produces more frames.");
        return assessment;
    }

    private static int CpuScore(HardwareInventory h)
    {
        // Core-count tiers run from 1 to 8 and are adjusted by one for a high or low known clock;
        // an unknown clock of 0 changes nothing.
        int score = h.CpuCores >= 16 ? 8 : h.CpuCores >= 10 ? 7 : h.CpuCores >= 8 ? 6 : h.CpuCores >= 6 ? 5 : h.CpuCores >= 4 ? 3 : 1;
        if (h.CpuMaxClockGhz >= 4.8) score++; else if (h.CpuMaxClockGhz > 0 && h.CpuMaxClockGhz < 3.2) score--;
        return Math.Clamp(score, 1, 9);
    }
    private static int GpuScore(HardwareInventory h)
    {
        // VRAM sets the base tier. Recognised name fragments can only raise the score to a floor,
        // never lower it, and only the first matching branch applies.
        int score = h.GpuVramGb >= 16 ? 8 : h.GpuVramGb >= 12 ? 7 : h.GpuVramGb >= 8 ? 5 : h.GpuVramGb >= 6 ? 4 : h.GpuVramGb >= 4 ? 2 : 1;
        var name = h.GpuName.ToUpperInvariant();
        if (name.Contains("RTX 50") || name.Contains("RX 9") || name.Contains("ARC B")) score = Math.Max(score, 8);
        else if (name.Contains("RTX 40") || name.Contains("RX 79") || name.Contains("RX 78")) score = Math.Max(score, 7);
        else if (name.Contains("RTX 30") || name.Contains("RX 6")) score = Math.Max(score, 6);
        else if (name.Contains("RTX 20") || name.Contains("GTX 16")) score = Math.Max(score, 4);
        else if (name.Contains("GTX 10") || name.Contains("RX 5")) score = Math.Max(score, 3);
        return Math.Clamp(score, 1, 9);
    }
    /// <summary>
    /// Anything under 16 GB, including an unknown 0, scores 1.
    /// </summary>
    private static int MemoryScore(HardwareInventory h) => h.RamTotalGb >= 32 ? 3 : h.RamTotalGb >= 16 ? 2 : 1;
    private static string Expectation(int score, int playable, int strong) => score >= strong ? "Likely to be well within reach with appropriate settings." : score >= playable ? "Realistic at reduced or medium settings; expect title-dependent limits." : "Not consistently realistic without major settings reductions or a hardware upgrade.";
    /// <summary>
    /// Gives 25 for each of four inventory facts that is present. For example, a CPU name, a GPU
    /// name and a RAM size with no storage devices give 75.
    /// </summary>
    private static int Confidence(HardwareInventory h) { int val = 0; if (!string.IsNullOrWhiteSpace(h.CpuName)) val++; if (!string.IsNullOrWhiteSpace(h.GpuName)) val++; if (h.RamTotalGb > 0) val++; if (h.StorageDevices.Count > 0) val++; return val * 25; }
}
