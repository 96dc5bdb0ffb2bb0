/*
 * Exercises the game library, game problem, cleanup, registry, overlay, feedback, fleet and update
 * services against real files, registry keys and a local server. TempFolder gives a test a private
 * directory that is removed with its contents, and some tests also create registry keys or folders
 * outside it, which their finally blocks remove again. Most tests follow one pattern: build the
 * disk or registry state a service reads, run the service, then check both its result and what it
 * left behind. Several do that last check through a fresh service instance on the same data
 * folder, which shows the state was saved.
 */
using System.Text;
using DorneVik.Licensing;
using DorneVik.Models;
using DorneVik.Services;
using Microsoft.Win32;

namespace DorneVik.Tests;

/// <summary>A folder under the temp directory that is deleted with everything the test put in it.</summary>
internal sealed class TempFolder : IDisposable
{
    /// <summary>
    /// A new Guid in N format, 32 hex digits, keeps folders from different runs from colliding.
    /// </summary>
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dornevik-games-" + Guid.NewGuid().ToString("N"));
    public TempFolder() => Directory.CreateDirectory(Path);

    /// <summary>
    /// Creates any missing parent folders of the relative path and returns the full path, so
    /// callers can pass it on or change its attributes.
    /// </summary>
    public string Write(string relative, string content)
    {
        var file = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
        File.WriteAllText(file, content);
        return file;
    }

    public void Dispose()
    {
        // Attributes are reset to Normal first because a read-only file, such as the one the
        // cleanup test makes, can stop the recursive delete.
        foreach (var file in Directory.EnumerateFiles(Path, "*", SearchOption.AllDirectories)) File.SetAttributes(file, FileAttributes.Normal);
        Directory.Delete(Path, true);
    }
}

public class GameLibraryTests
{
    [Fact]
    public void ScanFindsSteamAndEpicGamesAndKeepsTheLibrary()
    {
        using var temp = new TempFolder();
        var steam = System.IO.Path.Combine(temp.Path, "Steam");
        var library = System.IO.Path.Combine(temp.Path, "SteamLibrary");
        // libraryfolders.vdf lists two libraries, the Steam folder itself and a separate
        // SteamLibrary folder, so the scan has to follow the second path to reach the game
        // manifest.
        temp.Write("Steam/steamapps/libraryfolders.vdf",
            $"\"libraryfolders\"\n{{\n\t\"0\"\n\t{{\n\t\t\"path\"\t\t\"{steam}\"\n\t}}\n\t\"1\"\n\t{{\n\t\t\"path\"\t\t\"{library}\"\n\t}}\n}}\n");
        temp.Write("SteamLibrary/steamapps/appmanifest_730.acf",
            "\"AppState\"\n{\n\t\"appid\"\t\t\"730\"\n\t\"name\"\t\t\"Counter-Strike 2\"\n\t\"installdir\"\t\t\"Counter-Strike Global Offensive\"\n}\n");
        // The only file under the install directory is 4096 bytes, which is the size the scan must
        // report for the game.
        temp.Write("SteamLibrary/steamapps/common/Counter-Strike Global Offensive/game/cs2.bin", new string('x', 4096));
        // localconfig.vdf under a user folder supplies the store playtime of 120 minutes for app
        // 730.
        temp.Write("Steam/userdata/42/config/localconfig.vdf",
            "\"UserLocalConfigStore\"{\"Software\"{\"Valve\"{\"Steam\"{\"apps\"{\"730\"{\"Playtime\" \"120\" \"LastPlayed\" \"1765000000\"}}}}}}");
        var fortnite = System.IO.Path.Combine(temp.Path, "Epic Games", "Fortnite");
        Directory.CreateDirectory(fortnite);
        // The Epic manifest points InstallLocation at the Fortnite folder created above; its
        // Manifests folder is named to the service through the AppDataPath registry value set
        // next.
        temp.Write("EpicData/Manifests/4C1A.item",
            $"{{\"DisplayName\":\"Fortnite\",\"InstallLocation\":\"{fortnite}\",\"LaunchExecutable\":\"FortniteGame/Binaries/Win64/FortniteLauncher.exe\",\"AppName\":\"Fortnite\",\"AppCategories\":[\"public\",\"games\",\"applications\"]}}");
        const string epicKey = @"SOFTWARE\WOW6432Node\Epic Games";
        // The finally block deletes the whole Epic Games key, and passing false stops it from
        // throwing if the key is already gone.
        using (var epic = Registry.LocalMachine.CreateSubKey(epicKey + @"\EpicGamesLauncher"))
            epic.SetValue("AppDataPath", System.IO.Path.Combine(temp.Path, "EpicData"));
        try
        {
            var data = System.IO.Path.Combine(temp.Path, "data");
            var service = new UserGameLibraryService(data, new GameKnowledgeService());
            var inventory = new HardwareInventory { GameClients = [new GameClientInfo { Name = "Steam", InstallPath = steam }] };

            var result = service.ScanAndSave(inventory, null, CancellationToken.None);

            var cs2 = Assert.Single(result.Games, game => game.GameName == "Counter-Strike 2");
            Assert.Equal(("Steam", "730", "cs2", 120), (cs2.Launcher, cs2.StoreAppId, cs2.ProcessName, cs2.StorePlaytimeMinutes));
            Assert.Equal(4096, cs2.SizeOnDiskBytes);
            var epicGame = Assert.Single(result.Games, game => game.GameName == "Fortnite");
            Assert.Equal(("Epic Games", fortnite), (epicGame.Launcher, epicGame.InstallPath));
            // Both games were found on disk in this scan, so both must be flagged
            // VerifiedThisScan.
            Assert.Equal(2, result.Games.Count(game => game.VerifiedThisScan));
            // A second service on the same data folder lists both games, which shows ScanAndSave
            // saved them.
            Assert.Equal(new[] { "Counter-Strike 2", "Fortnite" }, new UserGameLibraryService(data, new GameKnowledgeService()).Games.Select(game => game.GameName).OrderBy(name => name));
        }
        finally
        {
            Registry.LocalMachine.DeleteSubKeyTree(epicKey, false);
        }
    }

    [Fact]
    public void PlaysAreCountedAndSurviveARescanThatNoLongerFindsTheGame()
    {
        using var temp = new TempFolder();
        var exe = temp.Write("Games/Valorant/VALORANT.exe", "");
        var service = new UserGameLibraryService(System.IO.Path.Combine(temp.Path, "data"), new GameKnowledgeService());
        var running = new DetectedGame { ProcessName = "VALORANT", ExecutablePath = exe };

        // Only the completed session counts: the two MarkPlayed calls are expected to leave
        // PlayCount at 1.
        service.MarkPlayed(running, sessionCompleted: false);
        service.MarkPlayed(running, sessionCompleted: true);
        // The lower-case key is expected to match the game recorded under the process name
        // VALORANT.
        service.RecordOptimizationUpdate("valorant", null);
        // Passing the running game lets the scan add it although no launcher lists it, under the
        // name Valorant.
        var found = service.ScanAndSave(new HardwareInventory(), running, CancellationToken.None);
        var game = Assert.Single(found.Games);
        Assert.Equal(("Valorant", 1, 1, true), (game.GameName, game.PlayCount, game.OptimizationUpdates, game.VerifiedThisScan));

        // A rescan without the running game keeps the entry and its counts but clears
        // VerifiedThisScan, and Find returns that same object.
        var rescanned = service.ScanAndSave(new HardwareInventory(), null, CancellationToken.None);
        var kept = Assert.Single(rescanned.Games);
        Assert.Equal((1, 1, false), (kept.PlayCount, kept.OptimizationUpdates, kept.VerifiedThisScan));
        Assert.Same(kept, service.Find("VALORANT"));
    }
}

public class GameProblemTests
{
    [Fact]
    public void ScanFindsAKnownProblemInTheRunningGamesLogAndTheSafeFixApplies()
    {
        using var temp = new TempFolder();
        var exe = temp.Write("cs2/cs2.exe", "");
        // A log line mentioning packet loss sits next to the executable, where the scan is
        // expected to read it.
        temp.Write("cs2/console.log", "[net] server reports packet loss 4% on this route\n");
        var profile = new GameKnowledgeService().Match("cs2")!;

        // The empty inventory, network stats and list keep other sources quiet, so the log line
        // decides the finding.
        var report = new GameDiagnosticService().Scan(profile, new DetectedGame { ProcessName = "cs2", ExecutablePath = exe },
            new HardwareInventory(), new NetworkStats(), []);

        Assert.Equal("Running from " + exe, report.Installation);
        Assert.Contains(report.ScannedArtifacts, artifact => artifact.Contains("console.log"));
        // Exactly one finding is marked likely, in the Network category at confidence 82, and its
        // evidence quotes the matched word packet.
        var likely = Assert.Single(report.Findings, finding => finding.LikelyDetected);
        Assert.Equal(("Network", 82), (likely.Category, likely.Confidence));
        Assert.Contains("\"packet\"", likely.Evidence);

        // One attempt and one success are expected, with a DNS cache flush as the action taken.
        var repair = new GameProblemRepairService().TryFix(profile, null, report);

        Assert.Equal((1, 1), (repair.Attempted, repair.Repaired));
        Assert.Contains(repair.Notes, note => note.StartsWith("Flushed the Windows DNS cache"));
    }

    [Fact]
    public void CallOfDutySettingsRepairClearsAReadOnlySettingsFileAfterABackup()
    {
        // This uses the real Documents folder, and the test fails at once if a Call of Duty folder
        // already exists, because the finally block deletes that folder outright.
        var folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Call of Duty");
        Assert.False(Directory.Exists(folder));
        var settings = System.IO.Path.Combine(folder, "players", "options.4.cod24.cst.txt");
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(settings)!);
        File.WriteAllText(settings, "VideoMemoryScale:0.85");
        // The read-only settings file is the issue that Diagnose must count without touching and
        // that Repair must clear after taking a backup.
        File.SetAttributes(settings, FileAttributes.ReadOnly);
        try
        {
            var game = new InstalledGameProfile { GameName = "Call of Duty: Warzone", ProcessName = "cod" };
            var service = new CodSettingsRepairService();

            var diagnosis = service.Diagnose(game);
            Assert.Equal((CodRepairStatus.ActionRequired, 1), (diagnosis.Status, diagnosis.IssuesFound));
            Assert.True(File.GetAttributes(settings).HasFlag(FileAttributes.ReadOnly));

            var repair = service.Repair(game);
            Assert.Equal((true, CodRepairStatus.Ready, 1), (repair.Success, repair.Status, repair.SettingsFilesRepaired));
            Assert.False(File.GetAttributes(settings).HasFlag(FileAttributes.ReadOnly));
            // The single backup file holds the settings text unchanged.
            Assert.Equal("VideoMemoryScale:0.85", File.ReadAllText(Assert.Single(repair.BackupFiles)));
        }
        finally
        {
            // The attribute is cleared first so the recursive delete is not blocked, whether or
            // not the repair ran.
            File.SetAttributes(settings, FileAttributes.Normal);
            Directory.Delete(folder, true);
        }
    }
}

public class CleanupAndRegistryTests
{
    [Fact]
    public void CleanupCountsAndEmptiesTheChosenTargetOnly()
    {
        using var temp = new TempFolder();
        // Three files: 100 bytes in a subfolder and 50 read-only bytes in the cache target, and 4
        // bytes in the other target; Scan covers both targets, 3 files and 154 bytes.
        temp.Write("cache/sub/a.tmp", new string('a', 100));
        File.SetAttributes(temp.Write("cache/b.tmp", new string('b', 50)), FileAttributes.ReadOnly);
        var kept = temp.Write("other/keep.tmp", "keep");
        var targets = new[]
        {
            new CleanupTarget { Id = "cache", Name = "Cache", Description = "", Directories = [System.IO.Path.Combine(temp.Path, "cache")] },
            new CleanupTarget { Id = "other", Name = "Other", Description = "", Directories = [System.IO.Path.Combine(temp.Path, "other")] }
        };
        var service = new SystemCleanupService(() => targets);

        var scan = service.Scan();
        // Clean gets only the cache target, so it frees 100 + 50 = 150 bytes from 2 files, the
        // read-only one included with no skips, and leaves keep.tmp in place.
        var clean = service.Clean([targets[0]]);

        Assert.Equal((3, 154L), (scan.TotalFiles, scan.TotalBytes));
        Assert.Equal((2, 150L, 0), (clean.FilesDeleted, clean.BytesFreed, clean.SkippedLockedFiles));
        // The subfolder must go too, since the cache directory is expected to have no entries at
        // all.
        Assert.Empty(Directory.EnumerateFileSystemEntries(System.IO.Path.Combine(temp.Path, "cache")));
        Assert.True(File.Exists(kept));
    }

    [Fact]
    public void RegistryHealthFlagsAStartupEntryWhoseFileIsMissingAndRemovesItAfterALedger()
    {
        using var temp = new TempFolder();
        const string runKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string storeKey = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Compatibility Assistant\Store";
        // The Run value quotes the path of an executable that does not exist and adds an argument,
        // so the scan must separate the path from the argument to find the missing file.
        using (var run = Registry.CurrentUser.CreateSubKey(runKey)) run.SetValue("DorneVikTestMissing", "\"C:\\Missing\\app.exe\" -silent");
        // The compatibility store keeps binary values, which the ledger must hold as data.
        using (var store = Registry.CurrentUser.CreateSubKey(storeKey)) store.SetValue(@"C:\Missing\old.exe", new byte[] { 0x53, 0x41, 0x43, 0x50 });
        try
        {
            var service = new RegistryHealthService(temp.Path);

            var issues = service.Scan();
            // The binary value's backup is its four bytes as uppercase hex, two digits per byte.
            Assert.Equal("53414350", Assert.Single(issues, found => found.ValueName == @"C:\Missing\old.exe").BackupValue);
            var issue = Assert.Single(issues, found => found.ValueName == "DorneVikTestMissing");
            // FixAll gets only the startup issue; the test expects one removal, no errors, and one
            // ledger file under registry-backups that still names app.exe.
            var (fixedCount, errors) = service.FixAll([issue]);

            Assert.Equal(("User Startup", 1), (issue.Category, fixedCount));
            Assert.Empty(errors);
            using (var run = Registry.CurrentUser.OpenSubKey(runKey)) Assert.Null(run!.GetValue("DorneVikTestMissing"));
            var ledger = Assert.Single(Directory.GetFiles(System.IO.Path.Combine(temp.Path, "registry-backups")));
            Assert.Contains("app.exe", File.ReadAllText(ledger));
        }
        finally
        {
            // Cleanup runs whether or not the fix did: the Run value is removed if present, and
            // the compatibility store key tree is deleted.
            using var run = Registry.CurrentUser.CreateSubKey(runKey);
            run.DeleteValue("DorneVikTestMissing", false);
            Registry.CurrentUser.DeleteSubKeyTree(storeKey, false);
        }
    }
}

public class OverlaySettingsTests
{
    [Fact]
    public void SettingsAndNamedLayoutsRoundTripAndOutOfRangePositionsAreRefused()
    {
        using var temp = new TempFolder();
        var data = System.IO.Path.Combine(temp.Path, "data");
        var service = new OverlaySettingsService(data);
        var settings = service.Current;
        settings.ShowPing = false;
        settings.HasCustomPosition = true;
        settings.CustomX = 120;
        settings.CustomY = 80;
        service.Save(settings);
        // The name is given with spaces and later loaded as raid, and the layout list shows it as
        // Raid, so the name is expected to be trimmed and matched without regard to case.
        service.SaveLayout(" Raid ");
        var changed = service.Current;
        changed.ShowFps = false;
        // ShowFps is switched off only after the layout was saved, so loading the layout must
        // switch it back on.
        service.Save(changed);

        Assert.True(service.LoadLayout("raid"));
        Assert.Throws<ArgumentOutOfRangeException>(() => service.Save(new OverlaySettings { CustomX = 20001 }));

        // A new service on the same folder sees the layout's values, so LoadLayout also saved them
        // as the current settings.
        var reloaded = new OverlaySettingsService(data).Current;
        Assert.Equal((true, false, true, 120, 80), (reloaded.ShowFps, reloaded.ShowPing, reloaded.HasCustomPosition, reloaded.CustomX, reloaded.CustomY));
        var export = System.IO.Path.Combine(temp.Path, "layouts.json");
        service.ExportLayouts(export);
        var elsewhere = new OverlaySettingsService(System.IO.Path.Combine(temp.Path, "other"));
        // Importing the export into an empty folder brings across one layout, with ShowPing still
        // off.
        Assert.Equal(1, elsewhere.ImportLayouts(export));
        Assert.False(Assert.Single(elsewhere.Layouts, layout => layout.Name == "Raid").Settings!.ShowPing);

        // A layouts file that cannot be read is not overwritten with the one layout being saved.
        var layouts = System.IO.Path.Combine(data, "overlay-layouts.json");
        // Keeping only the first 20 characters leaves JSON that cannot be parsed.
        var damaged = File.ReadAllText(layouts)[..20];
        File.WriteAllText(layouts, damaged);
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => service.SaveLayout("PvP"));
        Assert.Equal(damaged, File.ReadAllText(layouts));
    }
}

/// <summary>Through the stand-in server that test.sh starts and names in DORNEVIK_API_ORIGIN.</summary>
public class FeedbackFleetAndUpdateTests
{
    /// <summary>
    /// Binding port 0 lets the system pick a free loopback port, and stopping the listener right
    /// away leaves nothing listening, so requests to that port are expected to fail to connect.
    /// </summary>
    private static int ClosedPort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task FeedbackIsSentOrQueuedWhileTheServerIsDownAndTheRetrySendsIt()
    {
        using var temp = new TempFolder();
        var queue = System.IO.Path.Combine(temp.Path, "feedback-queue.json");
        // Every submission uses the same text, rating and context; only the kind and the service's
        // HTTP client change.
        Task<FeedbackSubmitResult> Submit(FeedbackService service, string kind) =>
            service.SubmitAsync(kind, "Overlay flickers", "The overlay flickers when the game starts in fullscreen.", 4, "", LicenseTier.Free, "cs2", "App=1.0.0; Sensors=3");

        var sent = await Submit(new FeedbackService(temp.Path), "problem");
        // complaint is not one of the accepted kinds, so it is refused rather than sent or queued.
        var refused = await Submit(new FeedbackService(temp.Path), "complaint");
        var down = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{ClosedPort()}/api/v1/") };
        var queued = await Submit(new FeedbackService(temp.Path, down), "suggestion");

        // Feedback received is exactly 17 characters; the rest of the message is not checked.
        Assert.Equal((true, "Feedback received"), (sent.Success, sent.Message[..17]));
        Assert.Equal((false, "kind must be problem, suggestion or review."), (refused.Success, refused.Message));
        Assert.True(queued.Success);
        Assert.Contains("queued locally", queued.Message);
        Assert.Contains(queued.FeedbackId, File.ReadAllText(queue));

        // A fresh service on the same folder picks up the queue file, sends it to the server and
        // leaves an empty JSON array.
        var retry = new FeedbackService(temp.Path);
        await retry.RetryQueuedAsync(CancellationToken.None);
        Assert.Equal("All queued feedback sent", retry.Status);
        Assert.Equal("[]", File.ReadAllText(queue));
    }

    [Fact]
    public async Task AFleetSubmissionIsComparedWithTheEarlierSubmissionsOnlyAfterOptIn()
    {
        using var temp = new TempFolder();
        // Eight hex characters of a new Guid make the game name unique, so the server's cohort
        // holds only this test's submissions.
        var game = "Fleet Arena " + Guid.NewGuid().ToString("N")[..8];
        // Each session runs five minutes, with 30000 frames, 1 percent lows at half the average
        // and a 95th-percentile frame time of 1000 / fps ms, for example 6.67 ms at 150 fps.
        GameSession Session(int minutesAgo, double fps, bool gameMode) => new()
        {
            GameName = game, ProcessName = "arena", StartTime = DateTime.Now.AddMinutes(-minutesAgo), EndTime = DateTime.Now.AddMinutes(-minutesAgo + 5),
            FinalFpsStats = new FpsStats { FrameCount = 30_000, AverageFps = fps, OnePercentLowFps = fps / 2, P95FrameTimeMs = 1000 / fps },
            GamingStack = new GamingStackSnapshot { GameModeEnabled = gameMode }
        };
        var fleet = new FleetIntelligenceService(temp.Path, new DorneVik.Reports.ReportService(temp.Path));

        // Before SetEnabled(true) the comparison returns null, and that session is not counted
        // later: the first opted-in comparison sees a cohort of one.
        Assert.Null(await fleet.CompareAsync(Session(30, 150, true), CancellationToken.None));
        Assert.True(fleet.SetEnabled(true));
        var first = await fleet.CompareAsync(Session(20, 150, true), CancellationToken.None);
        var second = await fleet.CompareAsync(Session(10, 100, false), CancellationToken.None);

        Assert.Equal(1, first!.CohortSampleCount);
        // The cohort holds both opted-in sessions: the peer average is (150 + 100) / 2 = 125 and
        // the elite average is 150. The only recommendation comes from Game Mode being off in the
        // second session.
        Assert.Equal((2, 125.0, 150.0), (second!.CohortSampleCount, second.PeerAverageFps, second.EliteAverageFps));
        Assert.Equal("Turn on Game Mode", Assert.Single(second.Recommendations).Title);
        // With both sends succeeding, no outbox folder is created.
        Assert.False(Directory.Exists(System.IO.Path.Combine(temp.Path, "benchmark-outbox")));

        // A queued file cut short by a crash is dropped instead of stopping every later retry.
        var outbox = Directory.CreateDirectory(System.IO.Path.Combine(temp.Path, "benchmark-outbox")).FullName;
        // The file ends after the first property name, so it cannot be parsed, and
        // RetryPendingAsync is expected to delete it.
        File.WriteAllText(System.IO.Path.Combine(outbox, "cut-short.json"), "{\"Submission\":");
        await fleet.RetryPendingAsync(CancellationToken.None);
        Assert.Empty(Directory.GetFiles(outbox));
    }

    [Fact]
    public async Task AnUpdateIsFoundDownloadedAndVerifiedAndAWrongDigestIsRefused()
    {
        using var temp = new TempFolder();
        // The local server is expected to serve releases from this folder under HOME; version
        // 9.9.9, with its notes and installer, is what CheckAsync should find.
        var release = System.IO.Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "releases", "9.9.9");
        Directory.CreateDirectory(release);
        File.WriteAllText(System.IO.Path.Combine(release, "notes.md"), "Faster overlay.");
        File.WriteAllBytes(System.IO.Path.Combine(release, "DorneVikSetup.exe"), Encoding.ASCII.GetBytes("MZ installer bytes"));
        try
        {
            var service = new UpdateService(temp.Path);

            var (available, update, message) = await service.CheckAsync(CancellationToken.None);
            Assert.True(available);
            Assert.Equal(("9.9.9", "Faster overlay."), (update!.Version, update.ReleaseNotes));
            Assert.Same(update, service.AvailableUpdate);
            var installer = await service.DownloadAndVerifyAsync(update, CancellationToken.None);
            Assert.Equal("MZ installer bytes", File.ReadAllText(installer));

            // Only Sha256 differs from the found release; the refused download must throw
            // InvalidDataException and leave no file at the path the good download returned.
            var tampered = new UpdateRelease { Version = update.Version, FileName = update.FileName, DownloadUrl = update.DownloadUrl, Sha256 = new string('0', 64) };
            await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAndVerifyAsync(tampered, CancellationToken.None));
            Assert.False(File.Exists(installer));
        }
        finally
        {
            Directory.Delete(release, true);
        }
    }
}
