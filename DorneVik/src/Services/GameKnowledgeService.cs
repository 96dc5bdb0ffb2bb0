/*
 * Holds a fixed table of per-game tuning profiles and turns a running game plus its measured
 * session into a list of advice strings. Match finds a profile in three stages: exact display
 * name, then a family-specific subgame lookup, then the executable name. SessionRecommendations
 * starts from that profile's header, anti-cheat note and safe fixes, then adds conditional advice
 * driven by the session's bottleneck labels, network jitter and loss, and frame-rate stats. The
 * profile table is static and shared by every instance, and list order decides ties whenever
 * several profiles could match.
 */
using DorneVik.Models;

namespace DorneVik.Services;

/// <summary>
/// Safe, vendor-specific game guidance. DorneVik intentionally contains no anti-cheat bypasses,
/// hooks, driver tweaks, simulated hardware settings, or pay-to-win routing information.
/// </summary>
public sealed class GameKnowledgeService
{
    /// <summary>
    /// Shared table built once per process and exposed only as a read-only list. Order is
    /// significant because Match always returns the first hit. Several entries in one family share
    /// the process name "cod", so a lookup by that executable alone resolves to the earliest of
    /// them. This service reads Name, ProcessHint and ProcessNames of each profile for matching,
    /// and Engine, Rendering, AntiCheat, SafeFixes and the first two HighImpactSettings for advice.
    /// </summary>
    public static readonly IReadOnlyList<GameProfile> All =
    [
        new GameProfile { Name = "Fortnite", ProcessHint = "FortniteClient-Win64-Shipping", ProcessNames = ["FortniteClient-Win64-Shipping"], Launchers = ["Epic Games Launcher"], Engine = "Unreal Engine; DX11/DX12 and Performance Mode paths vary by build/hardware", Rendering = "Competitive performance favors stable CPU 1% lows; test Performance Mode and DX11/DX12 per machine.", AntiCheat = "Uses Easy Anti-Cheat. Do not inject overlays, affinity hacks, drivers, DLLs, or unsigned tools; only supported game/driver settings.", TypicalBottleneck = "CPU and frame pacing in crowded fights; GPU/VRAM at high effects and resolution.", HighImpactSettings = ["Shadows", "Global illumination/effects", "View distance in CPU-heavy scenes", "Textures when VRAM is tight"], LowLatencySettings = ["Fullscreen for A/B tests", "NVIDIA Reflex where supported", "VRR plus stable FPS cap below refresh", "Limit background recording/overlay cost"], SafeFixes = ["Benchmark the same playlist/scene; compare DX11, DX12 and Performance Mode rather than assuming one wins.", "Keep Epic Games downloads paused during testing.", "Use DLSS/TSR/FSR only if available for the current renderer and keep competitive latency acceptable."], NeverDo = ["Do not disable EAC or secure boot bypasses.", "Do not use latency overlays that hook the renderer under anti-cheat."], OfficialHelpUrl = "https://www.fortnite.com/news" },
        new GameProfile { Name = "League of Legends", ProcessHint = "League of Legends", ProcessNames = ["League of Legends", "LeagueClient"], Launchers = ["Riot Client"], Engine = "Riot engine; DX11 path on current desktop clients", Rendering = "Typically lightweight GPU load; CPU/thread scheduling, display mode and network route matter most.", AntiCheat = "Riot Vanguard must remain intact. Never disable Vanguard, tamper with memory, or run unsigned hooks.", TypicalBottleneck = "CPU-bound team-fight spikes, outdated GPU driver, overlays, Wi-Fi jitter, or a 60 Hz display.", HighImpactSettings = ["Shadows", "Character quality during team fights", "Anti-aliasing", "Environment quality"], LowLatencySettings = ["Fullscreen and native resolution", "V-Sync off if VRR/tearing strategy is stable", "Cap to a stable monitor-supported rate", "Raw mouse input consistency"], SafeFixes = ["Repair the Riot/League install from the supported client if shader or config corruption is suspected.", "Keep Vanguard and Riot services; close unrelated launchers and downloads.", "Test borderless versus fullscreen because capture/overlay behavior varies."], NeverDo = ["Do not disable Vanguard or Riot services.", "Do not manually delete DLLs or patch config files claimed to improve ping."], OfficialHelpUrl = "https://support-leagueoflegends.riotgames.com/" },
        new GameProfile { Name = "Counter-Strike 2", ProcessHint = "cs2", ProcessNames = ["cs2"], Launchers = ["Steam"], Engine = "Source 2", Rendering = "CPU, shader compilation, display latency and stable frame time dominate competitive play.", AntiCheat = "Valve anti-cheat controls the process. Use only supported launch options, configs and audio/video settings.", TypicalBottleneck = "CPU-bound render/simulation, shader compilation, background capture, high model/shadow cost, packet timing.", HighImpactSettings = ["Shadow quality", "Shader detail", "Ambient occlusion", "Multisampling/FidelityFX Super Resolution mode"], LowLatencySettings = ["Fullscreen 4:3/16:9 decision per player", "NVIDIA Reflex On/On+Boost when supported", "V-Sync off with VRR cap", "Keep FPS cap stable rather than fluctuating"], SafeFixes = ["Use Steam's Verify Integrity after a failed update before changing system settings.", "Run a shader warm-up/loadout session, then benchmark actual gameplay.", "Pause Steam downloads and test Steam overlay separately only when 1% lows identify it."], NeverDo = ["Do not automate launch-option scripts that alter protected process behavior.", "Do not disable VAC, Steam trust, or renderer modules."], OfficialHelpUrl = "https://help.steampowered.com/en/app/730" },
        new GameProfile { Name = "Minecraft", ProcessHint = "javaw / Minecraft", ProcessNames = ["javaw", "Minecraft", "MinecraftLauncher", "Minecraft.Windows"], Launchers = ["Minecraft Launcher", "Xbox / Game Pass"], Engine = "Java Edition and Bedrock are separate runtimes", Rendering = "Java Edition is unusually CPU/chunk-generation sensitive; Bedrock behavior and supported backends differ.", AntiCheat = "No global anti-cheat assumption. Use only client/server-approved mods and preserve Windows/Xbox services for Bedrock.", TypicalBottleneck = "Java heap/GC, simulation/render distance, chunk generation, mods, integrated graphics memory, shader packs.", HighImpactSettings = ["Render distance", "Simulation distance", "Entity distance", "Particles/clouds/shaders"], LowLatencySettings = ["Fullscreen borderless comparison", "Frame cap around monitor refresh", "GPU acceleration and current Java runtime", "Reduce shader packs before OS changes"], SafeFixes = ["Use the version of Java bundled/supported by the launcher unless the modpack specifies another.", "Allocate a reasonable heap—not nearly all RAM; Java GC and host memory need headroom.", "For modded play, compare the exact modpack, renderer and allocation on the same seed/path."], NeverDo = ["Do not use huge -Xmx values by default.", "Do not claim Java mods are officially supported or silently replace the launcher runtime."], OfficialHelpUrl = "https://help.minecraft.net/" },
        new GameProfile { Name = "Roblox", ProcessHint = "RobloxPlayerBeta", ProcessNames = ["RobloxPlayerBeta", "RobloxStudioBeta"], Launchers = ["Roblox"], Engine = "Roblox client; experiences differ heavily", Rendering = "Per-experience scripting/network/content behavior can dominate even on fast hardware.", AntiCheat = "Respect Roblox client integrity and experience/server controls. Do not patch the client or automate unsupported commands.", TypicalBottleneck = "Experience Lua/content, network/server region, CPU submission, busy effects and integrated graphics.", HighImpactSettings = ["In-client graphics quality", "Shadow/effect-heavy maps", "Avatar detail and particle-heavy experiences", "Resolution/display mode"], LowLatencySettings = ["Fullscreen window comparable display mode", "Stable browser-independent client session", "VRR without forcing V-Sync", "Native display resolution"], SafeFixes = ["Test another supported experience to separate client/PC issues from a poorly optimized experience/server.", "Use official renderer preference and reset graphics only through supported UI.", "Keep browser tabs, recording and launcher pages closed during play."], NeverDo = ["Do not use executors, client injectors, modified APIs, or anti-cheat bypasses.", "Do not claim a universal Roblox setting across all experiences."], OfficialHelpUrl = "https://en.help.roblox.com/" },
        new GameProfile { Name = "Valorant", ProcessHint = "VALORANT-Win64-Shipping", ProcessNames = ["VALORANT-Win64-Shipping", "VALORANT"], Launchers = ["Riot Client"], Engine = "Unreal-based competitive renderer", Rendering = "Designed to scale CPU/GPU broadly; stable frame time and input timing are more important than maximum visual quality.", AntiCheat = "Riot Vanguard requires Secure Boot/TPM on supported configurations. Never bypass Vanguard, secure boot, TPM, driver signing, or VBS-related protections.", TypicalBottleneck = "CPU spikes, 60 Hz/low display refresh, GPU-heavy MSAA/material settings, overlays, high latency route.", HighImpactSettings = ["Material quality", "Detail quality", "VFX quality", "MSAA"], LowLatencySettings = ["Raw Input Buffer and Reflex where supported", "Fullscreen", "Uncapped/stable frame cap aligned to refresh", "NVIDIA low-latency profile or equivalent vendor-supported path"], SafeFixes = ["Keep V-Sync off for competitive testing if tearing can be controlled.", "Close unnecessary overlays and recorders, not security.", "Repair Vanguard/client only through Riot's supported tools."], NeverDo = ["Do not disable memory integrity/VBS to chase FPS.", "Do not disable TPM, Secure Boot, Vanguard, or driver signature enforcement."], OfficialHelpUrl = "https://support-valorant.riotgames.com/" },
        new GameProfile { Name = "Dota 2", ProcessHint = "dota2", ProcessNames = ["dota2"], Launchers = ["Steam"], Engine = "Source 2", Rendering = "CPU draw/simulation and particle-heavy team fights dominate; API choice varies by GPU/driver.", AntiCheat = "Steam/VAC and tournament integrity. Use supported launch options and renderer settings only.", TypicalBottleneck = "CPU in team fights, particle count, shadows, low-quality network route, shader/cache state.", HighImpactSettings = ["Compute shaders", "Ambient occlusion", "Textures", "Particles/shadows"], LowLatencySettings = ["DX11/Vulkan/low-latency A/B per GPU", "Fullscreen", "Stable FPS cap", "Network quality indicator/server selection"], SafeFixes = ["Compare DX11 and Vulkan on the same replay, same scene and current driver.", "Use Game State Integration/benchmark overlays only when disabled overlays show no behavioral conflict.", "Verify game files and shader state after major Source updates."], NeverDo = ["Do not manipulate protected game memory or auto-run unknown Lua/config scripts."], OfficialHelpUrl = "https://help.steampowered.com/en/app/570" },
        new GameProfile { Name = "PUBG: Battlegrounds", ProcessHint = "TslGame", ProcessNames = ["TslGame"], Launchers = ["Steam"], Engine = "Unreal Engine 4", Rendering = "CPU, traversal, foliage/effects and memory pressure are common limits; renderer mode is driver/title dependent.", AntiCheat = "BattlEye/Krafton protected services. Never disable anti-cheat, use hooks, or modify executable files.", TypicalBottleneck = "CPU traversal, RAM/VRAM pressure, shader compilation, overlays and storage during asset streaming.", HighImpactSettings = ["Foliage/view/anti-aliasing", "Effects/shadows", "Textures within VRAM", "Post-processing/sharpening"], LowLatencySettings = ["Fullscreen", "Supported low-latency mode", "VRR/fixed cap", "Current official shader cache path"], SafeFixes = ["Keep the game and OS on SSDs; ensure ≥20% drive headroom.", "Use fixed quality and benchmark the same training range/replay.", "Update official GPU driver and verify a stable renderer mode."], NeverDo = ["Do not clear driver caches before every run; shader recompilation skews results.", "Do not disable BattlEye or inject performance overlays."], OfficialHelpUrl = "https://support.pubg.com/" },
        new GameProfile { Name = "Call of Duty: Modern Warfare 4", ProcessHint = "cod", ProcessNames = ["cod", "cod26-cod", "modernwarfare4"], Launchers = ["Battle.net", "Steam"], Engine = "IW engine; season/build specific", Rendering = "Use the same map, mode, scene, settings and matched run for meaningful weapon/route analysis.", AntiCheat = "RICOCHET-protected. All visual coaching and route/weapon analysis runs after capture; never use a live opponent or hidden-state overlay.", TypicalBottleneck = "Frame pacing, CPU draw load, VRAM/streaming, display cap, network and shader-cache state.", HighImpactSettings = ["Texture streaming/VRAM target", "Shadows/particles", "Upscaling target", "Ray-traced effects when available"], LowLatencySettings = ["Supported low-latency mode", "Fullscreen", "VRR with stable cap", "Matched input/controller polling"], SafeFixes = ["If settings reset after every launch, close the game and use DorneVik's Call of Duty settings-persistence repair; it backs up player config files before clearing Read-only attributes.", "Pause OneDrive and launcher cloud sync for one controlled test if the config still resets.", "Warm up shaders and use the same map route for retests.", "Record encounter result, map, route, zone, range band and weapon; do not infer tactics from FPS alone.", "Use offline route and weapon reports with confidence/sample counts."], NeverDo = ["No live enemy/route/wall overlay.", "Do not inspect or modify RICOCHET-protected memory/processes.", "Do not treat a small-sample gunfight percentage as a guaranteed meta."], OfficialHelpUrl = "https://support.activision.com/call-of-duty" },
        new GameProfile { Name = "Call of Duty: Warzone", ProcessHint = "cod", ProcessNames = ["cod", "cod23-cod", "cod24-cod"], Launchers = ["Battle.net", "Steam"], Engine = "IW engine; current build supports supported DirectX/upscaler options per season/hardware", Rendering = "VRAM-heavy textures, streaming, shader cache, CPU, and frame generation base-rate rules matter.", AntiCheat = "RICOCHET-protected. TPM/Secure Boot and official launcher integrity requirements must remain intact.", TypicalBottleneck = "VRAM, streaming, shader cache, high CPU load, background launchers, display/renderer compatibility.", HighImpactSettings = ["Texture streaming/VRAM target", "Particle quality", "Shadow/cache spot shadows", "Upscaling/sharpening"], LowLatencySettings = ["Reflex + Boost where supported", "Native or DLSS/FSR Quality", "Fullscreen and VRR", "Stable cap just below monitor refresh"], SafeFixes = ["If settings reset after every launch, close the game and use DorneVik's Call of Duty settings-persistence repair; it backs up player config files before clearing Read-only attributes.", "Pause OneDrive and launcher cloud sync for one controlled test when cloud conflicts are suspected.", "Let shader pre-cache complete before measuring.", "Do not exceed the game's VRAM target; lower textures one notch instead of forcing a fixed system registry setting.", "Verify Battle.net/Steam files only after a corrupt update symptom."], NeverDo = ["Do not disable RICOCHET, TPM/Secure Boot requirements, or scan hooks.", "Do not force unsupported frame-generation or anti-lag injection."], OfficialHelpUrl = "https://support.activision.com/call-of-duty" },
        new GameProfile { Name = "Call of Duty: Black Ops 7", ProcessHint = "cod", ProcessNames = ["cod", "cod-bo7", "blackops7"], Launchers = ["Battle.net", "Steam", "Xbox / Game Pass"], Engine = "Call of Duty IW/Treyarch client; season/build specific", Rendering = "Compare the same mode, map and scene; shader, texture streaming and frame generation behavior can change between builds.", AntiCheat = "RICOCHET-protected. Keep TPM/Secure Boot, launcher integrity and official anti-cheat controls intact.", TypicalBottleneck = "CPU frame pacing, texture streaming, shader state, VRAM pressure, overlays and network route.", HighImpactSettings = ["Texture quality and streaming", "Shadows and particles", "Upscaling and frame generation base rate", "Volumetric effects"], LowLatencySettings = ["Supported Reflex/low-latency mode", "Fullscreen", "VRR with a stable cap", "Current official controller polling mode"], SafeFixes = ["Use one repeatable Black Ops 7 mode and scene for before/after testing.", "Let shaders compile and pause launcher downloads before measuring.", "Verify game files through the official launcher only after a confirmed corruption symptom.", "Keep settings and controller changes inside supported in-game menus."], NeverDo = ["Do not bypass RICOCHET, TPM, Secure Boot or driver signing.", "Do not inject overlays, automate protected processes or alter hidden game state."], OfficialHelpUrl = "https://support.activision.com/call-of-duty" },
        new GameProfile { Name = "Grand Theft Auto V", ProcessHint = "GTA5", ProcessNames = ["GTA5", "GTAV", "GTA5_Enhanced"], Launchers = ["Steam", "Epic Games Launcher", "Rockstar Games Launcher"], Engine = "RAGE / DirectX 11-family paths; Enhanced and Legacy editions differ", Rendering = "CPU/memory, grass/shadow detail, advanced graphics and streaming can exceed the host GPU or CPU budget.", AntiCheat = "Keep Rockstar/launcher integrity and online anti-cheat. Modded single-player tooling does not justify online bypassing.", TypicalBottleneck = "CPU draw calls, advanced graphics, high VRAM texture/grass load, storage streaming and overlay/mod interaction.", HighImpactSettings = ["MSAA", "Grass/shadows/reflections", "Population/variety/volume", "Extended distance/advanced graphics"], LowLatencySettings = ["Fullscreen borderless comparison", "V-Sync off/VRR strategy", "Frame cap", "MSAA off before resolution/texture reduction"], SafeFixes = ["Separate Legacy/Enhanced, single-player, and online profiles.", "Use in-game benchmark and the same weather/time when comparing.", "Move the install to an SSD before changing system behavior; verify Rockstar requirements first."], NeverDo = ["Do not use online mods, injections, or anti-cheat bypasses.", "Do not change commandline.txt or game files automatically."], OfficialHelpUrl = "https://support.rockstargames.com/" }
    ];

    /// <summary>
    /// Instance view onto the same static table, so every GameKnowledgeService instance sees
    /// identical profiles.
    /// </summary>
    public IReadOnlyList<GameProfile> Profiles => All;

    /// <summary>
    /// Returns null when no stage matches. gameName defaults to empty, and every profile has a
    /// non-empty Name, so the first stage can then never match and the decision falls to the later
    /// stages.
    /// </summary>
    public GameProfile? Match(string processName, string gameName = "")
    {
        // Explicit profile selection/preset is more reliable than fragmented live process sets.
        GameProfile? named = All.FirstOrDefault(profile => profile.Name.Equals(gameName, StringComparison.OrdinalIgnoreCase));
        // An exact, case-insensitive name match short-circuits everything else, so an explicitly
        // chosen game outranks whatever the process name would suggest, even when processName
        // belongs to a different profile.
        if (named != null) return named;

        // Only a non-blank result enables the subgame stage below. What text GameFamilyCatalog
        // derives from the pair is decided there, not here.
        string subgame = GameFamilyCatalog.SubgameName(gameName, processName);
        // The subgame stage runs only for the family whose profiles share an executable name. For
        // every other title, processName alone is enough to tell profiles apart.
        if (GameFamilyCatalog.IsCallOfDuty(gameName, processName) && !string.IsNullOrWhiteSpace(subgame))
        {
            // A family candidate is accepted in two cases, both ignoring case: the subgame text
            // contains the candidate's name with the family prefix removed, or the candidate's
            // full name contains the subgame text. If the subgame text equals the part of a
            // profile name after the prefix, the second test matches. If it embeds that part
            // inside longer text, the first test matches. When more than one candidate passes, the
            // first in list order wins.
            GameProfile? specific = All.FirstOrDefault(profile =>
                GameFamilyCatalog.IsCallOfDuty(profile.Name, profile.ProcessHint) &&
                (subgame.Contains(profile.Name.Replace("Call of Duty: ", "", StringComparison.OrdinalIgnoreCase), StringComparison.OrdinalIgnoreCase) ||
                 profile.Name.Contains(subgame, StringComparison.OrdinalIgnoreCase)));
            // When no family entry fits the subgame text, the lookup falls through to the plain
            // process-name stage rather than returning null.
            if (specific != null) return specific;
        }
        // Exact, case-insensitive comparison against each profile's ProcessNames, with no
        // substring matching. A name ending in ".exe" therefore returns null, because the table
        // stores bare names. The first hit in list order wins.
        return All.FirstOrDefault(profile => profile.ProcessNames.Contains(processName, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Always returns at least one message. With no matching profile it returns a single fallback
    /// line. Otherwise it returns the profile's header, anti-cheat note and safe fixes, followed by
    /// zero to four conditional lines in a fixed order: CPU, GPU/VRAM, network, then 1% lows.
    /// </summary>
    public List<string> SessionRecommendations(GameSession session)
    {
        // Matching uses the session's own process and game names, so a GameName set on the session
        // outranks the process name exactly as in Match.
        GameProfile? profile = Match(session.ProcessName, session.GameName);
        // The collection expression creates a new single-item list, so callers can append to the
        // result in either branch.
        if (profile == null)
            return ["No supported top-game profile matched; use the measured bottleneck and hardware recommendations."];
        // The header interpolates Engine and Rendering into one line. The anti-cheat note comes
        // second so it always precedes any tuning advice.
        var messages = new List<string> { $"{profile.Name} profile ({profile.Engine} / {profile.Rendering}).", profile.AntiCheat };
        // Every safe fix is included regardless of the measurements, so these lines appear even
        // for a run that flagged no bottleneck.
        messages.AddRange(profile.SafeFixes);
        // Bottleneck labels are plain strings. CPU and GPU need a label that starts with
        // "CPU-bound" or "GPU-bound", while VRAM only needs the substring anywhere. A label such
        // as "GPU-bound (VRAM)" therefore sets both gpuBound and vram.
        bool cpuBound = session.BottlenecksDetected.Any(x => x.StartsWith("CPU-bound", StringComparison.OrdinalIgnoreCase));
        bool gpuBound = session.BottlenecksDetected.Any(x => x.StartsWith("GPU-bound", StringComparison.OrdinalIgnoreCase));
        bool vram = session.BottlenecksDetected.Any(x => x.Contains("VRAM", StringComparison.OrdinalIgnoreCase));
        // The thresholds are strict: exactly 10 ms jitter or exactly 1 % loss does not trigger,
        // while 10.1 ms or 1.5 % does. Either condition alone is enough.
        bool network = session.FinalNetworkStats.JitterMs > 10 || session.FinalNetworkStats.PacketLossPercent > 1;
        // Names only the first two HighImpactSettings of the profile. For a list starting with
        // "Shadows" and "Anti-aliasing", the text reads "...settings—Shadows,
        // Anti-aliasing—before...". A profile with fewer entries lists whatever it has.
        if (cpuBound) messages.Add("CPU-bound run: start with CPU-heavy settings—" + string.Join(", ", profile.HighImpactSettings.Take(2)) + "—before lowering resolution.");
        // GPU-bound and VRAM findings share one message, so a run flagged with both still adds it
        // only once.
        if (gpuBound || vram) messages.Add("GPU/VRAM-bound run: lower resolution scale, shadows, effects, and texture quality where indicated. Prefer Quality/Balanced upscaling if supported before hardware upgrades.");
        // The text is fixed and does not depend on the profile, so it reads the same for every
        // game.
        if (network) messages.Add("Network instability: use wired Ethernet, stop launcher downloads/sync, choose the nearest server, and test router SQM. Do not use TCP registry myths.");
        // Fires when the 1% low falls below 65% of the average. At a 120 FPS average the limit is
        // 78, so a 1% low of 70 adds the message and 80 does not. A 1% low of zero is treated as
        // missing data and skipped rather than counted as a severe drop.
        if (session.FinalFpsStats.OnePercentLowFps > 0 && session.FinalFpsStats.OnePercentLowFps < session.FinalFpsStats.AverageFps * 0.65)
            messages.Add("Low 1% FPS: keep overlays stable, cap frame rate inside the monitor VRR range, restart shader compilation only for the supported title, and retest the same scene.");
        // Ordinal Distinct drops exact, case-sensitive repeats, for instance a safe fix whose text
        // equals one of the conditional messages.
        return messages.Distinct(StringComparer.Ordinal).ToList();
    }
}
