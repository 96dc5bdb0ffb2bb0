/*
 * The review library and its local analysis. It lists captures across every capture root, adds
 * roots, deletes captures that no viewer holds, keeps the map/mode verification beside a capture,
 * and manages saved replays (export, keep-one cleanup with deferred retries on release).
 * Analysis first proves every frame against the SHA-256 recorded in capture.json, then measures
 * what the capture itself holds: gameplay time, frames, controller actions, and the frame-to-frame
 * change of the JPEG frames after each input. It writes analysis/visual-review/analysis.json (read
 * by the viewer) and review-report.md, then runs the collective coaching sync. The vision stage
 * that would find pose, deaths, world path or the map is not part of this program; the viewer
 * copes without those files. AskCoach answers from the same facts the report is built from.
 */
using System.Drawing.Imaging;
using System.Globalization;
using System.Text;
using System.Text.Json;
using DorneVik.Licensing;
using DorneVik.Reports;

namespace DorneVik.Services;

/// <summary>
/// Works from one data directory, which every ReviewCaptureStore call receives to resolve capture
/// roots. The instance also keeps the set of replay folders whose deletion waits for a viewer to
/// let go; that set is filled by RemoveOtherReplays and drained by the Released handler.
/// </summary>
public sealed class ReviewAnalysisService
{
    public const string ReportFileName = "review-report.md";
    private const string VerificationFileName = "verification.json";
    /// <summary>
    /// Sent with every coach answer, including the not-analyzed reply, so the caller can show what
    /// the answer draws on.
    /// </summary>
    private const string Boundary = "Answers use only this reviewed capture and its matched evidence: frames, controller input and the local analysis. Nothing is uploaded.";
    /// <summary>An input counts as answered when a frame within this window changes clearly more than the frames before it.</summary>
    private const double ResponseWindowMs = 1000, BaselineWindowMs = 500;
    /// <summary>
    /// Holds one entry. GetVerificationOptions works on a copy, so a map that only the intro
    /// detection names never reaches this array.
    /// </summary>
    private static readonly ReviewMapOption[] MapCatalog = [new("generic-3lane", "Generic three-lane map", "3-lane")];
    private static readonly string[] ModeCatalog = ["Team Deathmatch", "Domination", "Hardpoint", "Search and Destroy", "Kill Confirmed"];
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    private readonly string _dataDirectory;
    private readonly CoachingIntelligenceService _coaching;
    /// <summary>
    /// Ordinal-ignore-case, matching the case-insensitive path comparisons used in
    /// RemoveOtherReplays. Every access takes a lock on the set itself, because it is touched both
    /// by RemoveOtherReplays and by the Released event handler.
    /// </summary>
    private readonly HashSet<string> _pendingCleanup = new(StringComparer.OrdinalIgnoreCase);

    public ReviewAnalysisService(string dataDirectory, ReportService reports)
    {
        _dataDirectory = dataDirectory;
        _coaching = new CoachingIntelligenceService(dataDirectory);
        // RetryPendingCleanup runs for every released directory. It returns at once for folders
        // that were never queued here.
        ReviewCaptureStore.Released += RetryPendingCleanup;
    }

    /// <summary>Why the last replay cleanup could not finish, or null when it did.</summary>
    public string? LastCleanupError { get; private set; }

    /// <summary>
    /// Exports go to a DorneVik folder under the user's Videos folder, which ExportReplay creates
    /// when it is missing.
    /// </summary>
    public static string ExportDirectory() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "DorneVik");

    /// <summary>Every readable capture, newest recording first.</summary>
    public IReadOnlyList<ReviewCaptureInfo> ListCaptures() =>
        ReviewCaptureStore.CaptureDirectories(_dataDirectory).Select(ReadCapture).OfType<ReviewCaptureInfo>()
            .OrderByDescending(capture => capture.CapturedAtUtc).ToList();

    public bool AddCaptureRoot(string directory, out string? message)
    {
        // The store's error text is passed through unchanged, and message stays null on success.
        var added = ReviewCaptureStore.AddRoot(_dataDirectory, directory, out var error);
        message = added ? null : error;
        return added;
    }

    /// <summary>
    /// The saved verification wins over the intro detection; a detected map that the catalogue
    /// lacks is offered under its detected name.
    /// </summary>
    public ReviewMapVerificationOptions? GetVerificationOptions(ReviewCaptureInfo capture)
    {
        // A missing or unreadable file gives null, and Text then yields null for every key. In
        // that case the detected values fall through to the catalogue or to an empty string.
        var saved = ReadJson(Path.Combine(capture.Directory, VerificationFileName));
        var intro = ReadJson(Path.Combine(capture.Directory, "analysis", "mw4-intro-detection.json"));
        var maps = MapCatalog.ToList();
        var detectedName = Text(intro, "detected_map_name");
        // A saved map id is used as is, even when the catalogue lacks it. Without one, the
        // detected name is matched by catalogue display name, ignoring case.
        var detectedMap = Text(saved, "map_id") ?? maps.FirstOrDefault(map => map.Name.Equals(detectedName, StringComparison.OrdinalIgnoreCase))?.Id;
        if (detectedMap is null && !string.IsNullOrWhiteSpace(detectedName))
        {
            // The new id is built from the name; for example "Harbor Docks" becomes
            // "harbor-docks". It is added with an empty third field.
            detectedMap = detectedName!.Trim().ToLowerInvariant().Replace(' ', '-');
            maps.Add(new ReviewMapOption(detectedMap, detectedName.Trim(), ""));
        }
        // Only string entries of a detected_modes array count. A missing property, or one of
        // another kind, gives an empty list.
        var detectedModes = intro?.TryGetProperty("detected_modes", out var modes) == true && modes.ValueKind == JsonValueKind.Array
            ? modes.EnumerateArray().Where(mode => mode.ValueKind == JsonValueKind.String).Select(mode => mode.GetString()!).ToList()
            : [];
        return new ReviewMapVerificationOptions
        {
            DetectedMapId = detectedMap ?? "",
            DetectedMode = Text(saved, "mode") ?? detectedModes.FirstOrDefault() ?? "",
            Maps = maps,
            Modes = ModeCatalog.Concat(detectedModes).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
        };
    }

    public bool SaveVerification(ReviewCaptureInfo capture, string mapId, string mode, string loadoutCode)
    {
        // Fails without writing when the capture folder is gone, so no folder is created for a
        // deleted capture.
        if (string.IsNullOrWhiteSpace(mapId) || string.IsNullOrWhiteSpace(mode) || !Directory.Exists(capture.Directory)) return false;
        var loadout = (loadoutCode ?? "").Trim();
        try
        {
            AtomicFile.WriteAllText(Path.Combine(capture.Directory, VerificationFileName), JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["map_id"] = mapId, ["mode"] = mode, ["loadout_code"] = loadout.Length > 80 ? loadout[..80] : loadout,
                ["verified_at_utc"] = DateTime.UtcNow,
            }, Indented));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Deletes the capture folder with its reports, unless a viewer holds it.</summary>
    public bool DeleteCapture(ReviewCaptureInfo capture)
    {
        // The capture's stored path is resolved again before deleting. IsCapturePath must also
        // accept it, so only a folder inside a known capture root is removed recursively.
        var directory = ReviewCaptureStore.Relocate(_dataDirectory, capture.Directory);
        return directory is not null && ReviewCaptureStore.IsCapturePath(_dataDirectory, directory) &&
               ReviewCaptureStore.DeleteUnlessInUse(directory, () => TryDeleteDirectory(directory)) == ReviewCaptureStore.DeleteOutcome.Deleted;
    }

    /// <summary>The tier's listing limit; the list shows the newest captures up to it.</summary>
    public int CaptureLimit(LicenseTier tier) => tier switch
    {
        LicenseTier.Free => 1,
        LicenseTier.Pro => 10,
        _ => int.MaxValue,
    };

    /// <summary>
    /// Replays are the captures the recorder made in its own roots (not in folders the user
    /// added), newest first.
    /// </summary>
    public IReadOnlyList<ReviewCaptureInfo> SavedReplays()
    {
        // These are the recorder's own roots: current, Documents and legacy. Blank ones are
        // dropped, and the rest are made absolute so the prefix test below compares like with
        // like.
        var roots = new[] { ReviewCaptureStore.CurrentRoot, ReviewCaptureStore.DocumentsDirectory(), ReviewCaptureStore.LegacyDirectory(_dataDirectory) }
            .Where(root => !string.IsNullOrWhiteSpace(root)).Select(root => Path.GetFullPath(root!)).ToList();
        // The separator appended to each root keeps a sibling folder such as "Captures2" from
        // matching the root "Captures". Captures with no frames are not offered as replays.
        return ListCaptures().Where(capture => capture.FrameCount > 0 && roots.Any(root =>
            Path.GetFullPath(capture.Directory).StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))).ToList();
    }

    /// <summary>
    /// Copies replay.mp4 when the capture has one; otherwise the whole capture folder, which the
    /// library can list again from its new place.
    /// </summary>
    public bool ExportReplay(ReviewCaptureInfo capture, out string? exportedPath, out string error)
    {
        exportedPath = null;
        var directory = ReviewCaptureStore.Relocate(_dataDirectory, capture.Directory);
        if (directory is null) { error = "The recording folder no longer exists."; return false; }
        // The lease lasts for the whole copy and is released when the method returns, whether it
        // succeeds or fails.
        using var lease = ReviewCaptureStore.MarkInUse(directory);
        try
        {
            var target = ExportDirectory();
            Directory.CreateDirectory(target);
            // The name is the game name (or "Replay") plus the local capture time. Every character
            // that is invalid in a file name becomes '_', so a game called "A:B" gives "A_B
            // 2024-01-02 03-04-05".
            var baseName = string.Concat(((string.IsNullOrWhiteSpace(capture.GameName) ? "Replay" : capture.GameName) + " " +
                capture.CapturedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture))
                .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            var video = Path.Combine(directory, ReviewRecordingService.ReplayVideoFile);
            var hasVideo = File.Exists(video);
            var path = Path.Combine(target, baseName + (hasVideo ? ".mp4" : ""));
            // Checks both files and folders, since a folder export and a video export can share a
            // base name. When "Name.mp4" exists it tries "Name (2).mp4", then "Name (3).mp4", and
            // so on.
            for (var copy = 2; File.Exists(path) || Directory.Exists(path); copy++)
                path = Path.Combine(target, $"{baseName} ({copy}){(hasVideo ? ".mp4" : "")}");
            if (hasVideo) File.Copy(video, path);
            else CopyDirectory(directory, path);
            exportedPath = path;
            error = "";
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = "The replay could not be exported: " + ex.GetBaseException().Message;
            return false;
        }
    }

    /// <summary>
    /// Deletes the replays offered before this recording, except the one kept. A replay that a
    /// viewer still holds is deleted when its last holder releases it.
    /// </summary>
    public int RemoveOtherReplays(string keepDirectory, IReadOnlyList<string> replaced)
    {
        // Trailing separators are removed here and from each replaced path, so "C:\r\x\" and
        // "C:\r\x" compare equal. Duplicates in the list are collapsed by Distinct.
        var keep = Path.GetFullPath(keepDirectory).TrimEnd(Path.DirectorySeparatorChar);
        var removed = 0;
        var problems = new List<string>();
        foreach (var directory in replaced.Select(path => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // The kept folder, folders already gone, and paths outside the capture roots are
            // skipped silently. They do not count as removed and add no problem.
            if (directory.Equals(keep, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(directory) ||
                !ReviewCaptureStore.IsCapturePath(_dataDirectory, directory)) continue;
            switch (ReviewCaptureStore.DeleteUnlessInUse(directory, () => TryDeleteDirectory(directory)))
            {
                case ReviewCaptureStore.DeleteOutcome.Deleted: removed++; break;
                case ReviewCaptureStore.DeleteOutcome.InUse:
                    // Queued for RetryPendingCleanup. The user message below says the folder will
                    // go when the viewer closes it.
                    lock (_pendingCleanup) _pendingCleanup.Add(directory);
                    problems.Add($"{Path.GetFileName(directory)} is open in a viewer and will be removed when it closes.");
                    break;
                default: problems.Add($"{Path.GetFileName(directory)} could not be removed."); break;
            }
        }
        // Replaced on every call, so it describes only the latest cleanup.
        LastCleanupError = problems.Count == 0 ? null : string.Join(" ", problems);
        return removed;
    }

    private void RetryPendingCleanup(string directory)
    {
        // Removing the entry before the retry means a folder is retried once per queueing. A
        // folder still in use, or one that fails to delete, is not queued again.
        lock (_pendingCleanup) if (!_pendingCleanup.Remove(directory)) return;
        _ = ReviewCaptureStore.DeleteUnlessInUse(directory, () => TryDeleteDirectory(directory));
    }

    /// <summary>
    /// Frame rate of analysis/review.mp4 from its video track (media time scale over the first
    /// sample duration), or the fallback when there is no such file or it cannot be read.
    /// </summary>
    public static int ReadReviewVideoFps(string? analysisDirectory, int fallback)
    {
        var path = analysisDirectory is null ? null : Path.Combine(analysisDirectory, "review.mp4");
        if (path is null || !File.Exists(path)) return fallback;
        try
        {
            using var reader = new BinaryReader(File.OpenRead(path));
            var fps = Mp4TrackFps(reader, reader.BaseStream.Length);
            // A rate outside 1–240 fps, including the 0 that Mp4TrackFps returns when it finds
            // nothing, falls back to the given default.
            return fps is >= 1 and <= 240 ? fps : fallback;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return fallback; }
    }

    /// <summary>Walks the boxes moov/trak/mdia/minf/stbl; returns the first video track's rate, or 0.</summary>
    private static int Mp4TrackFps(BinaryReader reader, long end)
    {
        uint timescale = 0;
        var video = false;
        // Each loop reads one box header: a 4-byte big-endian size and a 4-byte type. The loop
        // stops when fewer than 8 bytes remain before end.
        while (reader.BaseStream.Position + 8 <= end)
        {
            var start = reader.BaseStream.Position;
            long size = BigEndian(reader.ReadBytes(4));
            var type = Encoding.ASCII.GetString(reader.ReadBytes(4));
            // A size of 1 means a 64-bit size follows the type, read here as two big-endian 32-bit
            // halves.
            if (size == 1) size = (BigEndian(reader.ReadBytes(4)) << 32) | BigEndian(reader.ReadBytes(4));
            else if (size == 0) size = end - start;
            // A size smaller than the header, or a box that overruns its parent, stops the walk
            // with 0. BigEndian returns 0 on a short read, so a truncated file also ends here.
            if (size < 8 || start + size > end) return 0;
            switch (type)
            {
                case "moov" or "mdia" or "minf" or "stbl":
                    var found = Mp4TrackFps(reader, start + size);
                    // Inside moov, a track that gives 0 does not end the search: the loop moves on
                    // to the next box. Inside mdia, minf or stbl the nested result is returned
                    // either way.
                    if (found > 0 || type != "moov") return found;
                    break;
                case "trak":
                    var fps = Mp4TrackFps(reader, start + size);
                    if (fps > 0) return fps;
                    break;
                case "mdhd":
                    var version = reader.ReadByte();
                    // Skips the 3 flag bytes, then the creation and modification times: 8 bytes
                    // each in version 1 and 4 bytes each in version 0. This places the reader at
                    // the timescale.
                    reader.BaseStream.Position += 3 + (version == 1 ? 16 : 8);
                    timescale = (uint)BigEndian(reader.ReadBytes(4));
                    break;
                case "hdlr":
                    // In hdlr, the version/flags word and the pre_defined word come before the
                    // 4-character handler type.
                    reader.BaseStream.Position += 8;
                    video = Encoding.ASCII.GetString(reader.ReadBytes(4)) == "vide";
                    break;
                case "stts" when video && timescale > 0:
                    // In stts, the version/flags word is skipped and the entry count read. The
                    // first entry's sample count is skipped, then its sample delta is read.
                    reader.BaseStream.Position += 4;
                    if (BigEndian(reader.ReadBytes(4)) == 0) return 0;
                    reader.BaseStream.Position += 4;
                    var delta = BigEndian(reader.ReadBytes(4));
                    // For example, a timescale of 30,000 with a delta of 1,001 gives 29.97, which
                    // rounds to 30.
                    return delta > 0 ? (int)Math.Round(timescale / (double)delta) : 0;
            }
            // The reader is always reset to the box end, whatever a case read. This is how unknown
            // boxes are skipped and how partly read ones are left.
            reader.BaseStream.Position = start + size;
        }
        return 0;
    }

    /// <summary>
    /// Fewer than four bytes, as at end of stream, give 0 instead of throwing.
    /// </summary>
    private static long BigEndian(byte[] bytes) => bytes.Length < 4 ? 0 : ((long)bytes[0] << 24) | ((long)bytes[1] << 16) | ((long)bytes[2] << 8) | bytes[3];

    public async Task<ReviewAnalysisResult> AnalyzeLatestAsync(CancellationToken cancellationToken, IProgress<ReviewAnalysisProgress> progress)
    {
        // ListCaptures sorts newest first, so this is the most recent capture by start time.
        var latest = await Task.Run(() => ListCaptures().FirstOrDefault(), cancellationToken);
        return latest is null
            ? new ReviewAnalysisResult { Message = "There is no saved review capture yet. Record one first." }
            : await AnalyzeCaptureAsync(latest.Directory, cancellationToken, progress);
    }

    /// <summary>Cancelling throws OperationCanceledException and leaves any earlier analysis as it was.</summary>
    public async Task<ReviewAnalysisResult> AnalyzeCaptureAsync(string captureDirectory, CancellationToken cancellationToken, IProgress<ReviewAnalysisProgress> progress)
    {
        var directory = ReviewCaptureStore.Relocate(_dataDirectory, captureDirectory);
        if (directory is null) return new ReviewAnalysisResult { Message = "The recording folder no longer exists or has no capture.json." };
        // The lease covers both the analysis and the coaching sync.
        using var lease = ReviewCaptureStore.MarkInUse(directory);
        var result = await Task.Run(() => Analyze(directory, cancellationToken, progress), cancellationToken);
        // The coaching sync and the 95 and 100 progress reports run only after a successful
        // analysis.
        if (!result.Success) return result;
        progress.Report(new ReviewAnalysisProgress(95, "Coaching", "Syncing collective coaching"));
        await _coaching.SyncReviewAsync(Path.Combine(directory, "analysis"), cancellationToken);
        progress.Report(new ReviewAnalysisProgress(100, "Done", result.Message));
        return result;
    }

    private ReviewAnalysisResult Analyze(string directory, CancellationToken cancellationToken, IProgress<ReviewAnalysisProgress> progress)
    {
        List<(string File, double Ms, string Sha256)> frames;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, "capture.json")));
            // Frames are sorted by gameplay time, because the motion and response windows below
            // assume time order. A missing File or Sha256 becomes an empty string, which makes
            // that frame fail the check.
            frames = document.RootElement.TryGetProperty("Frames", out var list) && list.ValueKind == JsonValueKind.Array
                ? list.EnumerateArray().Select(frame => (Text(frame, "File") ?? "", Number(frame, "GameplayElapsedMs"), Text(frame, "Sha256") ?? ""))
                    .OrderBy(frame => frame.Item2).ToList()
                : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new ReviewAnalysisResult { Message = "capture.json could not be read: " + ex.GetBaseException().Message };
        }
        if (frames.Count == 0) return new ReviewAnalysisResult { Message = "This capture lists no frames to analyze." };

        var mismatched = new List<string>();
        for (var index = 0; index < frames.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Integrity takes progress from 5 to 30, reported every 50 frames. For example, frame
            // index 500 of 1,000 reports 5 + 25 × 500 / 1000 = 17 (integer division).
            if (index % 50 == 0) progress.Report(new ReviewAnalysisProgress(5 + 25 * index / frames.Count, "Integrity", $"Checking frame {index + 1:N0} of {frames.Count:N0}"));
            var path = Path.Combine(directory, frames[index].File);
            bool matches;
            // A missing file, or a read or hash error, counts as a mismatch rather than stopping
            // the check. Every frame is checked, so the message below can give the full count.
            try { matches = File.Exists(path) && SecureCaptureStore.IntegrityMatches(path, frames[index].Sha256); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException) { matches = false; }
            if (!matches) mismatched.Add(frames[index].File);
        }
        // Any mismatch ends the analysis before anything is written. Earlier analysis files stay
        // as they were.
        if (mismatched.Count > 0)
            return new ReviewAnalysisResult { Message = $"{mismatched.Count:N0} of {frames.Count:N0} frames are missing or differ from the digest recorded when they were captured (first: {mismatched[0]}). The capture was changed after recording, so it was not analyzed." };

        var motion = new double[frames.Count];
        // Each frame is scaled to 64×36 before comparing. This keeps the cost per frame small and
        // makes frames of any source size comparable.
        using (var previous = new Bitmap(MotionWidth, MotionHeight, PixelFormat.Format32bppRgb))
        using (var current = new Bitmap(MotionWidth, MotionHeight, PixelFormat.Format32bppRgb))
        {
            for (var index = 0; index < frames.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (index % 25 == 0) progress.Report(new ReviewAnalysisProgress(30 + 50 * index / frames.Count, "Visual change", $"Comparing frame {index + 1:N0} of {frames.Count:N0}"));
                // The two bitmaps swap roles each step. Each frame is drawn over the older of the
                // two, so "before" always holds the frame just drawn.
                var target = index % 2 == 0 ? current : previous;
                var before = index % 2 == 0 ? previous : current;
                try
                {
                    using (var image = Image.FromFile(Path.Combine(directory, frames[index].File)))
                    using (var graphics = Graphics.FromImage(target)) graphics.DrawImage(image, 0, 0, MotionWidth, MotionHeight);
                    // Frame 0 has nothing to compare with and gets 0. A frame that cannot be
                    // loaded or drawn also gets 0 instead of stopping the analysis.
                    motion[index] = index == 0 ? 0 : ChangePercent(before, target);
                }
                catch (Exception ex) when (ex is OutOfMemoryException or ArgumentException or IOException) { motion[index] = 0; }
            }
        }

        progress.Report(new ReviewAnalysisProgress(82, "Inputs", "Matching controller input to visible change"));
        // Release rows are dropped, so each press is matched once.
        var inputs = ReadControllerActions(directory).Where(input => !input.Label.EndsWith("-release", StringComparison.OrdinalIgnoreCase)).ToList();
        var correlations = new List<Dictionary<string, object?>>();
        foreach (var (time, label) in inputs)
        {
            // The baseline is the mean change of frames in the 500 ms before the input (the
            // input's own time excluded). With no such frames it is 0.
            var baseline = Enumerable.Range(0, frames.Count).Where(i => frames[i].Ms >= time - BaselineWindowMs && frames[i].Ms < time).Select(i => motion[i]).DefaultIfEmpty(0).Average();
            // Takes the first frame after the input and within 1,000 ms whose change reaches
            // max(1, baseline × 1.5 + 0.5). A baseline of 2% needs 3.5%, and a baseline of 0 needs
            // 1%. The int? projection makes "none found" null rather than frame 0.
            var response = Enumerable.Range(0, frames.Count).Select(i => (int?)i)
                .FirstOrDefault(i => frames[i!.Value].Ms > time && frames[i.Value].Ms <= time + ResponseWindowMs && motion[i.Value] >= Math.Max(1.0, baseline * 1.5 + 0.5));
            correlations.Add(new()
            {
                ["input_timestamp_ms"] = Math.Round(time, 1), ["input_action"] = label,
                ["response_timestamp_ms"] = response is { } r ? Math.Round(frames[r].Ms, 1) : null,
                ["response_delay_ms"] = response is { } d ? Math.Round(frames[d].Ms - time, 1) : null,
                ["visible_response"] = response is { } v ? $"screen change {motion[v]:0.0}% (before the input {baseline:0.0}%)" : "",
            });
        }

        progress.Report(new ReviewAnalysisProgress(88, "Report", "Writing the analysis and report"));
        // This is the last cancellation point. Once passed, the analysis file and the report are
        // both written.
        cancellationToken.ThrowIfCancellationRequested();
        var analysisPath = Path.Combine(directory, "analysis", "visual-review", "analysis.json");
        var reportPath = Path.Combine(directory, ReportFileName);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(analysisPath)!);
            AtomicFile.WriteAllText(analysisPath, JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["generated_at_utc"] = DateTime.UtcNow, ["frames_checked"] = frames.Count, ["frames_mismatched"] = 0,
                ["mean_visible_change_percent"] = Math.Round(motion.Skip(1).DefaultIfEmpty(0).Average(), 2),
                ["input_visual_correlations"] = correlations,
            }, Indented));
            // Built after analysis.json is written, so the integrity and response facts come from
            // this run.
            var facts = BuildFacts(directory);
            var report = new StringBuilder("# Review report: ").AppendLine(Path.GetFileName(directory)).AppendLine();
            // Each fact becomes one bullet, followed by the file it came from in parentheses.
            foreach (var fact in facts) report.Append("- ").Append(fact.Text).Append(" (").Append(fact.Source).AppendLine(")");
            report.AppendLine().AppendLine("Pose, deaths, world path and map detection need a vision stage that this analysis does not run; " +
                "this report covers the recorded frames and controller input only.");
            AtomicFile.WriteAllText(reportPath, report.ToString());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new ReviewAnalysisResult { Message = "The analysis could not be saved: " + ex.GetBaseException().Message };
        }
        var answered = correlations.Count(item => item["response_delay_ms"] is not null);
        return new ReviewAnalysisResult
        {
            Success = true, ReportPath = reportPath,
            Message = $"Analyzed {frames.Count:N0} verified frames and {inputs.Count:N0} controller inputs; {answered:N0} showed a visible response. Report saved to {reportPath}.",
        };
    }

    public async Task<CoachQueryResult> AskCoachAsync(ReviewCaptureInfo capture, string question, CancellationToken cancellationToken)
    {
        // Facts are built only once analysis.json exists. Without it the list is empty and the
        // not-analyzed reply is sent.
        var facts = await Task.Run(() => File.Exists(Path.Combine(capture.Directory, "analysis", "visual-review", "analysis.json")) ? BuildFacts(capture.Directory) : [], cancellationToken);
        if (facts.Count == 0)
            return new CoachQueryResult("This recording has not been analyzed yet. Run ANALYZE RECORDING first, then ask again.", [], Boundary);
        var terms = Terms(question);
        // A fact's score is the number of question terms that also appear among the terms of its
        // text and topics. For "Why was my reaction slow?" the terms are "react" and "slow", so
        // the response-delay fact scores 2. The top three facts with any match are kept.
        var matched = facts.Select(fact => (Fact: fact, Score: terms.Count(term => Terms(fact.Text + " " + fact.Topics).Contains(term))))
            .Where(item => item.Score > 0).OrderByDescending(item => item.Score).Take(3).Select(item => item.Fact).ToList();
        var answer = matched.Count > 0
            ? string.Join(" ", matched.Select(fact => fact.Text))
            : "This capture holds no evidence on that question. What it does show: " + string.Join(" ", facts.Take(2).Select(fact => fact.Text));
        // The sources listed are those of the facts the answer actually quotes: either the matched
        // facts or the first two facts.
        var used = matched.Count > 0 ? matched : facts.Take(2).ToList();
        return new CoachQueryResult(answer, used.Select(fact => fact.Source).Distinct().ToList(), Boundary);
    }

    private sealed record Fact(string Text, string Source, string Topics);

    /// <summary>The statements the report lists and the coach answers from, each with the file it comes from.</summary>
    private static List<Fact> BuildFacts(string directory)
    {
        var facts = new List<Fact>();
        var manifest = ReadJson(Path.Combine(directory, "capture.json"));
        if (manifest is { } capture)
        {
            var segments = capture.TryGetProperty("GameplaySegments", out var list) && list.ValueKind == JsonValueKind.Array ? list.GetArrayLength() : 0;
            // Missing numbers read as 0, so a manifest without durations reports 0.0 s instead of
            // failing.
            facts.Add(new($"{Text(capture, "GameName") ?? "The game"} was recorded for {Number(capture, "DurationMs") / 1000:0.0} s of gameplay in {segments} stretch(es), out of {Number(capture, "CaptureWallDurationMs") / 1000:0.0} s in total.",
                "capture.json", "how long length duration time gameplay played session recorded"));
            var frames = capture.TryGetProperty("Frames", out var frameList) && frameList.ValueKind == JsonValueKind.Array ? frameList.GetArrayLength() : 0;
            facts.Add(new($"{frames:N0} frames were saved by {Text(capture, "CaptureBackend")} at a {Number(capture, "TargetFps"):0} fps target, with {Number(capture, "DroppedFrames"):0} dropped.",
                "capture.json", "frames fps frame rate dropped smooth capture quality evidence video"));
            if (Text(capture, "Warning") is { } warning) facts.Add(new("Recorder notes: " + warning, "capture.json", "problem warning audio issue"));
            if (Text(capture, "Error") is { } error) facts.Add(new("Recorder problem: " + error, "capture.json", "problem error issue"));
        }
        var actions = ReadControllerActions(directory);
        var presses = actions.Where(action => !action.Label.EndsWith("-release", StringComparison.OrdinalIgnoreCase)).ToList();
        facts.Add(presses.Count == 0
            ? new("No controller actions were recorded during gameplay.", "controller-input.csv", "controller inputs buttons actions pressed")
            : new($"{presses.Count:N0} controller actions were recorded; most used: " +
                  string.Join(", ", presses.GroupBy(action => action.Label).OrderByDescending(group => group.Count()).Take(3).Select(group => $"{group.Key} ×{group.Count()}")) + ".",
                "controller-input.csv", "controller inputs buttons actions pressed used most"));
        var analysis = ReadJson(Path.Combine(directory, "analysis", "visual-review", "analysis.json"));
        if (analysis is { } result)
        {
            facts.Add(new($"All {Number(result, "frames_checked"):0} frames matched the SHA-256 recorded at capture time.",
                "analysis/visual-review/analysis.json", "integrity tamper hash verified evidence changed"));
            var pairs = result.TryGetProperty("input_visual_correlations", out var items) && items.ValueKind == JsonValueKind.Array
                ? items.EnumerateArray().Select(item => (Time: Number(item, "input_timestamp_ms"), Label: Text(item, "input_action") ?? "",
                    Delay: item.TryGetProperty("response_delay_ms", out var delay) && delay.ValueKind == JsonValueKind.Number ? delay.GetDouble() : (double?)null)).ToList()
                : [];
            // Sorted by delay, so answered[Count / 2] is the median (the upper middle one for an
            // even count) and the last entry is the slowest.
            var answered = pairs.Where(pair => pair.Delay is not null).OrderBy(pair => pair.Delay).ToList();
            if (answered.Count > 0)
            {
                var slowest = answered[^1];
                facts.Add(new($"{answered.Count:N0} of {pairs.Count:N0} inputs showed a visible response; median delay {answered[answered.Count / 2].Delay:0} ms, slowest {slowest.Label} at {slowest.Time / 1000:0.0} s ({slowest.Delay:0} ms).",
                    "analysis/visual-review/analysis.json", "reaction response delay latency lag slow fast react input timing"));
            }
            var silent = pairs.Where(pair => pair.Delay is null).ToList();
            if (silent.Count > 0)
                facts.Add(new($"{silent.Count:N0} inputs showed no visible response within {ResponseWindowMs / 1000:0} s, first at " +
                              string.Join(", ", silent.Take(5).Select(pair => $"{pair.Time / 1000:0.0} s ({pair.Label})")) + ".",
                    "analysis/visual-review/analysis.json", "missed nothing no response wasted input reaction"));
        }
        var verification = ReadJson(Path.Combine(directory, VerificationFileName));
        if (Text(verification, "map_id") is { } map)
            facts.Add(new($"Verified map {map}, mode {Text(verification, "mode")}" + (Text(verification, "loadout_code") is { Length: > 0 } loadout ? $", loadout {loadout}." : "."),
                VerificationFileName, "map mode loadout build route verified"));
        return facts;
    }

    private const int MotionWidth = 64, MotionHeight = 36;

    /// <summary>Mean absolute difference of the two small frames over all colour channels, as a percentage of full scale.</summary>
    private static unsafe double ChangePercent(Bitmap first, Bitmap second)
    {
        var area = new Rectangle(0, 0, MotionWidth, MotionHeight);
        var a = first.LockBits(area, ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
        var b = second.LockBits(area, ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
        try
        {
            long total = 0;
            for (var y = 0; y < MotionHeight; y++)
            {
                byte* rowA = (byte*)a.Scan0 + y * a.Stride, rowB = (byte*)b.Scan0 + y * b.Stride;
                // Byte 3 of each 4-byte pixel is skipped: in Format32bppRgb it is not a colour
                // channel. Only blue, green and red are summed.
                for (var x = 0; x < MotionWidth * 4; x++) if (x % 4 != 3) total += Math.Abs(rowA[x] - rowB[x]);
            }
            // Divides by the largest possible sum, 64 × 36 × 3 × 255. A frame going from all black
            // to all white gives 100, and identical frames give 0.
            return total * 100.0 / (MotionWidth * MotionHeight * 3 * 255.0);
        }
        finally { first.UnlockBits(a); second.UnlockBits(b); }
    }

    /// <summary>The (gameplay ms, label) of each action row of controller-input.csv; axis updates are left out.</summary>
    private static List<(double Time, string Label)> ReadControllerActions(string directory)
    {
        var path = Path.Combine(directory, "controller-input.csv");
        var actions = new List<(double, string)>();
        if (!File.Exists(path)) return actions;
        // The header row is skipped. Column 0 is the gameplay time and column 3 the action label.
        foreach (var line in File.ReadLines(path).Skip(1))
        {
            var fields = SplitCsv(line);
            // Rows with fewer than four fields, axis updates, and times that do not parse as
            // invariant-culture numbers are skipped instead of failing the read.
            if (fields.Count > 3 && fields[3] != "axis-update" &&
                double.TryParse(fields[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var time))
                actions.Add((time, fields[3]));
        }
        return actions;
    }

    private static List<string> SplitCsv(string line)
    {
        var fields = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            // Inside quotes, a doubled quote stands for one literal quote. For example,
            // `a,"b,""c""",d` splits into a, b,"c" and d.
            if (quoted && c == '"' && i + 1 < line.Length && line[i + 1] == '"') { field.Append('"'); i++; }
            else if (c == '"') quoted = !quoted;
            else if (c == ',' && !quoted) { fields.Add(field.ToString()); field.Clear(); }
            else field.Append(c);
        }
        // The last field is always added, so an empty line gives one empty field.
        fields.Add(field.ToString());
        return fields;
    }

    /// <summary>
    /// Checked against whole words before they are cut to five letters.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
        { "the", "and", "did", "what", "why", "how", "was", "were", "with", "for", "this", "that", "should", "next", "does", "are", "you", "have", "from" };

    /// <summary>Lower-case words of three letters or more, cut to their first five letters so that "reaction" meets "react".</summary>
    private static HashSet<string> Terms(string text) =>
        new(text.ToLowerInvariant().Split(text.Where(c => !char.IsLetterOrDigit(c)).Distinct().ToArray(), StringSplitOptions.RemoveEmptyEntries)
            .Where(word => word.Length >= 3 && !StopWords.Contains(word)).Select(word => word.Length > 5 ? word[..5] : word));

    private static ReviewCaptureInfo? ReadCapture(string directory)
    {
        var manifest = ReadJson(Path.Combine(directory, "capture.json"));
        if (manifest is not { } root) return null;
        var game = Text(root, "GameName") ?? "";
        var audio = Text(root, "AudioFile");
        var report = Path.Combine(directory, ReportFileName);
        var frames = root.TryGetProperty("Frames", out var list) && list.ValueKind == JsonValueKind.Array ? list.GetArrayLength() : 0;
        return new ReviewCaptureInfo
        {
            Directory = directory, Name = Path.GetFileName(directory), GameName = game,
            CapturedAtUtc = root.TryGetProperty("StartedAtUtc", out var started) && started.TryGetDateTime(out var at) ? at.ToUniversalTime() : Directory.GetLastWriteTimeUtc(directory),
            FrameCount = Number(root, "VideoFrames") > 0 ? (int)Number(root, "VideoFrames") : frames,
            CaptureError = Text(root, "Error"), CaptureWarning = Text(root, "Warning"),
            HasAudio = audio is not null && File.Exists(Path.Combine(directory, audio)),
            ReportPath = File.Exists(report) ? report : null,
            IsMw4 = new GameKnowledgeService().Match(Text(root, "ProcessName") ?? "", game)?.Name == "Call of Duty: Modern Warfare 4",
        };
    }

    private static JsonElement? ReadJson(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            // Clone is needed because the document is disposed when this method returns. A root
            // that is not an object counts as unreadable.
            return document.RootElement.ValueKind == JsonValueKind.Object ? document.RootElement.Clone() : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    private static string? Text(JsonElement? element, string name) =>
        element is { } value && value.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(property.GetString())
            ? property.GetString() : null;

    private static double Number(JsonElement element, string name) =>
        element.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.Number ? property.GetDouble() : 0;

    private static bool TryDeleteDirectory(string directory)
    {
        // Recursive. A locked or protected file makes the whole call report failure.
        try { Directory.Delete(directory, true); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    private static void CopyDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            // Each file keeps its path relative to the source. File.Copy does not overwrite, which
            // suits the new folder that ExportReplay picked.
            var destination = Path.Combine(target, file.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination);
        }
    }
}
