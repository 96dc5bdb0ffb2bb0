/*
 * Opens recorded captures in a modeless review viewer, saves or deletes them, builds a monthly
 * summary, and renders the licence page, the category sub-navigation, the owner-drawn tabs and a
 * deep system check report. The three view methods follow one pattern: close any viewer held in
 * _reviewReportViewer, switch review mode on through _setReviewMode, then create the new viewer.
 * That viewer's FormClosed handler clears the field and switches review mode off again. Viewer
 * callbacks call back into SaveCaptureReport, AnalyzeCaptureAsync and _askCoach with the same
 * capture. Category pages keep one visible sub-page each and log every switch to _actionLog.
 */
using System.Diagnostics.Eventing.Reader;
using System.Drawing.Drawing2D;
using System.Management;
using System.Text.Json;
using Microsoft.Win32;
using DorneVik.Licensing;
using DorneVik.Services;
using DorneVik.Models;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using DorneVik.Reports;


namespace DorneVik.UI;

public sealed partial class MainForm : Form
{
    private void ViewCaptureReport(ReviewCaptureInfo capture)
    {
        // A report view needs a report file on disk, so a null path and a path whose file has gone
        // are both refused with the same message. Unlike the recording and suggestion views, no
        // entitlement check is made here.
        if (capture.ReportPath == null || !File.Exists(capture.ReportPath))
        {
            MessageBox.Show(this, "Analyze this recording first. No report is available yet.", "Report not ready",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The game check comes after the report check, so a missing report is reported first even
        // while the game runs.
        if (IsGameActivelyRunning())
        {
            MessageBox.Show(this,
                "Close the game before opening exclusive review mode. This preserves the gameplay benchmark and avoids competing with the game for resources.",
                "Game still active", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Closing the previous viewer first lets its FormClosed handler clear the field and switch
        // review mode off before review mode is switched on again below. If the order were
        // reversed, that handler would undo the new state.
        _reviewReportViewer?.Close();
        _setReviewMode(true);
        // The save and analyze callbacks capture this capture object, so actions taken inside the
        // viewer always apply to the capture it was opened for.
        _reviewReportViewer = new ReviewReportViewer(
            capture.Directory,
            capture.ReportPath,
            saveReport: () => SaveCaptureReport(capture),
            trainMe: () => AnalyzeCaptureAsync(capture));
        // The field is cleared only on close, so a later view call sees null and has nothing to
        // close.
        _reviewReportViewer.FormClosed += (_, _) =>
        {
            _reviewReportViewer = null;
            _setReviewMode(false);
        };
        _reviewReportViewer.FitToOwner(this);
        _reviewReportViewer.Show(this);
    }

    /// <summary>
    /// Refreshes the lists before switching to the Review page, where the recordings are, so the
    /// page never shows stale entries. A minimized window is restored before Activate, because activating a minimized form
    /// does not bring it back into view.
    /// </summary>
    public void ShowReviewRecordings()
    {
        RefreshReportList();
        OpenSelectedCategory("Review");
        Show();
        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }
        Activate();
    }

    private void ViewCaptureRecording(ReviewCaptureInfo capture)
    {
        // Playback is gated on entitlement before the running-game check, so an unlicensed game
        // gets the licence message whatever else is true.
        if (!IsCaptureEntitled(capture))
        {
            MessageBox.Show(this, "Purchase a license for this game before viewing or analyzing its recording.",
                "Game license required", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (IsGameActivelyRunning())
        {
            MessageBox.Show(this, "Close the game before opening exclusive review playback.", "Game still active",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        _reviewReportViewer?.Close();
        _setReviewMode(true);
        // A missing report path is passed as an empty string rather than refused, so playback
        // opens even before analysis. The viewer starts playback itself, and
        // only this view and the suggestions view get the coach callback.
        _reviewReportViewer = new ReviewReportViewer(
            capture.Directory,
            capture.ReportPath ?? "",
            saveReport: () => SaveCaptureReport(capture),
            trainMe: () => AnalyzeCaptureAsync(capture),
            askCoach: question => _askCoach(capture, question));
        _reviewReportViewer.FormClosed += (_, _) =>
        {
            _reviewReportViewer = null;
            _setReviewMode(false);
        };
        _reviewReportViewer.FitToOwner(this);
        _reviewReportViewer.Show(this);
    }

    private void ViewCaptureSuggestions(ReviewCaptureInfo capture)
    {
        // Requires, in order, an entitlement, an existing report file and a closed game. The first
        // check that fails shows its message and stops.
        if (!IsCaptureEntitled(capture))
        {
            MessageBox.Show(this, "This game's suggestions require an active per-game license.",
                "Game license required", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (capture.ReportPath == null || !File.Exists(capture.ReportPath))
        {
            MessageBox.Show(this, "Analyze this recording first to generate suggestions.",
                "Suggestions not ready", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (IsGameActivelyRunning())
        {
            MessageBox.Show(this, "Close the game before opening the suggestion review.", "Game still active",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        _reviewReportViewer?.Close();
        _setReviewMode(true);
        // By this point ReportPath is known to point to an existing file, so it is passed
        // directly.
        _reviewReportViewer = new ReviewReportViewer(
            capture.Directory,
            capture.ReportPath,
            saveReport: () => SaveCaptureReport(capture),
            trainMe: () => AnalyzeCaptureAsync(capture),
            askCoach: question => _askCoach(capture, question));
        _reviewReportViewer.FormClosed += (_, _) =>
        {
            _reviewReportViewer = null;
            _setReviewMode(false);
        };
        _reviewReportViewer.FitToOwner(this);
        _reviewReportViewer.Show(this);
    }

    private void SaveCaptureReport(ReviewCaptureInfo capture)
    {
        // Saving copies the existing report file, so there must be one on disk.
        if (capture.ReportPath == null || !File.Exists(capture.ReportPath))
        {
            MessageBox.Show(this, "Analyze this recording first, then save its report.", "Report not ready",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The filter follows the report's extension: ".json", in any case, offers the JSON filter,
        // and every other extension falls back to the Markdown filter. For example "run.JSON" gets
        // the JSON filter and "run.txt" gets the Markdown one.
        using var dialog = new SaveFileDialog
        {
            Title = "Save review report",
            FileName = Path.GetFileName(capture.ReportPath),
            Filter = Path.GetExtension(capture.ReportPath).Equals(".json", StringComparison.OrdinalIgnoreCase)
                ? "JSON report (*.json)|*.json" : "Markdown report (*.md)|*.md",
            OverwritePrompt = true
        };
        // Cancelling the dialog exits without any log entry.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Overwrite is allowed because the dialog has already asked the user about overwriting.
        // The action log entry is written only after the copy succeeds, and any copy error is
        // shown as a warning instead.
        try { File.Copy(capture.ReportPath, dialog.FileName, overwrite: true); _actionLog.Record("review-report", "saved", dialog.FileName); }
        catch (Exception ex) { MessageBox.Show(this, "The report could not be saved.\n\n" + ex.Message, "Save failed", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    private void DeleteCapture(ReviewCaptureInfo capture)
    {
        // Deletion needs an explicit Yes; No or closing the box leaves everything unchanged.
        var choice = MessageBox.Show(this, "Delete recording " + capture.Name + " and its local reports?",
            "Delete review capture", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (choice != DialogResult.Yes) return;
        // _deleteReviewCapture reports success as a bool. Both capture lists are refreshed and the
        // deletion logged only when it returns true, so a failed delete leaves them as they were.
        if (_deleteReviewCapture(capture))
        {
            _actionLog.Record("review-recording", "deleted", capture.Name);
            RefreshReviewCaptureList();
            RefreshWorkflowCaptures();
        }
        else
        {
            MessageBox.Show(this, "The recording could not be deleted. Close it and retry.", "Delete failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void GenerateMonthlySummary()
    {
        // Summaries are limited to paid tiers; free users get an information message and nothing
        // is generated.
        if (!_licenseTier.IsPaid())
        {
            MessageBox.Show(this,
                "Monthly system and game trend summaries are included with DorneVik Pro.",
                "DorneVik Pro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            // The current local time is passed in, and the method returns the path of the file it
            // wrote. The report list is refreshed before the file is opened so the new entry is
            // already listed. Any failure in generating or opening ends in the warning below.
            var path = _reports.GenerateMonthlySummary(DateTime.Now);
            RefreshReportList();
            OpenExternalTarget(path);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Monthly report generation failed.\n\n" + ex.Message,
                "Report failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private TabPage BuildLicenseTab()
    {
        // Demo availability is read each time the tab is built and takes priority over the licence
        // tier for both the title and the body.
        var isDevelopmentDemo = new DemoAccessService().IsAvailable;
        var tab = NewPage("License");
        var container = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(24),
            AutoScroll = true,
            AutoScrollMinSize = Size.Empty
        };
        Theme.PaintBrandBackground(container);

        // The title is chosen by checking demo first, then each paid tier, with the free title as
        // the fallback for any other tier value.
        var title = Theme.MakeLabel(isDevelopmentDemo ? "DORNEVIK PRO // DEVELOPMENT DEMO" :
            _licenseTier == LicenseTier.Elite ? "DORNEVIK ELITE // COMPETITIVE EDGE" :
            _licenseTier == LicenseTier.Pro ? "DORNEVIK PRO // BETTER EVERY SESSION" : "DORNEVIK FREE // MONITOR & DIAGNOSE",
            Theme.TitleFont, Theme.Accent);
        var body = Theme.MakeLabel(isDevelopmentDemo ?
            "This development build automatically grants temporary Pro access for testing. No license key is requested and online license authorization is not contacted on startup.\n\nThe access marker belongs only to this development package. Normal installer builds retain the production license prompt and verification." :
            _licenseTier == LicenseTier.Elite ? "ELITE continuously analyzes every synchronized frame, game process, component, display and power sample while you practice. It compares repeatable results with top-performing anonymous setups, tests one measured change at a time and retains only proven gains. Safe system fixes never alter a live protected game process." :
            _licenseTier == LicenseTier.Pro ? "PRO identifies the changes that bring an underperforming or ordinary PC up to its expected capability, then verifies each fix with a baseline and retest. Complex changes are reversible and system-level only." :
            "FREE includes continuous monitoring, diagnosis, reports, charts and anonymous global benchmark comparison.\n\nPRO closes the gap between your current performance and what the hardware should deliver. ELITE adds the deepest synchronization and repeatability analysis for competitive high-end systems.",
            Theme.BodyFont, Theme.TextDim);
        // The body starts with a fixed size so the long text wraps inside it. Only its width is
        // changed later, by the SizeChanged handler below.
        body.Location = new Point(22, 68);
        body.AutoSize = false;
        body.Size = new Size(760, 190);
        // In demo mode the button only explains the demo. Otherwise it opens an external account
        // target, labelled for managing a subscription when IsPaid is true and for upgrading when
        // it is not.
        var manage = isDevelopmentDemo ? Theme.MakeAccentButton("DEVELOPMENT DEMO ACTIVE", (_, _) =>
            MessageBox.Show(this,
                "This package was built with -DevDemo. It grants temporary Pro access without opening the production license window and is intended only for development testing.",
                "Development demo", MessageBoxButtons.OK, MessageBoxIcon.Information)) :
            Theme.MakeAccentButton(_licenseTier.IsPaid() ? "MANAGE SUBSCRIPTION" : "UPGRADE TO PRO", (_, _) =>
                OpenExternalTarget("https://store.example/account"));
        manage.Location = new Point(22, 275);

        container.Controls.AddRange(new Control[] { title, body, manage });
        // Keeps the body 24 pixels inside each side of the container, with a 260-pixel floor. A
        // 900-pixel-wide container gives 852, and a 200-pixel one gives 260.
        container.SizeChanged += (_, _) => body.Width = Math.Max(260, container.ClientSize.Width - 48);
        tab.Controls.Add(container);
        return tab;
    }

    private void OpenSelectedReport()
    {
        // Only string entries are handled, and entries beginning with '(' are treated as non-file
        // lines and ignored. The selected name is resolved against the reports directory and
        // opened only if the file exists, so a report deleted since the list was filled does
        // nothing.
        if (_reportList.SelectedItem is not string name || name.StartsWith('(')) return;
        var path = Path.Combine(_reports.ReportsDirectory, name);
        if (File.Exists(path)) OpenExternalTarget(path);
    }

    private static TabPage NewPage(string title)
    {
        // UseVisualStyleBackColor is set to false so that the themed BackColor is used instead of
        // the visual-style background.
        var page = new TabPage
        {
            Text = title,
            BackColor = Theme.Background,
            ForeColor = Theme.Text,
            UseVisualStyleBackColor = false,
            Padding = new Padding(0)
        };
        Theme.PaintBrandBackground(page);
        return page;
    }

    private TabPage BuildCategoryPage(string title, params TabPage[] pages)
    {
        var outer = NewPage(title);
        // Two rows: a 54-pixel navigation strip on top, and content filling the rest.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = Theme.Background,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        // With wrapping off and AutoScroll on, the buttons stay in one row that scrolls sideways
        // when they do not fit.
        var navigation = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            WrapContents = false,
            BackColor = Theme.Background,
            Padding = new Padding(10, 7, 10, 7),
            Margin = Padding.Empty
        };
        var content = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background, Padding = Padding.Empty, Margin = Padding.Empty };

        foreach (var page in pages)
        {
            // Every sub-page fills the content panel and starts hidden; ShowCategoryPage decides
            // which one is visible.
            page.Dock = DockStyle.Fill;
            page.Visible = false;
            // Each loop pass has its own page variable, so each button's handler shows the page it
            // was created for.
            var button = Theme.MakeButton(page.Text, (_, _) => ShowCategoryPage(content, navigation, page, title));
            // The width is the measured header-font text width plus 34, with a 150-pixel minimum.
            // Text measuring 90 pixels gives 150, and text measuring 140 gives 174.
            button.Size = new Size(Math.Max(150, TextRenderer.MeasureText(page.Text, Theme.HeaderFont).Width + 34), 40);
            button.Margin = new Padding(0, 0, 8, 0);
            // The Tag holds the page, which ShowCategoryPage compares by reference to highlight
            // the active button.
            button.Tag = page;
            navigation.Controls.Add(button);
            content.Controls.Add(page);
        }
        // The first page is shown at build time, which also writes one navigation log entry per
        // category. An empty page list leaves the content area blank.
        if (pages.Length > 0) ShowCategoryPage(content, navigation, pages[0], title);

        layout.Controls.Add(navigation, 0, 0);
        layout.Controls.Add(content, 0, 1);
        outer.Controls.Add(layout);
        return outer;
    }

    private void ShowCategoryPage(Panel content, FlowLayoutPanel navigation, TabPage selected, string category)
    {
        // Hides every other child of the content panel so only the selected page remains visible.
        foreach (Control control in content.Controls) control.Visible = control == selected;
        foreach (var button in navigation.Controls.OfType<Button>())
        {
            // Button.Tag is compared by reference with the selected page, so only the button built
            // for that page gets the highlight colours.
            button.BackColor = button.Tag == selected ? Theme.Secondary : Theme.Surface;
            button.ForeColor = button.Tag == selected ? Theme.Accent : Theme.TextDim;
        }
        selected.Visible = true;
        // The log target is the category title and the page text joined by "/".
        _actionLog.Record("navigate", "completed", category + "/" + selected.Text);
    }

    /// Draws a brand-styled "tab": rounded pill, selected tab lit by the accent colour.
    private static void DrawTab(object? sender, DrawItemEventArgs e)
    {
        // The surface is shrunk by 7 pixels horizontally and 5 vertically, then drawn as a rounded
        // shape 12 pixels in radius; an 88 by 100 item gets a 74 by 90 shape. The selected tab
        // also gets a 3-pixel rail on its left edge, running from 18 pixels below the top to 18
        // pixels above the bottom.
        if (sender is not TabControl tabs) return;
        var page = tabs.TabPages[e.Index];
        var selected = (e.State & DrawItemState.Selected) != 0;
        var bounds = e.Bounds;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The whole item is filled with the background first, so earlier frames and the default
        // tab look do not show around the rounded corners.
        using (var clear = new SolidBrush(Theme.Background)) e.Graphics.FillRectangle(clear, bounds);

        var fill = selected ? Theme.Secondary : Theme.Surface;
        var outline = selected ? Theme.Accent : Theme.Border;
        var rect = Rectangle.Inflate(bounds, -7, -5);
        using var path = Theme.RoundedPath(rect, 12);
        using (var background = new SolidBrush(fill)) e.Graphics.FillPath(background, path);
        using (var border = new Pen(outline)) e.Graphics.DrawPath(border, path);

        using var indicator = new SolidBrush(selected ? Theme.Accent : Color.Transparent);
        if (selected)
        {
            using var activeRail = Theme.RoundedPath(new Rectangle(bounds.Left + 1, bounds.Top + 18, 3, bounds.Height - 36), 2);
            e.Graphics.FillPath(indicator, activeRail);
        }

        // Glyphs are matched to tabs by index. Any index beyond the last glyph reuses the last
        // one, so tab 9 draws the same glyph as tab 6.
        string[] glyphs = ["⌂", "▦", "⌁", "⚙", "▶", "▤", "⚑"];
        // A 30-pixel circle is centred horizontally, 9 pixels below the top; in an 88-pixel-wide
        // item its left edge sits 29 pixels in.
        var iconRect = new Rectangle(bounds.Left + (bounds.Width - 30) / 2, bounds.Top + 9, 30, 30);
        // The circle uses alpha 42 when selected and 18 when not, so it is only a faint tint
        // behind the glyph.
        using var iconBack = new SolidBrush(Color.FromArgb(selected ? 42 : 18,
            selected ? Theme.Accent : Theme.TextDim));
        e.Graphics.FillEllipse(iconBack, iconRect);
        TextRenderer.DrawText(e.Graphics, glyphs[Math.Min(e.Index, glyphs.Length - 1)], Theme.HeaderFont, iconRect,
            selected ? Theme.Accent : Theme.TextDim,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        // The label font is created and disposed on every draw. The label fills the space below
        // the icon, from 42 pixels down, and is cut with an ellipsis if it is too long.
        using var compactLabel = new Font(Theme.BodyFont.FontFamily, 7.5f, FontStyle.Bold);
        TextRenderer.DrawText(e.Graphics, page.Text, compactLabel,
            new Rectangle(bounds.Left + 3, bounds.Top + 42, bounds.Width - 6, bounds.Height - 46),
            selected ? Theme.Text : Theme.TextDim,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// Sub-tabs are inset 4 pixels on every side with a 9-pixel corner radius. The border alpha is
    /// 190 when selected and 55 when not.
    /// </summary>
    private static void DrawSubTab(object? sender, DrawItemEventArgs e)
    {
        if (sender is not TabControl tabs) return;
        var selected = (e.State & DrawItemState.Selected) != 0;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = Theme.RoundedPath(Rectangle.Inflate(e.Bounds, -4, -4), 9);
        using var background = new SolidBrush(selected ? Theme.Secondary : Theme.Surface);
        e.Graphics.FillPath(background, path);
        using var border = new Pen(Color.FromArgb(selected ? 190 : 55, selected ? Theme.Accent : Theme.Border));
        e.Graphics.DrawPath(border, path);
        if (selected)
        {
            using var underline = new SolidBrush(Theme.Accent);
            // The selected underline is 3 pixels tall and 6 pixels above the bottom, inset 18
            // pixels on each side, with a 20-pixel minimum width. A 120-pixel-wide tab gets an
            // 84-pixel line.
            using var activeRail = Theme.RoundedPath(new Rectangle(e.Bounds.Left + 18, e.Bounds.Bottom - 6,
                Math.Max(20, e.Bounds.Width - 36), 3), 2);
            e.Graphics.FillPath(underline, activeRail);
        }
        TextRenderer.DrawText(e.Graphics, tabs.TabPages[e.Index].Text, Theme.HeaderFont, e.Bounds,
            selected ? Theme.Text : Theme.TextDim, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }
    private static void ConfigureResponsiveNavigation(TabControl tabs)
    {
        // Tab size is recomputed from the client size and tab count. Dividing by at least 1 keeps
        // a tab control with no tabs from dividing by zero.
        void update(object? _, EventArgs __)
        {
            // Before the handle exists the sizes are not final, so updates wait; the HandleCreated
            // hook below runs the first real update.
            if (!tabs.IsHandleCreated) return;
            // Side tabs are 88 pixels wide and share the height, with a 54-pixel minimum: 700
            // pixels over 7 tabs gives 100. Top or bottom tabs share the width less 6, with a
            // 92-pixel minimum: 1000 pixels over 7 tabs gives 136.
            tabs.ItemSize = tabs.Alignment is TabAlignment.Left or TabAlignment.Right
                ? new Size(88, Math.Max(54, tabs.ClientSize.Height / Math.Max(1, tabs.TabCount)))
                : new Size(Math.Max(92, tabs.ClientSize.Width / Math.Max(1, tabs.TabCount) - 6), 42);
        }
        tabs.SizeChanged += update;
        tabs.HandleCreated += (_, _) => update(tabs, EventArgs.Empty);
    }

    /// <summary>
    /// Maps each tweak category to its display title. Any value not listed falls back to the enum
    /// name.
    /// </summary>
    private static string CategoryTitle(TweakCategory cat) => cat switch
    {
        TweakCategory.WindowsGaming => "Windows Gaming Features",
        TweakCategory.GpuDisplay    => "GPU & Display",
        TweakCategory.InputLatency   => "Input Latency",
        TweakCategory.Network        => "Network",
        TweakCategory.Power          => "Power",
        TweakCategory.CpuScheduling  => "CPU Scheduling",
        TweakCategory.Memory         => "Memory",
        TweakCategory.Storage        => "Storage",
        TweakCategory.Services       => "Background Services",
        TweakCategory.Advanced       => "Advanced (Boot Configuration)",
        _                            => cat.ToString()
    };

    // ==================================================================
    // Deep full-system check
    // ==================================================================

    private void RunDeepSystemCheckCore()
    {
        // UI work is posted with BeginInvoke, so this can run off the UI thread; the wait cursor
        // is cleared only inside those posted callbacks.
        try
        {
            var scan = _captureSystemDiagnostics();
            var body = new List<string>
            {
                "=== DORNEVIK DEEP SYSTEM CHECK ===",
                $"Captured: {scan.CapturedAt:G}",
                $"Uptime: {scan.SystemUptime:dd\\.hh\\:mm\\:ss}",
                $"Processes: {scan.TotalProcessCount}",
                $"Services: {scan.TotalServiceCount}",
                $"Events scanned: {scan.Events.Count} warning/error/critical",
                $"Network: {scan.NetworkInterfaces.Count} interfaces, {scan.NetworkConnections.Count} active/listening endpoints",
                $"RAM: {scan.Resources.RamLoadPercent:0.0}% | commit: {scan.Resources.CommitUsagePercent:0.0}% | pagefile max: {(scan.PageFiles.Count == 0 ? 0 : scan.PageFiles.Max(item => item.UsagePercent)):0.0}%",
                "",
                "ACTIVE ISSUES"
            };
            if (scan.Issues.Count == 0) body.Add("No active issue was identified by the current rules.");
            foreach (var issue in scan.Issues)
            {
                // Severity sets the number of exclamation marks, so severity 3 prints "[!!!]" and
                // 0 prints "[]". A negative severity would make the string constructor throw,
                // which lands in the catch below.
                body.Add($"[{new string('!', issue.Severity)}] {issue.Category}: {issue.Title}");
                body.Add($"  Evidence: {issue.Evidence}");
                body.Add($"  Safe action: {issue.SafeAction}");
                body.Add("");
            }
            // The warnings section is added only when some collection step reported a problem.
            if (scan.CollectionWarnings.Count > 0)
            {
                body.Add("COLLECTION WARNINGS");
                body.AddRange(scan.CollectionWarnings.Select(item => "  - " + item));
            }

            BeginInvoke(() =>
            {
                UseWaitCursor = false;
                var text = new TextBox
                {
                    Dock = DockStyle.Fill,
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Vertical,
                    BackColor = Theme.Surface,
                    ForeColor = Theme.Text,
                    Font = Theme.MonoFont,
                    BorderStyle = BorderStyle.None,
                    Text = string.Join(Environment.NewLine, body)
                };
                // The viewer is modal to this form and is disposed when ShowDialog returns.
                using var viewer = new Form { Text = "Deep system check", Icon = AppBranding.Icon, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(960, 680) };
                Theme.ApplyWindowChrome(viewer);
                viewer.Controls.Add(text);
                viewer.ShowDialog(this);
            });
        }
        catch (Exception ex)
        {
            // Errors from the scan or from formatting reach the user through this posted message
            // box, and the wait cursor is cleared there as well.
            BeginInvoke(() =>
            {
                UseWaitCursor = false;
                MessageBox.Show(this, "The deep system check could not finish.\n\n" + ex.Message, "System check failed",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            });
        }
        finally
        {
            // FinishOperation runs on the calling thread once the dialog or error callback has
            // been posted, whether or not the check succeeded. It is not delayed until the dialog
            // closes.
            FinishOperation("deep-system-check", "completed", null);
        }
    }

}
