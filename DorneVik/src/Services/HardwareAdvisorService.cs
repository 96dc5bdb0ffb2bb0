/*
 * Builds two kinds of advice from a gaming PC's data: ranked HardwareAdvice entries from a static
 * HardwareInventory, and short text notes from a window of live HardwareSnapshot readings. Analyze
 * first adds its virtual-machine entry, then the launcher, GPU-vendor and Windows-graphics entries
 * from AnalyzeGamingStack, then runs its own independent RAM, storage, firmware, network, display,
 * CPU, GPU, driver and Windows-setting rules, adding one entry per rule that fires. At the end it
 * sorts everything by Severity. AnalyzeLive works apart from the inventory path. It averages load
 * values, takes peaks of temperature, memory and disk readings, and returns notes in a fixed
 * order. The class keeps no fields, so either method can be called repeatedly and in any order on
 * one instance.
 */
using DorneVik.Models;

namespace DorneVik.Services;

/// <summary>Turns inventory + live readings into concrete hardware upgrade suggestions.</summary>
public sealed class HardwareAdvisorService
{
    /// <summary>
    /// Every rule below is a separate if or foreach that reads only the inventory, so rules never
    /// suppress each other and several entries can describe the same component. An inventory with
    /// no hits still returns an empty list, not null. Fields that read 0 or an empty string are
    /// mostly treated as "not measured" and skipped by the guards below.
    /// </summary>
    public List<HardwareAdvice> Analyze(HardwareInventory inv)
    {
        var list = new List<HardwareAdvice>();

        // Severity 3 here, and the sort at the end keeps insertion order for ties, so this entry
        // leads the severity-3 group whenever it is present.
        if (inv.IsVirtualMachine)
        {
            list.Add(new HardwareAdvice
            {
                Component = "Virtual machine",
                Issue = $"{inv.SystemType} is identified as a virtualized system.",
                Suggestion = "Gaming inside a VM is limited by GPU pass-through, scheduler overhead and emulated hardware. Use a native Windows install for dependable measurements.",
                Impact = "Avoids misleading optimization decisions and CPU/GPU latency results.",
                Severity = 3
            });
        }


        // Gaming-stack entries are inserted before the hardware rules. After the stable sort, any
        // of them that share a severity with a hardware entry stay ahead of it.
        list.AddRange(AnalyzeGamingStack(inv));

        // The lower guard skips an unknown total of 0. The 15.5 cut-off means a reported 15.9 GB
        // is not flagged, while 15.4 GB or 8 GB is.
        if (inv.RamTotalGb > 0 && inv.RamTotalGb < 15.5)
        {
            list.Add(new HardwareAdvice
            {
                Component = "RAM",
                Issue = $"Only {inv.RamTotalGb:0} GB of RAM installed.",
                Suggestion = "Upgrade to 32 GB (2x16 GB matched kit). 16 GB is the bare minimum for modern titles; several 2024+ games stutter heavily with less.",
                Impact = "Eliminates stutter and asset streaming hitches in RAM-hungry games.",
                Severity = 3
            });
        }

        // Only exactly one stick fires this rule. A count of 0 produces nothing, and 2 or more
        // never reaches it, whatever the total size.
        if (inv.RamSticks == 1)
        {
            list.Add(new HardwareAdvice
            {
                Component = "RAM",
                Issue = "Single RAM stick detected - running in single-channel mode.",
                Suggestion = "Add a second identical stick for dual-channel. Dual-channel roughly doubles memory bandwidth.",
                Impact = "Typically +10-20% average FPS and much better 1% lows, especially on iGPUs and Ryzen.",
                Severity = 3
            });
        }

        // A 100 MHz tolerance applies. For example, rated 3200 and configured 3000 gives 3000 <
        // 3100, which is flagged. Configured 3133 passes, and both speeds must be non-zero.
        if (inv.RamSpeedMhz > 0 && inv.RamConfiguredSpeedMhz > 0 &&
            inv.RamConfiguredSpeedMhz < inv.RamSpeedMhz - 100)
        {
            list.Add(new HardwareAdvice
            {
                Component = "RAM / Motherboard BIOS",
                Issue = $"RAM is rated for {inv.RamSpeedMhz} MHz but running at {inv.RamConfiguredSpeedMhz} MHz - XMP/EXPO is not enabled.",
                Suggestion = $"Enable XMP (Intel) or EXPO (AMD) in the {inv.MotherboardManufacturer} {inv.MotherboardModel} BIOS (usually one setting on the first page).",
                Impact = "Free performance: faster RAM strongly improves frame rates on modern CPUs, particularly 1% lows.",
                Severity = 3
            });
        }

        // Blank part numbers are dropped before Distinct, so modules "X" and "" count as one part
        // and are not flagged. Modules "X" and "Y" count as two and are flagged.
        if (inv.RamModules.Count > 1 &&
            inv.RamModules.Select(m => m.PartNumber).Where(p => p.Length > 0).Distinct().Count() > 1)
        {
            list.Add(new HardwareAdvice
            {
                Component = "RAM compatibility",
                Issue = "Mixed memory part numbers are installed.",
                Suggestion = "For XMP/EXPO and stable 1% lows, use a matched kit and install it in the manufacturer-recommended A2/B2 slots.",
                Impact = "Reduces memory-controller stress, training failures and intermittent stutter.",
                Severity = 2
            });
        }

        // A device must both report IsSsd false and have MediaType exactly "HDD", case-sensitive.
        // A device with an unknown media type is not counted as a hard disk.
        var hdds = inv.StorageDevices.Where(d => !d.IsSsd && d.MediaType == "HDD").ToList();
        if (hdds.Count > 0)
        {
            // Severity rises to 3 only when every storage device is such an HDD. One HDD plus one
            // NVMe drive gives 2. An empty device list never reaches here because hdds is then
            // empty.
            list.Add(new HardwareAdvice
            {
                Component = "Storage",
                Issue = "Mechanical HDD detected (" + string.Join(", ", hdds.Select(h => h.Model)) + ").",
                Suggestion = "Move games to an NVMe SSD. DirectStorage titles and open-world games require SSD speeds to stream assets.",
                Impact = "Drastically faster load times and removes texture pop-in / traversal stutter.",
                Severity = hdds.Count == inv.StorageDevices.Count ? 3 : 2
            });
        }

        // Fires when at least one SSD exists and no device of any kind reports IsNvme. With no
        // SSDs at all, only the HDD rule above can apply.
        if (inv.StorageDevices.Any(d => d.IsSsd) && !inv.StorageDevices.Any(d => d.IsNvme))
        {
            list.Add(new HardwareAdvice
            {
                Component = "Storage",
                Issue = "SATA SSD only - no NVMe drive detected.",
                Suggestion = "If the motherboard has an M.2 slot, a PCIe 4.0 NVMe drive is 10x+ faster sequentially and benefits DirectStorage games.",
                Impact = "Faster loads; required for best results in DirectStorage titles.",
                Severity = 1
            });
        }

        // An empty status is treated as unknown and skipped. "Healthy" and "OK" pass in any letter
        // case. Every other value, such as a warning string, adds one entry per disk with no upper
        // limit.
        foreach (var disk in inv.StorageDevices.Where(d =>
                     d.HealthStatus.Length > 0 &&
                     !d.HealthStatus.Equals("Healthy", StringComparison.OrdinalIgnoreCase) &&
                     !d.HealthStatus.Equals("OK", StringComparison.OrdinalIgnoreCase)))
        {
            list.Add(new HardwareAdvice
            {
                Component = "Storage health",
                Issue = $"{disk.Model} reports {disk.HealthStatus}.",
                Suggestion = "Back up important data immediately and inspect the drive with its vendor diagnostic tool. Do not benchmark or repeatedly stress a failing drive.",
                Impact = "Prevents data loss and storage stalls that appear as game stutter.",
                Severity = 3
            });
        }

        // Each low volume gets its own entry. 4% free gives severity 3 and 10% gives 2.
        // AnalyzeGamingStack applies the same 15% limit to launcher libraries, so a full drive can
        // appear in both places.
        foreach (var volume in inv.StorageVolumes.Where(v => v.FreePercent < 15))
        {
            list.Add(new HardwareAdvice
            {
                Component = "Storage capacity",
                Issue = $"{volume.DriveLetter} has only {volume.FreePercent:0}% ({volume.FreeGb:0.0} GB) free.",
                Suggestion = "Keep at least 15-20% free on active game/OS drives. Move captured media and unused games to another healthy drive.",
                Impact = "Preserves SSD write performance and prevents update, shader-cache and virtual-memory stalls.",
                Severity = volume.FreePercent < 5 ? 3 : 2
            });
        }

        // This checks only the system-managed flag. Any manual size, including a disabled
        // pagefile, produces the same advice.
        if (!inv.PageFileSystemManaged)
        {
            list.Add(new HardwareAdvice
            {
                Component = "Virtual memory",
                Issue = "The Windows pagefile has a manually configured size.",
                Suggestion = "Restore 'Automatically manage paging file size for all drives' unless a diagnosed workload specifically requires otherwise.",
                Impact = "Prevents crashes and commit-limit failures; a disabled pagefile does not create more FPS.",
                Severity = 2
            });
        }

        // The age test uses the local clock, so a BIOS just under two years old passes and may be
        // flagged on a later run with the same inventory. A null date skips the rule.
        if (inv.BiosDate is { } bd && bd < DateTime.Now.AddYears(-2))
        {
            list.Add(new HardwareAdvice
            {
                Component = "Motherboard BIOS",
                Issue = $"BIOS {inv.BiosVersion} dates from {bd:yyyy-MM}.",
                Suggestion = $"Check {inv.MotherboardManufacturer} support page for a BIOS update for the {inv.MotherboardModel}. Updates frequently include AGESA/microcode fixes that improve gaming performance and memory stability.",
                Impact = "Bug fixes, better RAM compatibility, sometimes significant scheduler/boost improvements.",
                Severity = 2
            });
        }

        // The adapter name is put into the text as is. Severity 2 is fixed regardless of the Wi-Fi
        // standard.
        if (inv.IsWifi)
        {
            list.Add(new HardwareAdvice
            {
                Component = "Network",
                Issue = "Gaming over Wi-Fi (" + inv.NetworkAdapterName + ").",
                Suggestion = "Use an Ethernet cable whenever possible. If impossible, prefer Wi-Fi 6/6E/7 on 5/6 GHz close to the router, or powerline/MoCA adapters.",
                Impact = "Wired removes Wi-Fi retransmission spikes: more stable ping and far less jitter/packet loss.",
                Severity = 2
            });
        }

        // Wired links only, since Wi-Fi is already covered above. A link of 0 is unknown and
        // skipped, while 100 Mbps is flagged. The format "0" drops any fraction of the reported
        // speed.
        if (inv.NetworkLinkSpeedMbps > 0 && inv.NetworkLinkSpeedMbps < 1000 && !inv.IsWifi)
        {
            list.Add(new HardwareAdvice
            {
                Component = "Network",
                Issue = $"Ethernet link negotiated at {inv.NetworkLinkSpeedMbps:0} Mbps.",
                Suggestion = "Link below 1 Gbps often means an old cable (Cat5) or switch port issue. Replace with Cat5e/Cat6.",
                Impact = "Full bandwidth for downloads; rules out a damaged cable adding retransmits.",
                Severity = 1
            });
        }

        // Only the first monitor marked primary is considered. With no primary, the null fails
        // both patterns below and no display advice is made.
        var primary = inv.Monitors.FirstOrDefault(m => m.IsPrimary);
        // A panel at 60 Hz or lower always takes this branch, even when its maximum is 144,
        // because the else-if below is then skipped.
        if (primary is { RefreshRateHz: > 0 and <= 60 })
        {
            list.Add(new HardwareAdvice
            {
                Component = "Display",
                Issue = $"Primary display is running at {primary.RefreshRateHz} Hz.",
                Suggestion = "If the monitor supports more, raise the refresh rate in Settings > Display > Advanced. If it is a 60 Hz panel, a 144-240 Hz monitor is the single biggest upgrade for perceived smoothness and input latency.",
                Impact = "Higher refresh = lower display latency and smoother motion; monitor upgrades beat most component upgrades for latency.",
                Severity = 2
            });
        }
        else if (primary is { RefreshRateHz: > 0, MaximumRefreshRateHz: > 0 } &&
            primary.MaximumRefreshRateHz > primary.RefreshRateHz + 5)
        {
            // This branch is reached only above 60 Hz and needs the maximum to exceed the current
            // rate by more than 5. Running 120 with a maximum of 144 is flagged at severity 3,
            // while 144 with a maximum of 148 is not. The severity is higher than for the 60 Hz
            // case above.
            list.Add(new HardwareAdvice
            {
                Component = "Display mode",
                Issue = $"The primary display runs at {primary.RefreshRateHz} Hz, but its reported range reaches {primary.MaximumRefreshRateHz} Hz.",
                Suggestion = "Open Settings > Display > Advanced display and select the highest stable native refresh rate supported by the monitor, cable and GPU port.",
                Impact = "Higher refresh immediately lowers display sampling latency and allows high frame rates to be visible.",
                Severity = 3
            });
        }

        // A count of 0 means unknown and is skipped. Four cores is flagged and six is not.
        if (inv.CpuCores > 0 && inv.CpuCores < 6)
        {
            list.Add(new HardwareAdvice
            {
                Component = "CPU",
                Issue = $"{inv.CpuName} has {inv.CpuCores} cores.",
                Suggestion = "Modern AAA and competitive titles are tuned for 6-8+ cores. Consider a CPU upgrade (check which CPUs your motherboard socket/BIOS supports before buying).",
                Impact = "Removes CPU-bound frame drops in busy scenes; higher 1% lows.",
                Severity = 2
            });
        }

        // The 7.5 limit means an 8 GB card reported as 7.9 passes, while 6 GB is flagged. A value
        // of 0 means unknown.
        if (inv.GpuVramGb > 0 && inv.GpuVramGb < 7.5)
        {
            list.Add(new HardwareAdvice
            {
                Component = "GPU",
                Issue = $"{inv.GpuName} has {inv.GpuVramGb:0.#} GB VRAM.",
                Suggestion = "8 GB is the practical minimum at 1080p high settings in 2024+ titles; prefer 12-16 GB for 1440p. Lower texture quality to stay within VRAM until then.",
                Impact = "Prevents severe stutter and texture swapping when VRAM overflows into system RAM.",
                Severity = 2
            });
        }

        // Same two-year local-clock rule as the BIOS. GpuVendor derives the vendor from the GPU
        // name text, not from GpuProfile.Vendor used in AnalyzeGamingStack, so the two can
        // disagree.
        if (inv.GpuDriverDate is { } gd && gd < DateTime.Now.AddYears(-2))
        {
            list.Add(new HardwareAdvice
            {
                Component = "GPU driver",
                Issue = $"{inv.GpuDriverVersion} dates from {gd:yyyy-MM}.",
                Suggestion = "Check " + GpuVendor(inv.GpuName) + "'s official download site for a stable driver compatible with the GPU and recent games. Use a vendor-only driver; do not install a driver updater bundle.",
                Impact = "Can improve game compatibility, frame pacing and known crash fixes without changing hardware.",
                Severity = 2
            });
        }

        // Take(5) caps this at five entries, chosen in the order Drivers lists them. Further
        // unsigned drivers are dropped without a summary.
        foreach (var driver in inv.Drivers.Where(d => d.IsSigned == false).Take(5))
        {
            list.Add(new HardwareAdvice
            {
                Component = "Driver signature",
                Issue = $"{driver.DeviceClass} device '{driver.Device}' reports an unsigned driver.",
                Suggestion = "Replace it with a signed driver from the device or motherboard vendor. Do not disable Windows driver-signature enforcement.",
                Impact = "Improves stability, security and crash diagnosability.",
                Severity = 3
            });
        }

        // The network driver uses a three-year window, one year longer than the GPU driver and
        // BIOS rules.
        if (inv.NetworkDriverDate is { } nd && nd < DateTime.Now.AddYears(-3))
        {
            list.Add(new HardwareAdvice
            {
                Component = "Network driver",
                Issue = $"{inv.NetworkAdapterName} uses a driver from {nd:yyyy-MM}.",
                Suggestion = "Review the NIC or motherboard vendor's official support page for a stable current driver; avoid generic driver-updater tools.",
                Impact = "May reduce Wi-Fi disconnects, packet loss and power-management latency.",
                Severity = 2
            });
        }

        // An empty status is unknown. Only "OK", in any letter case, counts as normal, and any
        // other text is repeated into the Issue.
        if (inv.GpuStatus.Length > 0 && !inv.GpuStatus.Equals("OK", StringComparison.OrdinalIgnoreCase))
        {
            list.Add(new HardwareAdvice
            {
                Component = "GPU device",
                Issue = $"Windows reports GPU status '{inv.GpuStatus}'.",
                Suggestion = "Inspect Device Manager for a driver-code error, reinstall the official vendor driver, and verify PCIe power/connectors if the error remains.",
                Impact = "A malfunctioning device can cause resets, fallback modes and severe stutter.",
                Severity = 3
            });
        }

        if (!inv.GameModeEnabled)
        {
            list.Add(new HardwareAdvice
            {
                Component = "Windows Game Mode",
                Issue = "Game Mode is disabled.",
                Suggestion = "Enable Game Mode. DorneVik can apply this safe, reversible setting through its verified optimization flow.",
                Impact = "Helps prevent background interruptions and supports modern CPU scheduling policies.",
                Severity = 2
            });
        }

        // Only the exact value 1 fires this rule. AnalyzeGamingStack tests the separate
        // WindowsGaming.HagsMode field against 2, so a single result can contain two scheduling
        // entries.
        if (inv.HardwareGpuSchedulingMode == 1)
        {
            list.Add(new HardwareAdvice
            {
                Component = "GPU scheduling",
                Issue = "Hardware-accelerated GPU scheduling is disabled.",
                Suggestion = "Test HAGS in a baseline/retest pair. Keep it only if the driver/game combination improves frame time; it is not universal.",
                Impact = "May reduce CPU submission overhead and enables supported frame-generation features.",
                Severity = 1
            });
        }

        // This is a case-sensitive match on the plan's display name. Custom plans, other spellings
        // and an empty name never fire.
        if (inv.ActivePowerPlan is "Balanced" or "Power Saver")
        {
            list.Add(new HardwareAdvice
            {
                Component = "Power plan",
                Issue = $"Active power plan is {inv.ActivePowerPlan}.",
                Suggestion = "Use a high-performance plan for an A/B gaming test. Restore the prior plan afterward if no frame-time gain is measured.",
                Impact = "Can avoid CPU ramp and package-state latency under bursty loads.",
                Severity = 1
            });
        }

        // All three conditions must hold together. A Legacy boot mode with either virtualization
        // or Secure Boot reported on produces nothing.
        if (!inv.CpuVirtualizationFirmwareEnabled && !inv.SecureBootEnabled &&
            inv.BiosMode.StartsWith("Legacy", StringComparison.OrdinalIgnoreCase))
        {
            list.Add(new HardwareAdvice
            {
                Component = "Firmware mode",
                Issue = "Legacy/unknown boot mode and disabled platform virtualization were detected.",
                Suggestion = "Review Secure Boot, UEFI and CPU virtualization in the motherboard manual before changing anything. Do not switch boot mode without backing up and understanding existing partitions.",
                Impact = "Improves platform capability and upgrade eligibility; it is a manual safety decision, not an automatic FPS fix.",
                Severity = 1
            });
        }

        // LINQ ordering is stable, so entries with equal Severity keep the order in which they
        // were added above. The result is a new list.
        return list.OrderByDescending(a => a.Severity).ToList();
    }

    /// <summary>
    /// Builds advice tied to launchers, the GPU vendor profile and Windows graphics flags. Unlike
    /// the other rules, these entries set Remediation and sometimes TweakId or OfficialUrl. The
    /// list is returned unsorted because Analyze sorts the combined result.
    /// </summary>
    private static List<HardwareAdvice> AnalyzeGamingStack(HardwareInventory inv)
    {
        var list = new List<HardwareAdvice>();

        foreach (var client in inv.GameClients)
        {
            // A running launcher is flagged regardless of which game is played. Its
            // OptimizationNotes is put directly before the fixed sentence, so the note's own
            // ending punctuation decides how the join reads.
            if (client.Running)
            {
                list.Add(new HardwareAdvice
                {
                    Component = $"{client.Name} launcher",
                    Issue = $"{client.Name} is running before a baseline.",
                    Suggestion = client.OptimizationNotes + " Compare with the launcher left running versus closed after launch, then keep the faster stable state.",
                    Impact = "Can reduce shader/update/download I/O and overlay overhead without changing required game services.",
                    Severity = 1,
                    Remediation = RemediationType.Guided
                });
            }

            foreach (var library in client.LibraryPaths)
            {
                // A library is matched when it begins with the drive letter followed by one
                // backslash, ignoring case. For a DriveLetter of D:, a library at d:\Games matches
                // D:, while a network share path matches no volume.
                var volume = inv.StorageVolumes.FirstOrDefault(v =>
                    library.StartsWith(v.DriveLetter + "\\", StringComparison.OrdinalIgnoreCase));
                // Libraries on unknown volumes are skipped without notice. Each low-space library
                // gets its own entry, even when several share one drive.
                if (volume is not null && volume.FreePercent < 15)
                {
                    list.Add(new HardwareAdvice
                    {
                        Component = $"{client.Name} library",
                        Issue = $"{library} is on {volume.DriveLetter} with {volume.FreePercent:0}% free.",
                        Suggestion = "Free space or move the game library to a healthy NVMe drive with at least 20% free capacity.",
                        Impact = "Improves patching, shader-cache writes and asset-streaming headroom.",
                        Severity = 2,
                        Remediation = RemediationType.Manual
                    });
                }
            }
        }

        // The vendor comparison is exact and case-sensitive, and the chain below is an else-if
        // chain, so at most one vendor block runs. An unmatched vendor gets only the Windows
        // checks further down.
        var nvidia = inv.GpuProfile.Vendor == "NVIDIA";
        var amd = inv.GpuProfile.Vendor == "AMD";
        var intel = inv.GpuProfile.Vendor == "Intel";

        // This block always adds four fixed entries and one software entry, plus a DLSS entry when
        // the profile supports it, so an NVIDIA system gets five or six entries here.
        if (nvidia)
        {
            list.Add(new HardwareAdvice
            {
                Component = "NVIDIA latency profile",
                Issue = "The per-game render queue and power profile have not been proven by a matched benchmark.",
                Suggestion = "Use Manage 3D Settings > Program Settings. Baseline with Low Latency Mode Off, then test On; use Ultra only for a GPU-bound title when in-game Reflex is unavailable. Prefer Power management Optimal power for the first baseline; test Prefer maximum performance only if clocks or frame pacing dip.",
                Impact = "Separates stable latency improvements from unnecessary clock, heat and power changes.",
                Severity = 2,
                Remediation = RemediationType.Manual,
                OfficialUrl = inv.GpuProfile.OfficialSettingsUrl
            });

            list.Add(new HardwareAdvice
            {
                Component = "NVIDIA G-SYNC / VRR",
                Issue = "Adaptive refresh, monitor range and the frame-rate cap need to match.",
                Suggestion = "Enable G-SYNC Compatible for windowed and full-screen modes, verify the monitor is inside its VRR range, keep V-Sync On in the NVIDIA profile, and use an in-game cap 3-5 FPS below the display maximum when Reflex does not provide a better title-specific limiter.",
                Impact = "Prevents tearing above the VRR range and avoids the large input-latency cost of a traditional uncapped V-Sync setup.",
                Severity = 2,
                Remediation = RemediationType.Guided
            });

            list.Add(new HardwareAdvice
            {
                Component = "NVIDIA image controls",
                Issue = "Driver DSR, scaling, sharpening, anisotropic filtering and ambient occlusion can change workload during an A/B test.",
                Suggestion = "Keep DSR Off and Image Scaling/Sharpening Off for the baseline unless the game needs them. Prefer DLSS/FSR/XeSS or the game's own sharpener first, use application-controlled anisotropic filtering and antialiasing, and keep Ambient Occlusion Off or application-controlled.",
                Impact = "Preserves image-quality and resolution comparability so FPS changes are attributable to the tested setting.",
                Severity = 1,
                Remediation = RemediationType.Manual
            });

            list.Add(new HardwareAdvice
            {
                Component = "NVIDIA Control Panel diagnostics",
                Issue = "Frame presentation and driver state should be verified before changing advanced 3D values.",
                Suggestion = "Keep Threaded Optimization Auto, Shader Cache Size Driver Default, preferred refresh rate Highest available, texture filtering quality High Quality only for image-quality comparisons, and never force driver AA, FXAA or MFAA during the benchmark. Check Windows GPU preference points to the discrete NVIDIA GPU.",
                Impact = "Avoids unsupported global forcing and identifies correct driver presentation behavior.",
                Severity = 1,
                Remediation = RemediationType.Guided
            });

            // SupportsDlss is read from the vendor profile, not worked out from the GPU name.
            if (inv.GpuProfile.SupportsDlss)
            {
                list.Add(new HardwareAdvice
                {
                    Component = "NVIDIA DLSS / Reflex",
                    Issue = $"{inv.GpuName} supports DLSS; the best latency/FPS mode is title-dependent.",
                    Suggestion = "When GPU-bound, test DLSS Quality first, then Balanced. Use Reflex + Boost in supported competitive titles. Use Frame Generation only at a high base frame rate and pair it with Reflex; do not use frame generation to mask a low base FPS in latency-critical play.",
                    Impact = "Raises FPS while controlling the extra latency introduced by frame generation.",
                    Severity = 2,
                    Remediation = RemediationType.Guided,
                    OfficialUrl = "https://www.nvidia.com/en-us/geforce/technologies/dlss/"
                });
            }

            // The installed-software filter matches the vendor name case-insensitively, unlike the
            // exact profile comparison above.
            var nvidiaSoftware = inv.GpuSoftware
                .Where(item => item.Vendor.Equals("NVIDIA", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // This entry is added whether or not software was found, and only its text changes.
            // With two items it reads, for example, "A running, B installed".
            list.Add(new HardwareAdvice
            {
                Component = "NVIDIA software / overlay",
                Issue = nvidiaSoftware.Count == 0
                    ? "No NVIDIA App or GeForce Experience installation was detected."
                    : string.Join(", ", nvidiaSoftware.Select(item => $"{item.Name} {(item.Running ? "running" : "installed")}")),
                Suggestion = nvidiaSoftware.Count == 0
                    ? "Install the current NVIDIA App or supported GeForce driver package directly from NVIDIA; keep the display driver current, but do not install telemetry or driver updaters from third parties."
                    : "Use NVIDIA App or Control Panel per-game profiles. Benchmark the overlay, instant replay, ShadowPlay recording, performance overlay and background filters separately; keep only features that do not reduce 1% lows.",
                Impact = "Keeps NVIDIA features useful while exposing capture/overlay overhead in the actual game.",
                Severity = 1,
                Remediation = RemediationType.Guided,
                OfficialUrl = inv.GpuProfile.DriverDownloadUrl
            });
        }
        else if (amd)
        {
            // The AMD block always adds three entries and has no capability checks, unlike the
            // NVIDIA DLSS condition.
            list.Add(new HardwareAdvice
            {
                Component = "AMD Adrenalin",
                Issue = "AMD-specific anti-lag, FreeSync, frame generation and scaling settings need a per-title profile.",
                Suggestion = "Use Radeon FreeSync with a frame-rate cap inside the VRR range. Test Anti-Lag in supported offline/single-player or approved games; never enable injected latency workarounds in anti-cheat-sensitive titles. Start with FSR Quality/Balanced and use frame generation only from a stable base frame rate. Keep Radeon Enhanced Sync and Chill off for benchmark consistency unless specifically desired.",
                Impact = "Balances latency, tearing and FPS without using unsupported anti-cheat hooks.",
                Severity = 2,
                Remediation = RemediationType.Manual,
                OfficialUrl = inv.GpuProfile.OfficialSettingsUrl
            });

            list.Add(new HardwareAdvice
            {
                Component = "AMD Adrenalin per-game profile",
                Issue = "Global Adrenalin features can change frame caps, VRR behavior and image workload during benchmarking.",
                Suggestion = "Create a Games > Graphics per-title profile. Keep Radeon Chill, Enhanced Sync, Boost and Fluid Motion Frames off for the baseline; enable FreeSync, test Anti-Lag 2 only when the title and anti-cheat support it, and cap FPS inside the monitor VRR range. Compare Radeon Image Sharpening and RSR separately from FSR or frame generation.",
                Impact = "Produces repeatable results and avoids conflating driver upscaling, frame generation and synchronization with in-game settings.",
                Severity = 1,
                Remediation = RemediationType.Guided,
                OfficialUrl = inv.GpuProfile.DriverDownloadUrl
            });

            list.Add(new HardwareAdvice
            {
                Component = "AMD software / overlay",
                Issue = "Adrenalin overlay metrics, recording and instant replay may add background encode or display work.",
                Suggestion = "Benchmark the overlay, metrics, recording and Desktop Recording disabled first. Re-enable them one at a time only if frametime 1% lows remain unchanged; leave supported anti-cheat, display and driver services intact.",
                Impact = "Identifies actual Adrenalin software overhead without weakening driver or anti-cheat components.",
                Severity = 1,
                Remediation = RemediationType.Manual
            });
        }
        else if (intel)
        {
            // The Intel block always adds two entries. Both take their links from the GPU profile.
            list.Add(new HardwareAdvice
            {
                Component = "Intel Arc Control",
                Issue = "Intel-specific driver profiles, VRR and XeSS need a per-title check.",
                Suggestion = "Use current Arc Game On drivers, test XeSS Quality/Balanced when GPU-bound, enable VRR in the driver and Windows, and compare Global vs per-game low-latency behavior. Keep adaptive sync stable before testing sharpening.",
                Impact = "Uses supported Intel profiles and avoids unsupported global tuning.",
                Severity = 2,
                Remediation = RemediationType.Manual,
                OfficialUrl = inv.GpuProfile.OfficialSettingsUrl
            });

            list.Add(new HardwareAdvice
            {
                Component = "Intel Arc per-game profile",
                Issue = "Arc driver tuning, XeSS, sharpening and overlay features need controlled comparisons.",
                Suggestion = "Use Intel Graphics Software per-game settings. Keep VSync application-controlled, enable Smooth Sync only when testing the measured presentation effect, compare XeSS Native/Quality/Balanced from the same scene, and keep FPS caps inside the monitor VRR range. Benchmark the Arc telemetry overlay and recording independently.",
                Impact = "Separates Arc presentation, XeSS and overlay effects while preserving supported driver behavior.",
                Severity = 1,
                Remediation = RemediationType.Guided,
                OfficialUrl = inv.GpuProfile.DriverDownloadUrl
            });
        }

        // Any value other than 2 fires here, including 0, which differs from the test on
        // HardwareGpuSchedulingMode in Analyze.
        if (inv.WindowsGaming.HagsMode != 2)
        {
            list.Add(new HardwareAdvice
            {
                Component = "Windows HAGS",
                Issue = "Hardware-accelerated GPU scheduling is not enabled.",
                Suggestion = "Enable HAGS through Settings > System > Display > Graphics, restart, and run a baseline/retest. Keep it only if the tested game and driver improve or remain stable.",
                Impact = "May reduce submission overhead; required by some frame-generation paths.",
                Severity = 1,
                Remediation = RemediationType.Guided,
                TweakId = "hags-on",
                OfficialUrl = "https://support.microsoft.com/windows"
            });
        }

        // This is the only entry in the class marked RemediationType.Automatic, paired with its
        // TweakId.
        if (!inv.WindowsGaming.WindowedOptimizationsEnabled)
        {
            list.Add(new HardwareAdvice
            {
                Component = "Windows windowed games",
                Issue = "Optimizations for windowed games may not be enabled.",
                Suggestion = "Enable Optimizations for windowed games. This uses the modern presentation model for supported DX10/11 borderless/windowed games and is reversible.",
                Impact = "Can lower presentation latency and enable VRR/Auto HDR behavior in windowed mode.",
                Severity = 2,
                Remediation = RemediationType.Automatic,
                TweakId = "windowed-optimizations-on"
            });
        }

        if (!inv.WindowsGaming.VrrOptimizationEnabled)
        {
            list.Add(new HardwareAdvice
            {
                Component = "Windows variable refresh rate",
                Issue = "The Windows VRR optimization flag is not enabled.",
                Suggestion = "Enable VRR in Windows and the GPU driver, confirm that the monitor/port/cable supports it, and cap FPS inside the display's VRR range.",
                Impact = "Prevents tearing and smooths frame pacing without the traditional V-Sync latency penalty.",
                Severity = 2,
                Remediation = RemediationType.Guided,
                TweakId = "mpo-leave-default"
            });
        }

        // This fires when Auto HDR is on, the opposite polarity to the two checks above, because
        // the advice is to confirm it per game.
        if (inv.WindowsGaming.AutoHdrEnabled)
        {
            list.Add(new HardwareAdvice
            {
                Component = "Windows Auto HDR",
                Issue = "Auto HDR is enabled globally.",
                Suggestion = "Keep Auto HDR only for correctly tone-mapped games and an HDR-capable display. Retest peak brightness, response and washed-out scenes; disable it per game when it harms image quality or adds presentation overhead.",
                Impact = "Prevents unwanted HDR conversion and presentation differences during A/B testing.",
                Severity = 1,
                Remediation = RemediationType.Manual
            });
        }

        // Order is launchers first, then vendor entries, then Windows flags. Analyze reorders them
        // by severity.
        return list;
    }

    /// <summary>
    /// The vendor is matched by case-insensitive substring in a fixed order, and the first match
    /// wins. A name containing NVIDIA is never reported as AMD or Intel, even if it also contains
    /// those words.
    /// </summary>
    private static string GpuVendor(string gpu)
    {
        if (gpu.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase))
            return "NVIDIA";
        if (gpu.Contains("AMD", StringComparison.OrdinalIgnoreCase) ||
            gpu.Contains("Radeon", StringComparison.OrdinalIgnoreCase))
            return "AMD";
        if (gpu.Contains("Intel", StringComparison.OrdinalIgnoreCase) ||
            gpu.Contains("Arc", StringComparison.OrdinalIgnoreCase))
            return "Intel";
        // The fallback text keeps the driver sentence in Analyze grammatical when no vendor word
        // is present.
        return "GPU vendor";
    }

    /// <summary>Live bottleneck detection from a rolling window of snapshots.</summary>
    public List<string> AnalyzeLive(IReadOnlyList<HardwareSnapshot> samples)
    {
        // The returned list is always non-null.
        var notes = new List<string>();
        // The early return is needed because Average throws on an empty sequence. Max on an empty
        // sequence of numbers also throws.
        if (samples.Count == 0) return notes;

        // Loads are averaged so a brief spike cannot decide the bound classification. Every other
        // reading below uses its peak instead.
        double cpu = samples.Average(s => s.CpuLoadPercent);
        double gpu = samples.Average(s => s.GpuLoadPercent);
        // Each peak is taken on its own field, so the peak CPU and GPU temperature, the hotspot
        // and the disk read and write rates may come from different samples.
        double maxCpuTemp = samples.Max(s => s.CpuTempC);
        double maxGpuTemp = samples.Max(s => s.GpuTempC);
        double maxGpuHot = samples.Max(s => s.GpuHotspotTempC);
        double maxRam = samples.Max(s => s.RamLoadPercent);
        double maxVram = samples.Max(s => s.GpuVramUsedMb);
        double vramTotal = samples.Max(s => s.GpuVramTotalMb);
        double maxStorage = samples.Max(s => s.StorageActivityPercent);
        double maxStorageRead = samples.Max(s => s.StorageReadMBps);
        double maxStorageWrite = samples.Max(s => s.StorageWriteMBps);

        // The CPU-bound and GPU-bound tests are mutually exclusive. GPU 95% with CPU 40% gives
        // GPU-bound, CPU 90% with GPU 65% gives CPU-bound, and 80% on both gives neither note.
        if (gpu > 92 && cpu < 60) notes.Add($"GPU-bound: GPU averaged {gpu:0}% while CPU averaged {cpu:0}%. Lower GPU-heavy settings (resolution scale, shadows, ray tracing) or enable DLSS/FSR/XeSS upscaling for more FPS.");
        else if (cpu > 85 && gpu < 70) notes.Add($"CPU-bound: CPU averaged {cpu:0}% while GPU averaged {gpu:0}%. Lower CPU-heavy settings (crowd density, draw distance, physics), close background apps, or consider a CPU upgrade.");
        // Only one CPU heat note is written. For example, 97 C takes the first wording, 90 C the
        // second, and 85 C gives none.
        if (maxCpuTemp > 95) notes.Add($"CPU reached {maxCpuTemp:0} C - thermal throttling territory. Improve cooling: repaste, better cooler, case airflow, or lift power limits carefully.");
        else if (maxCpuTemp > 87) notes.Add($"CPU peaked at {maxCpuTemp:0} C - close to throttling. Check cooler mounting and case airflow.");
        // One combined note fires when either the hotspot exceeds 105 or the core exceeds 85. A
        // core at 80 with a hotspot at 108 is still reported.
        if (maxGpuHot > 105 || maxGpuTemp > 85) notes.Add($"GPU peaked at {maxGpuTemp:0} C (hotspot {maxGpuHot:0} C). Raise fan curve, improve case airflow, or undervolt the GPU (often same performance at 30-50 W less).");
        if (maxRam > 92) notes.Add($"System RAM hit {maxRam:0}% - the game may be paging to disk, causing stutter. Close background apps or add RAM.");
        // The guard skips a total of 0 so no ratio is formed without a known size. For example,
        // 7800 out of 8192 MB is about 0.952, which is above 0.95 and gives a note.
        if (vramTotal > 0 && maxVram / vramTotal > 0.95) notes.Add($"VRAM nearly full ({maxVram:0} / {vramTotal:0} MB). Lower texture quality one notch to prevent swap-induced stutter.");
        // Only the activity percentage decides this note. The read and write rates are peaks shown
        // for context and need not come from the same moment as the activity peak.
        if (maxStorage > 90) notes.Add(
            $"Storage-bound activity: disk usage reached {maxStorage:0}% " +
            $"({maxStorageRead:0.0} MB/s read, {maxStorageWrite:0.0} MB/s write). " +
            "The game may be paging or streaming while another process writes to the same drive; stop background copies/indexing or move the game to a healthy NVMe SSD.");

        // Notes follow a fixed order (bound, CPU heat, GPU heat, RAM, VRAM, storage) and are not
        // ranked.
        return notes;
    }
}
