namespace DorneVik.Models;

public sealed class GameProfile
{
    public string Name { get; init; } = "";
    public string ProcessHint { get; init; } = "";
    public List<string> ProcessNames { get; init; } = [];
    public List<string> Launchers { get; init; } = [];
    public string Engine { get; init; } = "";
    public string Rendering { get; init; } = "";
    public string TypicalBottleneck { get; init; } = "";
    public string AntiCheat { get; init; } = "";
    public string OfficialHelpUrl { get; init; } = "";
    public List<string> HighImpactSettings { get; init; } = [];
    public List<string> LowLatencySettings { get; init; } = [];
    public List<string> SafeFixes { get; init; } = [];
    public List<string> NeverDo { get; init; } = [];
    public bool Matches(string gameName, string processName) =>
        Name.Equals(gameName, StringComparison.OrdinalIgnoreCase) ||
        ProcessNames.Contains(processName, StringComparer.OrdinalIgnoreCase);
}


/// <summary>
/// Names the Call of Duty family and its titles. The titles share one executable and launcher, so
/// the title is read from names and window titles: the canonical name, the name the launcher's
/// title switcher shows, or a short alias. The bare family name names no title.
/// </summary>
public static class GameFamilyCatalog
{
    private const string Family = "Call of Duty";

    public static IReadOnlyList<(string Canonical, string Switcher, string[] Aliases)> CallOfDutyTitles { get; } =
    [
        ("Call of Duty: Modern Warfare 4", "Modern Warfare 4", ["MWIV", "MW4", "Modern Warfare IV"]),
        ("Call of Duty: Warzone", "Warzone", ["WZ"]),
        ("Call of Duty: Black Ops 7", "Black Ops 7", ["BO7", "Black Ops VII"])
    ];

    /// <summary>The canonical title the first naming text names, or null when none names one.</summary>
    public static string? CallOfDutyTitle(params string?[] texts)
    {
        foreach (string? text in texts)
        {
            if (string.IsNullOrWhiteSpace(text)) continue;
            foreach ((string canonical, string switcher, string[] aliases) in CallOfDutyTitles)
                if (text!.Contains(canonical, StringComparison.OrdinalIgnoreCase) ||
                    text.Contains(switcher, StringComparison.OrdinalIgnoreCase) ||
                    aliases.Any(alias => ContainsWord(text, alias)))
                    return canonical;
        }
        return null;
    }

    public static bool IsCallOfDuty(string? name, string? processName = null) =>
        (!string.IsNullOrWhiteSpace(name) &&
         (name!.Contains(Family, StringComparison.OrdinalIgnoreCase) || CallOfDutyTitle(name) is not null)) ||
        (!string.IsNullOrWhiteSpace(processName) && processName!.StartsWith("cod", StringComparison.OrdinalIgnoreCase));

    /// <summary>The switcher name of the title a family game names, or "" when it names none.</summary>
    public static string SubgameName(string gameName, string processName)
    {
        if (!IsCallOfDuty(gameName, processName)) return "";
        string? title = CallOfDutyTitle(gameName);
        return title is null ? "" : CallOfDutyTitles.First(item => item.Canonical == title).Switcher;
    }

    /// <summary>
    /// The name a game is known by for entitlement: the canonical title of a family game that names
    /// one, the bare family name for one that names none, and the game name itself otherwise.
    /// </summary>
    public static string CanonicalName(string gameName, string? processName) =>
        CallOfDutyTitle(gameName) ?? (IsCallOfDuty(gameName, processName) ? Family : gameName);

    private static bool ContainsWord(string text, string word)
    {
        for (int index = text.IndexOf(word, StringComparison.OrdinalIgnoreCase); index >= 0;
             index = text.IndexOf(word, index + 1, StringComparison.OrdinalIgnoreCase))
        {
            int end = index + word.Length;
            if ((index == 0 || !char.IsLetterOrDigit(text[index - 1])) && (end == text.Length || !char.IsLetterOrDigit(text[end])))
                return true;
        }
        return false;
    }
}

public sealed class GameTroubleshootingRule
{
    public string Game { get; set; } = "";
    public string Category { get; set; } = "";
    public string Symptom { get; set; } = "";
    public string[] Keywords { get; set; } = [];
    public string[] Fixes { get; set; } = [];
    public string OfficialUrl { get; set; } = "";
    public DateTime VerifiedOn { get; set; }
}

public sealed class GameDiagnosticFinding
{
    public string Category { get; set; } = "";
    public string Symptom { get; set; } = "";
    public string Evidence { get; set; } = "";
    public bool LikelyDetected { get; set; }
    public int Confidence { get; set; }
    public string[] Fixes { get; set; } = [];
    public string OfficialUrl { get; set; } = "";
    public DateTime VerifiedOn { get; set; }
}

public sealed class GameDiagnosticReport
{
    public string Game { get; set; } = "";
    public string Installation { get; set; } = "";
    public DateTime ScannedAt { get; set; } = DateTime.Now;
    public List<string> ScannedArtifacts { get; set; } = [];
    public List<GameDiagnosticFinding> Findings { get; set; } = [];
}

public enum CodRepairStatus { NotChecked, Ready, Limited, ActionRequired }
