/*
 * Stand-in for the servers DorneVik talks to, which can't be had here: the licence server
 * (api/v1/licenses/), feedback (api/v1/feedback), the fleet benchmark comparison
 * (api/v1/benchmarks/compare), collective coaching (api/coaching/ingest, api/coaching/insights) and
 * the release feed that UpdateService reads. One HttpListener on 127.0.0.1; what it is sent is kept
 * in memory for the life of the process.
 *
 *   mono stubs/StandInServer/bin/Debug/StandInServer.exe <port> <release-folder>
 *
 * DORNEVIK_API_ORIGIN=http://127.0.0.1:<port> points the program at it (it replaces the scheme and
 * host of each service URL and keeps the path). Request bodies may come chunked (Mono sends them so).
 *
 * Licence: every validate, activate and select-game is refused with a 4xx
 *   {"authorized":false,"error":..,"message":..}. It knows no key and signs nothing.
 * Feedback: checks the fields FeedbackService sends; 201 {"id":..} or 422 {"message":..}.
 * Fleet: keeps each submission (one per sessionId) and answers the FleetComparison computed from
 *   the submissions it holds for the same gameId.
 * Coaching: keeps each ingested summary per map_id; insights answer {"map_insight":{..}} built from
 *   them, 404 for a map with none.
 * Update feed (the shape UpdateService reads): GET <any path>/releases/latest (UpdateService asks
 *   /api/v1/releases/latest) answers the newest release in the release folder in the shape of a
 *   GitHub "latest release":
 *   {"tag_name":"v1.2.0","name":"DorneVik 1.2.0","published_at":"2026-12-18T03:00:00Z","body":"<notes>",
 *    "assets":[{"name":"DorneVikSetup.exe","size":123,"digest":"sha256:<64 lowercase hex>",
 *               "browser_download_url":"http://127.0.0.1:<port>/releases/download/v1.2.0/DorneVikSetup.exe"}]}
 *   A release is a sub-folder named by its version ("1.2.0" or "v1.2.0"); its files are the assets,
 *   except notes.md, which is the body. The date is the newest file time in it; 404 when there is
 *   none. GET <any path>/releases/download/<tag>/<file> serves an asset.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DorneVik.StandIn;

public static class Program
{
    private static readonly Dictionary<string, JsonObject> Feedback = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, (DateTime At, JsonObject Run)> Runs = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, List<JsonObject>> Coaching = new(StringComparer.Ordinal);
    private static string _releases = "";

    public static int Main(string[] args)
    {
        if (args.Length < 2 || !int.TryParse(args[0], out var port))
        {
            Console.Error.WriteLine("usage: StandInServer <port> <release-folder>");
            return 2;
        }
        _releases = Path.GetFullPath(args[1]);
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"listening on http://127.0.0.1:{port}/, releases from {_releases}");
        while (true)
        {
            var context = listener.GetContext();
            try { Handle(context); }
            catch (Exception ex)
            {
                // A client that went away leaves nothing to answer.
                try { Send(context, 500, new JsonObject { ["message"] = ex.Message }); } catch (Exception) { }
            }
            Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.PathAndQuery} -> {context.Response.StatusCode}");
        }
    }

    private static void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url.AbsolutePath;
        var post = request.HttpMethod == "POST";
        JsonObject? body = null;
        if (post)
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            try { body = JsonNode.Parse(reader.ReadToEnd()) as JsonObject; } catch (Exception) { }
            if (body is null) { Send(context, 400, Refusal("bad_request", "The request body is not a JSON object.")); return; }
        }
        if (post && Regex.IsMatch(path, "/api/v1/licenses/(validate|activate|select-game)$")) Send(context, 404, License(body!));
        else if (post && path.EndsWith("/api/v1/feedback")) StoreFeedback(context, body!);
        else if (post && path.EndsWith("/api/v1/benchmarks/compare")) Compare(context, body!);
        else if (post && path.EndsWith("/api/coaching/ingest")) Ingest(context, body!);
        else if (!post && path.EndsWith("/api/coaching/insights")) Insights(context, request.QueryString["map_id"] ?? "");
        else if (!post && path.EndsWith("/releases/latest")) LatestRelease(context);
        else if (!post && path.Contains("/releases/download/")) Download(context, path);
        else Send(context, 404, new JsonObject { ["message"] = $"No {request.HttpMethod} {path} here." });
    }

    private static JsonObject Refusal(string error, string message) => new() { ["authorized"] = false, ["error"] = error, ["message"] = message };

    // The refusal names the key it was sent, so the client's message comes from this request.
    private static JsonObject License(JsonObject body)
    {
        var key = Text(body, "licenseKey");
        return key.Length == 0
            ? Refusal("license_not_found", "No license key was sent.")
            : Refusal("license_not_found", $"The license key ending {key.Substring(Math.Max(0, key.Length - 4))} is not known to this server. No access was granted.");
    }

    private static void StoreFeedback(HttpListenerContext context, JsonObject item)
    {
        var id = Text(item, "clientFeedbackId");
        int? rating = item["rating"] is null ? null : item["rating"] is JsonValue r && r.TryGetValue(out int value) ? value : 0;
        var email = Text(item, "email");
        var problem =
            Text(item, "kind") is not ("problem" or "suggestion" or "review") ? "kind must be problem, suggestion or review." :
            Text(item, "title").Length is < 3 or > 160 ? "The title must have 3-160 characters." :
            Text(item, "message").Length is < 10 or > 5000 ? "The message must have 10-5000 characters." :
            rating is < 1 or > 5 ? "The rating must be 1-5." :
            email.Length > 0 && !Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+$") ? "The email address is not valid." :
            Text(item, "licenseTier") is not ("free" or "pro" or "elite") ? "licenseTier must be free, pro or elite." :
            !Regex.IsMatch(id, "^[0-9a-f]{32}$") ? "clientFeedbackId must be 32 lowercase hex characters." : null;
        if (problem is not null) { Send(context, 422, new JsonObject { ["message"] = problem }); return; }
        // A resent item (same client id) is stored once.
        var duplicate = Feedback.ContainsKey(id);
        Feedback[id] = item;
        Send(context, duplicate ? 200 : 201, new JsonObject { ["id"] = id, ["stored"] = Feedback.Count });
    }

    private static void Compare(HttpListenerContext context, JsonObject run)
    {
        var problem =
            !Regex.IsMatch(Text(run, "anonymousInstallationId"), "^([0-9A-Fa-f]{32}|[0-9A-Fa-f]{64})$") ? "anonymousInstallationId must be 32 or 64 hex characters." :
            !Regex.IsMatch(Text(run, "sessionId"), "^[0-9A-Fa-f]{64}$") ? "sessionId must be 64 hex characters." :
            !Regex.IsMatch(Text(run, "gameId"), "^[a-z0-9][a-z0-9\\-]{2,127}$") ? "gameId must be a lowercase slug." :
            Number(run, "frameCount") < 1000 || Number(run, "durationSeconds") < 60 ? "A run needs at least 1000 frames and one minute." :
            Number(run, "averageFps") <= 0 ? "averageFps must be positive." : null;
        if (problem is not null) { Send(context, 422, new JsonObject { ["message"] = problem }); return; }
        Runs[Text(run, "sessionId")] = (DateTime.UtcNow, run);
        var cohort = Runs.Values.Where(r => Text(r.Run, "gameId") == Text(run, "gameId")).ToList();
        var runs = cohort.Select(r => r.Run).ToList();
        int n = runs.Count;
        // The top 5% by average FPS, at least one run.
        var elite = runs.OrderByDescending(r => Number(r, "averageFps")).Take(Math.Max(1, (int)Math.Ceiling(n * 0.05))).ToList();
        decimal confidence = Round(100.0 * n / (n + 10));
        var window = $"{n} runs received since {cohort.Min(r => r.At):yyyy-MM-dd HH:mm} UTC";
        var recommendations = new JsonArray();
        void Recommend(string field, string title, string explanation, string action)
        {
            int with = elite.Count(r => Flag(r, field));
            if (Flag(run, field) || with * 2 <= elite.Count) return;
            recommendations.Add(new JsonObject
            {
                ["title"] = title, ["explanation"] = explanation, ["action"] = action,
                ["confidencePercent"] = Math.Round(confidence * with / elite.Count, 1),
                ["supportingSamples"] = with, ["evidenceWindow"] = window
            });
        }
        Recommend("gameModeEnabled", "Turn on Game Mode", $"Most of the fastest {Text(run, "gameName")} runs had Game Mode on.", "Enable Game Mode in Windows settings.");
        Recommend("hagsEnabled", "Turn on hardware-accelerated GPU scheduling", "Most of the fastest runs had it on.", "Enable it in Windows graphics settings and restart.");
        var comparison = new JsonObject
        {
            ["cohort"] = $"{Text(run, "gameName")} ({Text(run, "gameId")})",
            ["cohortSampleCount"] = n,
            ["averageFpsPercentile"] = Percentile(runs, run, "averageFps", true),
            ["onePercentLowPercentile"] = Percentile(runs, run, "onePercentLowFps", true),
            ["consistencyPercentile"] = Percentile(runs, run, "stutterFramePercent", false),
            ["peerAverageFps"] = Round(runs.Average(r => Number(r, "averageFps"))),
            ["peerOnePercentLowFps"] = Round(runs.Average(r => Number(r, "onePercentLowFps"))),
            ["eliteAverageFps"] = Round(elite.Average(r => Number(r, "averageFps"))),
            ["eliteOnePercentLowFps"] = Round(elite.Average(r => Number(r, "onePercentLowFps"))),
            ["eliteP95FrameTimeMs"] = Round(elite.Average(r => Number(r, "p95FrameTimeMs"))),
            ["confidencePercent"] = confidence,
            ["dataWindow"] = window,
            ["eliteSetups"] = new JsonArray(elite.Select(r => (JsonNode)new JsonObject
            {
                ["cpuModel"] = Text(r, "cpuModel"), ["gpuModel"] = Text(r, "gpuModel"), ["ramGb"] = Number(r, "ramGb"),
                ["ramSpeedMhz"] = (int)Number(r, "ramSpeedMhz"), ["storageClass"] = Text(r, "storageClass"),
                ["gpuDriverVersion"] = Text(r, "gpuDriverVersion"), ["averageFps"] = Number(r, "averageFps"),
                ["onePercentLowFps"] = Number(r, "onePercentLowFps"), ["p95FrameTimeMs"] = Number(r, "p95FrameTimeMs")
            }).ToArray()),
            ["recommendations"] = recommendations
        };
        Send(context, 200, comparison);
    }

    // The share of runs this one beats (ties count half); for lower-is-better fields, the share it undercuts.
    private static decimal Percentile(List<JsonObject> runs, JsonObject run, string field, bool higherIsBetter)
    {
        double mine = Number(run, field);
        double beaten = runs.Sum(r => Number(r, field) == mine ? 0.5 : (Number(r, field) < mine) == higherIsBetter ? 1 : 0);
        return Round(100 * beaten / runs.Count);
    }

    private static void Ingest(HttpListenerContext context, JsonObject summary)
    {
        var map = Text(summary, "map_id");
        if (map.Length == 0 || new[] { "fights", "fights_survived", "deaths", "spawn_trap_deaths" }.Any(f => Number(summary, f) < 0))
        {
            Send(context, 422, new JsonObject { ["message"] = "map_id is required and the counts cannot be negative." });
            return;
        }
        if (!Coaching.TryGetValue(map, out var list)) Coaching[map] = list = [];
        list.Add(summary);
        Send(context, 202, new JsonObject { ["map_id"] = map, ["samples"] = list.Count });
    }

    private static void Insights(HttpListenerContext context, string map)
    {
        if (!Coaching.TryGetValue(map, out var list))
        {
            Send(context, 404, new JsonObject { ["message"] = $"No coaching summaries have been shared for map {map}." });
            return;
        }
        double fights = list.Sum(s => Number(s, "fights"));
        // The values most often sent in an array field (or a text field), most frequent first.
        IEnumerable<string> Values(JsonObject s, string field) => s[field] switch
        {
            JsonArray array => array.Where(v => v is not null).Select(v => v!.ToJsonString()),
            JsonValue v when Text(s, field).Length > 0 => new[] { v.ToJsonString() },
            _ => Array.Empty<string>()
        };
        JsonArray Common(string field, int take) => new(list.SelectMany(s => Values(s, field))
            .GroupBy(v => v).OrderByDescending(g => g.Count()).Take(take)
            .Select(g => JsonNode.Parse(g.Key)).ToArray());
        Send(context, 200, new JsonObject
        {
            ["map_insight"] = new JsonObject
            {
                ["map_id"] = map,
                ["game_name"] = Text(list[list.Count - 1], "game_name"),
                ["reviews"] = list.Count,
                ["average_deaths"] = Round(list.Average(s => Number(s, "deaths"))),
                ["average_spawn_trap_deaths"] = Round(list.Average(s => Number(s, "spawn_trap_deaths"))),
                ["fight_survival_percent"] = Round(fights > 0 ? 100 * list.Sum(s => Number(s, "fights_survived")) / fights : 0),
                ["top_death_zones"] = Common("top_death_zone", 3),
                ["common_pre_death_behaviors"] = Common("pre_death_behaviors", 5),
                ["detected_weapons"] = Common("detected_weapons", 5),
                ["recommended_rotations"] = Common("recommended_rotations", 3),
                ["recommended_routes"] = Common("recommended_routes", 3),
                ["recommended_vantage_points"] = Common("recommended_vantage_points", 3)
            }
        });
    }

    /// <summary>
    /// The newest release is the sub-folder with the highest version number that parses once a
    /// leading v or V is dropped, and that holds a file other than notes.md. GitHub instead picks
    /// the most recently created release that is neither a draft nor a prerelease, whatever its
    /// version number.
    /// </summary>
    private static DirectoryInfo? Newest() => !Directory.Exists(_releases) ? null : new DirectoryInfo(_releases).GetDirectories()
        .Select(d => (Dir: d, Version: Version.TryParse(d.Name.TrimStart('v', 'V'), out var v) ? v : null))
        .Where(r => r.Version is not null && r.Dir.GetFiles().Any(f => f.Name != "notes.md"))
        .OrderByDescending(r => r.Version).Select(r => r.Dir).FirstOrDefault();

    private static void LatestRelease(HttpListenerContext context)
    {
        var release = Newest();
        if (release is null) { Send(context, 404, new JsonObject { ["message"] = "No release has been published." }); return; }
        var tag = "v" + release.Name.TrimStart('v', 'V');
        var files = release.GetFiles();
        var notes = files.FirstOrDefault(f => f.Name == "notes.md");
        var origin = context.Request.Url.GetLeftPart(UriPartial.Authority);
        using var sha = SHA256.Create();
        // Only tag_name, name, published_at, body and assets are sent. A GitHub release also
        // carries many other fields, such as its id, draft and prerelease flags, author and
        // html_url, which this answer leaves out.
        Send(context, 200, new JsonObject
        {
            ["tag_name"] = tag,
            ["name"] = "DorneVik " + tag.Substring(1),
            ["published_at"] = files.Max(f => f.LastWriteTimeUtc).ToString("yyyy-MM-ddTHH:mm:ssZ"),
            ["body"] = notes is null ? "" : File.ReadAllText(notes.FullName),
            ["assets"] = new JsonArray(files.Where(f => f != notes).OrderBy(f => f.Name).Select(f => (JsonNode)new JsonObject
            {
                ["name"] = f.Name,
                ["size"] = f.Length,
                ["digest"] = "sha256:" + BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(f.FullName))).Replace("-", "").ToLowerInvariant(),
                ["browser_download_url"] = $"{origin}/releases/download/{tag}/{Uri.EscapeDataString(f.Name)}"
            }).ToArray())
        });
    }

    private static void Download(HttpListenerContext context, string path)
    {
        var parts = path.Substring(path.IndexOf("/releases/download/") + 19).Split('/');
        var file = parts.Length != 2 || !Directory.Exists(_releases) ? null : new DirectoryInfo(_releases).GetDirectories()
            .Where(d => "v" + d.Name.TrimStart('v', 'V') == parts[0]).SelectMany(d => d.GetFiles())
            .FirstOrDefault(f => f.Name == Uri.UnescapeDataString(parts[1]));
        if (file is null) { Send(context, 404, new JsonObject { ["message"] = "No such release file." }); return; }
        var bytes = File.ReadAllBytes(file.FullName);
        context.Response.ContentType = "application/octet-stream";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    private static string Text(JsonObject o, string field) => o[field] is JsonValue v && v.TryGetValue(out string? s) ? s ?? "" : "";
    private static decimal Round(double value) => Math.Round((decimal)value, 1);
    private static bool Flag(JsonObject o, string field) => o[field] is JsonValue v && v.TryGetValue(out bool b) && b;
    private static double Number(JsonObject o, string field) => o[field] is JsonValue v && v.TryGetValue(out double d) ? d : 0;

    private static void Send(HttpListenerContext context, int status, JsonObject body)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }
}
