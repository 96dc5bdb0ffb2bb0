/*
 * Turns a hardware inventory into six component scores on a 1–10 scale and a weighted overall
 * rating. Rank calls one independent scorer per component. Each scorer picks a base score from
 * descending thresholds, adds bonuses, and hands the result to Make, which clamps it and attaches
 * the weight, a measured summary and a reference description. The scorers share no state, so their
 * call order has no effect on the result.
 */
using System.Linq;
using DorneVik.Models;

namespace DorneVik.Services;

public sealed class HardwareCompetitiveRankingService
{
    public HardwareCompetitiveRanking Rank(HardwareInventory hardware)
    {
        var parts = new List<HardwareComponentRank>
        {
            RankCpu(hardware),
            RankGpu(hardware),
            RankMemory(hardware),
            RankStorage(hardware),
            RankDisplay(hardware),
            RankNetwork(hardware)
        };

        // The weights add up to 1.00, so this is a weighted mean of the already clamped scores.
        // For example, CPU 9, GPU 10, Memory 7, Storage 8, Display 9 and Network 10 give
        // 2.16+3.00+1.12+0.80+1.08+0.80 = 8.96, which rounds to 9. Math.Round defaults to rounding
        // halves to even, so 6.5 becomes 6.
        var overall = (int)Math.Round(parts.Sum(item => item.Score * item.Weight) / parts.Sum(item => item.Weight));
        return new HardwareCompetitiveRanking(Math.Clamp(overall, 1, 10), parts);
    }

    private static HardwareComponentRank RankCpu(HardwareInventory hardware)
    {
        // The thread tiers top out at 8, and the clock bonus can add up to 2 more. Fewer than 6
        // threads gives 1.
        var score = hardware.CpuThreads >= 32 ? 8 :
            hardware.CpuThreads >= 24 ? 7 :
            hardware.CpuThreads >= 16 ? 6 : 
            hardware.CpuThreads >= 12 ? 5 : 
            hardware.CpuThreads >= 8 ? 4 : 
            hardware.CpuThreads >= 6 ? 3 : 1;

        // For example, 16 threads at 5.0 GHz gives 6 + 1 = 7, and 32 threads at 5.5 GHz reaches
        // 10.
        if (hardware.CpuMaxClockGhz >= 5.5) score += 2;
        else if (hardware.CpuMaxClockGhz >= 4.8) score++;

        return Make(
            "CPU",
            score,
            0.24,
            $"{hardware.CpuName}; {hardware.CpuThreads} threads; {hardware.CpuMaxClockGhz:0.0} GHz max.",
            "Elite reference: high-clock 16+ core modern gaming CPU with stable boost and low background contention.");
    }

    private static HardwareComponentRank RankGpu(HardwareInventory hardware)
    {
        var name = hardware.GpuName;
        var score = hardware.GpuVramGb switch
        {
            >= 24 => 9,
            >= 16 => 7,
            >= 12 => 6,
            >= 8 => 4,
            >= 6 => 3,
            _ => 1
        };

        // A model-name match replaces the VRAM-based score outright, even when that lowers it: a
        // 24 GB card named "rtx 4080" ends at 8, not 9. Longer names are tested before the names
        // they contain ("rx 7900 xtx" before "rx 7900 xt", "rtx 5070 ti" before "rtx 5070"). This
        // order keeps each card in its own tier.
        if (ContainsAny(name, "rtx 5090", "rx 7900 xtx", "rx 9070 xt"))
            score = 10;
        else if (ContainsAny(name, "rtx 5080", "rtx 4090", "rx 7900 xt", "rx 9070"))
            score = 9;
        else if (ContainsAny(name, "rtx 5070 ti", "rtx 4080", "rx 7900 gre"))
            score = 8;
        else if (ContainsAny(name, "rtx 5070", "rtx 4070", "rx 7800 xt", "rtx 3080"))
            score = 7;
        else if (ContainsAny(name, "rtx 4060", "rx 7700", "rtx 3070", "rtx 2080"))
            score = 6;

        return Make(
            "GPU / VRAM",
            score,
            0.30,
            $"{hardware.GpuName}; {hardware.GpuVramGb:0.#} GB VRAM; driver {hardware.GpuDriverVersion}.",
            "Elite reference: flagship-class GPU, 16-32 GB VRAM, current signed driver and no reset/thermal errors.");
    }

    private static HardwareComponentRank RankMemory(HardwareInventory hardware)
    {
        // The size tiers top out at 8, the speed bonus adds up to 2, and dual channel adds 1. That
        // can reach 11, which Make clamps to 10. For example, 32 GB at 6000 MHz on two sticks
        // gives 6+2+1 = 9.
        var score = hardware.RamTotalGb switch
        {
            >= 64 => 8,
            >= 48 => 7,
            >= 32 => 6,
            >= 16 => 4,
            _ => 2
        };

        if (hardware.RamConfiguredSpeedMhz >= 6000) score += 2;
        else if (hardware.RamConfiguredSpeedMhz >= 4800) score++;

        // Two or more sticks earn the bonus even when the channel text does not mention "dual".
        if (hardware.RamChannelConfig.Contains("dual", StringComparison.OrdinalIgnoreCase) || hardware.RamSticks >= 2)
            score++;

        return Make(
            "Memory",
            score,
            0.16,
            $"{hardware.RamTotalGb:0} GB; {hardware.RamConfiguredSpeedMhz} MHz configured; {hardware.RamChannelConfig}.",
            "Elite reference: 32-64 GB low-latency dual-channel memory running at its supported XMP/EXPO profile.");
    }

    private static HardwareComponentRank RankStorage(HardwareInventory hardware)
    {
        // Descending order puts true before false, so any NVMe device ranks first, then any SSD.
        // With no devices, bestDevice is null and the score falls to 1.
        var bestDevice = hardware.StorageDevices.OrderByDescending(item => item.IsNvme).ThenByDescending(item => item.IsSsd).FirstOrDefault();
        var score = bestDevice?.IsNvme == true ? 8 : bestDevice?.IsSsd == true ? 6 : bestDevice is not null ? 3 : 1;
        // The fullest volume decides the free-space bonus. With no volumes, DefaultIfEmpty
        // supplies the default value, and that earns no bonus.
        var freePercent = hardware.StorageVolumes.Select(item => item.FreePercent).DefaultIfEmpty().Min();

        if (freePercent >= 35) score += 2;
        else if (freePercent >= 20) score++;

        // The health text must be "OK" or "Healthy", ignoring case, so "Unhealthy" earns nothing.
        // When bestDevice is null, the comparison with true is false, so no bonus is given.
        if (bestDevice?.HealthStatus.Equals("ok", StringComparison.OrdinalIgnoreCase) == true ||
            bestDevice?.HealthStatus.Equals("healthy", StringComparison.OrdinalIgnoreCase) == true)
            score++;

        return Make(
            "Storage",
            score,
            0.10,
            bestDevice is null ? "No storage device data." : $"{bestDevice.Model}; {bestDevice.MediaType}; {bestDevice.BusType}; health {bestDevice.HealthStatus}.",
            "Elite reference: healthy PCIe NVMe for game installs with at least 20-30% free capacity and TRIM active.");
    }

    private static HardwareComponentRank RankDisplay(HardwareInventory hardware)
    {
        // Only the fastest monitor counts. With no monitors, the refresh rate is 0 and the score
        // is 2. The 300 Hz and 240 Hz tiers both give 9.
        var refresh = hardware.Monitors.Select(item => item.RefreshRateHz).DefaultIfEmpty().Max();
        var score = refresh switch
        {
            >= 360 => 10,
            >= 300 => 9,
            >= 240 => 9,
            >= 180 => 8,
            >= 144 => 7,
            >= 120 => 6,
            >= 75 => 4,
            _ => 2
        };

        return Make(
            "Display",
            score,
            0.12,
            hardware.Monitors.Count == 0 ? "No monitor data." : string.Join(" / ", hardware.Monitors.Select(item => $"{item.Width}x{item.Height} {item.RefreshRateHz} Hz")),
            "Elite reference: native 240-360+ Hz display, VRR enabled, stable FPS cap and low-latency input mode.");
    }

    private static HardwareComponentRank RankNetwork(HardwareInventory hardware)
    {
        // Arms are checked in order. A wired link of at least 1000 Mbps gives 10. Wi-Fi gives 7 at
        // that speed and 5 below it. A wired link under 1000 Mbps still gives 7.
        var score = hardware.NetworkLinkSpeedMbps switch
        {
            >= 1000 when !hardware.IsWifi => 10,
            >= 1000 => 7,
            _ when hardware.IsWifi => 5,
            _ => 7
        };

        return Make(
            "Network",
            score,
            0.08,
            $"{hardware.NetworkAdapterName}; {hardware.NetworkLinkSpeedMbps:0} Mbps; {(hardware.IsWifi ? "Wi-Fi" : "wired")}",
            "Elite reference: stable wired Ethernet, current NIC driver, low-loss router/ISP path and low ping server selection.");
    }

    /// <summary>
    /// Each component is clamped here, before Rank averages them, so bonuses past 10 never add to
    /// the overall rating.
    /// </summary>
    private static HardwareComponentRank Make(string component, int score, double weight, string measured, string reference) =>
        new(component, Math.Clamp(score, 1, 10), weight, measured, reference);

    /// <summary>
    /// Each candidate is matched as a case-insensitive substring anywhere in the value.
    /// </summary>
    private static bool ContainsAny(string value, params string[] candidates) =>
        candidates.Any(candidate => value.Contains(candidate, StringComparison.OrdinalIgnoreCase));
}

public sealed record HardwareCompetitiveRanking(int OverallScore, IReadOnlyList<HardwareComponentRank> Components);

public sealed record HardwareComponentRank(string Component, int Score, double Weight, string Measured, string EliteReference);
