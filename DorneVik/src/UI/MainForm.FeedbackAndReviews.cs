/*
 * Builds the feedback tab and runs the main form's feedback submission, expert audit text, and
 * report and review-recording lists. The send button collects the form fields and optional
 * diagnostics and passes them to the feedback service. StartOperation and FinishOperation bracket
 * each run, so a second submission is refused while one is active. The expert audit runs on a
 * worker task and hands its formatted text back to the UI thread through BeginInvoke. Review
 * recordings reach AnalyzeCaptureAsync from the context menu or the analyze action. That method
 * checks entitlement, asks Mw4 captures to confirm their map and mode, then analyzes them under a
 * progress dialog.
 */
using DorneVik.Models;
using DorneVik.Services;

namespace DorneVik.UI;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Controls are placed at fixed coordinates for a wide layout. The SizeChanged handler below
    /// moves them into a stacked layout when the panel is narrower than 720 pixels.
    /// </summary>
    private TabPage BuildFeedbackTab()
    {
        var tab = NewPage("Feedback");
        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(24),
            BackColor = Theme.Background,
            AutoScroll = true,
            AutoScrollMinSize = Size.Empty
        };
        Theme.PaintBrandBackground(panel);
        var title = Theme.MakeLabel(
            "FEEDBACK // PROBLEMS, SUGGESTIONS & REVIEWS",
            Theme.TitleFont,
            Theme.Accent);
        title.Location = new Point(24, 18);
        var privacy = Theme.MakeLabel(
            "Production feedback goes to DorneVik administrators. Do not include license keys, passwords or sensitive file contents. Demo-build feedback remains local.",
            Theme.BodyFont,
            Theme.TextDim);
        privacy.AutoSize = false;
        privacy.Size = new Size(760, 42);
        privacy.Location = new Point(24, 55);
        var kind = new ComboBox
        {
            Location = new Point(24, 110),
            Width = 210,
            DropDownStyle = ComboBoxStyle.DropDownList,
            BackColor = Theme.Surface,
            ForeColor = Theme.Text
        };
        kind.Items.AddRange(["Problem", "Suggestion", "Review"]);
        kind.SelectedIndex = 0;
        var rating = new ComboBox
        {
            Location = new Point(250, 110),
            Width = 180,
            DropDownStyle = ComboBoxStyle.DropDownList,
            BackColor = Theme.Surface,
            ForeColor = Theme.Text
        };
        rating.Items.AddRange(["Rating (optional)", "1 - Poor", "2 - Fair", "3 - Good", "4 - Great", "5 - Excellent"]);
        rating.SelectedIndex = 0;
        var email = new TextBox
        {
            Location = new Point(450, 110),
            Width = 430,
            BackColor = Theme.Surface,
            ForeColor = Theme.Text,
            BorderStyle = BorderStyle.FixedSingle,
            PlaceholderText = "Optional reply email"
        };
        var subject = new TextBox
        {
            Location = new Point(24, 155),
            Width = 856,
            BackColor = Theme.Surface,
            ForeColor = Theme.Text,
            BorderStyle = BorderStyle.FixedSingle,
            PlaceholderText = "Short title (3-160 characters)",
            MaxLength = 160
        };
        var message = new TextBox
        {
            Location = new Point(24, 195),
            Size = new Size(856, 230),
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = Theme.Surface,
            ForeColor = Theme.Text,
            BorderStyle = BorderStyle.FixedSingle,
            PlaceholderText = "Describe what happened, what you expected, and the steps to repeat it. For suggestions or reviews, explain which workflow or game this affects.",
            MaxLength = 5000
        };
        var includeDiagnostics = new CheckBox
        {
            Location = new Point(24, 438),
            AutoSize = true,
            Text = "Include basic version, OS, current game, FPS, temperature and network diagnostics (no paths, license keys or file contents)",
            ForeColor = Theme.Text,
            Checked = true
        };
        // Shows the feedback service's current status until the first submission replaces it.
        var status = Theme.MakeLabel("Delivery status: " + _feedback.Status, Theme.BodyFont, Theme.TextDim);
        status.AutoSize = false;
        status.Size = new Size(650, 58);
        status.Location = new Point(210, 485);
        var submit = Theme.MakeAccentButton("SEND FEEDBACK", async (sender, _) =>
        {
            // When StartOperation refuses the key, only the status text changes. The button and
            // form are left alone, and FinishOperation is not reached for that click.
            if (!StartOperation("feedback-submit"))
            {
                status.Text = "A feedback submission is already in progress.";
                return;
            }

            var submitButton = (Button)sender!;
            submitButton.Enabled = false;
            status.Text = "Sending feedback...";
            status.ForeColor = Theme.TextDim;
            // Diagnostics are gathered on the UI thread before the await and are null when the box
            // is unchecked.
            var diagnostics = includeDiagnostics.Checked ? BuildFeedbackDiagnostics() : null;
            // Index 0 is the "Rating (optional)" placeholder, so it sends null. Indexes 1 to 5
            // equal the rating itself; for example, "4 - Great" sits at index 4 and sends 4.
            int? selectedRating = rating.SelectedIndex <= 0 ? null : rating.SelectedIndex;
            var currentGame = _currentGame();
            FeedbackSubmitResult result;
            try
            {
                // The kind is lowercased, so "Suggestion" becomes "suggestion", with "problem" as
                // the fallback. The game name is the window title, or the process name when the
                // title is blank, and null when no game is current.
                result = await _feedback.SubmitAsync(
                    kind.SelectedItem?.ToString()?.ToLowerInvariant() ?? "problem",
                    subject.Text,
                    message.Text,
                    selectedRating,
                    email.Text,
                    _licenseTier,
                    currentGame is null ? null : string.IsNullOrWhiteSpace(currentGame.WindowTitle)
                        ? currentGame.ProcessName
                        : currentGame.WindowTitle,
                    diagnostics);
            }
            catch (Exception ex)
            {
                // Any exception becomes a failure result, so the status label and action log below
                // still update the same way.
                result = FeedbackSubmitResult.Failure(
                    "Feedback could not be saved or sent: " + ex.Message);
            }
            finally
            {
                // The finally block re-enables the button and releases the operation key whether
                // the submission succeeded, failed or threw.
                submitButton.Enabled = true;
                FinishOperation("feedback-submit");
            }
            status.Text = result.Message;
            // The log detail is the feedback id on success and the error message on failure.
            _actionLog.Record("feedback-submit", result.Success ? "completed" : "failed", result.Success ? result.FeedbackId : result.Message);
            status.ForeColor = result.Success ? Theme.Good : Theme.Bad;
            // Only the subject and message are cleared, so the kind, rating and email stay filled
            // for a follow-up.
            if (result.Success)
            {
                subject.Clear();
                message.Clear();
            }
        });
        submit.Location = new Point(24, 485);
        submit.Size = new Size(170, 38);

        // The detailed local activity log the Settings card offers, read when the page is built.
        _actionLogText = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = Theme.Surface, ForeColor = Theme.Text, Font = Theme.MonoFont, Location = new Point(24, 560), Size = new Size(760, 260) };
        RefreshActionLog();
        panel.Controls.AddRange([title, privacy, kind, rating, email, subject, message, includeDiagnostics, submit, status, _actionLogText]);
        panel.SizeChanged += (_, _) =>
        {
            // Content width is the client width minus the 24-pixel padding on each side, never
            // below 260. For example, a client width of 900 gives 852.
            var contentWidth = Math.Max(260, panel.ClientSize.Width - 48);
            privacy.Width = contentWidth;
            subject.Width = contentWidth;
            message.Width = contentWidth;
            // Below 720 pixels, rating and email stack under kind in rows about 44 pixels apart,
            // and every later control moves down to make room.
            if (panel.ClientSize.Width < 720)
            {
                kind.Left = 24;
                rating.Left = 24;
                rating.Top = 154;
                email.Left = 24;
                email.Top = 198;
                email.Width = contentWidth;
                subject.Top = 242;
                message.Top = 282;
                message.Height = 190;
                includeDiagnostics.Top = 485;
                submit.Top = 548;
                status.Top = 548;
            }
            else
            {
                rating.Left = 250;
                rating.Top = 110;
                email.Left = 450;
                email.Top = 110;
                // Email starts at x 450, which is 426 pixels past the left margin, so it fills the
                // rest of the row. For example, a content width of 852 gives 426, with 220 as the
                // minimum.
                email.Width = Math.Max(220, contentWidth - 426);
                subject.Top = 155;
                message.Top = 195;
                message.Height = 230;
                includeDiagnostics.Top = 438;
                submit.Top = 485;
                status.Top = 485;
            }
            // The width cap keeps the auto-sized checkbox inside the content area; a height of 0
            // leaves its height unconstrained.
            includeDiagnostics.MaximumSize = new Size(contentWidth, 0);
            // Status starts at x 210, 186 pixels past the margin, so this width makes it end at
            // the same right edge as the text boxes.
            status.Width = Math.Max(260, contentWidth - 186);
            _actionLogText.Top = submit.Bottom + 24;
            _actionLogText.Width = contentWidth;
        };
        tab.Controls.Add(panel);
        return tab;
    }

    /// <summary>
    /// Returns one "Key=value; Key=value" string. FPS and network figures are always included, with
    /// one decimal place. Hardware sensor values appear only when a snapshot exists and are rounded
    /// to whole numbers.
    /// </summary>
    private string BuildFeedbackDiagnostics()
    {
        var snapshot = _latestSnapshot();
        var fps = _fpsStats();
        var network = _networkStats();
        var parts = new List<string>
        {
            $"App={Application.ProductVersion}",
            $"OS={Environment.OSVersion.VersionString}",
            $"Tier={_licenseTier}",
            $"FPS={fps.AverageFps:0.0}",
            $"OnePercentLow={fps.OnePercentLowFps:0.0}",
            $"Frames={fps.FrameCount}",
            $"Ping={network.AveragePingMs:0.0}ms",
            $"Jitter={network.JitterMs:0.0}ms",
            $"PacketLoss={network.PacketLossPercent:0.0}%"
        };
        if (snapshot is not null)
        {
            parts.Add($"CpuLoad={snapshot.CpuLoadPercent:0}%");
            parts.Add($"CpuTemp={snapshot.CpuTempC:0}C");
            parts.Add($"GpuLoad={snapshot.GpuLoadPercent:0}%");
            parts.Add($"GpuTemp={snapshot.GpuTempC:0}C");
            parts.Add($"GpuHotspot={snapshot.GpuHotspotTempC:0}C");
            parts.Add($"RamLoad={snapshot.RamLoadPercent:0}%");
            parts.Add($"Vram={snapshot.GpuVramUsedMb:0}/{snapshot.GpuVramTotalMb:0}MB");
            parts.Add($"CpuClock={snapshot.CpuClockMhz:0}MHz");
            parts.Add($"GpuClock={snapshot.GpuCoreClockMhz:0}MHz");
            parts.Add($"CpuFan={snapshot.CpuFanRpm:0}RPM");
            parts.Add($"GpuFan={snapshot.GpuFanRpm:0}RPM");
            parts.Add($"CaseFan={snapshot.SystemFanRpm:0}RPM");
            parts.Add($"Pump={snapshot.PumpRpm:0}RPM");
            parts.Add($"Sensors={snapshot.Sensors.Count}");
        }
        return string.Join("; ", parts);
    }

    private void RefreshExpertAuditTab()
    {
        // A second request while the audit is running only replaces the text and starts no new
        // worker.
        if (!StartOperation("expert-audit"))
        {
            _auditText.Text = "The expert audit is already running...";
            return;
        }

        // The inventory read and analysis run off the UI thread. The task is passed to
        // ObserveOperation so that failures are reported.
        Task worker = Task.Run(() =>
        {
            var report = _expertAudit.Analyze(
                _inventoryService.Read(),
                _latestSnapshot(),
                _fpsStats(),
                _networkStats());
            var lines = new List<string>
            {
                "=== DORNEVIK EXPERT GAMING OPTIMIZATION AUDIT ===",
                report.Summary,
                $"Generated: {report.GeneratedAt:G}",
                "Priority guide: !!! major bottleneck or safety risk, !! recommended, ! useful/conditional.",
                ""
            };
            // Categories are listed alphabetically. Within each category, items run from highest
            // priority down, with ties ordered by title.
            foreach (var group in report.Items.GroupBy(item => item.Category).OrderBy(group => group.Key))
            {
                lines.Add("=== " + group.Key.ToUpperInvariant() + " ===");
                foreach (var item in group.OrderByDescending(item => item.Priority).ThenBy(item => item.Title))
                {
                    // Priority is drawn as that many exclamation marks, so priority 3 prints
                    // "[!!!]", matching the guide line above.
                    lines.Add($"[{item.State}] [{new string('!', item.Priority)}] {item.Title}");
                    lines.Add("  Evidence: " + item.Evidence);
                    lines.Add("  Action:   " + item.Action);
                    lines.Add("  Impact:   " + item.ExpectedImpact);
                    lines.Add("  Method:   " + item.Remediation);
                    // The tweak and official lines are left out entirely when their values are
                    // null.
                    if (item.TweakId is not null) lines.Add("  Tweak:    " + item.TweakId);
                    if (item.OfficialUrl is not null) lines.Add("  Official: " + item.OfficialUrl);
                    lines.Add("");
                }
            }
            lines.Add("Safety boundary: never disable Secure Boot, driver signing, VBS/HVCI, Defender or anti-cheat protections for FPS.");
            // Controls may only be touched on the UI thread, so the stored report and the text box
            // are both updated inside BeginInvoke.
            BeginInvoke(() =>
            {
                _latestAudit = report;
                _auditText.Text = string.Join(Environment.NewLine, lines);
            });
        });
        // If the worker faults, the supplied handler writes the exception message into the audit
        // text box.
        ObserveOperation("expert-audit", worker, ex =>
            _auditText.Text = "FAILED: expert audit did not complete.\n" + ex.Message);
    }

    /// <summary>Refreshes both the saved session reports and review recordings.</summary>
    public void RefreshReportList()
    {
        // Without a report list, the method refreshes the workflow captures and final report
        // instead and skips both list refreshes.
        if (_reportList is null)
        {
            RefreshWorkflowCaptures();
            RefreshFinalReport();
            return;
        }

        _actionLog.Record("reports-refresh", "completed");
        _reportList.Items.Clear();
        // Only entitled reports are shown, and only by file name. The placeholder line appears
        // when none remain.
        foreach (var report in _reports.ListReports().Where(IsReportEntitled))
            _reportList.Items.Add(Path.GetFileName(report));
        if (_reportList.Items.Count == 0)
            _reportList.Items.Add("(no reports yet - play a game and a report is generated when it exits)");
        RefreshReviewCaptureList();
    }

    private void RefreshReviewCaptureList()
    {
        if (_reviewCaptureList is null) return;
        _reviewCaptureList.Items.Clear();
        // Entitlement is filtered before Take, so the limit counts only the recordings the user
        // can actually see.
        foreach (var capture in _reviewCaptures().Where(IsCaptureEntitled).Take(_reviewCaptureLimit()))
        {
            // The label shows the capture time in local time and whether a report path already
            // exists.
            _reviewCaptureList.Items.Add(new ReviewCaptureListItem(
                capture,
                capture.CapturedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm") +
                (capture.ReportPath is null ? "  // not analyzed" : "  // report ready")));
        }
        // The placeholder is a plain string, not a ReviewCaptureListItem, so the type checks in
        // the menu and analyze handlers ignore it.
        if (_reviewCaptureList.Items.Count == 0)
            _reviewCaptureList.Items.Add("(no review recordings - click RECORD REVIEW during a match)");
    }

    private void ShowReviewCaptureActions(Point location)
    {
        // Each menu handler captures the item selected when the menu opened, not whatever is
        // selected when the handler runs.
        if (_reviewCaptureList.SelectedItem is not ReviewCaptureListItem item) return;
        var menu = Theme.MakeMenu();
        menu.Items.Add("View recording", null, (_, _) => ViewCaptureRecording(item.Capture));
        menu.Items.Add("View suggestions", null, (_, _) => ViewCaptureSuggestions(item.Capture));
        menu.Items.Add("Analyze recording", null, async (_, _) => await AnalyzeCaptureAsync(item.Capture));
        menu.Items.Add("View report", null, (_, _) => ViewCaptureReport(item.Capture));
        menu.Items.Add("Save report as...", null, (_, _) => SaveCaptureReport(item.Capture));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Delete recording", null, (_, _) => DeleteCapture(item.Capture));
        menu.Show(_reviewCaptureList, location);
    }

    private async Task AnalyzeSelectedReviewAsync()
    {
        if (_reviewCaptureList.SelectedItem is not ReviewCaptureListItem item)
        {
            MessageBox.Show(this, "Select a saved review recording first.", "Select recording",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        await AnalyzeCaptureAsync(item.Capture);
    }

    private async Task AnalyzeCaptureAsync(ReviewCaptureInfo capture)
    {
        // Entitlement is checked again here because the method is reached from both the menu and
        // the analyze action.
        if (!IsCaptureEntitled(capture))
        {
            MessageBox.Show(this, "This recording belongs to a game without an active license on this device.",
                "Game license required", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Only Mw4 captures need verification. A cancelled dialog or a failed save returns before
        // any progress dialog opens.
        if (capture.IsMw4)
        {
            if (!TryVerifyMapAndMode(capture, _reviewVerificationOptions(capture))) return;
        }
        // The using declaration disposes the dialog when the method exits. The finally block
        // closes it first if it has not already been disposed.
        using var progressDialog = new AnalysisProgressDialog();
        progressDialog.Show(this);
        progressDialog.BringToFront();

        // Progress created on the UI thread raises UpdateProgress back on that thread. The
        // dialog's token lets the user cancel the analysis.
        var progress = new Progress<ReviewAnalysisProgress>(progressDialog.UpdateProgress);
        UseWaitCursor = true;
        try
        {
            var result = await _analyzeCapture(capture, progress, progressDialog.CancellationToken);
            // On failure, or when no report path comes back, a warning is shown and the finally
            // block still restores the cursor and closes the dialog.
            if (!result.Success || result.ReportPath is null)
            {
                MessageBox.Show(this, result.Message, "Analysis unavailable",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            RefreshReviewCaptureList();
            // The captures are read again so that the entry carries its new report path, matched
            // by directory without regard to case. If no match is found, neither view nor save is
            // offered.
            var refreshed = _reviewCaptures().FirstOrDefault(item =>
                item.Directory.Equals(capture.Directory, StringComparison.OrdinalIgnoreCase));
            var action = MessageBox.Show(this,
                result.Message + "\n\nSelect Yes to view the report, No to save a copy, or Cancel to finish.",
                "Review analyzed", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Information);
            if (refreshed is not null && action == DialogResult.Yes) ViewCaptureReport(refreshed);
            else if (refreshed is not null && action == DialogResult.No) SaveCaptureReport(refreshed);
        }
        catch (OperationCanceledException)
        {
            // A cancellation is only logged; no message box is shown.
            _actionLog.Record("review-analysis", "cancelled", capture.Directory);
        }
        finally
        {
            UseWaitCursor = false;
            if (!progressDialog.IsDisposed) progressDialog.Close();
        }
    }

    private bool TryVerifyMapAndMode(ReviewCaptureInfo capture, ReviewMapVerificationOptions options)
    {
        // A new dialog is built on each call from the map and mode lists supplied for this
        // capture.
        using var dialog = new Form
        {
            Text = "Verify map and game mode",
            ClientSize = new Size(600, 260),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            BackColor = Theme.Background,
            ForeColor = Theme.Text,
            Font = Theme.BodyFont,
            Icon = AppBranding.Icon
        };
        Theme.PaintBrandBackground(dialog);
        var label = Theme.MakeLabel(
            "Confirm the automatic detection or select the correct map and mode. Map-specific routes remain disabled unless this recording is verified.",
            Theme.BodyFont, Theme.TextDim);
        label.Location = new Point(20, 20);
        label.MaximumSize = new Size(550, 48);
        var mapBox = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Location = new Point(20, 82),
            Width = 360,
            BackColor = Theme.Surface,
            ForeColor = Theme.Text
        };
        foreach (var map in options.Maps) mapBox.Items.Add(new ReviewMapListItem(map));
        // If the detected id matches no map, FirstOrDefault returns the default tuple, whose Index
        // is 0, so the first map is preselected.
        var selectedMap = options.Maps
            .Select((item, index) => (Item: item, Index: index))
            .FirstOrDefault(pair => pair.Item.Id.Equals(options.DetectedMapId, StringComparison.OrdinalIgnoreCase)).Index;
        if (mapBox.Items.Count > 0) mapBox.SelectedIndex = Math.Max(0, selectedMap);
        var modeBox = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Location = new Point(400, 82),
            Width = 170,
            BackColor = Theme.Surface,
            ForeColor = Theme.Text
        };
        modeBox.Items.AddRange(options.Modes.Cast<object>().ToArray());
        // FindIndex returns -1 when the detected mode is absent. The Math.Max on the next line
        // turns that into the first mode.
        var selectedMode = Array.FindIndex(options.Modes.ToArray(), item =>
            item.Equals(options.DetectedMode, StringComparison.OrdinalIgnoreCase));
        if (modeBox.Items.Count > 0) modeBox.SelectedIndex = Math.Max(0, selectedMode);
        // Setting DialogResult on a modal form closes it and makes ShowDialog return that value.
        var confirm = Theme.MakeAccentButton("CONFIRM & ANALYZE", (_, _) => dialog.DialogResult = DialogResult.OK);
        confirm.Location = new Point(20, 142);
        confirm.Width = 190;
        var cancel = Theme.MakeButton("CANCEL", (_, _) => dialog.DialogResult = DialogResult.Cancel);
        cancel.Location = new Point(225, 142);
        cancel.Width = 110;
        var loadout = new TextBox
        {
            Location = new Point(335, 142),
            Width = 235,
            MaxLength = 80,
            PlaceholderText = "Optional loadout code",
            BackColor = Theme.Surface,
            ForeColor = Theme.Text
        };
        dialog.Controls.AddRange([label, mapBox, modeBox, confirm, cancel, loadout]);
        // Returns false on cancel, or when either list is empty and nothing was selected.
        if (dialog.ShowDialog(this) != DialogResult.OK ||
            mapBox.SelectedItem is not ReviewMapListItem mapItem ||
            modeBox.SelectedItem is not string mode)
            return false;
        // Saves the chosen map id, mode and loadout text for the capture. A failed save shows a
        // warning and returns false, so the analysis does not run.
        if (_saveReviewVerification(capture, mapItem.Map.Id, mode, loadout.Text)) return true;
        MessageBox.Show(this, "The map/mode verification could not be saved for this recording.",
            "Verification failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return false;
    }
}
