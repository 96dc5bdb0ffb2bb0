/*
 * Builds a per-game diagnostic report from recent log and crash-dump files and from hardware,
 * controller and network readings. Scan drives the flow: it describes the installation, collects
 * artifacts from fixed per-game folders plus the running game's folder, and reads the text files
 * into one lowercase corpus. It then scores every catalog rule for the profile. The same artifact
 * list feeds both the corpus and the dump check, so dumps count as evidence without being read.
 * Nothing is kept between scans.
 */
using DorneVik.Models;

namespace DorneVik.Services;

public sealed class GameDiagnosticService
{
    /// <summary>
    /// Files last written more than 14 days before the current UTC time are ignored, so a log
    /// written 15 days ago is skipped.
    /// </summary>
    private static readonly TimeSpan RecentArtifactWindow = TimeSpan.FromDays(14);

    /// <summary>
    /// Adds one finding per catalog rule, in catalog order, even when the rule is not detected, so
    /// the report always has as many findings as the profile has rules.
    /// </summary>
    public GameDiagnosticReport Scan(
        GameProfile profile,
        DetectedGame? currentGame,
        HardwareInventory inventory,
        NetworkStats network,
        IReadOnlyList<ControllerDeviceInfo> controllers)
    {
        var report = new GameDiagnosticReport
        {
            Game = profile.Name,
            Installation = GetInstallationDescription(profile, currentGame, inventory)
        };

        var artifacts = FindArtifacts(profile, currentGame);
        // The artifact list is still passed to AnalyzeRule, because dump files never reach the
        // corpus and are only recognised there by their extension.
        var (corpus, artifactNames) = ReadArtifacts(artifacts);
        report.ScannedArtifacts.AddRange(artifactNames);

        foreach (var rule in GameTroubleshootingCatalog.For(profile))
        {
            var (detected, confidence, evidence) = AnalyzeRule(
                rule, corpus, inventory, network, controllers, artifacts);

            report.Findings.Add(new GameDiagnosticFinding
            {
                Category = rule.Category,
                Symptom = rule.Symptom,
                Evidence = evidence,
                LikelyDetected = detected,
                Confidence = confidence,
                Fixes = rule.Fixes,
                OfficialUrl = rule.OfficialUrl,
                VerifiedOn = rule.VerifiedOn
            });
        }

        return report;
    }

    private static string GetInstallationDescription(
        GameProfile profile, DetectedGame? currentGame, HardwareInventory inventory)
    {
        // The path is shown only when the detected process belongs to this profile by a
        // case-insensitive name match, so a different running game falls through to launcher
        // matching.
        if (currentGame is not null
            && profile.ProcessNames.Contains(currentGame.ProcessName, StringComparer.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(currentGame.ExecutablePath))
        {
            return $"Running from {currentGame.ExecutablePath}";
        }

        // Launcher names are matched as case-insensitive substrings of client names, so a launcher
        // "Steam" matches a client named "Steam Client".
        var likelyLaunchers = profile.Launchers
            .Where(launcher => inventory.GameClients.Any(client =>
                client.Name.Contains(launcher, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        return likelyLaunchers.Count > 0
            ? $"Not running; detected supported launcher(s): {string.Join(", ", likelyLaunchers)}. Select and launch the game for a path-level scan."
            : "Game process and supported launcher were not confirmed. Standard logs can still be scanned.";
    }

    private static List<FileInfo> FindArtifacts(GameProfile profile, DetectedGame? currentGame)
    {
        var directories = StandardLogDirectories(profile).ToList();
        // When the game is running, its executable folder and both casings of a Logs subfolder are
        // added; on Windows the two casings usually name the same folder and collapse in the
        // Distinct below.
        if (currentGame?.ExecutablePath is { } path
            && !string.IsNullOrWhiteSpace(path)
            && Path.GetDirectoryName(path) is { } installDirectory)
        {
            directories.AddRange([Path.Combine(installDirectory, "Logs"), Path.Combine(installDirectory, "logs"), installDirectory]);
        }

        var files = new List<FileInfo>();
        // Missing folders are dropped before enumeration, and folder strings differing only in
        // case are scanned once.
        foreach (var directory in directories.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                // The query is lazy and runs inside AddRange, so errors raised while enumerating
                // are still caught below; only top-level files with the four extensions are kept,
                // newest 20 per folder.
                var recent = Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly)
                    .Where(path =>
                    {
                        var extension = Path.GetExtension(path);
                        return extension.Equals(".log", StringComparison.OrdinalIgnoreCase)
                               || extension.Equals(".txt", StringComparison.OrdinalIgnoreCase)
                               || extension.Equals(".dmp", StringComparison.OrdinalIgnoreCase)
                               || extension.Equals(".mdmp", StringComparison.OrdinalIgnoreCase);
                    })
                    .Select(path => new FileInfo(path))
                    .Where(file => file.LastWriteTimeUtc > DateTime.UtcNow - RecentArtifactWindow)
                    .OrderByDescending(file => file.LastWriteTimeUtc)
                    .Take(20);

                files.AddRange(recent);
            }
            catch (IOException)
            {
                // Logs are read-only and best effort only.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        // Each full path is kept once, then only the 40 newest survive overall; three folders with
        // 20 recent files each give 60, trimmed to 40.
        return files
            .GroupBy(file => file.FullName, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .Take(40)
            .ToList();
    }

    /// <summary>
    /// Every artifact is named in the returned list, including dumps and oversized files that are
    /// never read, so the scanned list can be longer than what the corpus covers.
    /// </summary>
    private static (string Corpus, List<string> Names) ReadArtifacts(IReadOnlyList<FileInfo> artifacts)
    {
        var text = new System.Text.StringBuilder();
        var names = new List<string>();
        foreach (var file in artifacts)
        {
            names.Add($"{file.FullName} ({file.LastWriteTime:g})");
            if (file.Extension.Equals(".dmp", StringComparison.OrdinalIgnoreCase)
                || file.Extension.Equals(".mdmp", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                // Files over 2,000,000 bytes are skipped whole rather than truncated; a file
                // deleted since enumeration throws FileNotFoundException, an IOException caught
                // below.
                if (file.Length > 2_000_000)
                {
                    continue;
                }

                var value = File.ReadAllText(file.FullName);
                // Only the last 256,000 characters are kept, the newest part of a log; a
                // 300,000-character log loses its first 44,000 characters.
                if (value.Length > 256_000)
                {
                    value = value[^256_000..];
                }

                text.AppendLine(value);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        // The corpus is lowercased once, and keyword matching in AnalyzeRule is an ordinal
        // Contains, so a rule keyword only matches if it is written in lowercase.
        return (text.ToString().ToLowerInvariant(), names);
    }

    /// <summary>
    /// Checks run in a fixed order and the first hit wins: keyword 82, crash dump 94, controller
    /// 88, audio 78, network 86. A crash rule whose keyword appears therefore reports 82 even when
    /// a dump exists.
    /// </summary>
    private static (bool Detected, int Confidence, string Evidence) AnalyzeRule(
        GameTroubleshootingRule rule,
        string corpus,
        HardwareInventory inventory,
        NetworkStats network,
        IReadOnlyList<ControllerDeviceInfo> controllers,
        IReadOnlyList<FileInfo> artifacts)
    {
        // Keywords are tried in the rule's own order, and the first one found is the one quoted as
        // evidence.
        var keyword = rule.Keywords.FirstOrDefault(corpus.Contains);
        if (keyword is not null)
        {
            return (true, 82, $"Recent game logs contain \"{keyword}\". Confirm the exact timestamp and repeatability before applying the fix.");
        }

        // Any dump among the artifacts triggers every rule whose category contains "Crash",
        // whichever game folder it came from.
        if (rule.Category.Contains("Crash", StringComparison.OrdinalIgnoreCase)
            && artifacts.Any(file => file.Extension.Equals(".dmp", StringComparison.OrdinalIgnoreCase)
                                    || file.Extension.Equals(".mdmp", StringComparison.OrdinalIgnoreCase)))
        {
            return (true, 94, "A recent crash/minidump artifact was found. Preserve it for the game's official support workflow.");
        }

        if ((rule.Category.Contains("Controller", StringComparison.OrdinalIgnoreCase)
             || rule.Category.Contains("Input", StringComparison.OrdinalIgnoreCase)))
        {
            // A null DriverSigned does not count, only an explicit false; any status other than
            // "OK", compared case-insensitively, counts.
            var controller = controllers.FirstOrDefault(device =>
                !device.DeviceStatus.Equals("OK", StringComparison.OrdinalIgnoreCase)
                || device.DriverSigned is false);

            if (controller is not null)
            {
                return (true, 88, $"{controller.Name} reports device state '{controller.DeviceStatus}' and driver signature '{controller.DriverSigned}'.");
            }
        }

        if (rule.Category.Contains("Audio", StringComparison.OrdinalIgnoreCase))
        {
            // Only drivers in the MEDIA device class with IsSigned explicitly false are reported.
            var audioDriver = inventory.Drivers.FirstOrDefault(driver =>
                driver.DeviceClass.Equals("MEDIA", StringComparison.OrdinalIgnoreCase)
                && driver.IsSigned is false);
            if (audioDriver is not null)
            {
                return (true, 78, $"Windows reports an unsigned/invalid audio driver for {audioDriver.Device}.");
            }
        }

        // SampleCount must be positive so unmeasured stats are not judged; both limits are strict,
        // so 1% loss or 10.0 ms jitter passes and 10.5 ms jitter is flagged.
        if (rule.Category.Contains("Network", StringComparison.OrdinalIgnoreCase)
            && network.SampleCount > 0
            && (network.PacketLossPercent > 1 || network.JitterMs > 10))
        {
            return (true, 86, $"Network probes measured {network.JitterMs:0.0} ms jitter and {network.PacketLossPercent:0.#}% packet loss.");
        }

        var evidence = artifacts.Count > 0
            ? $"No matching keyword was found in {artifacts.Count} recent log/artifact file(s)."
            : "No recent supported game log/artifact files were found.";
        return (false, 0, evidence + " Keep this check as a symptom-specific repair path, not a diagnosis.");
    }

    /// <summary>
    /// The match on profile name is exact and case-sensitive; any other name returns no folders,
    /// leaving only the running game's folder to scan.
    /// </summary>
    private static IEnumerable<string> StandardLogDirectories(GameProfile profile)
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        return profile.Name switch
        {
            "Fortnite" => [Path.Combine(localAppData, "FortniteGame", "Saved", "Logs"), Path.Combine(localAppData, "EpicGamesLauncher", "Saved", "Logs")],
            "League of Legends" => [Path.Combine(localAppData, "Riot Games", "League of Legends", "Logs"), Path.Combine(localAppData, "Riot Games", "Riot Client", "Logs")],
            "Minecraft" => [Path.Combine(roaming, ".minecraft", "logs"), Path.Combine(localAppData, "Packages")],
            "Roblox" => [Path.Combine(localAppData, "Roblox", "logs"), Path.Combine(localAppData, "Roblox", "Downloads")],
            "Valorant" => [Path.Combine(localAppData, "VALORANT", "Saved", "Logs"), Path.Combine(localAppData, "Riot Games", "Riot Client", "Logs")],
            "PUBG: Battlegrounds" => [Path.Combine(localAppData, "TslGame", "Saved", "Logs"), Path.Combine(localAppData, "TslGame", "Saved", "Crashes")],
            "Call of Duty: Warzone" or "Call of Duty: Modern Warfare 4" => [Path.Combine(documents, "Call of Duty"), Path.Combine(localAppData, "Battle.net", "Logs"), Path.Combine(localAppData, "Activision")],
            "Grand Theft Auto V" => [Path.Combine(documents, "Rockstar Games", "GTA V"), Path.Combine(localAppData, "Rockstar Games", "GTA V")],
            "Dota 2" or "Counter-Strike 2" => [Path.Combine(roaming, "Steam", "logs"), Path.Combine(localAppData, "Steam", "logs")],
            _ => []
        };
    }
}
