/*
 * Turns game names into stable entitlement IDs and decides when two IDs, or an installed profile
 * and a running game, refer to the same title. For resolves the profile's canonical family name,
 * and Compute builds a readable slug plus a 12-hex-digit SHA-256 suffix. IsSameGame and Covers
 * relate IDs computed from the family titles listed in GameFamilyCatalog. The bare family ID acts
 * as a wildcard: in Covers only on the granted side, in IsSameGame on either side. Matches first
 * rejects a detected window naming a different family title, then accepts any process, executable,
 * title or install-folder match.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using DorneVik.Models;

namespace DorneVik.Licensing;

public static class GameEntitlementIdentity
{
    public static string For(InstalledGameProfile game) =>
        Compute(GameFamilyCatalog.CanonicalName(game.GameName, game.ProcessName));

    private static string Compute(string gameName)
    {
        // The hash input is only trimmed and lowercased, so names that differ in punctuation or
        // accents hash differently even when their slugs coincide.
        string canonical = "DorneVik-Game-v1\u001f" + gameName.Trim().ToLowerInvariant();
        // FormD splits accented letters into base letter plus mark, and each run of characters
        // outside a-z0-9 becomes one hyphen. For example, "My Game: Deluxe!" becomes
        // "my-game-deluxe-" and then, after trimming, "my-game-deluxe".
        string normalized = Regex.Replace(
            gameName.ToLowerInvariant().Normalize(NormalizationForm.FormD),
            "[^a-z0-9]+", "-").Trim('-');
        // Capping the slug at 80 keeps the full ID at no more than 80 + 1 + 12 = 93 characters,
        // under the 128-character limit of the game ID pattern in LicenseService.
        if (normalized.Length > 80)
            normalized = normalized[..80].TrimEnd('-');
        // Short slugs are prefixed, so "x" becomes "game-x". This keeps the ID's start in the
        // lowercase-alphanumeric-and-hyphen form that pattern expects.
        if (normalized.Length < 3)
            normalized = "game-" + normalized;
        string suffix = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)))
            .ToLowerInvariant()[..12];
        return $"{normalized}-{suffix}";
    }

    public static string LegacyCallOfDutyFamilyId => Compute("Call of Duty");

    public static bool IsSameGame(string first, string second)
    {
        if (first.Equals(second, StringComparison.Ordinal)) return true;
        // Distinct IDs count as the same game only when both map to a listed title and either the
        // titles agree or one of them is the bare family title.
        string? firstTitle = CallOfDutyTitleFor(first), secondTitle = CallOfDutyTitleFor(second);
        return firstTitle is not null && secondTitle is not null &&
               (firstTitle == secondTitle || firstTitle == "Call of Duty" || secondTitle == "Call of Duty");
    }

    public static bool Covers(string granted, string gameId)
    {
        if (granted.Equals(gameId, StringComparison.Ordinal)) return true;
        string? grantedTitle = CallOfDutyTitleFor(granted);
        string? gameTitle = CallOfDutyTitleFor(gameId);
        // A grant for the bare family ID covers every listed title. A grant for one specific title
        // covers only that title, not the family ID or a sibling.
        return grantedTitle is not null && gameTitle is not null &&
               (grantedTitle == gameTitle || grantedTitle == "Call of Duty");
    }

    /// <summary>
    /// Recomputes the ID of every alias on each call and compares them exactly. An ID not produced
    /// from a listed alias returns null, so unrelated games match only by exact equality.
    /// </summary>
    private static string? CallOfDutyTitleFor(string id)
    {
        foreach ((string title, string canonical) in GetCallOfDutyAliases())
            if (id.Equals(Compute(title), StringComparison.Ordinal)) return canonical;
        return null;
    }

    public static bool Matches(InstalledGameProfile profile, DetectedGame game)
    {
        string? ownTitle = OwnCallOfDutyTitle(profile.GameName);
        if (ownTitle is not null)
        {
            // Never let a sibling Call of Duty window inherit this title.
            string? detectedTitle = GameFamilyCatalog.CallOfDutyTitle(game.WindowTitle) ??
                                    GameFamilyCatalog.CallOfDutyTitle(game.PlayedTitle);
            // A profile for one specific title rejects a window whose window title or played title
            // names a different one. If neither names a title, matching continues.
            if (detectedTitle is not null && !detectedTitle.Equals(ownTitle, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        // The fallback checks run in order and any hit wins. Sub-games get the process, executable
        // and title checks, but not the install-folder check.
        return MatchesProcess(profile.ProcessName, game.ProcessName) ||
               MatchesExecutable(profile.ExecutablePath, game.ExecutablePath) ||
               MatchesTitle(profile.GameName, game.WindowTitle) ||
               IsWithinInstall(profile.InstallPath, game.ExecutablePath) ||
               profile.SubGames.Any(subGame =>
                   MatchesProcess(subGame.ProcessName, game.ProcessName) ||
                   MatchesExecutable(subGame.ExecutablePath, game.ExecutablePath) ||
                   MatchesTitle(subGame.Name, game.WindowTitle));
    }

    public static string? OwnCallOfDutyTitle(string gameName) =>
        GameFamilyCatalog.IsCallOfDuty(gameName)
            ? GameFamilyCatalog.CallOfDutyTitle(gameName)
            : null;

    private static bool MatchesProcess(string expected, string actual) =>
        !string.IsNullOrWhiteSpace(expected) && expected.Equals(actual, StringComparison.OrdinalIgnoreCase);

    private static bool MatchesExecutable(string? expected, string? actual) =>
        !string.IsNullOrWhiteSpace(expected) && !string.IsNullOrWhiteSpace(actual) &&
        expected.Equals(actual, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Besides equality, a window title that merely contains the game name also counts as a match.
    /// </summary>
    private static bool MatchesTitle(string expected, string? actual) =>
        !string.IsNullOrWhiteSpace(expected) &&
        (expected.Equals(actual, StringComparison.OrdinalIgnoreCase) ||
         actual!.Contains(expected, StringComparison.OrdinalIgnoreCase));

    private static bool IsWithinInstall(string installPath, string? executablePath)
    {
        if (string.IsNullOrWhiteSpace(installPath) || string.IsNullOrWhiteSpace(executablePath)) return false;
        // Separators are normalized and a backslash is appended before the prefix test, so an
        // install at C:\Games\Foo does not claim C:\Games\FooBar\x.exe.
        string root = installPath.Replace('/', '\\').TrimEnd('\\');
        return executablePath.Replace('/', '\\')
            .StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase);
    }

    private static IEnumerable<(string Title, string Canonical)> GetCallOfDutyAliases()
    {
        yield return ("Call of Duty", "Call of Duty");
        // Each catalog entry yields its canonical name and its switcher name, both mapped to the
        // canonical title. The pair yielded first maps the bare family title to itself.
        foreach ((string canonical, string switcher, string[] aliases) in GameFamilyCatalog.CallOfDutyTitles)
        {
            yield return (canonical, canonical);
            yield return (switcher, canonical);
        }
    }
}
