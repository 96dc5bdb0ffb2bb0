/*
 * Builds the third and fourth workflow tabs of the main window and keeps them current. One tab
 * lists saved game recordings for viewing, analysis and optimization. The other prints a text
 * before-and-after comparison built from the two newest sessions of the same process. Both tabs
 * rebuild their content from scratch on every Enter event, through RefreshWorkflowCaptures and
 * RefreshFinalReport. Any action on a recording first checks that the selected list item is a
 * ReviewCaptureListItem, because the list may hold only a plain placeholder string.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DorneVik.Models;
using DorneVik.Services;
using DorneVik.Reports;

namespace DorneVik.UI;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Creates the Step 3 page: a header with the record toggle, a saved-capture list on the left
    /// (62%) and a column of action buttons on the right (38%). It also assigns
    /// _workflowCaptureList, which the refresh and action methods read.
    /// </summary>
    TabPage BuildRetestWorkflowTab()
    {
        var page = NewPage("3. Retest & Review");
        var header = new Panel { Dock = DockStyle.Top, Height = 128, Padding = new Padding(24), BackColor = Theme.Surface };
        var title = Theme.MakeLabel("STEP 3 // COLLECT OPTIMIZED GAME DATA", Theme.TitleFont, Theme.Text); title.Location = new Point(24, 20);
        var copy = Theme.MakeLabel("Relaunch the same game under the same settings. Record video, game audio and controller input, then exit the game. DorneVik saves the recording to that game's profile for later analysis.", Theme.BodyFont, Theme.TextDim);
        copy.Location = new Point(24, 58); copy.AutoSize = false; copy.Size = new Size(880, 52);
        // The caption starts empty and is filled by RefreshRecordingButton, called at the end of
        // this line. The Tag string labels this control as the recording button.
        var record = Theme.MakeAccentButton("", async (_, __) => await ToggleReviewRecording()); record.Tag = "recording-button"; record.Anchor = AnchorStyles.Top | AnchorStyles.Right; record.Location = new Point(960, 34); record.Size = new Size(220, 44); RefreshRecordingButton(record);
        header.Controls.AddRange(new Control[] { title, copy, record });
        // Keeps the record button 24 px from the right edge and narrows the description to leave a
        // 48 px gap, with a minimum of 200. For example, a 1200 px header puts the button at 956
        // and makes the text 908 wide.
        header.SizeChanged += (_, __) => { record.Left = header.ClientSize.Width - record.Width - 24; copy.Width = Math.Max(200, record.Left - 48); };

        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(20), BackColor = Color.Transparent };
        var analyze = Theme.MakeActionButton("Analyze selected", "A", async (_, __) => await AnalyzeWorkflowCapture());
        var open = Theme.MakeActionButton("View recording", ">", (_, __) => ViewWorkflowCapture());
        var details = Theme.MakeActionButton("Refresh captures", "R", (_, __) => RefreshWorkflowCaptures());
        var optimize = Theme.MakeActionButton("Optimize from this data", "+", async (_, __) => await RunAutomaticOptimization());
        var folder = Theme.MakeActionButton("Open capture folder", "F", (_, __) => OpenCaptureFolder());
        var addRecording = Theme.MakeActionButton("Add recording folder", "+F", (_, __) => AddRecordingFolder());
        // The buttons are sized and added in this order, so "Optimize from this data" appears
        // before "Refresh captures" even though it is declared after it.
        foreach (var b in new[] { analyze, open, optimize, details, folder, addRecording }) { b.Width = 280; b.Height = 56; b.Margin = new Padding(0, 0, 0, 12); }
        actions.Controls.AddRange(new Control[] { analyze, open, optimize, details, folder, addRecording });
        _workflowCaptureList = new ListBox { Dock = DockStyle.Fill, BackColor = Theme.Surface, ForeColor = Theme.Text, Font = Theme.MonoFont, BorderStyle = BorderStyle.None, IntegralHeight = false };
        _workflowCaptureList.AccessibleName = "Saved game recordings"; _workflowCaptureList.AccessibleDescription = "Select a recording, then use View Recording or Analyze Selected. Double-click also analyzes.";
        // Enter analyzes and Space views the selected recording, but only with no modifier keys
        // held. SuppressKeyPress stops the key from also reaching the list's default handling.
        _workflowCaptureList.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && e.Modifiers == Keys.None)
            {
                e.SuppressKeyPress = true; await AnalyzeWorkflowCapture();
            }
            else if (e.KeyCode == Keys.Space && e.Modifiers == Keys.None)
            {
                e.SuppressKeyPress = true; ViewWorkflowCapture();
            }
        };
        _workflowCaptureList.DoubleClick += async (_, __) => await AnalyzeWorkflowCapture();
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(16), BackColor = Theme.Background };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var listCard = Theme.MakeCard(); listCard.Dock = DockStyle.Fill;
        // The Fill list is added before the Top title. WinForms docks the last-added control
        // first, so the title claims the top strip and the list fills what remains.
        var listTitle = Theme.MakeLabel("SAVED CAPTURES", Theme.HeaderFont, Theme.TextDim); listTitle.Dock = DockStyle.Top; listTitle.Height = 34; listCard.Controls.Add(_workflowCaptureList); listCard.Controls.Add(listTitle);
        var actionsCard = Theme.MakeCard(); actionsCard.Dock = DockStyle.Fill; var actionsTitle = Theme.MakeLabel("REVIEW WORKBENCH", Theme.HeaderFont, Theme.Accent); actionsTitle.Dock = DockStyle.Top; actionsTitle.Height = 36; var hint = Theme.MakeLabel("Select a capture on the left. Open it for frame-by-frame review, run local analysis, or use it as measured input for optimization.", Theme.BodyFont, Theme.TextDim); hint.Dock = DockStyle.Top; hint.Height = 74; hint.AutoSize = false; actionsCard.Controls.Add(actions); actionsCard.Controls.Add(hint); actionsCard.Controls.Add(actionsTitle);
        layout.Controls.Add(listCard, 0, 0); layout.Controls.Add(actionsCard, 1, 0);
        // Stretches every action button to the panel width minus 42 px, which covers the 20 px
        // padding on each side plus a little more, with a minimum of 210. A 330 px panel gives 288
        // px buttons.
        actions.SizeChanged += (_, __) => { var w = Math.Max(210, actions.ClientSize.Width - 42); foreach (var b in actions.Controls.OfType<Button>()) b.Width = w; };
        // The layout is added before the header for the same docking order, so the header takes
        // the top and the layout fills the rest.
        page.Controls.Add(layout); page.Controls.Add(header);
        // Reloads the list each time the tab is shown, so captures saved while another tab was
        // open appear without a manual refresh.
        page.Enter += (_, __) => RefreshWorkflowCaptures();
        return page;
    }

    /// <summary>
    /// Creates the Step 4 page: a read-only report text box (70%) beside a column of report buttons
    /// (30%). It assigns _finalReportText, which RefreshFinalReport fills.
    /// </summary>
    TabPage BuildFinalReportTab()
    {
        var page = NewPage("4. Compare & Report");
        var header = new Panel { Dock = DockStyle.Top, Height = 120, Padding = new Padding(24), BackColor = Theme.Surface };
        var title = Theme.MakeLabel("STEP 4 // FINALIZE & COMPARE", Theme.TitleFont, Theme.Text); title.Location = new Point(24, 20);
        var copy = Theme.MakeLabel("Compare the optimized session with the first baseline. The final report keeps proven improvements and shows changes that were rolled back.", Theme.BodyFont, Theme.TextDim);
        copy.AutoSize = false; copy.Location = new Point(24, 58); copy.Size = new Size(850, 48);
        header.Controls.AddRange(new Control[] { title, copy });
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(16), BackColor = Color.Transparent };
        var openReport = Theme.MakeAccentButton("OPEN FULL HTML REPORT", (_, __) => OpenLatestGameReport()); var refresh = Theme.MakeButton("REFRESH COMPARISON", (_, __) => RefreshFinalReport());
        // This button reads the selection in the Step 3 capture list, not anything on this page.
        var playback = Theme.MakeButton("OPEN RECORDING ANALYSIS", async (_, __) => await AnalyzeWorkflowCapture());
        var monthly = Theme.MakeButton("MONTHLY SUMMARY", (_, __) => GenerateMonthlySummary());
        foreach (var b in new[] { openReport, refresh, playback, monthly }) { b.Width = 240; b.Height = 44; b.Margin = new Padding(0, 0, 0, 10); }
        // Saved reports, newest first; a double-click opens one.
        _reportList = new ListBox { Width = 240, Height = 220, Margin = Padding.Empty, BorderStyle = BorderStyle.None, BackColor = Theme.SurfaceAlt, ForeColor = Theme.Text, Font = Theme.SmallFont, HorizontalScrollbar = true };
        _reportList.DoubleClick += (_, __) => OpenSelectedReport();
        // Saved review recordings under the reports, up to the tier's limit; a right click opens
        // the recording's menu at the pointer and a double-click analyzes it.
        _reviewCaptureList = new ListBox { Width = 240, Height = 160, Margin = new Padding(0, 10, 0, 0), BorderStyle = BorderStyle.None, BackColor = Theme.SurfaceAlt, ForeColor = Theme.Text, Font = Theme.SmallFont, HorizontalScrollbar = true };
        _reviewCaptureList.MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Right) return;
            _reviewCaptureList.SelectedIndex = _reviewCaptureList.IndexFromPoint(e.Location);
            ShowReviewCaptureActions(e.Location);
        };
        _reviewCaptureList.DoubleClick += async (_, __) => await AnalyzeSelectedReviewAsync();
        actions.Controls.AddRange(new Control[] { openReport, refresh, playback, monthly, _reportList, _reviewCaptureList });
        _finalReportText = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = Theme.Surface, ForeColor = Theme.Text, Font = Theme.MonoFont };
        var wrap = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(16) };
        wrap.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70)); wrap.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30)); wrap.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var reportCard = Theme.MakeCard(); reportCard.Dock = DockStyle.Fill; var summaryTitle = Theme.MakeLabel("MEASURED COMPARISON", Theme.HeaderFont, Theme.TextDim); summaryTitle.Dock = DockStyle.Top; summaryTitle.Height = 34;
        reportCard.Controls.Add(_finalReportText); reportCard.Controls.Add(summaryTitle);
        var actionsCard = Theme.MakeCard(); actionsCard.Dock = DockStyle.Fill; var actionsTitle = Theme.MakeLabel("REPORT ACTIONS", Theme.HeaderFont, Theme.Accent); actionsTitle.Dock = DockStyle.Top; actionsTitle.Height = 36; actionsCard.Controls.Add(actions); actionsCard.Controls.Add(actionsTitle);
        wrap.Controls.Add(reportCard, 0, 0); wrap.Controls.Add(actionsCard, 1, 0);
        // Same width rule as Step 3, using this panel's 16 px padding: width minus 34, minimum
        // 190.
        actions.SizeChanged += (_, __) => { var w = Math.Max(190, actions.ClientSize.Width - 34); foreach (var b in actions.Controls.OfType<Button>()) b.Width = w; _reportList.Width = w; _reviewCaptureList.Width = w; };
        page.Controls.Add(wrap); page.Controls.Add(header);
        // Rebuilds the comparison text and the report list on every visit, so a newly finished
        // retest appears without pressing Refresh.
        page.Enter += (_, __) => { RefreshFinalReport(); RefreshReportList(); };
        return page;
    }

    /// <summary>
    /// Rebuilds the capture list. It shows entitled captures, limited to the current monitoring
    /// target game's directories when that game is found in the library.
    /// </summary>
    void RefreshWorkflowCaptures()
    {
        // Returns early if the Step 3 tab has not been built yet.
        if (_workflowCaptureList == null) return;
        _workflowCaptureList.Items.Clear();
        // Matches the game case-insensitively by name. With no match, selected is null and every
        // entitled capture is shown.
        var selected = _gameLibrary.Games.FirstOrDefault(game => game.GameName.Equals(_monitoringTargetGame, StringComparison.OrdinalIgnoreCase));
        var scopedCaptures = _reviewCaptures().Where(IsCaptureEntitled);
        // A capture is kept only if its Directory appears, ignoring case, in the game's
        // ReviewCaptureDirectories.
        var displayed = selected is null ? scopedCaptures : scopedCaptures.Where(capture => selected.ReviewCaptureDirectories.Contains(capture.Directory, StringComparer.OrdinalIgnoreCase)).ToList();
        foreach (var capture in displayed)
        {
            // The status column shows the first case that applies: capture error, then warning,
            // then "not analyzed" when there is no report, else "analysis ready".
            _workflowCaptureList.Items.Add(new ReviewCaptureListItem(capture,
                $"{capture.GameName}  //  {capture.CapturedAtUtc.ToLocalTime():yyyy-MM-dd HH:mm}  //  {capture.FrameCount:N0} video frames  //  " +
                $"{(capture.HasAudio ? "audio yes" : "audio unavailable")}  //  " +
                $"{(capture.CaptureError != null ? "incomplete: " + capture.CaptureError : capture.CaptureWarning != null ? "saved with warning: " + capture.CaptureWarning : (capture.ReportPath == null ? "saved, not analyzed" : "analysis ready"))}"));
        }
        // The placeholder is a plain string, so the analyze, view and folder actions treat the
        // list as having no selection.
        if (_workflowCaptureList.Items.Count == 0)
            _workflowCaptureList.Items.Add("(no saved recordings yet - launch the game in Step 3 and record a complete session)");
    }

    void OpenCaptureFolder()
    {
        // Uses the selected recording's directory. Otherwise it takes the first review capture
        // from the unfiltered list, which may belong to a game not currently shown.
        string? capture = _workflowCaptureList?.SelectedItem is ReviewCaptureListItem selected
        ? selected.Capture.Directory
        : _reviewCaptures().Select(info => info.Directory).FirstOrDefault();
        // Opens the parent of the capture directory, the folder holding the recordings. With no
        // capture at all, it falls back to CaptureFolderForDisplay. If GetDirectoryName returns
        // null for a root path, the capture path itself is used.
        string folder = capture is null ? CaptureFolderForDisplay() : Path.GetDirectoryName(capture) ?? capture;
        try
        {
            // Creates the folder first so that opening it cannot fail just because it does not
            // exist yet. This does nothing if the folder already exists.
            Directory.CreateDirectory(folder);
            OpenExternalTarget(folder);
        }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is ArgumentException)
        {
            // Only IO, access and argument failures are caught and reported. Any other exception
            // propagates.
            MessageBox.Show(this, "The capture folder could not be opened.\n\n" + exception.GetBaseException().Message, "Capture folder unavailable", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    void AddRecordingFolder()
    {
        // The using declaration disposes the dialog when the method returns, on every path.
        using var dialog = new FolderBrowserDialog { Description = "Choose a folder that contains DorneVik recordings. All capture folders below it will be added and remain writable.", UseDescriptionForTitle = true, ShowNewFolderButton = true };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var result = _addCaptureRoot(dialog.SelectedPath);
        if (!result.Success) { MessageBox.Show(this, "The recording folder could not be added.\n\n" + result.Message, "Recording folder unavailable", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // Both capture lists are refreshed so the new folder's recordings appear on every tab
        // before the log entry and confirmation.
        RefreshWorkflowCaptures(); RefreshReviewCaptureList(); _actionLog.Record("review-recording", "folder-added", dialog.SelectedPath);
        MessageBox.Show(this, "The folder is now available in Saved Captures. Use Open Capture Folder to edit frames, audio, reports, and analysis files directly with your preferred applications.", "Recording folder added", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    async Task AnalyzeWorkflowCapture()
    {
        // Analysis needs an explicit selection. The Step 4 playback button also lands here and
        // depends on the Step 3 list's selection.
        if (_workflowCaptureList.SelectedItem is not ReviewCaptureListItem item)
        {
            MessageBox.Show(this, "Select a saved recording first. This prevents analysis of the wrong game session.", "Select recording", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        await AnalyzeCaptureAsync(item.Capture);
    }

    void ViewWorkflowCapture()
    {
        // Does nothing when no recording is selected or the placeholder is selected.
        if (_workflowCaptureList.SelectedItem is ReviewCaptureListItem item) ViewCaptureRecording(item.Capture);
    }

    /// <summary>
    /// Writes the plain-text before-and-after report for the current optimization session into
    /// _finalReportText.
    /// </summary>
    void RefreshFinalReport()
    {
        if (_finalReportText == null) return;
        var latest = GetOptimizationSession();
        if (latest == null)
        {
            _finalReportText.Text = "No game data yet.\r\n\r\n1. Scan and record a baseline.\r\n2. Apply the recommended system optimizations.\r\n3. Record a comparable optimized session.\r\n4. Return here for the measured before/after report.";
            return;
        }
        // Gathers all sessions for the same process, matched without case, oldest first, so index
        // ^1 is the newest.
        var gameSessions = _reports.LoadAllSessions().Where(session => session.ProcessName.Equals(latest.ProcessName, StringComparison.OrdinalIgnoreCase)).OrderBy(session => session.StartTime).ToList();
        // With fewer than two sessions there is no baseline, so only guidance text is shown.
        if (gameSessions.Count < 2)
        {
            _finalReportText.Text = "Baseline not yet available.\r\n\r\nA final comparison requires two comparable sessions for this game: one before the optimization and one after it. Complete Step 3 after the system change, then return here.";
            return;
        }
        // The baseline is the second newest session by start time.
        var baseline = gameSessions[^2];
        // Shorter duration divided by longer. For 600 s and 900 s this gives 0.67, which passes
        // the 0.5 check. Math.Max(1, …) prevents division by zero: two zero-length sessions give 0
        // and a warning.
        var durationRatio = Math.Min(baseline.Duration.TotalSeconds, latest.Duration.TotalSeconds) / Math.Max(1, Math.Max(baseline.Duration.TotalSeconds, latest.Duration.TotalSeconds));
        // The display counts as matched when resolution is identical and refresh rates differ by
        // at most 1 Hz. So 144 vs 143.9 matches, but 144 vs 165 does not.
        var displayMatches = baseline.GamingStack.DisplayWidth == latest.GamingStack.DisplayWidth &&
                 baseline.GamingStack.DisplayHeight == latest.GamingStack.DisplayHeight &&
                 !(Math.Abs(baseline.GamingStack.DisplayRefreshHz - latest.GamingStack.DisplayRefreshHz) > 1);
        var lines = new List<string>
        {
            $"FINAL GAME REPORT // {latest.GameName}",
            string.Empty,
                        "BEFORE", $"Recorded: {baseline.StartTime:g}",
                        $"Average FPS: {baseline.FinalFpsStats.AverageFps:0.0}", $"1% low FPS: {baseline.FinalFpsStats.OnePercentLowFps:0.0}", $"Worst frame time: {baseline.FinalFpsStats.MaxFrameTimeMs:0.0} ms", string.Empty,
                        "AFTER", $"Recorded: {latest.StartTime:g}",
                        $"Average FPS: {latest.FinalFpsStats.AverageFps:0.0}", $"1% low FPS: {latest.FinalFpsStats.OnePercentLowFps:0.0}", $"Worst frame time: {latest.FinalFpsStats.MaxFrameTimeMs:0.0} ms", string.Empty,
                        durationRatio >= 0.5 && displayMatches
                                ? "COMPARABILITY: session duration and display conditions are broadly matched."
                                : "COMPARABILITY WARNING: duration or display conditions differ. Treat the result as directional until a matched-scene retest is completed."
        };
        // The verified block appears only when the latest session carries a Comparison. Otherwise
        // the retest is treated as unfinished.
        var comparison = latest.Comparison;
        if (comparison != null)
        {
            lines.Add("VERIFIED RESULT");
            lines.Add(comparison.Summary);
            // The "+0.0;-0.0" format prints an explicit sign with one decimal. For example, 3.24
            // shows as +3.2, -1.06 as -1.1, and zero as +0.0.
            lines.Add($"Average FPS: {comparison.AverageFpsChangePercent:+0.0;-0.0}%");
            lines.Add($"1% low FPS: {comparison.OnePercentLowChangePercent:+0.0;-0.0}%");
            lines.Add($"Worst frame time: {comparison.WorstFrameTimeChangePercent:+0.0;-0.0}%");
            lines.Add($"P95 frame time: {comparison.P95FrameTimeChangePercent:+0.0;-0.0}%");
            lines.Add($"Stutter: {comparison.StutterRateChangePercent:+0.0;-0.0}%");
            lines.Add($"Ping: {comparison.PingChangePercent:+0.0;-0.0}%");
            lines.Add($"Jitter: {comparison.JitterChangePercent:+0.0;-0.0}%");
            // Packet loss is labelled in percentage points because the figure is a change in a
            // rate that is already a percentage.
            lines.Add($"Packet loss change: {comparison.PacketLossChangePercent:+0.0;-0.0}% points");
            lines.Add($"CPU / GPU temperature: {comparison.CpuTemperatureChangeC:+0.0;-0.0} C / {comparison.GpuTemperatureChangeC:+0.0;-0.0} C");
            lines.Add(comparison.LagAssessment);
            lines.Add(comparison.ReactionAssessment);
            // ChangesRetained decides whether the report says the tested changes were kept or
            // rolled back.
            lines.Add("Decision: " + (comparison.ChangesRetained ? "the tested changes were retained." : "the tested changes were rolled back."));
            lines.Add("Changes tested: " + string.Join(", ", comparison.Actions));
        }
        else
        {
            lines.Add("The optimized retest is not complete yet.");
            lines.Add("Return after the same game has been launched, played, and exited again.");
        }
        lines.Add(string.Empty);
        lines.Add("FINDINGS");
        // Findings and recommendations always come from the latest session only, even when no
        // comparison exists yet.
        lines.AddRange(latest.BottlenecksDetected.Select(item => "- " + item));
        lines.Add(string.Empty);
        lines.Add("RECOMMENDATIONS");
        lines.AddRange(latest.Recommendations.Select(item => "- " + item));
        // Lines are joined with Environment.NewLine, which on Windows is the CRLF a multiline
        // TextBox needs to show line breaks.
        _finalReportText.Text = string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Opens the first report file listed for the current session's game and process in the default
    /// external handler.
    /// </summary>
    void OpenLatestGameReport()
    {
        var latest = GetOptimizationSession();
        // Only a missing session gets a message. When a session exists but no report file is
        // listed, nothing happens.
        if (latest == null) { MessageBox.Show(this, "Complete a baseline and optimized retest before opening the final report.", "No final report", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        var path = _reports.ListGameReports(latest.GameName, latest.ProcessName).FirstOrDefault();
        if (path != null) OpenExternalTarget(path);
    }
}
