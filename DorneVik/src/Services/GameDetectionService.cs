/*
 * Decides which running process counts as the game, keeps it as the current game until it exits or
 * changes edition, and raises GameStarted and GameStopped around those changes. Poll drives
 * everything: it first re-checks the tracked game, and only when that game is gone does it take
 * the first acceptable candidate from three detectors in order of preference. Those detectors are
 * the caller-supplied presenting process, the foreground window and a scan of all processes. An
 * optional MonitoredGame, set by RestrictToProcess or RestrictToGame, filters every candidate, and
 * the Restrict methods also drop a tracked game that no longer fits. All state sits behind one
 * lock, and events are raised only after that lock is released.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using DorneVik.Licensing;
using DorneVik.Models;
using DorneVik.Native;

namespace DorneVik.Services;

public sealed class GameDetectionService
{
    /// <summary>
    /// Used only to map an executable path to a launcher for each DetectedGame built here; a null
    /// path is passed on as it is.
    /// </summary>
    private readonly HardwareInventoryService _inventory;
    /// <summary>
    /// The tracked game. It stays set until Poll finds its process gone or retitled, a Restrict
    /// call rejects it, or StopMonitoring clears it; nothing else resets it.
    /// </summary>
    private DetectedGame? _currentGame;
    /// <summary>
    /// Null means any detected game is accepted; otherwise every candidate and the tracked game
    /// must pass its Matches checks.
    /// </summary>
    private MonitoredGame? _monitoredGame;
    /// <summary>
    /// Guards both fields above; every read and write of them, including the detectors called from
    /// Poll, happens under it.
    /// </summary>
    private readonly object _sync = new();

    public GameDetectionService(HardwareInventoryService inventory)
    {
        _inventory = inventory;
    }

    public event Action<DetectedGame>? GameStarted;
    public event Action<DetectedGame>? GameStopped;

    /// <summary>
    /// Returns the stored game without checking that its process still runs; GetActiveGame adds
    /// that check.
    /// </summary>
    public DetectedGame? CurrentGame
    {
        get
        {
            lock (_sync)
            {
                return _currentGame;
            }
        }
    }

    /// <summary>
    /// The title that is genuinely in front. CurrentGame is sticky — it clears only on a
    /// watcher poll. This verifies the process is still alive, so a process that has
    /// already gone is never reported.
    /// </summary>
    public DetectedGame? GetActiveGame()
    {
        // The liveness check runs while the lock is held, so a slow process lookup delays Poll and
        // the Restrict calls for that time.
        lock (_sync)
        {
            var current = _currentGame;
            if (current == null)
            {
                return null;
            }

            // A dead or reused process yields null here but leaves _currentGame set, so
            // GameStopped still waits for the next Poll.
            return IsCurrentProcessAlive(current) ? current : null;
        }
    }

    /// <summary>Forget the current game and hand back the one that was being tracked.</summary>
    public DetectedGame? StopMonitoring()
    {
        lock (_sync)
        {
            var previous = _currentGame;
            // Clearing raises no GameStopped and keeps the restriction in _monitoredGame, so the
            // next Poll may detect the same game again and raise GameStarted for it.
            _currentGame = null;
            return previous;
        }
    }

    /// <summary>Only count a game when a process with this exact name is running. Null follows every known game again.</summary>
    public void RestrictToProcess(string? processName)
    {
        DetectedGame? released = null;

        lock (_sync)
        {
            // Null or whitespace removes the restriction, and then the tracked game is never
            // released here, because the check below needs a non-null monitor.
            _monitoredGame = string.IsNullOrWhiteSpace(processName) ? null : MonitoredGame.ForProcess(processName);

            // Pointing at a different game must not keep reporting the previous one.
            if (_currentGame != null && _monitoredGame != null && !_monitoredGame.Matches(_currentGame))
            {
                released = _currentGame;
                _currentGame = null;
            }
        }

        if (released != null)
        {
            // Raised outside the lock; no GameStarted follows here, because only the next Poll
            // picks a matching game.
            GameStopped?.Invoke(released);
        }
    }

    /// <summary>Count a game by the install and executable it was detected from, wherever its current file name appears.</summary>
    public void RestrictToGame(InstalledGameProfile game, GameProfile? profile = null)
    {
        DetectedGame? released = null;

        lock (_sync)
        {
            // Unlike RestrictToProcess this always installs a monitor, so a tracked game that
            // fails any of its checks, the edition gate included, is released.
            _monitoredGame = MonitoredGame.ForGame(game, profile);
            if (_currentGame != null && !_monitoredGame.Matches(_currentGame))
            {
                released = _currentGame;
                _currentGame = null;
            }
        }

        if (released != null)
        {
            GameStopped?.Invoke(released);
        }
    }

    /// <summary>
    /// Track the game for as long as its process runs and keeps its edition. Once it is gone,
    /// look for a new one: first the process presenting frames, then the foreground window,
    /// then any known game process.
    /// </summary>
    public void Poll(HardwareSnapshot? latestHardware, int? presentingProcessId = null)
    {
        // Both may be set in one call, a game that ended and a newly detected one, and they are
        // reported as a stop first, then a start.
        DetectedGame? ended = null;
        DetectedGame? started = null;

        lock (_sync)
        {
            if (_currentGame != null)
            {
                // A live, unchanged game short-circuits the whole poll, so no detector runs and no
                // event fires while it keeps going.
                if (IsCurrentProcessAlive(_currentGame) && !SwitchedToOtherTitle(_currentGame))
                {
                    return;
                }

                // When SwitchedToOtherTitle returns true, the game ends even though its process
                // lives; the same process can then be detected again below, and under a
                // restriction it is accepted only if its new edition matches the picked one.
                ended = _currentGame;
                _currentGame = null;
            }

            DetectedGame? detected = null;
            // All three detectors run before the loop starts, so every poll that gets this far
            // reads the foreground window and enumerates all processes even when the presenting
            // process already qualifies; the array order only sets preference.
            foreach (var candidate in new[]
            {
                DetectPresentingGame(presentingProcessId),
                DetectForegroundGame(latestHardware),
                DetectKnownGameProcess(),
            })
            {
                if (candidate == null)
                {
                    continue;
                }

                // Under a restriction, a candidate that fails Matches does not end the search and
                // the next detector's result is tried, e.g. a presenting process from another
                // program is skipped and the foreground game is taken.
                var monitored = _monitoredGame;
                if (monitored == null)
                {
                    detected = candidate;
                    break;
                }

                if (monitored.Matches(candidate))
                {
                    detected = candidate;
                    // The edition read from the live window title wins; when the title names none,
                    // the picked title is used instead, and it may be empty. Unrestricted
                    // candidates keep PlayedTitle as the detector left it.
                    detected.PlayedTitle = GameFamilyCatalog.CallOfDutyTitle(candidate.WindowTitle) ?? monitored.PickedTitle;
                    break;
                }
            }

            // When nothing matches, _currentGame stays null and a stop may be reported without a
            // start.
            if (detected != null)
            {
                _currentGame = detected;
                started = detected;
            }
        }

        // Events fire outside the lock. Handlers call CurrentGame, which takes this same lock.
        if (ended != null)
        {
            GameStopped?.Invoke(ended);
        }

        if (started != null)
        {
            GameStarted?.Invoke(started);
        }
    }

    /// <summary>
    /// Accepts the foreground window's process if any one signal holds: a known executable name, a
    /// library folder in its path, a match with the restriction, or a fullscreen window while the
    /// GPU is busy.
    /// </summary>
    private DetectedGame? DetectForegroundGame(HardwareSnapshot? hw)
    {
        var hWnd = NativeMethods.GetForegroundWindow();
        if (hWnd == IntPtr.Zero) return null;

        // A window whose owner cannot be resolved gives pid 0 and is skipped.
        _ = NativeMethods.GetWindowThreadProcessId(hWnd, out uint pid);
        if (pid == 0) return null;

        Process proc;
        try
        {
            // Throws when the process exited between the two calls, which is treated as no game.
            proc = Process.GetProcessById((int)pid);
        }
        catch
        {
            return null;
        }

        using (proc)
        {
            // Launchers, browsers and the shell are rejected before any other signal, even when
            // fullscreen with a busy GPU.
            if (IgnoredProcesses.Contains(proc.ProcessName)) return null;

            // Null when the module path cannot be read; the path signals then fail, and only the
            // name, the restriction's name or title tests, or fullscreen can admit the process.
            var path = SafePath(proc);
            var isKnown = KnownGameProcesses.Contains(proc.ProcessName);
            // Case-insensitive substring test on the full path; each hint has separators on both
            // ends, so a folder whose name only partly contains a hint does not match.
            var pathLooksLikeGame = path != null && GamePathHints.Any(h => path.Contains(h, StringComparison.OrdinalIgnoreCase));
            // The title is read here only for the restriction's game-name test and is read again
            // below for the result.
            var isMonitoredGame = _monitoredGame?.Matches(proc.ProcessName, path, GetWindowText(hWnd)) == true;

            // Fullscreen & GPU heuristic
            var isFullscreen = false;
            // Counts as fullscreen when the window rectangle reaches or passes every edge of the
            // primary screen. With a 1920x1080 screen, both (0,0)-(1920,1080) and
            // (-8,-8)-(1928,1088) pass, while a window filling only a secondary monitor does not.
            if (NativeMethods.GetWindowRect(hWnd, out var rect))
            {
                // Without a primary screen the bounds are all zero, and the Width test below then
                // keeps every window from counting.
                var screen = Screen.PrimaryScreen?.Bounds ?? new Rectangle();
                isFullscreen = rect.Left <= screen.Left && rect.Top <= screen.Top
                               && rect.Right >= screen.Right && rect.Bottom >= screen.Bottom
                               && screen.Width > 0;
            }
            // Strictly above 40, so a reading of exactly 40 is not busy; a missing snapshot turns
            // the heuristic off.
            var gpuBusy = hw != null && hw.GpuLoadPercent > 40;

            // Fullscreen alone or GPU load alone is not enough; both must hold when no other
            // signal does.
            if (!isKnown && !pathLooksLikeGame && !isMonitoredGame && !(isFullscreen && gpuBusy)) return null;

            var title = GetWindowText(hWnd);

            // DetectionReason names the first signal in this order even when several hold, so a
            // known name inside a library folder reports Known game.
            return new DetectedGame
            {
                ProcessId = proc.Id,
                ProcessName = proc.ProcessName,
                WindowTitle = title,
                ExecutablePath = path,
                ProcessStartedAt = SafeStartTime(proc),
                Launcher = _inventory.DetectLauncher(path),
                DetectionReason = isMonitoredGame ? "Selected installed game"
                                : isKnown ? "Known game"
                                : pathLooksLikeGame ? "Game library folder"
                                : "Fullscreen + GPU load",
            };
        }
    }

    private DetectedGame? DetectKnownGameProcess()
    {
        // The first qualifying process in enumeration order is returned, and the processes after
        // it are not examined.
        foreach (var proc in Process.GetProcesses())
        {
            using (proc)
            {
                try
                {
                    var isKnown = KnownGameProcesses.Contains(proc.ProcessName);
                    // IgnoredProcesses is not consulted here; a process only needs a known name or
                    // a restriction match.
                    var isMonitoredGame = _monitoredGame?.Matches(proc.ProcessName, SafePath(proc), proc.MainWindowTitle) == true;
                    if (!isKnown && !isMonitoredGame) continue;
                    // A process without a main window is passed over even when its name qualifies.
                    if (proc.MainWindowHandle == IntPtr.Zero) continue;

                    var path = SafePath(proc);

                    return new DetectedGame
                    {
                        ProcessId = proc.Id,
                        ProcessName = proc.ProcessName,
                        WindowTitle = proc.MainWindowTitle,
                        ExecutablePath = path,
                        ProcessStartedAt = SafeStartTime(proc),
                        Launcher = _inventory.DetectLauncher(path),
                        DetectionReason = isMonitoredGame ? "Selected installed game" : "Known game",
                    };
                }
                catch
                {
                    // Any failure while reading one process, such as denied access or an exit
                    // mid-check, skips only that process.
                    continue;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// A presenter is trusted because the caller reports its process id. It never bypasses
    /// the selected game: Poll still requires the presenter to match the monitored title,
    /// executable or install.
    /// </summary>
    private DetectedGame? DetectPresentingGame(int? processId)
    {
        // Covers null, zero and negative ids in one test.
        if (processId is not > 0)
        {
            return null;
        }

        Process process;
        try
        {
            process = Process.GetProcessById(processId.Value);
        }
        catch
        {
            return null;
        }

        using (process)
        {
            // Apart from the ignore list there is no game test, so any other presenter is
            // returned, and with no restriction Poll accepts it outright.
            if (IgnoredProcesses.Contains(process.ProcessName))
            {
                return null;
            }

            // With no main window the title is empty, so Poll's edition lookup falls back to the
            // picked title.
            var path = SafePath(process);
            return new DetectedGame
            {
                ProcessId = process.Id,
                ProcessName = process.ProcessName,
                WindowTitle = process.MainWindowTitle,
                ExecutablePath = path,
                ProcessStartedAt = SafeStartTime(process),
                Launcher = _inventory.DetectLauncher(path),
                DetectionReason = "Active frame presentation",
            };
        }
    }

    private static string GetWindowText(IntPtr hWnd)
    {
        // Titles longer than the buffer are cut to 511 characters because the count includes the
        // terminating null; a failed call leaves an empty string.
        var sb = new StringBuilder(512);
        _ = NativeMethods.GetWindowText(hWnd, sb, sb.Capacity);
        return sb.ToString();
    }

    private static string? SafePath(Process p)
    {
        try
        {
            // MainModule throws for processes this one cannot open, and every such failure becomes
            // null.
            return p.MainModule?.FileName;
        }
        catch
        {
            return null;
        }
    }

    private static DateTime? SafeStartTime(Process process)
    {
        try
        {
            // Null when the start time cannot be read, which makes IsCurrentProcessAlive rely on
            // the name test alone.
            return process.StartTime;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The running window was retitled to a different Call of Duty edition than the one
    /// picked on the game screen (Warzone over MWIII, for example). Both editions share the
    /// executable and the launcher, so without this check the picked title would name and
    /// profile the game the player actually switched to.
    /// </summary>
    private bool SwitchedToOtherTitle(DetectedGame current)
    {
        // The picked edition comes from the restriction first, then the edition recorded when the
        // game started, then the edition in the stored window title, and is empty otherwise.
        var picked = _monitoredGame?.PickedTitle is { Length: > 0 } pick
            ? pick
            : string.IsNullOrEmpty(current.PlayedTitle)
                ? GameFamilyCatalog.CallOfDutyTitle(current.WindowTitle) ?? ""
                : current.PlayedTitle;

        // Games with one window title can never hold a second one, so don't look there.
        if (!GameFamilyCatalog.IsCallOfDuty(current.WindowTitle, current.ProcessName) && picked.Length == 0)
        {
            return false;
        }

        string liveTitle;
        try
        {
            // Poll calls this only after IsCurrentProcessAlive, so this id still belongs to the
            // tracked process.
            using var process = Process.GetProcessById(current.ProcessId);
            liveTitle = process.MainWindowTitle ?? "";
        }
        catch
        {
            return false; // the process is gone, the is-alive check decides that
        }

        if (liveTitle.Length == 0)
        {
            return false; // no window to read, keep the current game
        }

        var liveEdition = GameFamilyCatalog.CallOfDutyTitle(liveTitle);
        if (liveEdition == null)
        {
            return false; // not on a shared install, or between screens
        }

        // A match refreshes the stored title and edition in place, so the object already handed to
        // GameStarted handlers changes under them.
        if (liveEdition.Equals(picked, StringComparison.OrdinalIgnoreCase))
        {
            current.WindowTitle = liveTitle;
            current.PlayedTitle = liveEdition;
            return false;
        }

        // True only when the live edition is recognised and differs. With an empty picked title
        // any recognised edition differs, so a game first seen under an unrecognised title is
        // stopped and restarted once its title names an edition.
        return true;
    }

    /// <summary>
    /// CurrentGame is sticky — it only clears on a watcher poll — while a game process can
    /// exit at any moment. Verify the live process still matches the one that launched,
    /// else a dead PID that the OS reused would keep reporting as the running game.
    /// </summary>
    private static bool IsCurrentProcessAlive(DetectedGame current)
    {
        try
        {
            using var process = Process.GetProcessById(current.ProcessId);
            // Name and start time together tell a reused PID from the original; if either start
            // time is unknown, the name match alone decides. Any exception, including one from
            // HasExited on a process that cannot be opened, counts as not alive.
            return !process.HasExited
                   && process.ProcessName.Equals(current.ProcessName, StringComparison.OrdinalIgnoreCase)
                   && (current.ProcessStartedAt == null
                       || SafeStartTime(process) is not { } startedAt
                       || startedAt == current.ProcessStartedAt);
        }
        catch
        {
            return false;
        }
    }

    // Broad set of well-known game executables (without .exe).
    private static readonly HashSet<string> KnownGameProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        // FPS
        "cs2", "csgo", "valorant", "valorant-win64-shipping", "r5apex", "r5apex_dx12",
        "fortniteclient-win64-shipping", "overwatch", "rainbowsix", "rainbowsix_be", "modernwarfare",
        "cod", "cod22-cod", "cod23-cod", "bf2042", "bf1", "bfv", "pubg", "tslgame", "destiny2",
        "thefinals", "discovery", "huntgame", "deadbydaylight-win64-shipping", "marvel-win64-shipping",
        "paladins", "left4dead2", "portal2", "halo-infinite", "haloinfinite", "splitgate", "xdefiant",
        "squadgame", "insurgency", "escapefromtarkov",
        // MOBA / RTS / Strategy
        "league of legends", "leagueclient", "dota2", "smite", "hon",
        "starcraft2", "sc2", "aoe4", "civilizationvi", "civ6", "stellaris", "totalwar", "cities2",
        "cities", "factorio", "satisfactory",
        // RPG / Open World / AAA
        "gta5", "gtav", "rdr2", "cyberpunk2077", "witcher3", "eldenring", "skyrimse", "fallout4",
        "fallout76", "starfield", "baldursgate3", "bg3", "hogwartslegacy", "ac", "acvalhalla", "acmirage",
        "wukong", "b1-win64-shipping", "palworld-win64-shipping", "monsterhunterwilds", "mhwilds",
        "dragonsdogma2", "ffxiv_dx11", "wow", "wowclassic", "newworld", "lostark", "tera", "blackdesert64",
        "pso2", "swtor", "guildwars2", "gw2-64", "elderscrollsonline", "eso64", "warframe",
        // Sports / Racing / Sim
        "fifa23", "fc24", "fc25", "nba2k24", "nba2k25", "rocketleague", "forzahorizon5", "forzamotorsport",
        "acc", "assettocorsa", "iracing", "iracingsim64dx11", "f1_24", "f1_23",
        // Flight / Sim
        "flightsimulator", "msfs", "beamng", "beamng.drive",
        // Indie / Sandbox / Other
        "minecraft", "javaw", "rust", "rustclient", "ark", "arkascended", "shootergame", "valheim",
        "7daystodie", "theforest", "sonsoftheforest", "subnautica", "terraria", "stardewvalley",
        "coreKeeper", "enshrouded", "icarus", "dayz_x64", "scum", "greenhell", "raft", "grounded",
        "stationeers", "helldivers2", "deeprockgalactic", "fsd-win64-shipping", "seaofthieves",
        "pathofexile", "pathofexile_x64", "pathofexilesteam", "poe2", "diablo iv", "diablo4",
        "lethalcompany", "phasmophobia", "amongus", "fallguys_client_game", "hades2", "hollowknight",
        "silksong", "celeste", "cuphead",
    };

    // Install folders the common launchers and stores put their games in.
    private static readonly string[] GamePathHints =
    [
        @"\steamapps\common\",
        @"\epic games\",
        @"\gog galaxy\games\",
        @"\gog games\",
        @"\riot games\",
        @"\battle.net\",
        @"\origin games\",
        @"\ea games\",
        @"\ubisoft\ubisoft game launcher\games\",
        @"\xboxgames\",
        @"\windowsapps\",
        @"\rockstar games\",
        @"\battlestate games\",
    ];

    // Processes that are never the game itself: the shell, launchers, browsers, overlays and tools.
    private static readonly HashSet<string> IgnoredProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "explorer", "dwm", "steam", "steamwebhelper", "epicgameslauncher", "epicwebhelper",
        "riotclientux", "riotclientuxrender", "minecraftlauncher", "xboxapp", "ubisoftconnect",
        "eadesktop", "discord", "chrome", "msedge", "msedgewebview2", "firefox", "obs64",
        "dornevik", "devenv", "code", "riotclientservices", "battle.net", "galaxyclient",
    };

    /// <summary>
    /// Built anew by each Restrict call, it admits a process through any of four independent tests,
    /// and the DetectedGame overload adds an edition gate in front of them.
    /// </summary>
    private sealed class MonitoredGame
    {
        /// <summary>
        /// Case-insensitive; blank names are dropped at construction, so an empty ProcessName on
        /// the installed game adds nothing.
        /// </summary>
        private readonly HashSet<string> _processNames;
        private readonly string _gameName;
        private readonly string _installPath;
        private readonly string _executablePath;

        private MonitoredGame(
            string gameName,
            string installPath,
            string executablePath,
            IEnumerable<string> processNames)
        {
            // Paths are normalised once here so that Matches compares them in the same form as the
            // candidate paths it normalises.
            _gameName = gameName.Trim();
            _installPath = NormalizePath(installPath);
            _executablePath = NormalizePath(executablePath);
            _processNames = new HashSet<string>(
                processNames.Where(name => !string.IsNullOrWhiteSpace(name)),
                StringComparer.OrdinalIgnoreCase);
        }

        public static MonitoredGame ForProcess(string processName)
        {
            // Of the four tests only the name test can succeed, since the game name and both paths
            // are empty.
            return new MonitoredGame("", "", "", [processName]);
        }

        public static MonitoredGame ForGame(InstalledGameProfile game, GameProfile? profile)
        {
            // Names are gathered from the installed game, the profile and the executable's file
            // name without extension; C:\Games\Foo\bin\foo.exe adds foo, and a renamed executable
            // can still be caught by the path tests.
            var processNames = new List<string> { game.ProcessName };
            if (profile != null)
            {
                processNames.AddRange(profile.ProcessNames);
            }

            if (!string.IsNullOrWhiteSpace(game.ExecutablePath))
            {
                processNames.Add(Path.GetFileNameWithoutExtension(game.ExecutablePath));
            }

            return new MonitoredGame(game.GameName, game.InstallPath, game.ExecutablePath, processNames);
        }

        public bool Matches(DetectedGame game)
        {
            // Watching Warzone does not make MWIII the playing game: they share an executable
            // and a launcher. A game the picker could not identify pins no title.
            if (PickedTitle.Length > 0)
            {
                // The edition is read from the window title first and from PlayedTitle second;
                // when neither names one, the gate is passed and the ordinary tests decide.
                var liveTitle = GameFamilyCatalog.CallOfDutyTitle(game.WindowTitle)
                                ?? GameFamilyCatalog.CallOfDutyTitle(game.PlayedTitle);
                if (liveTitle != null && !liveTitle.Equals(PickedTitle, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return Matches(game.ProcessName, game.ExecutablePath, game.WindowTitle);
        }

        /// <summary>Call of Duty edition the player picked, or empty when the game is not one.</summary>
        public string PickedTitle => GameEntitlementIdentity.OwnCallOfDutyTitle(_gameName) ?? "";

        /// <summary>
        /// Adds the process name so later name tests accept it directly; blank names are ignored.
        /// </summary>
        public void Remember(DetectedGame game)
        {
            if (!string.IsNullOrWhiteSpace(game.ProcessName))
            {
                _processNames.Add(game.ProcessName);
            }
        }

        public bool Matches(string processName, string? executablePath, string? windowTitle)
        {
            // Tests run cheapest first and any one suffices: the name, the game name inside the
            // window title, the exact executable path, and then location under the install folder.
            if (_processNames.Contains(processName))
            {
                return true;
            }

            // The test is a case-insensitive substring check, so a game name Foo also matches a
            // window titled Foo Settings.
            if (!string.IsNullOrWhiteSpace(_gameName)
                && windowTitle?.Contains(_gameName, StringComparison.OrdinalIgnoreCase) == true)
            {
                return true;
            }

            var path = NormalizePath(executablePath);
            if (_executablePath.Length > 0 && path.Equals(_executablePath, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // With no install path this is false, so a blank install folder never admits a
            // process.
            return _installPath.Length > 0 && IsWithinDirectory(path, _installPath);
        }

        private static string NormalizePath(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return "";
            }

            try
            {
                // Resolves relative parts and trims a trailing separator, so C:\Games\Foo\ and
                // C:\Games\.\Foo both compare equal to C:\Games\Foo.
                return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            }
            catch
            {
                // A path that cannot be resolved is kept as given, so comparisons still run on the
                // raw text.
                return path;
            }
        }

        private static bool IsWithinDirectory(string path, string directory)
        {
            // Appending the separator keeps sibling folders apart: under C:\Games\Foo, the path
            // C:\Games\Foo\x.exe matches but C:\Games\Foobar\x.exe does not, and the folder does
            // not count as inside itself.
            return path.Length > 0
                   && path.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
    }
}
