/*
 * Covers review captures from recording through analysis: a recorder that captures frames while a
 * game process runs, and a ReviewAnalysisService that lists, verifies, analyzes, answers questions
 * about, exports, deletes and prunes captures. Each test instance gets its own root with captures
 * and data folders, and DORNEVIK_CAPTURE_DIR points at the captures folder until Dispose clears
 * it. MakeCapture writes a capture directory by hand, with frames, a manifest holding each frame's
 * SHA-256 and a controller CSV, whose timings give known answers such as a 100 ms response delay.
 * Recorder keeps progress reports in a list as they are made.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using DorneVik.Licensing;
using DorneVik.Models;
using DorneVik.Reports;
using DorneVik.Services;

namespace DorneVik.Tests;

public class ReviewTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "review-tests-" + Guid.NewGuid().ToString("N"));
    private readonly string _captures;
    private readonly string _data;

    public ReviewTests()
    {
        _captures = Path.Combine(_root, "captures");
        _data = Path.Combine(_root, "data");
        Directory.CreateDirectory(_data);
        // Set in the constructor so every service built in a test finds captures under this
        // instance's root.
        Environment.SetEnvironmentVariable("DORNEVIK_CAPTURE_DIR", _captures);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DORNEVIK_CAPTURE_DIR", null);
        Environment.SetEnvironmentVariable("DORNEVIK_STANDIN_FOREGROUND_PID", null);
        // An IOException during cleanup is ignored so it cannot fail a test that has passed.
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    /// <summary>
    /// Only used by the recorder's gameplay predicate to find the process that owns the foreground
    /// window.
    /// </summary>
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    [Fact]
    public async Task RecorderSavesScreenFramesManifestAndControllerCsvOfARunningProcess()
    {
        using var game = MonitoringTests.StartGameLikeProcess("testgame");
        try
        {
            Environment.SetEnvironmentVariable("DORNEVIK_STANDIN_FOREGROUND_PID", game.Id.ToString());
            // Gameplay while the game owns the foreground window, as the tray decides it.
            using var recorder = new ReviewRecordingService(_data, detected =>
                GetForegroundWindow() is var window && window != IntPtr.Zero &&
                GetWindowThreadProcessId(window, out var pid) >= 0 && pid == detected.ProcessId);
            var detected = new DetectedGame { ProcessId = game.Id, ProcessName = game.ProcessName, ProcessStartedAt = game.StartTime, PlayedTitle = "Test Game" };
            // LastError is shown as the assertion text if the recorder does not start.
            Assert.True(recorder.Start(detected), recorder.LastError);
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (recorder.CapturedGameplayFrameCount < 3 && DateTime.UtcNow < deadline) Thread.Sleep(100);
            // One sample is added before stopping so the controller CSV has a row to check.
            recorder.AddControllerSamples([new ControllerInputSample { TimestampUtc = DateTime.UtcNow, Actions = ["controller-1:a-press"] }]);
            Thread.Sleep(300);
            recorder.Stop();

            Assert.Equal(ReviewRecordingService.RecordingState.Saved, recorder.State);
            // Off Windows the recorder's own fallbacks are reached: desktop copy, pictures without video, no audio.
            Assert.Contains("Windows Graphics Capture is not supported", recorder.LastWarning);
            Assert.Contains("HD video is not available", recorder.LastWarning);
            Assert.Contains("Game audio was not recorded", recorder.LastWarning);
            var directory = recorder.CurrentDirectory!;
            using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, "capture.json")));
            Assert.Equal("gdi-desktop-copy", manifest.RootElement.GetProperty("CaptureBackend").GetString());
            Assert.Equal(JsonValueKind.Null, manifest.RootElement.GetProperty("VideoFile").ValueKind);
            var frames = manifest.RootElement.GetProperty("Frames").EnumerateArray().ToList();
            Assert.True(frames.Count >= 3);
            // Every frame file listed in the manifest must still hash to the value stored beside
            // it.
            Assert.All(frames, frame => Assert.True(SecureCaptureStore.IntegrityMatches(Path.Combine(directory, frame.GetProperty("File").GetString()!), frame.GetProperty("Sha256").GetString()!)));
            var csv = File.ReadAllLines(Path.Combine(directory, "controller-input.csv"));
            Assert.StartsWith("timestamp_ms,end_ms,", csv[0]);
            Assert.Contains(csv, line => line.Contains("\"controller-1:a-press\""));
            var service = new ReviewAnalysisService(_data, new ReportService(_data));
            Assert.Contains(service.ListCaptures(), capture => capture.Directory == directory && capture.GameName == "Test Game");
            // The capture this recorder just made must also pass a full analysis.
            var analysis = await service.AnalyzeCaptureAsync(directory, CancellationToken.None, new Recorder([]));
            Assert.True(analysis.Success, analysis.Message);
        }
        finally { MonitoringTests.EndProcess(game); }
    }

    [Fact]
    public async Task CaptureIsListedVerifiedAnalysedAskedExportedAndDeleted()
    {
        // The directory name follows the timestamp-plus-suffix form that MakeCapture callers use
        // throughout these tests.
        var directory = MakeCapture(_captures, "2026-01-01_10-00-00-000-abcdef");
        var service = new ReviewAnalysisService(_data, new ReportService(_data));

        var capture = Assert.Single(service.ListCaptures());
        Assert.True(capture.IsMw4);
        // Thirty frames, as MakeCapture writes.
        Assert.Equal(30, capture.FrameCount);
        Assert.Null(capture.ReportPath);

        // The saved choices come back as the detected map and mode, and the map appears among the
        // offered maps.
        Assert.True(service.SaveVerification(capture, "generic-3lane", "Domination", "AR-7"));
        var options = service.GetVerificationOptions(capture)!;
        Assert.Equal("generic-3lane", options.DetectedMapId);
        Assert.Equal("Domination", options.DetectedMode);
        Assert.Contains(options.Maps, map => map.Id == "generic-3lane");

        var progress = new List<ReviewAnalysisProgress>();
        var result = await service.AnalyzeCaptureAsync(directory, CancellationToken.None, new Recorder(progress));
        Assert.True(result.Success, result.Message);
        // The last progress report is at 100 percent.
        Assert.Equal(100, progress.Last().Percent);
        Assert.Contains("verified map generic-3lane, mode Domination, loadout AR-7", File.ReadAllText(result.ReportPath!), StringComparison.OrdinalIgnoreCase);
        using (var analysis = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, "analysis", "visual-review", "analysis.json"))))
        {
            var pairs = analysis.RootElement.GetProperty("input_visual_correlations").EnumerateArray().ToList();
            // Two pairs for the two press rows; the release and axis-update rows give none.
            Assert.Equal(2, pairs.Count);
            // The screen changes at 1000 ms: the press at 900 ms is answered after 100 ms, the one at 1800 ms is not.
            Assert.Equal(100, pairs[0].GetProperty("response_delay_ms").GetDouble());
            Assert.Equal(JsonValueKind.Null, pairs[1].GetProperty("response_delay_ms").ValueKind);
        }
        // After analysis, listing reports the path of the report it wrote.
        Assert.Equal(result.ReportPath, Assert.Single(service.ListCaptures()).ReportPath);

        var answer = await service.AskCoachAsync(capture, "How slow was my reaction after each input?", CancellationToken.None);
        // With one measured delay of 100 ms, the median is 100 ms.
        Assert.Contains("median delay 100 ms", answer.Answer);
        Assert.Contains("analysis/visual-review/analysis.json", answer.Sources);

        Assert.True(service.ExportReplay(capture, out var exported, out var error), error);
        // Exports go below ExportDirectory and carry the manifest.
        Assert.StartsWith(ReviewAnalysisService.ExportDirectory(), exported);
        Assert.True(File.Exists(Path.Combine(exported!, "capture.json")));

        Assert.True(service.DeleteCapture(capture));
        Assert.False(Directory.Exists(directory));
        Assert.Empty(service.ListCaptures());
    }

    [Fact]
    public async Task TamperedFrameFailsTheIntegrityCheckAndCancelStopsAnalysis()
    {
        var directory = MakeCapture(_captures, "2026-01-01_10-00-00-000-aaaaaa");
        var service = new ReviewAnalysisService(_data, new ReportService(_data));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            service.AnalyzeCaptureAsync(directory, new CancellationToken(true), new Recorder([])));

        // Appending one byte changes the frame's hash, so it no longer matches the manifest.
        File.AppendAllText(Path.Combine(directory, "frames", "frame-00000005.jpg"), "x");
        var result = await service.AnalyzeCaptureAsync(directory, CancellationToken.None, new Recorder([]));
        Assert.False(result.Success);
        Assert.Contains("frames/frame-00000005.jpg", result.Message);
        // A failed integrity check names the file and writes no report.
        Assert.False(File.Exists(Path.Combine(directory, ReviewAnalysisService.ReportFileName)));
    }

    [Fact]
    public void CaptureLimitHoldsPerTier()
    {
        var service = new ReviewAnalysisService(_data, new ReportService(_data));
        Assert.Equal(1, service.CaptureLimit(LicenseTier.Free));
        Assert.Equal(10, service.CaptureLimit(LicenseTier.Pro));
        // Elite has no practical limit, shown as int.MaxValue.
        Assert.Equal(int.MaxValue, service.CaptureLimit(LicenseTier.Elite));
    }

    [Fact]
    public void ReplaysAreTheRecorderOwnCapturesAndOnlyOfferedOnesAreReplaced()
    {
        var service = new ReviewAnalysisService(_data, new ReportService(_data));
        // Start times an hour apart fix the newest-first order that SavedReplays must return.
        var older = MakeCapture(_captures, "2026-01-01_09-00-00-000-111111", DateTime.UtcNow.AddHours(-2));
        var newer = MakeCapture(_captures, "2026-01-01_10-00-00-000-222222", DateTime.UtcNow.AddHours(-1));
        var kept = MakeCapture(_captures, "2026-01-01_11-00-00-000-333333", DateTime.UtcNow);
        var archive = Path.Combine(_root, "archive");
        MakeCapture(archive, "2025-12-01_10-00-00-000-444444");
        // The added root counts in ListCaptures, giving four, but its capture is not among the
        // saved replays.
        Assert.True(service.AddCaptureRoot(archive, out _));

        Assert.Equal(4, service.ListCaptures().Count);
        Assert.Equal([kept, newer, older], service.SavedReplays().Select(replay => replay.Directory));
        // Only offered replays other than the kept one are removed: older goes, kept stays, and
        // newer was not offered so it stays too.
        Assert.Equal(1, service.RemoveOtherReplays(kept, [older, kept]));
        Assert.Null(service.LastCleanupError);
        Assert.Equal([kept, newer], service.SavedReplays().Select(replay => replay.Directory));
    }

    /// <summary>
    /// 30 frames 100 ms apart, grey until 900 ms and with a white block from 1000 ms on; presses at
    /// 900 ms and 1800 ms.
    /// </summary>
    internal static string MakeCapture(string root, string name, DateTime? startedAtUtc = null)
    {
        var directory = Path.Combine(root, name);
        Directory.CreateDirectory(Path.Combine(directory, "frames"));
        var frames = new List<object>();
        for (var index = 0; index < 30; index++)
        {
            // At index 10 and later, that is from 1000 ms on, a white block is drawn over the grey
            // frame.
            using var bitmap = new Bitmap(160, 90);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.DimGray);
                if (index >= 10) graphics.FillRectangle(Brushes.White, 20, 10, 120, 70);
            }
            // Numbering starts at 1 with eight digits, so index 4 gives frames/frame-00000005.jpg,
            // the file the tamper test changes.
            var file = $"frames/frame-{index + 1:D8}.jpg";
            bitmap.Save(Path.Combine(directory, file), ImageFormat.Jpeg);
            // The hash is taken over the bytes as saved on disk, written as uppercase hex without
            // dashes.
            var hash = BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(Path.Combine(directory, file)))).Replace("-", "");
            frames.Add(new { Sequence = index + 1, ElapsedMs = index * 100.0, GameplayElapsedMs = index * 100.0, File = file, Sha256 = hash });
        }
        File.WriteAllText(Path.Combine(directory, "capture.json"), JsonSerializer.Serialize(new
        {
            StartedAtUtc = startedAtUtc ?? DateTime.UtcNow, DurationMs = 3000.0, CaptureWallDurationMs = 3000.0, CaptureBackend = "gdi-desktop-copy",
            TargetFps = 60, GameName = "Call of Duty: Modern Warfare 4", ProcessName = "cod", Frames = frames,
            GameplaySegments = new[] { new { StartMs = 0.0, EndMs = 3000.0 } }, AudioFile = (string?)null, VideoFile = (string?)null,
        }));
        File.WriteAllLines(Path.Combine(directory, "controller-input.csv"),
        [
            "timestamp_ms,end_ms,timestamp_utc,label,all_actions,track_id,controller_index",
            "900.000,900.000,2026-01-01T10:00:00.9000000Z,\"controller-1:a-press\",\"controller-1:a-press\",0,1",
            "950.000,950.000,2026-01-01T10:00:00.9500000Z,\"axis-update\",\"\",0,1",
            "1000.000,1000.000,2026-01-01T10:00:01.0000000Z,\"controller-1:a-release\",\"controller-1:a-release\",0,1",
            "1800.000,1800.000,2026-01-01T10:00:01.8000000Z,\"controller-1:b-press\",\"controller-1:b-press\",0,1",
        ]);
        return directory;
    }

    /// <summary>Keeps every report at once (Progress&lt;T&gt; would post them later).</summary>
    internal sealed class Recorder(List<ReviewAnalysisProgress> reports) : IProgress<ReviewAnalysisProgress>
    {
        /// <summary>
        /// The lock keeps additions safe if the analysis reports from more than one thread.
        /// </summary>
        public void Report(ReviewAnalysisProgress value) { lock (reports) reports.Add(value); }
    }
}
