/*
 * Fills in install date, size on disk and Steam playtime for each detected game, reusing the
 * previous refresh's figures wherever a value cannot be read this time. Enrich runs once per
 * refresh: it takes the app-id index that ReadSteamPlaytime builds from every user's
 * localconfig.vdf, and a map of last refresh's profiles keyed by game name. Size walks share one
 * deadline for the whole pass, and each walk is also capped on its own. A walk that fails on its
 * own full budget is stamped, so the folder is not walked again for a week; one cut short by the
 * pass deadline is measured again next refresh. The VDF reader is a small
 * recursive-descent parser that passes a shared index by ref through ParseObject, SkipTrivia and
 * ReadToken.
 */
using System.IO;
using System.Text;
using DorneVik.Models;

namespace DorneVik.Services;

/// <summary>
/// Enriches detected games with the details Settings ▸ Apps and launcher
/// libraries show: on-disk size, play history and install date. Everything
/// here is best-effort — a folder we can't stat, a config file we can't read,
/// a save slot we can't parse all just leave the field at its zero/empty
/// value.
///
/// Steam keeps play history (playtime minutes and last-played) per user in
/// its local config. Other launchers keep the figures of the previous
/// refresh. Install date comes from the install folder itself.
/// </summary>
public static class GameDetailsReader
{
    /// <summary>Budget for walking one folder. A walk that overruns is
    /// abandoned rather than reported as complete — a partial total has to be
    /// discarded: reporting a few hundred megabytes for a game that is really
    /// tens of gigabytes is worse than reporting nothing.</summary>
    public static readonly TimeSpan SizeWalkBudget = TimeSpan.FromSeconds(3);

    /// <summary>Wall-clock budget for sizing every uncached game in one
    /// refresh. Everything after the budget runs out simply inherits its
    /// previous figure and is measured on a later refresh.</summary>
    public static readonly TimeSpan SizeScanBudget = TimeSpan.FromSeconds(12);

    /// <summary>Measured games are revalidated once a week rather than every
    /// time the page loads, so install churn is still noticed eventually
    /// without a refresh re-walking the whole library each time.</summary>
    public static readonly TimeSpan SizeRefreshInterval = TimeSpan.FromDays(7);

    /// <summary>
    /// Upper bound that DateTimeOffset.FromUnixTimeSeconds accepts; checking against it first keeps
    /// a corrupt LastPlayed value from throwing out of the conversion.
    /// </summary>
    const long MaxUnixSeconds = 253_402_300_799; // 9999-12-31T23:59:59Z.

    /// <summary>
    /// Minutes is never negative once parsed, and LastPlayed is in local time or null when the
    /// record has none.
    /// </summary>
    public readonly record struct StorePlaytime(int Minutes, DateTime? LastPlayed);

    /// <summary>Fills in size, install date and store playtime for each
    /// game. Install date, store playtime and last play prefer this pass's
    /// store scan and fall back to <paramref name="prior"/> — the
    /// library as of the last refresh — so a launcher that is not readable
    /// this once still keeps its last numbers rather than blanking out.</summary>
    public static void Enrich(IEnumerable<InstalledGameProfile> games,
        IReadOnlyDictionary<string, StorePlaytime> steamPlaytime,
        IReadOnlyDictionary<string, InstalledGameProfile> prior,
        CancellationToken cancellationToken = default)
    {
        // One deadline for the whole pass, not per game, so only the first games still unmeasured
        // when it passes are sized this refresh.
        var sizeBudgetEnds = DateTime.UtcNow + SizeScanBudget;
        foreach (var game in games)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // previous is null for a game that was not in the last refresh's library; every branch
            // below guards that case.
            prior.TryGetValue(game.GameName, out var previous);

            // A date already set by detection wins, then the prior figure, and only then the
            // folder's creation time.
            game.InstalledAt ??= previous?.InstalledAt ?? InstallDate(game.InstallPath);

            // A size that detection already supplied counts as a fresh measurement, so it is only
            // stamped and no walk is done.
            if (game.SizeOnDiskBytes > 0)
            {
                game.SizeMeasuredAt = DateTime.Now;
            }
            else if (previous is not null
                && (previous.SizeAttemptedAt ?? previous.SizeMeasuredAt) is { } tried
                && DateTime.Now - tried < SizeRefreshInterval)
            {
                // Measured (or confirmed unmeasurable) recently — inherit
                // rather than re-walking the folder on every refresh.
                game.SizeOnDiskBytes = previous.SizeOnDiskBytes;
                // SizeAttemptedAt is preferred over SizeMeasuredAt, so a walk that failed three
                // days ago also suppresses a retry until seven days have passed.
                game.SizeMeasuredAt = previous.SizeMeasuredAt;
                game.SizeAttemptedAt = tried;
            }
            else if (DateTime.UtcNow >= sizeBudgetEnds)
            {
                // This refresh's sizing budget is spent — inherit rather
                // than stall detection on a game that has not been measured
                // yet; it is measured on a later refresh instead.
                game.SizeOnDiskBytes = previous?.SizeOnDiskBytes ?? 0;
                // With no previous profile this leaves size at 0 and both stamps null, so the game
                // is picked up as unmeasured on the next refresh.
                game.SizeMeasuredAt = previous?.SizeMeasuredAt;
                game.SizeAttemptedAt = previous?.SizeAttemptedAt;
            }
            else
            {
                var remaining = sizeBudgetEnds - DateTime.UtcNow;
                // Stamped before the walk so that a walk which times out on its own full budget
                // still counts as attempted and is not retried for a week; a walk clipped by the
                // pass budget is left unstamped so it is measured again next refresh.
                game.SizeAttemptedAt = remaining < SizeWalkBudget ? null : DateTime.Now;
                // Caps the walk at whatever is left of the pass; with 1.2 s remaining the walk
                // gets 1.2 s rather than the full 3 s.
                var walkBudget = remaining < SizeWalkBudget ? remaining : SizeWalkBudget;
                // Cancellation here throws OperationCanceledException, which is not caught and
                // ends the whole Enrich pass.
                if (DirectorySize(game.InstallPath, walkBudget, cancellationToken) is { } bytes)
                {
                    game.SizeOnDiskBytes = bytes;
                    game.SizeMeasuredAt = DateTime.Now;
                }
                else if (previous is not null)
                {
                    // A folder the walk could not finish keeps its previous
                    // figure — claiming a new number for one we could not
                    // complete would be a guess.
                    game.SizeOnDiskBytes = previous.SizeOnDiskBytes;
                    // SizeAttemptedAt keeps what was set above, so unless the walk was clipped the
                    // old figure is inherited for the next week without another walk.
                    game.SizeMeasuredAt = previous.SizeMeasuredAt;
                }
            }

            // A fresh Steam record replaces the figures outright, even when they are lower than
            // before.
            if (IsSteam(game) && steamPlaytime.TryGetValue(game.StoreAppId, out var steam))
            {
                game.StorePlaytimeMinutes = steam.Minutes;
                game.StoreLastPlayedAt = steam.LastPlayed;
            }
            else if (previous is not null)
            {
                // Without a fresh record the larger of the two counts is kept, so a temporarily
                // unreadable config never lowers playtime.
                game.StorePlaytimeMinutes = Math.Max(game.StorePlaytimeMinutes, previous.StorePlaytimeMinutes);
                game.StoreLastPlayedAt ??= previous.StoreLastPlayedAt;
            }
        }
    }

    // Steam games count as such outright; otherwise an all-digit app id
    // counts unless the launcher is Epic.
    static bool IsSteam(InstalledGameProfile game) =>
        game.StoreAppId.Length > 0
        && (game.Launcher.Equals("Steam", StringComparison.OrdinalIgnoreCase)
            || (!game.Launcher.StartsWith("Epic", StringComparison.OrdinalIgnoreCase)
                && game.StoreAppId.All(char.IsAsciiDigit)));

    /// <summary>
    /// When the game landed on this machine: the install folder's own creation
    /// time. Times before 1990 are treated as unknown. Returns null when the
    /// folder can no longer be stat-ed.
    /// </summary>
    public static DateTime? InstallDate(string installPath)
    {
        try
        {
            // Missing, blank or vanished paths give null, which Enrich treats as an unknown date.
            if (string.IsNullOrWhiteSpace(installPath) || !Directory.Exists(installPath)) return null;
            // GetCreationTime returns local time, the same clock as the other timestamps this
            // class stamps with DateTime.Now.
            var created = Directory.GetCreationTime(installPath);
            return created.Year >= 1990 ? created : null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>Total bytes of every file under <paramref name="path"/>, or
    /// null when the walk ran out of `budget` before reaching the end — a
    /// partial total would silently understate the game, and none of the
    /// callers have a use for an undercount they cannot tell apart from the
    /// truth.</summary>
    public static long? DirectorySize(string path, TimeSpan budget, CancellationToken cancellationToken = default)
    {
        // A missing folder gives null, the same as an unfinished walk, so callers treat both as
        // "no figure".
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return null;

        // Symlinks and junctions are skipped, not followed — a link pointing
        // back up is an infinite descent and one pointing into some other
        // folder double counts everything behind it.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = false,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };
        // The clock starts after the options are built, so the budget covers only the enumeration.
        var deadline = DateTime.UtcNow + budget;
        long total = 0;
        var examined = 0;
        try
        {
            // IgnoreInaccessible is false, so one unreadable subfolder throws
            // UnauthorizedAccessException and the whole walk returns null instead of an
            // undercount.
            foreach (var entry in new DirectoryInfo(path).EnumerateFileSystemInfos("*", options))
            {
                // Directories are counted toward the check interval but add no bytes.
                if (entry is FileInfo file) total += file.Length;
                // The clock and token are checked only every 64 entries, when the low six bits of
                // the counter are zero, to keep the loop cheap.
                if ((++examined & 63) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (DateTime.UtcNow > deadline) return null;
                }
            }
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        // Covers the final up-to-63 entries that the interval check above never reached.
        cancellationToken.ThrowIfCancellationRequested();
        return DateTime.UtcNow > deadline ? null : total;
    }

    /// <summary>Indexes Steam's per-user playtime records by app id across
    /// every library folder. Users are unioned (a game can be played on
    /// several accounts): the largest playtime and the latest timestamp
    /// win.</summary>
    public static Dictionary<string, StorePlaytime> ReadSteamPlaytime(IEnumerable<string> steamRoots)
    {
        var result = new Dictionary<string, StorePlaytime>(StringComparer.OrdinalIgnoreCase);
        // Roots differing only in case are read once.
        foreach (var root in steamRoots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var userdata = Path.Combine(root, "userdata");
            if (!Directory.Exists(userdata)) continue;

            List<string> configs;
            try
            {
                // Each subfolder of userdata is one Steam account; accounts without a config file
                // are dropped by the Exists filter.
                configs = Directory.GetDirectories(userdata)
                    .Select(user => Path.Combine(user, "config", "localconfig.vdf"))
                    .Where(File.Exists)
                    .ToList();
            }
            catch (IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }

            foreach (var config in configs)
            {
                string vdf;
                try { vdf = File.ReadAllText(config); }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }

                foreach (var (appId, playtime) in ParseSteamLocalConfig(vdf))
                {
                    // Merged per field, not as a pair: the largest count
                    // is kept, and the timestamp is taken from the latest
                    // record that has one.
                    if (result.TryGetValue(appId, out var earlier))
                    {
                        // If only one record has a timestamp, that timestamp is taken; if both
                        // have one, the later is taken. Example: earlier 120 min with no date
                        // merged with 30 min dated D gives 120 min, D.
                        var later = earlier.LastPlayed is not { } el
                            ? playtime.LastPlayed
                            : playtime.LastPlayed is not { } pl
                                ? earlier.LastPlayed
                                : el > pl ? earlier.LastPlayed : playtime.LastPlayed;
                        result[appId] = new StorePlaytime(
                            Math.Max(earlier.Minutes, playtime.Minutes),
                            later);
                    }
                    else
                    {
                        result[appId] = playtime;
                    }
                }
            }
        }
        return result;
    }

    /// <summary>Pulls playtime and last-played per app id out of one
    /// localconfig.vdf's `apps` block.</summary>
    public static Dictionary<string, StorePlaytime> ParseSteamLocalConfig(string vdf)
    {
        var result = new Dictionary<string, StorePlaytime>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, object?> tree;
        // Any malformed file yields an empty result rather than partial data.
        try { tree = ParseVdf(vdf); }
        catch (FormatException) { return result; }

        // Walk returns null if any level is missing or is a string, so a file without an apps
        // block contributes nothing.
        if (Walk(tree, "UserLocalConfigStore", "Software", "Valve", "Steam", "apps") is not Dictionary<string, object?> apps)
            return result;

        foreach (var (appId, value) in apps)
        {
            // Only numeric keys with object values are treated as app records; string values and
            // other keys are skipped.
            if (value is not Dictionary<string, object?> entry || !appId.All(char.IsAsciiDigit)) continue;

            // A missing or unparsable Playtime counts as 0, and a negative one is clamped to 0.
            var minutes = entry.TryGetValue("Playtime", out var p) && p is string ps && int.TryParse(ps, out var pm)
                ? Math.Max(0, pm)
                : 0;
            // Zero, negative or out-of-range seconds give no date; in-range ones are converted to
            // local time.
            DateTime? lastPlayed = entry.TryGetValue("LastPlayed", out var t) && t is string ts
                && long.TryParse(ts, out var seconds)
                && seconds > 0 && seconds <= MaxUnixSeconds
                ? DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime
                : null;

            // Apps with neither playtime nor a date are left out, so they do not overwrite another
            // account's record when merged.
            if (minutes > 0 || lastPlayed is not null)
                result[appId] = new StorePlaytime(minutes, lastPlayed);
        }
        return result;
    }

    /// <summary>
    /// Follows keys downward through nested tables; the final value may be a string or a table.
    /// </summary>
    static object? Walk(Dictionary<string, object?> node, params string[] keys)
    {
        object? current = node;
        foreach (var key in keys)
        {
            if (current is not Dictionary<string, object?> table || !table.TryGetValue(key, out current))
                return null;
        }
        return current;
    }

    /// <summary>
    /// Minimal reader for the subset of KeyValues VDF a localconfig.vdf
    /// uses: quoted strings, unquoted tokens, braces, `//` comments and
    /// `[conditional]` tags. Values are either strings or nested objects;
    /// a key seen twice merges its objects, keeping the later string.
    /// </summary>
    public static Dictionary<string, object?> ParseVdf(string text)
    {
        // The index is shared by ref across the recursive calls and ends just past the last token
        // read.
        int index = 0;
        return ParseObject(text, ref index, topLevel: true);
    }

    static Dictionary<string, object?> ParseObject(string text, ref int index, bool topLevel)
    {
        // Case-insensitive keys let "Apps" and "apps" resolve to the same node in Walk.
        var table = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        while (true)
        {
            SkipTrivia(text, ref index);
            if (index >= text.Length)
            {
                // Running out of text is the normal end only at top level; inside braces it means
                // a missing '}'.
                if (topLevel) return table;
                throw new FormatException("Unexpected end of VDF.");
            }
            if (text[index] == '}')
            {
                // A '}' with no matching '{' at top level is malformed.
                if (topLevel) throw new FormatException("Unbalanced brace in VDF.");
                index++;
                return table;
            }

            var key = ReadToken(text, ref index);
            SkipTrivia(text, ref index);
            // A key followed by only trivia has no value.
            if (index >= text.Length) throw new FormatException("Key without value in VDF.");

            object? value;
            if (text[index] == '{')
            {
                // Steps past '{'; the nested call consumes everything up to and including its
                // matching '}'.
                index++;
                value = ParseObject(text, ref index, topLevel: false);
            }
            else
            {
                value = ReadToken(text, ref index);
            }

            if (table.TryGetValue(key, out var existing) && existing is Dictionary<string, object?> prior
                && value is Dictionary<string, object?> incoming)
            {
                // The merge is one level deep: a nested table that appears under the same key in
                // both copies is replaced whole by the later one, not merged.
                foreach (var (k, v) in incoming) prior[k] = v;
            }
            else
            {
                // A string, or a mix of a string and a table, simply replaces the earlier value.
                table[key] = value;
            }
        }
    }

    static void SkipTrivia(string text, ref int index)
    {
        while (index < text.Length)
        {
            // The newline that ends a // comment is consumed here on the next pass of the loop.
            if (char.IsWhiteSpace(text[index]))
            {
                index++;
            }
            else if (text[index] == '/' && index + 1 < text.Length && text[index + 1] == '/')
            {
                while (index < text.Length && text[index] != '\n') index++;
            }
            else if (text[index] == '[')
            {
                while (index < text.Length && text[index] != ']') index++;
                // An unterminated '[' skips to the end of the text, which the callers then treat
                // as end of input.
                if (index < text.Length) index++;
            }
            else break;
        }
    }

    static string ReadToken(string text, ref int index)
    {
        if (text[index] == '"')
        {
            index++;
            var token = new StringBuilder();
            while (index < text.Length && text[index] != '"')
            {
                if (text[index] == '\\' && index + 1 < text.Length)
                {
                    var escaped = text[index + 1];
                    // Only \n and \t are translated; any other escaped character, such as a quote
                    // or backslash, is kept literally.
                    token.Append(escaped switch { 'n' => '\n', 't' => '\t', _ => escaped });
                    index += 2;
                }
                else token.Append(text[index++]);
            }
            // Reaching the end before the closing quote means the string was never closed.
            if (index >= text.Length) throw new FormatException("Unterminated string in VDF.");
            index++;
            return token.ToString();
        }

        // Unquoted token: running to the next whitespace or structural char.
        var start = index;
        // An unquoted token stops at whitespace, a quote or a brace, so `key{` splits into the key
        // and an object.
        while (index < text.Length && !char.IsWhiteSpace(text[index]) && text[index] is not ('"' or '{' or '}'))
            index++;
        // Callers guarantee index is in range here; hitting a brace where a token should start, as
        // in a key written as '{', throws.
        if (index == start) throw new FormatException($"Unexpected '{text[index]}' in VDF.");
        return text[start..index];
    }
}
