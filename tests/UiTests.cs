/*
 * Tests the program's forms directly on a UI thread obtained through UiThread.Run. Tests click
 * controls with PerformClick and reach private controls by reflection through Field. PumpUntil
 * then runs the message loop so that work finished in the background can update the form before
 * the assertions. Each test uses fresh temporary folders that are not deleted afterwards.
 */
using System.Reflection;
using DorneVik.Licensing;
using DorneVik.Models;
using DorneVik.Services;
using DorneVik.UI;

namespace DorneVik.Tests;

public class UiTests
{
    /// <summary>
    /// Not tracked for deletion; these folders stay in the temp folder.
    /// </summary>
    private static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "dornevik-ui-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    // Pumps the Windows Forms message loop until the condition holds or the time runs out.
    private static bool PumpUntil(Func<bool> condition, int seconds = 20)
    {
        // Loops until the deadline, pumping messages and sleeping 20 ms between checks.
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until;)
        {
            Application.DoEvents();
            if (condition()) return true;
            Thread.Sleep(20);
        }
        // One last check after the deadline, so a condition that came true during the final sleep
        // still counts.
        return condition();
    }

    /// <summary>
    /// A missing or renamed field makes GetField return null and the call fail, so these names must
    /// match the form's private fields.
    /// </summary>
    private static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;

    [Fact]
    public void LicenceWindowShowsTheServersRefusalAndStaysOpen() => UiThread.Run(() =>
    {
        using var form = new LicenseForm(new LicenseService(TempDir()));
        form.Show();
        Field<TextBox>(form, "_key").Text = "MGF-ABCDEFGH-JKLMNPQR-STUVWXYZ-23456789";
        Field<Button>(form, "_activate").PerformClick();
        var status = Field<Label>(form, "_status");
        // Passing status.Text as the message shows the last status on failure.
        Assert.True(PumpUntil(() => status.Text.Contains("not known to this server")), status.Text);
        Assert.True(form.Visible);
        Assert.Null(form.Grant);
        // Theme.Bad marks the refusal as an error.
        Assert.Equal(Theme.Bad, status.ForeColor);
    });

    [Fact]
    public void OverlayShowsWithTheActiveGameAndTheStatsItsSettingsSwitchOn() => UiThread.Run(() =>
    {
        var settings = new OverlaySettingsService(TempDir());
        // The closure below reads this variable, so setting it to null later makes the overlay see
        // no game.
        DetectedGame? game = new() { ProcessId = 42, ProcessName = "cs2" };
        var toggles = new List<bool>();
        // The toggle callback records each value it receives and reports success.
        using var overlay = new GameOverlayForm(settings, () => game, () => true, () => null,
            () => new FpsStats { CurrentFps = 144, OnePercentLowFps = 97, AverageFrameTimeMs = 6.9 },
            () => new NetworkStats { SampleCount = 3, AveragePingMs = 21 }, () => null, () => false, () => "",
            on => { toggles.Add(on); return true; }, _ => { });
        // The first label holds the stats text.
        var stats = overlay.Controls.OfType<Label>().First();

        overlay.RefreshNow();
        Assert.True(overlay.Visible);
        Assert.Contains("FPS   144", stats.Text);
        Assert.Contains("PING  21 ms", stats.Text);

        // After saving, RefreshNow must pick up the change without rebuilding the overlay.
        var current = settings.Current;
        current.ShowFps = false;
        settings.Save(current);
        overlay.RefreshNow();
        Assert.DoesNotContain("FPS", stats.Text);
        // With FPS off the frame time line is still shown.
        Assert.Contains("FRAME 6.9 ms", stats.Text);

        overlay.Controls.OfType<Button>().Single().PerformClick();
        // The overlay's only button passes true to the toggle callback once.
        Assert.Equal([true], toggles);

        game = null;
        overlay.RefreshNow();
        // With no active game the overlay hides itself.
        Assert.False(overlay.Visible);
    });

    [Fact]
    public void CleanupDialogListsATargetsFilesAndCleansOnlyThatTarget() => UiThread.Run(() =>
    {
        var data = TempDir();
        var target = Directory.CreateDirectory(Path.Combine(data, "cache")).FullName;
        var keep = Directory.CreateDirectory(Path.Combine(data, "keep")).FullName;
        File.WriteAllBytes(Path.Combine(target, "a.tmp"), new byte[2048]);
        File.WriteAllBytes(Path.Combine(target, "b.tmp"), new byte[1024]);
        File.WriteAllText(Path.Combine(keep, "c.txt"), "kept");
        // The only target covers the cache folder; keep lies outside every target.
        var cleanup = new SystemCleanupService(() =>
            [new CleanupTarget { Id = "test-cache", Name = "Test cache", Description = "made by the test", Directories = [target] }]);
        using var dialog = new CleanupAndRegistryDialog(data, cleanup);
        dialog.Show();
        // Find with searchAllChildren true looks up controls by Name at any depth.
        var targets = (CheckedListBox)dialog.Controls.Find("cleanupTargets", true).Single();
        var status = dialog.Controls.Find("status", true).Single();

        ((Button)dialog.Controls.Find("scanCleanup", true).Single()).PerformClick();
        // Scanning runs in the background, so this pumps until one target and a 2 files status
        // appear (2048 + 1024 bytes).
        Assert.True(PumpUntil(() => targets.Items.Count == 1 && status.Text.StartsWith("2 files")), status.Text);
        Assert.Contains("Test cache  //  2 files", targets.Items[0].ToString());
        // A scanned target starts checked, so the clean click acts on it.
        Assert.True(targets.GetItemChecked(0));

        ((Button)dialog.Controls.Find("clean", true).Single()).PerformClick();
        Assert.True(PumpUntil(() => status.Text.StartsWith("Deleted 2 files")), status.Text);
        Assert.Empty(Directory.GetFiles(target));
        // The file outside the target must survive.
        Assert.True(File.Exists(Path.Combine(keep, "c.txt")));
    });

    [Fact]
    public async Task ReviewViewerOpensAnAnalysedCaptureAndAnEmptyFolder()
    {
        var root = TempDir();
        // The analysis is awaited before UiThread.Run, so only the viewer checks run on the UI
        // thread.
        var directory = ReviewTests.MakeCapture(root, "2026-01-01_10-00-00-000-abcdef");
        var analysis = await new ReviewAnalysisService(TempDir(), new Reports.ReportService(TempDir()))
            .AnalyzeCaptureAsync(directory, CancellationToken.None, new ReviewTests.Recorder([]));
        Assert.True(analysis.Success, analysis.Message);

        UiThread.Run(() =>
        {
            using (var viewer = new ReviewReportViewer(directory, analysis.ReportPath!, () => { }, suggestionsOverride: true))
            {
                viewer.Show();
                Application.DoEvents();
                // The viewer loads all 30 frames of the capture.
                Assert.Equal(30, Field<string[]>(viewer, "_frames").Length);
                Assert.Contains(AllControls(viewer).OfType<RichTextBox>(), box => box.Text.Contains("median delay"));
                // suggestionsOverride true sets the toggle to its on text.
                Assert.Equal("SUGGESTIONS ON", Field<Button>(viewer, "_suggestionsToggle").Text);
            }

            // A damaged frame and evidence values of another JSON kind still open the review.
            File.WriteAllText(Path.Combine(directory, "frames", "frame-00000001.jpg"), "not a picture");
            // visible and event_type are numbers here, not the JSON kinds the viewer reads.
            File.WriteAllText(Path.Combine(directory, "analysis", "world-path.json"), "{\"samples\":[{\"visible\":1,\"timestamp_ms\":0}]}");
            File.WriteAllText(Path.Combine(directory, "analysis", "visible-events.json"), "{\"events\":[{\"event_type\":3}]}");
            using (var damaged = new ReviewReportViewer(directory, analysis.ReportPath!, () => { }))
            {
                damaged.Show();
                Application.DoEvents();
                // An unreadable first frame turns the play button into FRAME ERROR instead of
                // throwing.
                Assert.Equal("FRAME ERROR", Field<Button>(damaged, "_playPause").Text);
            }

            var empty = Directory.CreateDirectory(Path.Combine(root, "empty")).FullName;
            // A folder with no frames and a report path that does not exist still opens, with
            // fallback text.
            using var bare = new ReviewReportViewer(empty, Path.Combine(empty, "missing.md"), () => { });
            bare.Show();
            Application.DoEvents();
            Assert.Empty(Field<string[]>(bare, "_frames"));
            Assert.Contains(AllControls(bare).OfType<RichTextBox>(), box => box.Text == "The review report is unavailable.");
        });
    }

    [Fact]
    public void AppShellReportsItselfUnavailableWithoutTheBrowserRuntime() => UiThread.Run(() =>
    {
        string? reason = null;
        // Every host delegate returns an empty result, since the shell stops at the browser
        // runtime check first.
        var shell = new UI.Shell.AppShellForm(new UI.Shell.AppShellHost
        {
            State = () => null, Games = () => null, Replay = () => null, Performance = () => null,
            SetRecording = (_, _) => "", ExportReplay = () => Task.FromResult((true, "")), OpenClassic = () => { }
        });
        // Unavailable carries the reason text shown to the user.
        shell.Unavailable += text => reason = text;
        shell.Show();
        Assert.True(PumpUntil(() => reason is not null, 10));
        Assert.StartsWith("The new app view needs the Microsoft Edge WebView2 Runtime.", reason);
        // After reporting, the shell has disposed itself.
        Assert.True(shell.IsDisposed);
    });

    /// <summary>
    /// Depth-first walk yielding each child before its descendants, so nested text boxes are found.
    /// </summary>
    private static IEnumerable<Control> AllControls(Control root) =>
        root.Controls.Cast<Control>().SelectMany(child => AllControls(child).Prepend(child));
}
