/*
 * Gathers a review's local coaching and death-training JSON, optionally posts a summary built from
 * them, and merges downloaded map insights back into the review folder. SyncReviewAsync drives the
 * whole flow. It reads both files through TryReadObject and derives a map id. It sends the
 * BuildAnonymizedPayload result only when the sharing marker file says enabled, then fetches
 * insights for the same map id. Every network step sits inside a catch-all, so a failed or
 * cancelled call leaves the local files as they were.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace DorneVik.Services;

/// <summary>
/// Shares anonymized fight and death summaries with the collective coaching service when sharing
/// is enabled, and downloads map insights. Local guidance stays in place when the service is
/// unavailable.
/// </summary>
public sealed class CoachingIntelligenceService
{
    private static readonly Uri BaseUri = new(new Uri(Environment.GetEnvironmentVariable("DORNEVIK_API_ORIGIN") ?? "https://coaching.example"), "/");
    private readonly string _dataDirectory;
    private readonly HttpClient _http;

    public CoachingIntelligenceService(string dataDirectory, HttpClient? httpClient = null)
    {
        _dataDirectory = dataDirectory;
        // An injected client is used unchanged, so it needs its own base address for the relative
        // request paths used below; the client created here gets the service root and a ten second
        // timeout.
        _http = httpClient ?? new HttpClient { BaseAddress = BaseUri, Timeout = TimeSpan.FromSeconds(10) };
    }

    public bool IsSharingEnabled
    {
        get
        {
            var path = Path.Combine(_dataDirectory, "benchmark-comparison-enabled.txt");
            // Sharing is on only when the marker file exists and its trimmed text equals "enabled"
            // in any letter case; a missing file means off.
            return File.Exists(path) && File.ReadAllText(path).Trim().Equals("enabled", StringComparison.OrdinalIgnoreCase);
        }
    }

    public async Task SyncReviewAsync(string analysisDirectory, CancellationToken cancellationToken)
    {
        // Setting the variable to exactly "1" skips both the upload and the insight download.
        if (string.Equals(Environment.GetEnvironmentVariable("DORNEVIK_NO_NETWORK"), "1", StringComparison.Ordinal))
        {
            return;
        }

        var coachingPath = Path.Combine(analysisDirectory, "coaching.json");
        var deathPath = Path.Combine(analysisDirectory, "death-training", "death-training.json");
        var coaching = TryReadObject(coachingPath);
        var deathTraining = TryReadObject(deathPath);
        // The death-training map id chooses which insights to download; without that file or key
        // the "generic-3lane" id is used for both upload and download.
        var mapId = deathTraining?["map_id"]?.GetValue<string>();
        mapId = string.IsNullOrWhiteSpace(mapId) ? "generic-3lane" : mapId;
        if (IsSharingEnabled && (coaching is not null || deathTraining is not null))
        {
            try
            {
                var payload = BuildAnonymizedPayload(mapId, coaching, deathTraining);
                // The response is disposed without checking its status; only exceptions reach the
                // catch below.
                using var response = await _http.PostAsJsonAsync("api/coaching/ingest", payload, cancellationToken);
            }
            catch
            {
                // A contribution failure must not delay a local report or make the service a dependency.
            }
        }

        try
        {
            using var response = await _http.GetAsync($"api/coaching/insights?map_id={Uri.EscapeDataString(mapId)}", cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return;
            }
            // A body that is not a JSON object, or that has no object under "map_insight", ends
            // the sync without writing anything.
            var responseRoot = JsonNode.Parse(await response.Content.ReadAsStringAsync(cancellationToken)) as JsonObject;
            var insight = responseRoot?["map_insight"] as JsonObject;
            if (insight is null)
            {
                return;
            }
            AtomicFile.WriteAllText(Path.Combine(analysisDirectory, "collective-coaching.json"), insight.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            if (coaching is not null)
            {
                // DeepClone is needed because insight still belongs to responseRoot, and a
                // System.Text.Json node that already has a parent cannot be attached to a second
                // one.
                coaching["collective_insights"] = insight.DeepClone();
                AtomicFile.WriteAllText(coachingPath, coaching.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
        }
        catch
        {
            // Local map movement and death guidance already exists. Collective insights are additive.
        }
    }

    public static object BuildAnonymizedPayload(string mapId, JsonObject? coaching, JsonObject? deathTraining)
    {
        // Missing or differently shaped sections become null here, so each payload field falls
        // back to zero, an empty string or an empty array.
        var stats = coaching?["stats"] as JsonObject;
        var zone = deathTraining?["death_hotspots"] as JsonArray;
        var lessons = new List<string>();
        if (deathTraining?["lessons"] is JsonArray jsonLessons)
        {
            foreach (var node in jsonLessons)
            {
                // Each lesson contributes its behavior summary text; blank or missing ones are
                // dropped, and duplicates are removed below before at most six are kept.
                var behavior = node?["pre_death_actions"]?["behavior_summary"]?.GetValue<string>();
                if (!string.IsNullOrWhiteSpace(behavior)) lessons.Add(behavior);
            }
        }
        // Deaths prefer death_count from death training, then stats.deaths, then 0. The top zone
        // is the first hotspot's zone_name, else its zone, else an empty string. The four
        // recommendation arrays are passed through as the original JSON nodes.
        return new
        {
            map_id = string.IsNullOrWhiteSpace(mapId) ? "generic-3lane" : mapId,
            game_name = "Call of Duty: Modern Warfare 4",
            fights = stats?["fights"]?.GetValue<int>() ?? 0,
            fights_survived = stats?["fights_survived"]?.GetValue<int>() ?? 0,
            deaths = deathTraining?["death_count"]?.GetValue<int>() ?? stats?["deaths"]?.GetValue<int>() ?? 0,
            spawn_trap_deaths = deathTraining?["spawn_trap_deaths"]?.GetValue<int>() ?? 0,
            top_death_zone = zone?.FirstOrDefault()?["zone_name"]?.GetValue<string>() ?? zone?.FirstOrDefault()?["zone"]?.GetValue<string>() ?? "",
            pre_death_behaviors = lessons.Distinct().Take(6).ToArray(),
            detected_weapons = deathTraining?["detected_weapons"] ?? new JsonArray(),
            recommended_rotations = deathTraining?["recommended_rotations"] ?? new JsonArray(),
            recommended_routes = deathTraining?["recommended_routes"] ?? new JsonArray(),
            recommended_vantage_points = deathTraining?["recommended_vantage_points"] ?? new JsonArray(),
        };
    }

    /// <summary>
    /// Returns null for a missing file, a read error, invalid JSON or a root that is not an object,
    /// so callers treat all of these as absent input.
    /// </summary>
    private static JsonObject? TryReadObject(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }
        try
        {
            return JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
        }
        catch
        {
            return null;
        }
    }
}
