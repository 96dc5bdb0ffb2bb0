/*
 * Measures and deletes files under a fixed set of temp, cache and crash-report folders, and
 * flushes the DNS cache as a command target. A target provider supplies the list. Scan calls it
 * once per scan, writes file counts and byte totals onto those same target objects and returns
 * them in a report. Clean takes whichever targets the caller selects and does not need a prior
 * Scan. It deletes file by file, counts locked files as skipped rather than failing, and then
 * removes emptied subfolders.
 */
using System.Collections;
using System.IO;
using DorneVik.Optimizations;

namespace DorneVik.Services;

/// <summary>One safe, reclaimable storage location. All paths are user or system TEMP/cache roots.</summary>
public sealed class CleanupTarget
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Description { get; init; }
    public IReadOnlyList<string> Directories { get; init; } = Array.Empty<string>();
    public bool IsCommand { get; init; }
    public int FileCount { get; set; }
    public long TotalBytes { get; set; }
    /// <summary>
    /// 1048576 bytes make one MiB, so 5242880 bytes show as 5.0.
    /// </summary>
    public double ReclaimableMb => TotalBytes / 1048576.0;
}

public sealed class CleanupScanReport
{
    public DateTime ScannedAtUtc { get; init; } = DateTime.UtcNow;
    public List<CleanupTarget> Targets { get; } = new();
    /// <summary>
    /// Totals are recomputed from Targets on every read. Command targets add zero because their
    /// counts are never set.
    /// </summary>
    public long TotalBytes => Targets.Sum(t => t.TotalBytes);
    public double TotalReclaimableMb => TotalBytes / 1048576.0;
    public int TotalFiles => Targets.Sum(t => t.FileCount);
}

public sealed class CleanupExecutionReport
{
    public int FilesDeleted { get; set; }
    public long BytesFreed { get; set; }
    public double MbFreed => BytesFreed / 1048576.0;
    public int SkippedLockedFiles { get; set; }
    public List<string> CompletedTargets { get; } = new();
    public List<string> Errors { get; } = new();
}

/// <summary>
/// Recovers storage by removing disposable temp, cache and crash files. The registry is never written and every
/// file delete is protected; files still locked by a running program are counted and skipped without failing.
/// </summary>
public sealed class SystemCleanupService
{
    /// <summary>
    /// The default provider builds new target objects on each call, so counts from an earlier scan
    /// do not carry over.
    /// </summary>
    private readonly Func<IReadOnlyList<CleanupTarget>> _targetProvider;

    public SystemCleanupService() : this(BuildDefaultTargets) { }
    public SystemCleanupService(Func<IReadOnlyList<CleanupTarget>> targetProvider) => _targetProvider = targetProvider;

    public CleanupScanReport Scan()
    {
        var report = new CleanupScanReport();
        foreach (var target in _targetProvider())
        {
            // Command targets are listed without measurement, so their FileCount and TotalBytes
            // keep their prior values.
            if (target.IsCommand) { report.Targets.Add(target); continue; }

            long bytes = 0;
            int files = 0;
            // Roots that do not exist are filtered out instead of raising errors.
            foreach (var root in target.Directories.Where(Directory.Exists))
            {
                try
                {
                    // Enumeration is lazy, so a failure partway through a root stops that root but
                    // keeps the bytes and files already counted.
                    foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                    {
                        // A file deleted between enumeration and reading its length is left out of
                        // both totals.
                        try { var info = new FileInfo(file); bytes += info.Length; files++; }
                        catch { /* vanished between enumerate and stat */ }
                    }
                }
                catch { /* unreadable directory — skip, never throw */ }
            }
            target.FileCount = files;
            target.TotalBytes = bytes;
            report.Targets.Add(target);
        }
        return report;
    }

    public CleanupExecutionReport Clean(IEnumerable<CleanupTarget> selectedTargets)
    {
        var report = new CleanupExecutionReport();
        foreach (var target in selectedTargets)
        {
            // Only the command target with id "dns-cache" runs a command. Success is judged solely
            // by a zero exit code.
            if (target.IsCommand && target.Id == "dns-cache")
            {
                var (exitCode, _) = CommandRunner.Run("ipconfig.exe", "/flushdns", 10000);
                if (exitCode == 0) report.CompletedTargets.Add(target.Name);
                else report.Errors.Add($"{target.Name}: exit code {exitCode}");
                continue;
            }

            foreach (var root in target.Directories.Where(Directory.Exists))
            {
                try
                {
                    foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                    {
                        try
                        {
                            var info = new FileInfo(file);
                            // The size is captured before deletion, because Length cannot be read
                            // once the file is gone.
                            long size = info.Length;
                            // Clearing the read-only flag first keeps Delete from refusing
                            // read-only files.
                            info.IsReadOnly = false;
                            info.Delete();
                            report.FilesDeleted++;
                            report.BytesFreed += size;
                        }
                        catch (IOException) { report.SkippedLockedFiles++; }
                        catch (UnauthorizedAccessException) { report.SkippedLockedFiles++; }
                    }
                    // Pruning runs after the file pass, so folders emptied by it can be removed.
                    // The root itself is never deleted.
                    PruneEmptyDirectories(root);
                }
                catch (Exception ex) { report.Errors.Add($"{target.Name}: {ex.Message}"); }
            }
            // The target is recorded as completed even when some files were skipped or a root
            // reported an error.
            report.CompletedTargets.Add(target.Name);
        }
        return report;
    }

    /// <summary>
    /// Post-order recursion removes nested empty chains from the bottom up. For root/a/b with no
    /// files, b is deleted first, which empties a, and then a is deleted.
    /// </summary>
    private static void PruneEmptyDirectories(string root)
    {
        try
        {
            foreach (var sub in Directory.GetDirectories(root))
            {
                PruneEmptyDirectories(sub);
                // The emptiness check comes just before the delete, so a folder holding a locked
                // file survives.
                try { if (!Directory.EnumerateFileSystemEntries(sub).Any()) Directory.Delete(sub); }
                catch { /* keep non-empty or locked directories */ }
            }
        }
        catch { }
    }

    /// <summary>
    /// Folder paths are resolved at call time from the current user's environment, so per-user
    /// roots follow the running account.
    /// </summary>
    private static IReadOnlyList<CleanupTarget> BuildDefaultTargets()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        return new[]
        {
            new CleanupTarget
            {
                // Ids identify targets in code. "dns-cache" must match the check in Clean, or the
                // flush never runs.
                Id = "user-temp",
                Name = "Windows User Temp Files",
                Description = "Temporary installer and app files in %TEMP%.",
                Directories = new[] { Path.GetTempPath() }
            },
            new CleanupTarget
            {
                Id = "system-temp",
                Name = "Windows System Temp Files",
                Description = "System-wide temporary files in Windows\\Temp.",
                Directories = new[] { Path.Combine(windowsDir, "Temp") }
            },
            new CleanupTarget
            {
                Id = "dx-shader-cache",
                Name = "DirectX Shader Cache",
                Description = "Stale Direct3D compiled shaders (rebuilt cleanly on next game launch).",
                Directories = new[] { Path.Combine(localAppData, "D3DSCache") }
            },
            new CleanupTarget
            {
                Id = "gpu-shader-cache",
                Name = "NVIDIA / AMD GPU Shader Caches",
                Description = "Stale DXCache and GLCache files that can cause shader stutter after driver updates.",
                Directories = new[]
                {
                    Path.Combine(localAppData, "NVIDIA", "DXCache"),
                    Path.Combine(localAppData, "NVIDIA", "GLCache"),
                    Path.Combine(localAppData, "AMD", "DxCache"),
                    Path.Combine(localAppData, "AMD", "GLCache")
                }
            },
            new CleanupTarget
            {
                Id = "crash-dumps",
                Name = "Crash Dumps & Error Reports",
                Description = "Old .dmp files and queued Windows Error Reporting logs.",
                Directories = new[]
                {
                    Path.Combine(localAppData, "CrashDumps"),
                    Path.Combine(programData, "Microsoft", "Windows", "WER", "ReportQueue")
                }
            },
            new CleanupTarget
            {
                Id = "browser-caches",
                Name = "Browser Disk Caches (Edge / Chrome / Brave)",
                Description = "Cached web assets from background browsers without touching logins or bookmarks.",
                Directories = new[]
                {
                    Path.Combine(localAppData, "Microsoft", "Edge", "User Data", "Default", "Cache", "Cache_Data"),
                    Path.Combine(localAppData, "Google", "Chrome", "User Data", "Default", "Cache", "Cache_Data"),
                    Path.Combine(localAppData, "BraveSoftware", "Brave-Browser", "User Data", "Default", "Cache", "Cache_Data")
                }
            },
            new CleanupTarget
            {
                Id = "wu-download-cache",
                Name = "Windows Update Download Cache",
                Description = "Leftover downloaded update packages in SoftwareDistribution\\Download.",
                Directories = new[] { Path.Combine(windowsDir, "SoftwareDistribution", "Download") }
            },
            new CleanupTarget
            {
                Id = "dns-cache",
                Name = "DNS Resolver Cache",
                Description = "Flushes stale DNS lookups for cleaner matchmaking & server routing.",
                IsCommand = true
            }
        };
    }
}
