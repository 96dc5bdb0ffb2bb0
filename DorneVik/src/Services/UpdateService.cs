/*
 * Checks the release feed for a newer DorneVik, downloads its Setup executable into the data
 * folder, verifies the file against the SHA-256 digest the feed publishes, and starts it.
 * The feed is the latest-release document of the release host (GitHub's shape):
 *   {"tag_name":"v1.2.0","published_at":"2026-12-01T10:00:00Z","body":"release notes",
 *    "assets":[{"name":"DorneVikSetup-1.2.0.exe","browser_download_url":"<absolute or relative URL>",
 *               "digest":"sha256:<64 hex>"}]}
 * DORNEVIK_API_ORIGIN replaces the scheme and host of the feed URL and keeps its path.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorneVik.Services;

/// <summary>A release newer than the running version, as the feed describes it.</summary>
public sealed class UpdateRelease
{
    public string Version { get; init; } = "";
    public DateTimeOffset PublishedAt { get; init; }
    public string ReleaseNotes { get; init; } = "";
    public string FileName { get; init; } = "";
    public Uri DownloadUrl { get; init; } = null!;
    /// <summary>Lowercase hex SHA-256 of the installer.</summary>
    public string Sha256 { get; init; } = "";
}

public sealed class UpdateService
{
    private static readonly Uri DefaultFeed = new("https://updates.example/api/v1/releases/latest");
    private readonly string _downloadDirectory;
    private readonly HttpClient _http;

    public string Status { get; private set; } = "Not checked yet";
    /// <summary>The update found by the latest check, or null when that check found none.</summary>
    public UpdateRelease? AvailableUpdate { get; private set; }

    public UpdateService(string dataDirectory, HttpClient? httpClient = null)
    {
        _downloadDirectory = Path.Combine(dataDirectory, "updates");
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("DorneVik/" + CurrentVersion);
    }

    private static Version CurrentVersion => typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0);

    private static Uri FeedUri => Environment.GetEnvironmentVariable("DORNEVIK_API_ORIGIN") is { Length: > 0 } origin
        ? new Uri(new Uri(origin), DefaultFeed.PathAndQuery) : DefaultFeed;

    public async Task<(bool UpdateAvailable, UpdateRelease? Update, string Message)> CheckAsync(CancellationToken cancellationToken)
    {
        try
        {
            var feed = FeedUri;
            using var response = await _http.GetAsync(feed, cancellationToken);
            response.EnsureSuccessStatusCode();
            var release = JsonSerializer.Deserialize<FeedRelease>(await response.Content.ReadAsStringAsync(cancellationToken))
                ?? throw new JsonException("The update feed returned no release.");
            var tag = release.TagName.Trim().TrimStart('v', 'V');
            if (!System.Version.TryParse(tag, out var version))
                throw new InvalidDataException($"The update feed names an unreadable version '{release.TagName}'.");
            if (version <= CurrentVersion)
            {
                AvailableUpdate = null;
                Status = $"Up to date (version {CurrentVersion})";
                return (false, null, Status);
            }
            // The installer is the release's Setup executable; a release without one, or without its
            // digest, cannot be verified and is not offered.
            var asset = release.Assets.FirstOrDefault(item => item.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                    && item.Name.Contains("Setup", StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException($"Release {tag} has no Setup executable.");
            if (!asset.Digest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase) || asset.Digest.Length != 71)
                throw new InvalidDataException($"Release {tag} publishes no SHA-256 digest for {asset.Name}.");
            AvailableUpdate = new UpdateRelease
            {
                Version = tag,
                PublishedAt = release.PublishedAt,
                ReleaseNotes = release.Body,
                FileName = Path.GetFileName(asset.Name),
                DownloadUrl = new Uri(feed, asset.DownloadUrl),
                Sha256 = asset.Digest[7..].ToLowerInvariant()
            };
            Status = $"Version {tag} is available (running {CurrentVersion})";
            return (true, AvailableUpdate, Status);
        }
        catch (Exception ex)
        {
            Status = "Update check failed: " + ex.GetBaseException().Message;
            throw;
        }
    }

    /// <summary>
    /// Returns the path of the downloaded installer. A file whose SHA-256 differs from the published
    /// digest is deleted and refused.
    /// </summary>
    public async Task<string> DownloadAndVerifyAsync(UpdateRelease update, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_downloadDirectory);
        var path = Path.Combine(_downloadDirectory, update.FileName);
        using (var response = await _http.GetAsync(update.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
        {
            response.EnsureSuccessStatusCode();
            using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            await response.Content.CopyToAsync(file);
        }
        string actual;
        using (var file = File.OpenRead(path))
        using (var sha = SHA256.Create())
            actual = Convert.ToHexString(sha.ComputeHash(file)).ToLowerInvariant();
        if (actual != update.Sha256)
        {
            File.Delete(path);
            Status = $"Update {update.Version} was refused: its digest did not match";
            throw new InvalidDataException($"The downloaded update {update.Version} does not match its published SHA-256 digest and was deleted.");
        }
        Status = $"Update {update.Version} downloaded and verified";
        return path;
    }

    public void LaunchUpdateInstaller(string installer)
    {
        Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
        Status = "Update installer started";
    }

    private sealed class FeedRelease
    {
        [JsonPropertyName("tag_name")] public string TagName { get; set; } = "";
        [JsonPropertyName("published_at")] public DateTimeOffset PublishedAt { get; set; }
        [JsonPropertyName("body")] public string Body { get; set; } = "";
        [JsonPropertyName("assets")] public List<FeedAsset> Assets { get; set; } = [];
    }

    private sealed class FeedAsset
    {
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("browser_download_url")] public string DownloadUrl { get; set; } = "";
        [JsonPropertyName("digest")] public string Digest { get; set; } = "";
    }
}
