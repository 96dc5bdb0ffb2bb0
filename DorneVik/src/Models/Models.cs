/*
 * Plain data models shared across the app: diagnosed system issues, tweak definitions with their
 * detect, apply and revert delegates, named presets of tweak IDs, and the scanned game library.
 * InstalledGameProfile also derives values from its stored fields, such as the latest play time
 * across local and store records and a progress score. It exposes alias properties that read
 * straight through to those fields.
 */
namespace DorneVik.Models;

public sealed class SystemIssue
{
    public string Category { get; set; } = "";
    public string Title { get; set; } = "";
    public string Evidence { get; set; } = "";
    public string SafeAction { get; set; } = "";
    public int Severity { get; set; } = 1;
    public bool CanAttemptFix { get; set; }
    public string FixType { get; set; } = "Guided";
    public List<long> EventIds { get; set; } = [];
}

public sealed class Tweak
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Description { get; init; }
    public required TweakCategory Category { get; init; }
    public required RiskLevel Risk { get; init; }
    public bool RequiresRestart { get; init; }
    /// <summary>
    /// Tweaks require Pro unless a definition sets this to false.
    /// </summary>
    public bool RequiresPro { get; init; } = true;
    public string Benefit { get; init; } = "";
    public bool SupportsDisable { get; init; } = true;
    /// <summary>
    /// Detect only reports the current state; Apply, Revert and the optional Disable change it.
    /// </summary>
    public required Func<TweakState> Detect { get; init; }
    public required Action Apply { get; init; }
    public required Action Revert { get; init; }
    public Action? Disable { get; init; }
}

public sealed class Preset
{
    public required string Name { get; init; }
    public required string Description { get; init; }
    public required IReadOnlyList<string> TweakIds { get; init; }
}

public sealed class UserGameLibrary
{
    public List<InstalledGameProfile> Games { get; set; } = [];
    public DateTime LastScannedAt { get; set; }
}

public sealed class InstalledGameProfile
{
    public required string GameName { get; set; }
    public string ProcessName { get; set; } = "";
    public string ExecutablePath { get; set; } = "";
    public string InstallPath { get; set; } = "";
    public string Launcher { get; set; } = "";
    public string Version { get; set; } = "";
    public string StoreAppId { get; set; } = "";
    public string ArtworkPath { get; set; } = "";
    public string HeroArtworkPath { get; set; } = "";
    public string ArtworkSource { get; set; } = "";
    public string ArtworkNotice { get; set; } = "";
    public DateTime? LastPlayedAt { get; set; }
    public int PlayCount { get; set; }
    public DateTime? InstalledAt { get; set; }
    public long SizeOnDiskBytes { get; set; }
    public DateTime? SizeMeasuredAt { get; set; }
    public DateTime? SizeAttemptedAt { get; set; }
    public int StorePlaytimeMinutes { get; set; }
    public DateTime? StoreLastPlayedAt { get; set; }
    public int OptimizationUpdates { get; set; }
    /// <summary>
    /// Picks the later timestamp when both exist, otherwise whichever one is present, or null when
    /// neither is.
    /// </summary>
    public DateTime? MostRecentPlayAt => LastPlayedAt.HasValue && StoreLastPlayedAt.HasValue
        ? (LastPlayedAt.Value > StoreLastPlayedAt.Value ? LastPlayedAt : StoreLastPlayedAt)
        : (LastPlayedAt ?? StoreLastPlayedAt);
    /// <summary>
    /// Each counter earns 10 points per unit, capped at 5 units, so the score runs from 0 to 100.
    /// For example, 3 plays and 7 updates give 30 + 50 = 80.
    /// </summary>
    public int OptimizationProgress => Math.Min(5, PlayCount) * 10 + Math.Min(5, OptimizationUpdates) * 10;

    /// <summary>
    /// These default to local time at construction. LastScannedUtc converts LastSeenAt to UTC.
    /// </summary>
    public DateTime FirstSeenAt { get; set; } = DateTime.Now;
    public DateTime LastSeenAt { get; set; } = DateTime.Now;
    public bool VerifiedThisScan { get; set; } = true;
    public List<string> ReviewCaptureDirectories { get; set; } = [];
    public List<InstalledGameSubgame> SubGames { get; set; } = [];
    public string Genre { get; set; } = "";
    public string InstallDirectory => InstallPath;
    public string ExecutableFileVersion => Version;
    /// <summary>
    /// An empty StoreAppId reads as null.
    /// </summary>
    public string? SteamAppId => string.IsNullOrEmpty(StoreAppId) ? null : StoreAppId;
    /// <summary>
    /// ToUniversalTime treats a DateTime of Unspecified kind as local time.
    /// </summary>
    public DateTime? LastPlayedUtc => MostRecentPlayAt?.ToUniversalTime();
    public DateTimeOffset LastScannedUtc => LastSeenAt.ToUniversalTime();
}

public sealed class InstalledGameSubgame
{
    public required string Name { get; set; }
    public string ProcessName { get; set; } = "";
    public string ExecutablePath { get; set; } = "";
    /// <summary>
    /// Defaults to false, unlike the profile's own flag, which defaults to true.
    /// </summary>
    public bool VerifiedThisScan { get; set; }
}
