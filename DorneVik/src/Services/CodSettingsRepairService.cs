/*
 * Checks and optionally repairs write access to the player's Call of Duty settings folder under
 * Documents, without editing any config text. Repair does both jobs, and Diagnose calls it in
 * report-only mode. It finds the folder, gathers candidate settings files and probes folder
 * writability. In apply mode it also regrants folder rights, clears Read-only on folders and
 * files, and backs up each file and the ACL before changing them. Every finding, failure and
 * advice line goes into the CodSettingsRepairResult notes, and Success, Status and Summary are
 * derived from the counts at the end; backups go to an DorneVik-Backups folder that the file scan
 * leaves out.
 */
using System.Security.Principal;
using DorneVik.Models;
using DorneVik.Optimizations;

namespace DorneVik.Services;

/// <summary>
/// Repairs the narrow class of Call of Duty settings that appear unsaved because the
/// player config or its folder is not writable. It never changes config contents; it only
/// clears Read-only attributes on CFG/INI/JSON/TXT files and repairs folder permissions,
/// creating backups first.
/// </summary>
public sealed class CodSettingsRepairService
{
    /// <summary>
    /// Only files with these extensions count as settings files, compared ignoring case.
    /// </summary>
    private static readonly HashSet<string> SettingExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".cfg", ".ini", ".json", ".txt"
    };

    /// <summary>
    /// Runs the same scan with apply false: nothing is copied, regranted or changed, and each
    /// Read-only file is counted in IssuesFound instead.
    /// </summary>
    public CodSettingsRepairResult Diagnose(InstalledGameProfile game)
        => Repair(game, apply: false);

    public CodSettingsRepairResult Repair(InstalledGameProfile game, bool apply = true)
    {
        // Checked first, so other profiles never touch the file system.
        if (!IsCallOfDuty(game))
        {
            return new CodSettingsRepairResult
            {
                Success = false,
                Summary = "This repair applies only to Call of Duty profiles."
            };
        }

        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // The resolved path may not exist, which the next check reports.
        var directory = ResolveSettingsDirectory(documents);
        if (!Directory.Exists(directory))
        {
            return new CodSettingsRepairResult
            {
                Success = false,
                Summary = $"No Call of Duty settings folder was found under '{documents}'. Launch the game once and exit normally, then retry."
            };
        }

        var result = new CodSettingsRepairResult { SettingsDirectory = directory };
        result.Notes.Add("Settings folder: " + directory);
        // Redirection is detected only by the Documents path text containing "OneDrive".
        if (documents.Contains("OneDrive", StringComparison.OrdinalIgnoreCase))
        {
            result.Notes.Add("Documents is redirected through OneDrive. Pause sync while changing settings if Call of Duty reports repeated config conflicts.");
        }

        var settingsFiles = EnumerateSettings(directory);
        result.SettingsFilesChecked = settingsFiles.Count;
        // An empty scan returns early with Success false and Status at its default value, before
        // any write test.
        if (settingsFiles.Count == 0)
        {
            result.Summary = "The Call of Duty folder exists, but no supported player setting files were found. Open the in-game settings, apply a change, exit normally, and retry.";
            return result;
        }

        var folderWritable = TestDirectoryWritable(directory, result);
        if (apply)
        {
            // The repair call sits left of || so it runs on every apply, even when the probe
            // already passed; a failed repair keeps the earlier probe result.
            folderWritable = TryRepairPermissions(directory, result) || folderWritable;
        }

        if (folderWritable && apply)
        {
            // Folder attributes are cleared only when one of the write checks passed.
            TryClearReadOnlyDirectories(directory, result);
        }

        var repaired = 0;
        var failed = 0;
        foreach (var file in settingsFiles)
        {
            try
            {
                var attributes = File.GetAttributes(file);
                // Files that are already writable are neither counted nor backed up.
                if (!attributes.HasFlag(FileAttributes.ReadOnly)) continue;

                result.Notes.Add("Read-only settings file: " + file);
                if (!apply)
                {
                    result.IssuesFound++;
                    continue;
                }

                var backupRoot = Path.Combine(directory, "DorneVik-Backups", DateTime.Now.ToString("yyyy-MM-dd"));
                // The backup keeps the file's relative path and adds eight hex characters of a new
                // GUID, e.g. players\config.cfg becomes players\config.cfg.1a2b3c4d.bak under
                // today's dated folder, so repeated runs on one day do not collide with overwrite
                // false.
                var backup = Path.Combine(backupRoot, Path.GetRelativePath(directory, file) + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".bak");
                Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                // The copy comes before the attribute change, so a failed copy throws into the
                // catch and leaves that file untouched.
                File.Copy(file, backup, overwrite: false);
                File.SetAttributes(file, attributes & ~FileAttributes.ReadOnly);
                // Re-reading the attributes confirms the change; if the flag is still set the file
                // counts as failed, not repaired.
                if (File.GetAttributes(file).HasFlag(FileAttributes.ReadOnly))
                {
                    throw new IOException("The Read-only attribute remained after the repair.");
                }

                repaired++;
                result.BackupFiles.Add(backup);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Only IO and access errors are caught per file, so one locked file does not stop
                // the loop.
                failed++;
                result.Notes.Add($"Could not repair '{Path.GetFileName(file)}': {exception.Message}");
            }
        }

        try
        {
            // Conflict files are only listed, never moved or deleted; Take(50) caps how many notes
            // are added, and a scan error ends the listing with a note.
            var conflicted = Directory.EnumerateFiles(directory, "*conflict*", SearchOption.AllDirectories).Take(50);
            foreach (var file in conflicted)
            {
                result.Notes.Add("Cloud conflict file preserved for review: " + file);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            result.Notes.Add("Some cloud-conflict files could not be scanned: " + exception.Message);
        }

        // Success is computed before an unwritable folder is added to IssuesFound. In apply mode
        // the loop never raises IssuesFound, so Success reduces to a writable folder with no
        // failed files. In diagnose mode any Read-only file makes it false, because nothing is
        // repaired.
        result.Success = folderWritable && failed == 0 && (result.IssuesFound == 0 || repaired > 0);
        if (!folderWritable)
        {
            result.IssuesFound++;
        }

        // Worked example: a writable folder in apply mode with two files repaired and one failed
        // gives Limited with Success false, and the same run with no failures gives Ready. An
        // unwritable folder, or a diagnose run that found a Read-only file, gives ActionRequired.
        result.Status = folderWritable && (result.IssuesFound <= 0 || repaired != 0)
            ? failed > 0 ? CodRepairStatus.Limited : CodRepairStatus.Ready
            : CodRepairStatus.ActionRequired;
        result.SettingsFilesRepaired = repaired;
        // The summary prefers the repaired count, then the success text, then the failure text.
        result.Summary = repaired > 0
            ? $"Removed the Read-only attribute from {repaired} Call of Duty settings file(s). Backups were created before each change. Restart the game and verify that settings now persist."
            : result.Success
                ? $"Checked {settingsFiles.Count} settings file(s). The folder is writable and no Read-only config files were found. If settings still reset, finish the cloud/launcher checks listed below."
                : "Call of Duty cannot reliably save settings because the player folder is not writable or one or more config files remain locked. No game config content was changed.";
        result.Notes.Add("Always exit Call of Duty normally after changing settings. A crash or force-close can discard the final config write.");
        result.Notes.Add("If Windows Controlled Folder Access blocks saving, allow only the verified Call of Duty executable through Windows Security. Do not disable ransomware protection globally.");
        result.Notes.Add("If the problem continues, pause OneDrive/Battle.net/Steam cloud sync for one test, launch as the same Windows user, apply one setting, exit, and relaunch.");
        result.Notes.Add("Use Battle.net Scan and Repair or Steam Verify Files next if the save remains unstable. Do not delete the players folder before making a backup.");
        return result;
    }

    /// <summary>
    /// Prefers the exact "Call of Duty" folder, otherwise the most recently written folder whose
    /// name starts with that text; with no match or an enumeration error it returns the exact path,
    /// which may not exist.
    /// </summary>
    private static string ResolveSettingsDirectory(string documents)
    {
        var exact = Path.Combine(documents, "Call of Duty");
        if (Directory.Exists(exact))
        {
            return exact;
        }

        try
        {
            return Directory.EnumerateDirectories(documents)
                .Where(path => Path.GetFileName(path).StartsWith("Call of Duty", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(Directory.GetLastWriteTimeUtc)
                .FirstOrDefault() ?? exact;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return exact;
        }
    }

    private static bool TryRepairPermissions(string directory, CodSettingsRepairResult result)
    {
        if (!OperatingSystem.IsWindows())
        {
            // On other systems no repair is reported, and the caller keeps its earlier probe
            // result.
            return false;
        }

        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var sid = identity.User?.Value ?? "";
            if (string.IsNullOrWhiteSpace(sid))
            {
                // An empty SID is turned into an exception so it ends in the shared catch with a
                // note.
                throw new InvalidOperationException("The current Windows user SID was unavailable.");
            }

            var backupDirectory = Path.Combine(directory, "DorneVik-Backups", DateTime.Now.ToString("yyyy-MM-dd"));
            Directory.CreateDirectory(backupDirectory);
            var backup = Path.Combine(backupDirectory, "settings-acl-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".txt");
            // icacls /save writes the current ACLs of the whole tree (/T) to the backup file,
            // continuing past errors (/C) without listing each entry (/Q); a nonzero exit stops
            // before any grant is made.
            var aclBackup = CommandRunner.Run("icacls.exe", $"\"{directory}\" /save \"{backup}\" /T /C /Q", 20_000);
            if (aclBackup.ExitCode != 0)
            {
                throw new InvalidOperationException("ACL backup failed: " + aclBackup.Output.Trim());
            }
            result.BackupFiles.Add(backup);

            // Grants Full Control to the current user's SID, inherited by files (OI) and
            // subfolders (CI), across the tree.
            var grant = CommandRunner.Run(
                "icacls.exe",
                $"\"{directory}\" /grant *{sid}:(OI)(CI)F /T /C /Q",
                30_000);
            if (grant.ExitCode != 0)
            {
                throw new InvalidOperationException("Current-user permission repair failed: " + grant.Output.Trim());
            }

            // Re-enable inherited parent ACLs, while preserving the folder's own explicit rights.
            var inheritance = CommandRunner.Run(
                "icacls.exe",
                "\"" + directory + "\" /inheritance:e /T /C /Q",
                30_000);
            if (inheritance.ExitCode != 0)
            {
                throw new InvalidOperationException("ACL inheritance repair failed: " + inheritance.Output.Trim());
            }

            // The method returns true only when a fresh write probe passes after all three icacls
            // steps succeeded.
            var writable = TestDirectoryWritable(directory, result);
            if (writable)
            {
                result.Notes.Add("Restored Full Control for the current Windows user on the Call of Duty settings tree and verified a write.");
            }

            return writable;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or TimeoutException or System.ComponentModel.Win32Exception)
        {
            result.Notes.Add("The settings-folder ACL could not be repaired safely: " + exception.Message);
            return false;
        }
    }

    private static void TryClearReadOnlyDirectories(string directory, CodSettingsRepairResult result)
    {
        var changed = 0;
        try
        {
            // The root folder is included along with every subfolder; enumeration is lazy, so an
            // access error partway through ends the pass with the error note instead of the count
            // note.
            var paths = new[] { directory }.Concat(Directory.EnumerateDirectories(directory, "*", SearchOption.AllDirectories));
            foreach (var path in paths)
            {
                var attributes = File.GetAttributes(path);
                if (!attributes.HasFlag(FileAttributes.ReadOnly)) continue;
                File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
                changed++;
            }

            if (changed > 0)
            {
                result.Notes.Add($"Cleared Read-only from {changed} settings directory/folder record(s).");
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            result.Notes.Add("Some settings directory attributes could not be cleared: " + exception.Message);
        }
    }

    /// <summary>
    /// Matches a game name containing "Call of Duty" or "Warzone", or a process name starting with
    /// "cod", all ignoring case.
    /// </summary>
    private static bool IsCallOfDuty(InstalledGameProfile game)
        => game.GameName.Contains("Call of Duty", StringComparison.OrdinalIgnoreCase)
            || game.GameName.Contains("Warzone", StringComparison.OrdinalIgnoreCase)
            || game.ProcessName.StartsWith("cod", StringComparison.OrdinalIgnoreCase);

    private static List<string> EnumerateSettings(string directory)
    {
        var files = new List<string>();
        try
        {
            // Reparse points are skipped and inaccessible entries ignored, so linked folders are
            // not followed and one denied subfolder does not end the scan.
            foreach (var file in Directory.EnumerateFiles(directory, "*", new EnumerationOptions
            {
                RecurseSubdirectories = true,
                AttributesToSkip = FileAttributes.ReparsePoint,
                IgnoreInaccessible = true
            }))
            {
                // The scan stops after 500 matching files; any other IO or access error ends it
                // early and returns the files found so far.
                if (files.Count >= 500)
                {
                    break;
                }

                var relative = Path.GetRelativePath(directory, file);
                // A file qualifies when its relative path contains players, config or settings, or
                // its own name contains option. It must also have a listed extension and lie
                // outside the backup folder, so backups made here are never rescanned or repaired.
                var isSettingsLocation = relative.Contains("players", StringComparison.OrdinalIgnoreCase)
                    || relative.Contains("config", StringComparison.OrdinalIgnoreCase)
                    || relative.Contains("settings", StringComparison.OrdinalIgnoreCase)
                    || Path.GetFileName(file).Contains("option", StringComparison.OrdinalIgnoreCase);
                if (isSettingsLocation
                    && SettingExtensions.Contains(Path.GetExtension(file))
                    && !file.Contains("DorneVik-Backups", StringComparison.OrdinalIgnoreCase))
                {
                    files.Add(file);
                }
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        return files;
    }

    private static bool TestDirectoryWritable(string directory, CodSettingsRepairResult result)
    {
        // The GUID in the probe name keeps it from colliding with real files; the probe is
        // written, read back and always removed in finally, and errors while deleting it are
        // ignored.
        var probe = Path.Combine(directory, ".dornevik-write-check-" + Guid.NewGuid().ToString("N"));
        try
        {
            File.WriteAllText(probe, "ok");
            return File.ReadAllText(probe) == "ok";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            result.Notes.Add("The settings folder failed a non-destructive write test: " + exception.Message);
            return false;
        }
        finally
        {
            try
            {
                if (File.Exists(probe))
                {
                    File.Delete(probe);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}

/// <summary>
/// Filled in by Repair: Notes gathers findings and advice lines in order, and BackupFiles lists
/// both file copies and ACL save files.
/// </summary>
public sealed class CodSettingsRepairResult
{
    public bool Success { get; set; }
    public int SettingsFilesChecked { get; set; }
    public int SettingsFilesRepaired { get; set; }
    public int IssuesFound { get; set; }
    public CodRepairStatus Status { get; set; }
    public string Summary { get; set; } = "";
    public string SettingsDirectory { get; set; } = "";
    public List<string> BackupFiles { get; } = [];
    public List<string> Notes { get; } = [];
}
