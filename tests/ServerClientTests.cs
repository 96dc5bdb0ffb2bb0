/*
 * Drives LicenseService and CoachingIntelligenceService against a running server and checks what
 * they leave on disk. Each test works in fresh temporary folders from TempDir, which Dispose
 * deletes with their contents. Review writes the coaching.json and death-training.json that
 * SyncReviewAsync reads. The coaching tests then read back collective-coaching.json and the
 * coaching.json that the sync writes beside them.
 */
using System.Text.Json.Nodes;
using DorneVik.Licensing;
using DorneVik.Services;

namespace DorneVik.Tests;

/// <summary>
/// The program's own clients against the stand-in server that test.sh starts and names in
/// DORNEVIK_API_ORIGIN.
/// </summary>
public class ServerClientTests : IDisposable
{
    /// <summary>
    /// Every folder TempDir hands out, so Dispose can delete each one recursively.
    /// </summary>
    private readonly List<string> _dirs = [];

    private string TempDir()
    {
        // The GUID in "N" format is 32 hex digits without hyphens, so each call gets its own
        // folder name.
        var dir = Path.Combine(Path.GetTempPath(), "dornevik-server-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        _dirs.Add(dir);
        return dir;
    }

    public void Dispose() => _dirs.ForEach(dir => Directory.Delete(dir, true));

    [Fact]
    public async Task LicenceActivationIsRefusedAndTheServersMessageReachesTheCaller()
    {
        var dataDir = TempDir();
        // The server refuses this key, and the result must carry its code and a message naming the
        // key's last four characters.
        var result = await new LicenseService(dataDir).ActivateAsync("mgf-abcdefgh-jkmnpqrs-tuvwxyz2-23456789", CancellationToken.None);

        Assert.False(result.Authorized);
        Assert.Equal("license_not_found", result.Code);
        Assert.Contains("ending 6789", result.Message);
        Assert.Null(result.Grant);
        // A second service over the same folder reads back whatever was stored, so null here shows
        // a refused activation stores no licence.
        Assert.Null(new LicenseService(dataDir).StoredLicense);
    }

    /// <summary>A review's analysis folder with its coaching stats and death training for one map.</summary>
    private string Review(string mapId, int fights, int survived, int deaths, string zone)
    {
        var analysis = TempDir();
        // Doubled braces are literal braces in an interpolated string: 10 fights with 4 survived
        // writes {"stats":{"fights":10,"fights_survived":4}}.
        File.WriteAllText(Path.Combine(analysis, "coaching.json"), $"{{\"stats\":{{\"fights\":{fights},\"fights_survived\":{survived}}}}}");
        Directory.CreateDirectory(Path.Combine(analysis, "death-training"));
        File.WriteAllText(Path.Combine(analysis, "death-training", "death-training.json"),
            $"{{\"map_id\":\"{mapId}\",\"death_count\":{deaths},\"death_hotspots\":[{{\"zone_name\":\"{zone}\"}}],\"lessons\":[{{\"pre_death_actions\":{{\"behavior_summary\":\"reloaded in the open\"}}}}]}}");
        return analysis;
    }

    [Fact]
    public async Task SharedReviewsComeBackAsTheMapsCollectiveInsight()
    {
        var dataDir = TempDir();
        // The consent file; the next test leaves it out and expects nothing to be shared.
        File.WriteAllText(Path.Combine(dataDir, "benchmark-comparison-enabled.txt"), "enabled");
        var service = new CoachingIntelligenceService(dataDir);
        // A fresh map id keeps reviews from other runs out of the server's totals, so the count
        // below is exactly 2.
        var map = "map-" + Guid.NewGuid().ToString("N");

        await service.SyncReviewAsync(Review(map, 10, 4, 6, "B site"), CancellationToken.None);
        var second = Review(map, 6, 4, 2, "B site");
        await service.SyncReviewAsync(second, CancellationToken.None);

        var insight = JsonNode.Parse(File.ReadAllText(Path.Combine(second, "collective-coaching.json")))!;
        // Deaths 6 and 2 average 4, and survival is (4+4)/(10+6) = 8/16 = 50%, the pooled figure
        // rather than the mean of 40% and 66.7%.
        Assert.Equal((map, 2, 4m, 50m), ((string)insight["map_id"]!, (int)insight["reviews"]!, (decimal)insight["average_deaths"]!, (decimal)insight["fight_survival_percent"]!));
        Assert.Equal("B site", (string)insight["top_death_zones"]![0]!);
        Assert.Equal("reloaded in the open", (string)insight["common_pre_death_behaviors"]![0]!);
        var coaching = JsonNode.Parse(File.ReadAllText(Path.Combine(second, "coaching.json")))!;
        // The insight is also merged into the review's own coaching.json under
        // collective_insights.
        Assert.Equal(2, (int)coaching["collective_insights"]!["reviews"]!);
    }

    [Fact]
    public async Task WithoutConsentNothingIsSharedAndAMapWithoutSharedReviewsGetsNoInsight()
    {
        var service = new CoachingIntelligenceService(TempDir());
        var analysis = Review("map-" + Guid.NewGuid().ToString("N"), 10, 4, 6, "A site");
        var before = File.ReadAllText(Path.Combine(analysis, "coaching.json"));

        await service.SyncReviewAsync(analysis, CancellationToken.None);

        Assert.False(File.Exists(Path.Combine(analysis, "collective-coaching.json")));
        // Comparing the whole text shows coaching.json was not rewritten when consent is absent.
        Assert.Equal(before, File.ReadAllText(Path.Combine(analysis, "coaching.json")));
    }
}
