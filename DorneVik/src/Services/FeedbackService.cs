/*
 * Validates user feedback, posts it as JSON to a web API and keeps three local JSON files: a retry
 * queue, a record of submissions the server refused, and a demo log. SubmitAsync builds one
 * submission with a fresh client id and checks it. It then either logs it locally in demo mode,
 * sends it, or queues it when the failure is temporary. RetryQueuedAsync later resends every
 * queued item, moves permanent refusals into the rejected file and drops sent or refused items
 * from the queue. Every file access goes through one shared semaphore, and Status holds the latest
 * outcome as text.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using DorneVik.Licensing;

namespace DorneVik.Services;

public sealed class FeedbackService {
    private readonly HttpClient _http;
    private readonly string _queuePath;
    private readonly string _failedPath;
    private readonly string _demoPath;
    /// <summary>
    /// Serializes access to all three files, one holder at a time. It is not reentrant, so each
    /// helper takes and releases it on its own, and no helper may call another while holding it.
    /// </summary>
    private readonly SemaphoreSlim _storageLock = new(1, 1);
    /// <summary>
    /// Read once at construction, so the demo-or-live choice is fixed for the lifetime of this
    /// instance.
    /// </summary>
    private readonly bool _isDevelopmentDemo = new DemoAccessService().IsAvailable;
    private static readonly Uri DefaultApi = new(new Uri(Environment.GetEnvironmentVariable("DORNEVIK_API_ORIGIN") ?? "https://feedback.example"), "/api/v1/");
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads, so queued files and
    /// request bodies share one shape.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public string Status { get; private set; } = "Not started";

    public FeedbackService(string dataDirectory, HttpClient? httpClient = null) {
        Directory.CreateDirectory(dataDirectory);
        _queuePath = Path.Combine(dataDirectory, "feedback-queue.json");
        _failedPath = Path.Combine(dataDirectory, "feedback-rejected.json");
        _demoPath = Path.Combine(dataDirectory, "feedback-development.json");
        // A supplied client is used as is, so it must already have a base address for the relative
        // "feedback" path that SendAsync posts to.
        _http = httpClient ?? new HttpClient { BaseAddress = DefaultApi, Timeout = TimeSpan.FromSeconds(15), DefaultRequestVersion = System.Net.HttpVersion.Version20, DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrHigher };
        // This header is added even to a caller-supplied client, so the same client should not be
        // passed to a second instance.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("DorneVik/" + Application.ProductVersion + " Windows");
    }

    /// <summary>
    /// Returns Ok both when the feedback is delivered and when it is only queued; the message tells
    /// them apart. Failure is returned only for invalid input or a permanent server refusal.
    /// </summary>
    public async Task<FeedbackSubmitResult> SubmitAsync(string kind, string title, string message, int? rating, string email, LicenseTier tier, string? currentGame, string? diagnosticSummary, CancellationToken cancellationToken = default) {
        var request = new FeedbackSubmission {
            Kind = kind,
            Title = title,
            Message = message,
            Email = string.IsNullOrWhiteSpace(email) ? null : email.Trim(),
            Rating = rating,
            AppVersion = Application.ProductVersion,
            OperatingSystem = Environment.OSVersion.VersionString,
            Game = string.IsNullOrWhiteSpace(currentGame) ? null : currentGame.Trim(),
            LicenseTier = tier == LicenseTier.Elite ? "elite" : tier == LicenseTier.Pro ? "pro" : "free",
            DiagnosticSummary = string.IsNullOrWhiteSpace(diagnosticSummary) ? null : diagnosticSummary.Trim(),
            ClientFeedbackId = Guid.NewGuid().ToString("N")
        };
        // Lengths are checked on the text as given, without trimming. Example: a 2-character title
        // or a 9-character message fails here before any file or network work.
        if (request.Title.Length is < 3 or > 160 || request.Message.Length is < 10 or > 5000) {
            return FeedbackSubmitResult.Failure("Enter a 3-160 character title and at least 10 characters of detail.");
        }
        // The prefix match is case-insensitive and runs on both title and message, so "mgf-"
        // anywhere blocks the submission.
        if (request.Message.Contains("MGF-", StringComparison.OrdinalIgnoreCase) || request.Title.Contains("MGF-", StringComparison.OrdinalIgnoreCase)) {
            return FeedbackSubmitResult.Failure("Do not include a DorneVik license key in feedback.");
        }
        // In demo mode nothing is sent or queued, and a successful result is returned with the new
        // id.
        if (_isDevelopmentDemo) {
            await SaveDevelopmentFeedbackAsync(request, cancellationToken);
            return FeedbackSubmitResult.Ok("Feedback was saved locally for this development demo and was not sent to production.", request.ClientFeedbackId);
        }
        var result = await SendAsync(request, cancellationToken);
        if (result.Success) return FeedbackSubmitResult.Ok("Feedback received by DorneVik. Thank you for helping improve the app.", request.ClientFeedbackId);
        // Only timeouts, connection failures, 5xx and 429 reach the queue, so a permanently
        // refused submission is never stored for retry.
        if (result.Retryable) {
            await EnqueueAsync(request, cancellationToken);
            Status = "Queued for retry";
            return FeedbackSubmitResult.Ok("The feedback service is temporarily unavailable. Your feedback is queued locally and will retry when DorneVik opens again.", request.ClientFeedbackId);
        }
        return FeedbackSubmitResult.Failure(result.Message);
    }

    /// <summary>
    /// The queue is read under the lock but sent without it, so new items can be enqueued
    /// meanwhile. RemoveQueuedAsync re-reads the file and removes only processed ids, so those
    /// newer items survive.
    /// </summary>
    public async Task RetryQueuedAsync(CancellationToken cancellationToken) {
        if (_isDevelopmentDemo) return;
        List<FeedbackSubmission> queued = await ReadQueueAsync(cancellationToken);
        if (queued.Count == 0) { Status = "Up to date"; return; }
        Status = $"Retrying {queued.Count} queued item(s)";
        var rejected = await ReadRejectedAsync(cancellationToken);
        // Holds ids that are finished, either sent or permanently refused. Items that failed with
        // a retryable error stay out of it and remain queued.
        var processedIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (FeedbackSubmission request in queued) {
            (bool success, bool retryable, string message) = await SendAsync(request, cancellationToken);
            if (success) processedIds.Add(request.ClientFeedbackId);
            else if (!retryable) { processedIds.Add(request.ClientFeedbackId); rejected.Add(new FeedbackRejectedItem { Request = request, Message = message, RejectedAt = DateTime.Now }); }
        }
        // The full rejected list, old entries plus new ones, is rewritten before those items leave
        // the queue. A failure between the two steps therefore leaves an item queued rather than
        // lost.
        await WriteRejectedAsync(rejected, cancellationToken);
        List<FeedbackSubmission> remaining = await RemoveQueuedAsync(processedIds, cancellationToken);
        // Example: 2 rejected entries and 1 item left gives "Queued items remaining: 1; rejected
        // items require attention: 2". With no rejections and 0 left it reports that all was sent.
        Status = rejected.Count > 0 ? $"Queued items remaining: {remaining.Count}; rejected items require attention: {rejected.Count}" : remaining.Count > 0 ? $"{remaining.Count} item(s) still queued" : "All queued feedback sent";
    }

    /// <summary>
    /// The tuple is (success, retryable, message). On success the message is empty and never shown.
    /// </summary>
    private async Task<(bool Success, bool Retryable, string Message)> SendAsync(FeedbackSubmission request, CancellationToken cancellationToken) {
        try {
            using HttpResponseMessage response = await _http.PostAsJsonAsync("feedback", request, Json, cancellationToken);
            string body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (response.IsSuccessStatusCode) return (true, false, "");
            // Example: 503 and 429 count as temporary. A 400 is permanent, and its message comes
            // from the body's "message" property or falls back to a generic text.
            bool retryable = (int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.TooManyRequests;
            return (false, retryable, retryable ? "The feedback service is temporarily unavailable." : ExtractServerMessage(body) ?? "The feedback server rejected this submission.");
        } catch (HttpRequestException) {
            // Network failures and timeouts are both reported as retryable, so SubmitAsync queues
            // the item instead of failing.
            return (false, true, "DorneVik could not reach the feedback service.");
        } catch (TaskCanceledException) {
            return (false, true, "The feedback service timed out.");
        }
    }

    private async Task EnqueueAsync(FeedbackSubmission request, CancellationToken cancellationToken) {
        await _storageLock.WaitAsync(cancellationToken);
        // The name is unique per call, so concurrent writers never share a temp file.
        string temp = _queuePath + "." + Guid.NewGuid().ToString("N");
        try {
            var queued = new List<FeedbackSubmission>();
            if (File.Exists(_queuePath)) {
                // A queue file that fails to parse is treated as empty, and the rewrite below
                // replaces it.
                try { queued = JsonSerializer.Deserialize<List<FeedbackSubmission>>(await File.ReadAllTextAsync(_queuePath, cancellationToken), Json) ?? new(); } catch (JsonException) { }
            }
            // Keeps at most one entry per client id, so enqueuing the same submission twice does
            // not duplicate it.
            queued.RemoveAll(item => item.ClientFeedbackId.Equals(request.ClientFeedbackId, StringComparison.Ordinal));
            queued.Add(request);
            await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(queued, Json), cancellationToken);
            // The queue is written to a temp file and then moved over the old one, so readers see
            // either the old file or the complete new one, never a partial write.
            File.Move(temp, _queuePath, true);
        } finally {
            // Removes the temp file only when the move did not happen, for example after a write
            // error.
            if (File.Exists(temp)) File.Delete(temp);
            _storageLock.Release();
        }
    }

    private async Task<List<FeedbackSubmission>> ReadQueueAsync(CancellationToken cancellationToken) {
        await _storageLock.WaitAsync(cancellationToken);
        try {
            // A missing or unparsable queue yields an empty list, which RetryQueuedAsync reports
            // as up to date.
            if (!File.Exists(_queuePath)) return new();
            return JsonSerializer.Deserialize<List<FeedbackSubmission>>(await File.ReadAllTextAsync(_queuePath, cancellationToken), Json) ?? new();
        } catch (JsonException) {
            return new();
        } finally { _storageLock.Release(); }
    }

    private async Task<List<FeedbackSubmission>> RemoveQueuedAsync(ISet<string> processedIds, CancellationToken cancellationToken) {
        await _storageLock.WaitAsync(cancellationToken);
        try {
            // The queue is re-read under the lock instead of reusing the earlier snapshot, so
            // items added while sending are kept.
            var latest = File.Exists(_queuePath) ? (JsonSerializer.Deserialize<List<FeedbackSubmission>>(await File.ReadAllTextAsync(_queuePath, cancellationToken), Json) ?? new()) : new();
            latest.RemoveAll(item => processedIds.Contains(item.ClientFeedbackId));
            string temp = _queuePath + "." + Guid.NewGuid().ToString("N");
            await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(latest, Json), cancellationToken);
            File.Move(temp, _queuePath, true);
            // The returned list is what now sits on disk, and its count feeds the status text.
            return latest;
        } finally { _storageLock.Release(); }
    }

    /// <summary>
    /// Appends to a separate demo file. An unparsable file restarts the list from empty.
    /// </summary>
    private async Task SaveDevelopmentFeedbackAsync(FeedbackSubmission request, CancellationToken cancellationToken) {
        await _storageLock.WaitAsync(cancellationToken);
        try {
            var items = new List<FeedbackSubmission>();
            if (File.Exists(_demoPath)) {
                try { items = JsonSerializer.Deserialize<List<FeedbackSubmission>>(await File.ReadAllTextAsync(_demoPath, cancellationToken), Json) ?? new(); } catch (JsonException) { }
            }
            items.Add(request);
            await File.WriteAllTextAsync(_demoPath, JsonSerializer.Serialize(items, Json), cancellationToken);
        } finally {
            _storageLock.Release();
        }
    }

    /// <summary>
    /// Returns null when the body is not JSON or has no "message" property, so the caller falls
    /// back to its default text.
    /// </summary>
    private static string? ExtractServerMessage(string body) {
        try { using JsonDocument doc = JsonDocument.Parse(body); return doc.RootElement.TryGetProperty("message", out JsonElement message) ? message.GetString() : null; }
        catch (JsonException) { return null; }
    }

    private async Task<List<FeedbackRejectedItem>> ReadRejectedAsync(CancellationToken cancellationToken) {
        await _storageLock.WaitAsync(cancellationToken);
        // A missing or unparsable rejected file starts an empty list, which RetryQueuedAsync then
        // extends.
        try { return File.Exists(_failedPath) ? JsonSerializer.Deserialize<List<FeedbackRejectedItem>>(await File.ReadAllTextAsync(_failedPath, cancellationToken), Json) ?? new() : new(); }
        catch (JsonException) { return new(); } finally { _storageLock.Release(); }
    }

    /// <summary>
    /// Overwrites the whole rejected file with the given list, so callers must pass existing
    /// entries plus new ones.
    /// </summary>
    private async Task WriteRejectedAsync(List<FeedbackRejectedItem> rejected, CancellationToken cancellationToken) {
        await _storageLock.WaitAsync(cancellationToken);
        try {
            string temp = _failedPath + "." + Guid.NewGuid().ToString("N");
            await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(rejected, Json), cancellationToken);
            File.Move(temp, _failedPath, true);
        } finally { _storageLock.Release(); }
    }

    /// <summary>
    /// The same shape is posted to the server and stored in the queue and demo files.
    /// </summary>
    private sealed class FeedbackSubmission {
        public string Kind { get; set; } = "";
        public string Title { get; set; } = "";
        public string Message { get; set; } = "";
        public string? Email { get; set; }
        public int? Rating { get; set; }
        public string AppVersion { get; set; } = "";
        public string OperatingSystem { get; set; } = "";
        public string? Game { get; set; }
        public string? LicenseTier { get; set; }
        public string? DiagnosticSummary { get; set; }
        /// <summary>
        /// A GUID in "N" format (32 hex digits) set once in SubmitAsync. It is the key for
        /// de-duplication and for removal after a retry.
        /// </summary>
        public string ClientFeedbackId { get; set; } = "";
    }

    /// <summary>
    /// One permanent refusal: the original submission, the server's message and the local time it
    /// was refused.
    /// </summary>
    private sealed class FeedbackRejectedItem {
        public FeedbackSubmission Request { get; set; } = new();
        public string Message { get; set; } = "";
        public DateTime RejectedAt { get; set; }
    }
}

/// <summary>
/// Returned to the caller of SubmitAsync. FeedbackId is filled only by Ok.
/// </summary>
public sealed class FeedbackSubmitResult {
    public bool Success { get; private init; }
    public string Message { get; private init; } = "";
    public string FeedbackId { get; private init; } = "";
    public static FeedbackSubmitResult Ok(string message, string feedbackId) => new() { Success = true, Message = message, FeedbackId = feedbackId };
    /// <summary>
    /// Success stays false and FeedbackId stays empty.
    /// </summary>
    public static FeedbackSubmitResult Failure(string message) => new() { Message = message };
}
