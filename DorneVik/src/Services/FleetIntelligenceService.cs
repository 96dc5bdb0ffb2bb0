/*
 * Builds an anonymous benchmark summary from a finished game session and posts it for comparison,
 * but only while a consent file in the data directory reads "enabled". An upload that fails is
 * written to an outbox folder as the submission plus its session. RetryPendingAsync later re-posts
 * each queued item, adds the returned advice to that session's recommendations and saves its
 * reports. A random installation ID is created on first use and kept in a file. The session ID is
 * derived from that ID and session details, and the game ID is a slug of the game or process name.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DorneVik.Models;
using DorneVik.Reports;

namespace DorneVik.Services;

/// <summary>
/// Uploads only bounded aggregate evidence after explicit opt-in. The API never receives local
/// paths, account identifiers, usernames, process lists, screenshots, or captured content.
/// </summary>
public sealed class FleetIntelligenceService
{
    private static readonly Uri DefaultApi = new(new Uri(Environment.GetEnvironmentVariable("DORNEVIK_API_ORIGIN") ?? "https://benchmarks.example"), "/api/v1/");
    private readonly string _dataDirectory;
    private readonly string _identityPath;
    private readonly string _consentPath;
    private readonly HttpClient _http;
    private readonly ReportService _reports;
    /// <summary>
    /// The consent file is read on every check, so deleting it disables uploads and retries at
    /// once. Its whole content must equal "enabled", ignoring case.
    /// </summary>
    public bool IsEnabled => File.Exists(_consentPath) && File.ReadAllText(_consentPath).Equals("enabled", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the message of the latest caught failure. It is cleared by successful enable/disable
    /// calls and by successful comparisons.
    /// </summary>
    public string? LastError { get; private set; }

    public FleetIntelligenceService(string dataDirectory, ReportService reports, HttpClient? httpClient = null)
    {
        _dataDirectory = dataDirectory;
        _reports = reports;
        _identityPath = Path.Combine(dataDirectory, "anonymous-benchmark-id.txt");
        _consentPath = Path.Combine(dataDirectory, "benchmark-comparison-enabled.txt");
        _http = httpClient ?? new HttpClient { BaseAddress = DefaultApi, Timeout = TimeSpan.FromSeconds(20) };
    }

    public bool SetEnabled(bool enabled)
    {
        try
        {
            if (enabled)
            {
                // Creates the installation ID before writing consent, so enabling fails and
                // returns false if the ID file cannot be written. Disabling leaves the ID and any
                // outbox files in place.
                GetAnonymousId();
                File.WriteAllText(_consentPath, "enabled");
            }
            else if (File.Exists(_consentPath))
            {
                File.Delete(_consentPath);
            }
            LastError = null;
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return false;
        }
    }

    public async Task<FleetComparison?> CompareAsync(GameSession session, CancellationToken cancellationToken)
    {
        // Short sessions return null without queueing anything: at least 1000 frames and one
        // minute are needed.
        if (!IsEnabled || session.FinalFpsStats.FrameCount < 1000 || session.Duration < TimeSpan.FromMinutes(1)) return null;
        var submission = BuildSubmission(session);
        try
        {
            using var response = await _http.PostAsJsonAsync("benchmarks/compare", submission, cancellationToken);
            response.EnsureSuccessStatusCode();
            LastError = null;
            return await response.Content.ReadFromJsonAsync<FleetComparison>(cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            LastError = ex.GetBaseException().Message;
            // Only network, timeout/cancel and JSON failures are queued. The outbox file is named
            // by the deterministic session ID, so queueing the same session twice overwrites one
            // file.
            SavePending(submission, session);
            return null;
        }
    }

    public async Task RetryPendingAsync(CancellationToken cancellationToken)
    {
        if (!IsEnabled) return;
        var directory = Path.Combine(_dataDirectory, "benchmark-outbox");
        if (!Directory.Exists(directory)) return;
        foreach (var path in Directory.EnumerateFiles(directory, "*.json"))
        {
            try
            {
                // Files are handled one at a time in enumeration order. The first caught failure
                // ends the whole pass and leaves that file and all later files for the next call.
                FleetOutboxItem? queued;
                try { queued = JsonSerializer.Deserialize<FleetOutboxItem>(await File.ReadAllTextAsync(path, cancellationToken)); }
                catch (JsonException) { File.Delete(path); continue; }
                // An item that is not valid JSON, or lacks a submission or a session, cannot be
                // retried, so it is deleted instead of blocking the queue.
                if (queued?.Submission is null || queued.Session is null) { File.Delete(path); continue; }
                using var response = await _http.PostAsJsonAsync("benchmarks/compare", queued.Submission, cancellationToken);
                response.EnsureSuccessStatusCode();
                var comparison = await response.Content.ReadFromJsonAsync<FleetComparison>(cancellationToken) ?? throw new JsonException("The fleet service returned no comparison.");
                queued.Session.FleetComparison = comparison;
                // For example, ConfidencePercent 87.4 with title "Lower shadows" gives "FLEET 87%
                // confidence: Lower shadows. {Action}".
                queued.Session.Recommendations.AddRange(comparison.Recommendations.Select(recommendation => $"FLEET {recommendation.ConfidencePercent:0}% confidence: {recommendation.Title}. {recommendation.Action}"));
                _reports.SaveReports(queued.Session);
                // The outbox file is deleted only after the reports are saved. A save failure
                // therefore keeps the item, and it is posted again on a later pass.
                File.Delete(path);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException)
            {
                LastError = ex.GetBaseException().Message;
                return;
            }
        }
    }

    /// <summary>
    /// Wire shape of an outbox file. Both parts default to new instances, but explicit nulls in the
    /// JSON still deserialize as null, which the retry loop checks.
    /// </summary>
    private sealed class FleetOutboxItem
    {
        public FleetBenchmarkSubmission Submission { get; init; } = new();
        public GameSession Session { get; init; } = new();
    }

    private FleetBenchmarkSubmission BuildSubmission(GameSession session)
    {
        var stack = session.GamingStack;
        var benchmark = session.FinalBenchmarkSummary;
        // Local helpers look up a component metric by exact name, and a missing metric yields 0.
        double MetricMax(string name) => Metric(benchmark, name)?.Maximum ?? 0;
        double MetricAverage(string name) => Metric(benchmark, name)?.Average ?? 0;
        var id = GetAnonymousId();
        return new FleetBenchmarkSubmission
        {
            AnonymousInstallationId = id,
            SessionId = SessionId(id, session),
            ClientVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0",
            GameName = Limit(session.GameName, 120),
            GameId = GameId(session.GameName, session.ProcessName),
            CpuModel = Limit(stack.CpuModel, 160), GpuModel = Limit(stack.GpuModel, 160),
            RamGb = stack.RamTotalGb, RamSpeedMhz = stack.RamConfiguredSpeedMhz, StorageClass = stack.StorageClass,
            OsVersion = Limit(stack.OsVersion, 100), OsArchitecture = Limit(stack.OsArchitecture, 20), GpuDriverVersion = Limit(stack.GpuDriver, 100),
            Width = stack.DisplayWidth, Height = stack.DisplayHeight, RefreshRateHz = stack.DisplayRefreshHz,
            GameModeEnabled = stack.GameModeEnabled, HagsEnabled = stack.HagsEnabled, HdrActive = stack.HdrActive,
            DurationSeconds = Math.Clamp((int)session.Duration.TotalSeconds, 0, 86_400), FrameCount = session.FinalFpsStats.FrameCount,
            AverageFps = session.FinalFpsStats.AverageFps, OnePercentLowFps = session.FinalFpsStats.OnePercentLowFps,
            PointOnePercentLowFps = session.FinalFpsStats.PointOnePercentLowFps, P95FrameTimeMs = session.FinalFpsStats.P95FrameTimeMs,
            P99FrameTimeMs = session.FinalFpsStats.P99FrameTimeMs, MaxFrameTimeMs = session.FinalFpsStats.MaxFrameTimeMs,
            StutterFramePercent = session.FinalFpsStats.StutterFramePercent,
            CpuLoadPercent = MetricAverage("CPU utilization"), CpuTempMaxC = MetricMax("CPU temperature"), CpuPowerMaxWatts = MetricMax("CPU power"),
            GpuLoadPercent = MetricAverage("GPU utilization"), GpuTempMaxC = MetricMax("GPU temperature"), GpuPowerMaxWatts = MetricMax("GPU power"),
            VramMaxMb = MetricMax("VRAM used"), RamMaxGb = MetricMax("System RAM used"), PrimaryLimiter = Limit(benchmark.PrimaryLimiter, 80)
        };
    }

    /// <summary>
    /// Reuses a stored ID only if it is 32 or 64 hex characters after trimming. Anything else is
    /// replaced by 32 random bytes written as 64 uppercase hex characters.
    /// </summary>
    private string GetAnonymousId()
    {
        if (File.Exists(_identityPath))
        {
            var existing = File.ReadAllText(_identityPath).Trim();
            if ((existing.Length == 32 || existing.Length == 64) && existing.All(Uri.IsHexDigit)) return existing;
        }
        var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        File.WriteAllText(_identityPath, id);
        return id;
    }

    /// <summary>
    /// Same installation, start instant (in UTC ticks), game name and process name always hash to
    /// the same 64-character ID.
    /// </summary>
    private static string SessionId(string anonymousId, GameSession session)
    {
        var material = string.Join('|', anonymousId, session.StartTime.ToUniversalTime().Ticks, session.GameName, session.ProcessName);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }

    /// <summary>
    /// Lowercases the name and keeps ASCII letters and digits. Each run of other characters becomes
    /// one dash, and outer dashes are trimmed. For example, "Half-Life 2!" becomes "half-life-2". A
    /// result under 3 characters becomes "unknown-game", and the result is capped at 128
    /// characters.
    /// </summary>
    private static string GameId(string gameName, string processName)
    {
        // The process name is used when the game name is null or whitespace.
        string source = string.IsNullOrWhiteSpace(gameName) ? processName : gameName;
        var sb = new StringBuilder(); string? slug;
        foreach (var character in source.ToLowerInvariant())
        {
            if (character is >= 'a' and <= 'z' or >= '0' and <= '9') sb.Append(character);
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        }
        slug = sb.ToString().Trim('-');
        if (slug.Length < 3) slug = "unknown-game";
        return slug.Length > 128 ? slug[..128] : slug;
    }

    private void SavePending(FleetBenchmarkSubmission submission, GameSession session)
    {
        try
        {
            var directory = Path.Combine(_dataDirectory, "benchmark-outbox");
            Directory.CreateDirectory(directory);
            // The whole session is serialized alongside the submission so a later retry can attach
            // advice and rewrite that session's reports.
            File.WriteAllText(Path.Combine(directory, $"{submission.SessionId}.json"), JsonSerializer.Serialize(new FleetOutboxItem { Submission = submission, Session = session }));
        }
        catch (Exception ex) { LastError = ex.GetBaseException().Message; }
    }

    private static BenchmarkMetricSummary? Metric(BenchmarkSummary summary, string name) => summary.ComponentMetrics.FirstOrDefault(metric => metric.Name.Equals(name, StringComparison.Ordinal));
    /// <summary>
    /// Trims, then cuts to the maximum length. For example, "  Ryzen  " with maximum 3 gives "Ryz".
    /// Null or whitespace gives an empty string.
    /// </summary>
    private static string Limit(string? value, int maximum) => string.IsNullOrWhiteSpace(value) ? "" : value.Trim().Length <= maximum ? value.Trim() : value.Trim()[..maximum];
}
