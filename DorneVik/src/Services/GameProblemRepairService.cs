/*
 * Turns a scan report into repair actions, counting only findings flagged as likely detected.
 * Settings findings for games matched by IsCallOfDuty go to CodSettingsRepairService with a
 * backup, and any network-related finding triggers one DNS cache flush. Findings covered by either
 * action are tracked, so the rest are reported as needing manual steps. The result carries the
 * attempted and completed action counts plus user-facing notes.
 */
using System.ComponentModel;
using System.IO;
using DorneVik.Models;
using DorneVik.Optimizations;

namespace DorneVik.Services;

/// <summary>Applies only explainable, reversible, non-cheat repairs from detected scan findings.</summary>
public sealed class GameProblemRepairService {
    /// <summary>
    /// Counts are per action, not per finding: three settings findings and two network findings
    /// give Attempted 2, and Repaired is at most 2.
    /// </summary>
    public GameProblemRepairResult TryFix(GameProfile profile, InstalledGameProfile? installed, GameDiagnosticReport report) {
        var result = new GameProblemRepairResult();
        var findings = report.Findings.Where(finding => finding.LikelyDetected).ToList();
        if (findings.Count == 0) {
            result.Summary = "No likely detected issue is available to repair. Run the scan after reproducing the problem.";
            return result;
        }
        var handled = new HashSet<GameDiagnosticFinding>();
        // The settings repair needs an installed profile; without one, settings findings fall
        // through to the manual count.
        if (installed is not null && IsCallOfDuty(profile, installed)) {
            var settings = findings.Where(finding => finding.Category.Contains("Settings", StringComparison.OrdinalIgnoreCase)).ToList();
            if (settings.Count > 0) {
                result.Attempted++;
                // Findings are marked as handled before the repair runs, so they are not counted
                // as manual even if the repair fails.
                foreach (var finding in settings) handled.Add(finding);
                var repair = new CodSettingsRepairService().Repair(installed, apply: true);
                if (repair.Success) result.Repaired++;
                result.Notes.Add(repair.Summary);
                result.Notes.AddRange(repair.Notes);
            }
        }
        var networkFindings = findings.Where(IsNetworkFinding).ToList();
        if (networkFindings.Count > 0) {
            result.Attempted++;
            foreach (var finding in networkFindings) handled.Add(finding);
            try {
                var (exitCode, output) = CommandRunner.Run("ipconfig.exe", "/flushdns", 10_000);
                // A non-zero exit code is turned into an exception so it shares the catch path,
                // and the trimmed command output ends up in the note.
                if (exitCode != 0) throw new InvalidOperationException($"The DNS cache flush exited with code {exitCode}: {output.Trim()}");
                result.Repaired++;
                result.Notes.Add("Flushed the Windows DNS cache. Retest the same game server or region; packet loss and routing faults may still require your ISP, server, or wired-network checks.");
            } catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException or Win32Exception) {
                result.Notes.Add($"The DNS cache could not be flushed: {ex.Message}");
            }
        }
        // Anything neither repair path claimed is reported only as a count, pointing the user to
        // the scan's own steps.
        var manual = findings.Count(finding => !handled.Contains(finding));
        if (manual > 0) result.Notes.Add($"{manual} detected issue group(s) require the official {"launcher"}, game, driver, or Windows settings flow. Their verified steps remain in the scan results; DorneVik did not modify protected game files or security features.");
        // The summary depends only on Repaired, so attempted but failed actions produce the
        // fallback message.
        result.Summary = result.Repaired > 0 ? $"Completed {result.Repaired} safe repair action(s). Rescan or retest the game to confirm the result." : "No supported automatic repair completed. Use the official fix steps shown by the scan.";
        result.Notes.Add("No protected game process, anti-cheat component, hidden state, or security control was changed.");
        return result;
    }

    /// <summary>
    /// Uses case-insensitive substring tests on the category or the symptom; for example, a symptom
    /// of "High ping spikes" counts as network.
    /// </summary>
    private static bool IsNetworkFinding(GameDiagnosticFinding finding) => finding.Category.Contains("Network", StringComparison.OrdinalIgnoreCase) || finding.Category.Contains("Connection", StringComparison.OrdinalIgnoreCase) || finding.Symptom.Contains("packet", StringComparison.OrdinalIgnoreCase) || finding.Symptom.Contains("ping", StringComparison.OrdinalIgnoreCase) || finding.Symptom.Contains("connection", StringComparison.OrdinalIgnoreCase);
    private static bool IsCallOfDuty(GameProfile profile, InstalledGameProfile installed) => profile.Name.Contains("Call of Duty", StringComparison.OrdinalIgnoreCase) || installed.GameName.Contains("Call of Duty", StringComparison.OrdinalIgnoreCase) || installed.GameName.Contains("Warzone", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Notes keep the order they were added in: repair notes first, then the manual-issue note, and
/// always the closing safety note last.
/// </summary>
public sealed class GameProblemRepairResult {
    public int Attempted { get; set; }
    public int Repaired { get; set; }
    public string Summary { get; set; } = "";
    public List<string> Notes { get; } = [];
}
