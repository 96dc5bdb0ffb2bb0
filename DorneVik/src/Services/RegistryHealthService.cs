/*
 * Finds registry settings that are broken or hurt gaming, and repairs the ones a caller selects.
 * Scan runs four read-only scanners, each appending a RegistryIssue whose Fix closure is bound to
 * the exact key and value it found. FixAll first writes a JSON ledger of the selected issues'
 * pre-fix values and runs each Fix only if that write succeeds, collecting per-issue errors
 * instead of stopping. Keys are hive-prefixed strings, and value-name enumeration understands only
 * HKCU and HKLM.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Win32;
using DorneVik.Optimizations;

namespace DorneVik.Services;

/// <summary>
/// One finding. Fix performs the repair when invoked, and BackupValue holds the value's text as
/// read during the scan, or null when nothing was read.
/// </summary>
public sealed class RegistryIssue
{
    public required string Id { get; init; }
    public required string Category { get; init; }
    public required string Severity { get; init; }
    public required string RegistryPath { get; init; }
    public required string ValueName { get; init; }
    public required string Description { get; init; }
    public required Action Fix { get; init; }
    public string? BackupValue { get; init; }
}

public sealed class RegistryHealthService
{
    private readonly string _backupDirectory;

    public RegistryHealthService(string dataDirectory)
    {
        _backupDirectory = Path.Combine(dataDirectory, "registry-backups");
        Directory.CreateDirectory(_backupDirectory);
    }

    /// <summary>
    /// Scans common high-risk registry structures for stale, broken, or orphaned entries.
    /// </summary>
    public List<RegistryIssue> Scan()
    {
        var issues = new List<RegistryIssue>();

        // 1. Scan Startup Entries (HKCU & HKLM Run keys) for broken .exe paths
        ScanBrokenRunEntries(issues, @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run", "User Startup");
        ScanBrokenRunEntries(issues, @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "Machine Startup");

        // 2. Scan stale app records in the AppCompat store
        ScanStalePathTable(issues, @"HKCU\Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Compatibility Assistant\Store", "Stale AppCompat Cache");

        // 3. Scan for dangerous TdrLevel settings (TDR detection and recovery disabled)
        ScanDangerousTdrLevel(issues);

        // 4. Scan gaming-related defaults (network throttling, Game Mode)
        ScanGamingDefaults(issues);

        // Empty when nothing is wrong or when keys cannot be opened, since GetValueNames turns
        // failures into an empty list.
        return issues;
    }

    /// <summary>
    /// Safely fixes the selected issues, and writes a JSON backup ledger of all pre-fix states.
    /// </summary>
    public (int Fixed, List<string> Errors) FixAll(IEnumerable<RegistryIssue> selected)
    {
        int fixedCount = 0;
        var errors = new List<string>();

        // The selection is enumerated once. An empty selection returns at once without writing a
        // ledger.
        var list = selected.ToList();
        if (list.Count == 0) return (0, errors);

        // Backup everything about to be fixed to disk for an exact point-in-time rollback ledger
        try
        {
            // BackupValue comes from scan time, not from a fresh read, so the ledger records what
            // the scan saw.
            var ledger = list.Select(i => new
            {
                i.Id,
                i.Category,
                i.RegistryPath,
                i.ValueName,
                i.BackupValue,
                BackedUpAtUtc = DateTime.UtcNow
            }).ToList();

            var ledgerPath = Path.Combine(_backupDirectory, $"reg-backup-{DateTime.UtcNow:yyyyMMdd-HHmmss}.json");
            AtomicFile.WriteAllText(ledgerPath, JsonSerializer.Serialize(ledger, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            // No Fix has run yet, so Fixed is 0 and this is the only error.
            errors.Add($"Backup write failed: {ex.Message}");
            return (0, errors); // Fail-closed: never mutate system keys if backup cannot be written
        }

        // Each issue either increments the count or adds one error. After a successful backup,
        // Fixed plus the error count therefore equals the selection size.
        foreach (var issue in list)
        {
            try
            {
                issue.Fix();
                fixedCount++;
            }
            catch (Exception ex)
            {
                errors.Add($"{issue.ValueName}: {ex.Message}");
            }
        }

        return (fixedCount, errors);
    }

    // --- Private Scanners ---

    private static void ScanBrokenRunEntries(List<RegistryIssue> issues, string fullKey, string category)
    {
        // Only commands that resolve to a drive-letter path of a missing file are flagged. Bare
        // program names and relative paths never are.
        foreach (var name in GetValueNames(fullKey))
        {
            if (string.IsNullOrEmpty(name)) continue;
            // A missing value becomes an empty string, which ExtractExecutablePath returns as
            // empty, so the check below skips it.
            var valStr = RegistryHelper.GetValue(fullKey, name)?.ToString() ?? "";
            var exePath = ExtractExecutablePath(valStr);

            if (!string.IsNullOrWhiteSpace(exePath) && LooksLikeAbsoluteFilePath(exePath) && !File.Exists(exePath))
            {
                // BackupValue keeps the raw command from before environment expansion, and Fix
                // deletes the whole value.
                issues.Add(new RegistryIssue
                {
                    Id = $"broken-run:{fullKey}:{name}",
                    Category = category,
                    Severity = "Warning",
                    RegistryPath = fullKey,
                    ValueName = name,
                    BackupValue = valStr,
                    Description = $"Startup entry '{name}' points to missing executable: {exePath}",
                    Fix = () => RegistryHelper.DeleteValue(fullKey, name)
                });
            }
        }
    }

    private static void ScanStalePathTable(List<RegistryIssue> issues, string fullKey, string category)
    {
        int controlCount = 0;
        foreach (var name in GetValueNames(fullKey))
        {
            // The counter counts flagged entries, not names, so once 40 issues are added the
            // remaining names are not examined.
            if (controlCount >= 40) break; // Prevent thousands of false-positives on massive tables

            // Here the value name itself is the path. It must be absolute, end in .exe in any
            // letter case and be absent on disk.
            if (LooksLikeAbsoluteFilePath(name) && name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && !File.Exists(name))
            {
                issues.Add(new RegistryIssue
                {
                    Id = $"stale-path:{name}",
                    Category = category,
                    Severity = "Info",
                    RegistryPath = fullKey,
                    ValueName = name,
                    BackupValue = RegistryHelper.GetValue(fullKey, name) switch { byte[] b => Convert.ToHexString(b), var v => v?.ToString() },
                    Description = $"Orphaned executable record in AppCompat Store: {name}",
                    Fix = () => RegistryHelper.DeleteValue(fullKey, name)
                });
                controlCount++;
            }
        }
    }

    private static void ScanDangerousTdrLevel(List<RegistryIssue> issues)
    {
        var val = RegistryHelper.GetValue(@"HKLM\SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "TdrLevel");
        // Only a value read back as the int 0 is flagged, so a missing value or another type is
        // not. The fix deletes the value rather than writing a new one.
        if (val is int iv && iv == 0)
        {
            issues.Add(new RegistryIssue
            {
                Id = "tdr-level-disabled",
                Category = "GPU Stability",
                Severity = "High",
                RegistryPath = @"HKLM\SYSTEM\CurrentControlSet\Control\GraphicsDrivers",
                ValueName = "TdrLevel",
                BackupValue = "0",
                Description = "GPU Timeout Detection & Recovery (TdrLevel=0) is disabled, which can hard-freeze Windows on driver hangs.",
                Fix = () => RegistryHelper.DeleteValue(@"HKLM\SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "TdrLevel")
            });
        }
    }

    private static void ScanGamingDefaults(List<RegistryIssue> issues)
    {
        // Check NetworkThrottlingIndex (default is 10; 0xFFFFFFFF disables throttling)
        var netThrottling = RegistryHelper.GetValue(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "NetworkThrottlingIndex");
        // Cast unchecked, 0xFFFFFFFF is -1 as an int. Any other int, including 10, is flagged, and
        // it is backed up as signed decimal text such as "10". A missing value is not flagged.
        if (netThrottling is int ntVal && ntVal != unchecked((int)0xFFFFFFFF))
        {
            issues.Add(new RegistryIssue
            {
                Id = "net-throttling-default",
                Category = "Gaming Network",
                Severity = "Warning",
                RegistryPath = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile",
                ValueName = "NetworkThrottlingIndex",
                BackupValue = ntVal.ToString(),
                Description = $"NetworkThrottlingIndex is {ntVal} (throttling multimedia/game packets). Recommended: disabled (0xFFFFFFFF).",
                Fix = () => RegistryHelper.SetDword(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "NetworkThrottlingIndex", unchecked((int)0xFFFFFFFF))
            });
        }

        // Check Game Mode is enabled
        var gameMode = RegistryHelper.GetValue(@"HKCU\Software\Microsoft\GameBar", "AutoGameModeEnabled");
        // Only an explicit 0 is flagged, a missing value is left alone, and the fix writes 1.
        if (gameMode is int gmVal && gmVal == 0)
        {
            issues.Add(new RegistryIssue
            {
                Id = "game-mode-disabled",
                Category = "Windows Gaming",
                Severity = "Warning",
                RegistryPath = @"HKCU\Software\Microsoft\GameBar",
                ValueName = "AutoGameModeEnabled",
                BackupValue = "0",
                Description = "Windows Game Mode is turned off (AutoGameModeEnabled=0).",
                Fix = () => RegistryHelper.SetDword(@"HKCU\Software\Microsoft\GameBar", "AutoGameModeEnabled", 1)
            });
        }
    }

    /// <summary>
    /// Splits at the first backslash, e.g. HKCU\Software\X gives hive HKCU and subkey Software\X,
    /// and the hive match ignores case. Other hives, a missing key or any exception yield an empty
    /// list, so the scanners then report nothing.
    /// </summary>
    private static IReadOnlyList<string> GetValueNames(string fullKey)
    {
        int slash = fullKey.IndexOf('\\');
        if (slash <= 0) return Array.Empty<string>();

        string hiveName = fullKey[..slash];
        string subKeyPath = fullKey[(slash + 1)..];

        RegistryKey? hive = hiveName.ToUpperInvariant() switch
        {
            "HKCU" => Registry.CurrentUser,
            "HKLM" => Registry.LocalMachine,
            _ => null
        };
        if (hive is null) return Array.Empty<string>();

        try
        {
            using var key = hive.OpenSubKey(subKeyPath, writable: false);
            return key?.GetValueNames() ?? Array.Empty<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Trims and expands %VAR% references, then takes the text inside leading quotes, else
    /// everything through the first .exe, else the first space-separated token. For example,
    /// "C:\Games\a.exe" -x gives C:\Games\a.exe, and empty or whitespace input gives an empty
    /// string.
    /// </summary>
    public static string ExtractExecutablePath(string command)
    {
        if (string.IsNullOrWhiteSpace(command)) return "";
        var cleaned = Environment.ExpandEnvironmentVariables(command.Trim());

        // Handle quoted paths
        if (cleaned.StartsWith('"'))
        {
            int closingQuote = cleaned.IndexOf('"', 1);
            // Needs at least one character between the quotes. Otherwise, as with a missing
            // closing quote, quote characters are trimmed from both ends and any arguments stay.
            if (closingQuote > 1) return cleaned.Substring(1, closingQuote - 1);
            return cleaned.Trim('"');
        }

        // Handle unquoted paths with arguments (e.g. C:\Steam\steam.exe -silent)
        int extIndex = cleaned.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // Uses the first .exe match, e.g. C:\Steam\steam.exe -silent gives C:\Steam\steam.exe. A
        // string starting with .exe (index 0) falls through.
        if (extIndex > 0)
        {
            return cleaned.Substring(0, extIndex + 4);
        }
        
        // Without .exe, the first space ends the path, e.g. C:\tools\run.cmd /q gives
        // C:\tools\run.cmd.
        return cleaned.Split(' ')[0];
    }

    private static bool LooksLikeAbsoluteFilePath(string path)
    {
        // Requires a drive letter, a colon, a slash and at least one more character. C:\a passes,
        // while C:\ alone, UNC paths and relative paths fail.
        return path.Length >= 4 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/');
    }
}
