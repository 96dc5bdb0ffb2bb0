/*
 * Builds the simplified Settings tab and the session-suggestion text, opens secondary pages in
 * their own windows, fills game pick lists and runs game and whole-system problem scans in the
 * background. Settings cards hold callbacks that build a fresh tab page and pass it to
 * CreatePageDialog, which shows that page in a modal window. RefreshSimpleSuggestions
 * and ShowLatestGameFindings both read the session returned by GetOptimizationSession. The scans
 * share a guard: StartOperation must succeed before work is queued on the thread pool, and
 * FinishOperation releases it. Results return to the UI thread through BeginInvoke because the
 * form's controls may only be touched there.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Diagnostics.Tracing.Session;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using DorneVik.Models;
using DorneVik.Native;
using DorneVik.Services;
using DorneVik.Licensing;

namespace DorneVik.UI;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Shows a tab page in a standalone window. The page stays whole inside a page host without a
    /// tab strip, so its Enter handler still refreshes it when the window opens. Callers build a
    /// new page for every dialog; the page is disposed with the window.
    /// </summary>
    private Form CreatePageDialog(string title, TabPage page)
    {
        var dialog = new Form { Text = title, Icon = AppBranding.Icon, StartPosition = FormStartPosition.CenterParent, MinimumSize = new Size(780, 560), ClientSize = new Size(1040, 700), BackColor = Theme.Background, ForeColor = Theme.Text };
        Theme.PaintBrandBackground(dialog);
        dialog.HandleCreated += (_, _) => NativeMethods.TryEnableModernWindowChrome(dialog.Handle);
        var host = new DarkTabControl { Dock = DockStyle.Fill, HideTabs = true, Size = dialog.ClientSize };
        host.TabPages.Add(page);
        dialog.FormClosed += (_, _) => page.Dispose();
        dialog.Controls.Add(host);
        // This assignment replaces the 780 by 560 minimum set in the initializer, so the window
        // can actually shrink to 720 by 520.
        dialog.MinimumSize = new Size(720, 520);
        return dialog;
    }

    /// <summary>
    /// Fixed pixel layout: title at the top, a 340 by 68 description box, then a 300 by 38 button
    /// at y 138. The button is returned so the caller can enable or disable it later.
    /// </summary>
    private static (Panel card, Button button) MakeSuggestionCard(
        string titleText,
        string descriptionText,
        string buttonText,
        EventHandler onClick)
    {
        var card = Theme.MakeCard();
        card.Dock = DockStyle.Fill;

        var title = Theme.MakeLabel(titleText, Theme.HeaderFont, Theme.Accent);
        title.Location = new Point(16, 14);

        var description = Theme.MakeLabel(descriptionText, Theme.BodyFont, Theme.Text);
        description.Location = new Point(16, 48);
        description.AutoSize = false;
        description.Size = new Size(340, 68);

        var button = Theme.MakeButton(buttonText, onClick);
        button.Location = new Point(16, 138);
        button.Size = new Size(300, 38);

        card.Controls.AddRange(new Control[] { title, description, button });
        return (card, button);
    }

    /// <summary>
    /// Rebuilds the whole suggestion text from the latest session. It returns early until the text
    /// box exists or after the form is disposed. The button and title fields are dereferenced
    /// without checks, so they are expected to be created together with the text box.
    /// </summary>
    private void RefreshSimpleSuggestions()
    {
        if (_simpleSuggestionsText == null || IsDisposed)
        {
            return;
        }

        var session = GetOptimizationSession();
        var hasSession = session != null;
        _gameSuggestionButton!.Enabled = hasSession;
        if (!hasSession)
        {
            _simpleSuggestionsTitle!.Text = "MONITOR ONE COMPLETE GAME SESSION";
            // The placeholder is written whenever the box is empty or does not already contain the
            // "No gameplay session has been monitored" message.
            if (_simpleSuggestionsText.TextLength == 0 || !_simpleSuggestionsText.Text.Contains("No gameplay session has been monitored", StringComparison.Ordinal))
            {
                _simpleSuggestionsText.Text =
                    "No benchmark has been captured yet.\r\n\r\n" +
                    "Go to Games, choose one title, click Run Benchmark, and play until you exit the game. " +
                    "The score, comparison and action plan will appear automatically.";
            }
            return;
        }

        _simpleSuggestionsTitle!.Text = "READY // " + session.GameName;

        // The "hh" TimeSpan format prints only the hours component. For example, a 25-hour session
        // would show as 01:00:00.
        var lines = new List<string>
        {
            $"Session complete: {session.StartTime:g}",
            $"Duration: {session.Duration:hh\\:mm\\:ss}",
            $"Average FPS: {session.FinalFpsStats.AverageFps:0.0}",
            $"1% low FPS: {session.FinalFpsStats.OnePercentLowFps:0.0}",
            $"Worst frame time: {session.FinalFpsStats.MaxFrameTimeMs:0.0} ms",
            ""
        };

        // The profile is matched by process and game name, and the installed game by game name
        // alone. Either result may be null, and each section below is added independently.
        var profile = _knowledge.Match(session.ProcessName, session.GameName);
        var installedGame = _gameLibrary.Find(session.GameName);
        lines.Add("GAME PROFILE");
        lines.Add(profile == null
            ? "- No verified title profile matched; recommendations use measured gameplay behavior."
            : $"- {profile.Name} ({profile.Engine})");
        if (installedGame != null)
        {
            lines.Add("- Launcher: " + installedGame.Launcher);
            if (!string.IsNullOrWhiteSpace(installedGame.Version))
            {
                lines.Add("- Version: " + installedGame.Version);
            }
            lines.Add("- Monitored process: " + installedGame.ProcessName);
            if (!string.IsNullOrWhiteSpace(installedGame.InstallPath))
            {
                lines.Add("- Install: " + installedGame.InstallPath);
            }
        }
        if (profile != null)
        {
            lines.Add("- Launchers: " + string.Join(", ", profile.Launchers));
            lines.Add("- Rendering: " + profile.Rendering);
            lines.Add("- Anti-cheat: " + profile.AntiCheat);
        }
        lines.Add("");

        // Only the most recent diagnostic snapshot of the session is shown, capped at 12 issues.
        var diagnostic = session.SystemDiagnostics.LastOrDefault();
        if (diagnostic != null)
        {
            lines.Add("ACTIVE SYSTEM ISSUES");
            if (diagnostic.Issues.Count == 0)
            {
                lines.Add("- No active issue was identified from the captured Windows logs and resources.");
            }
            else
            {
                lines.AddRange(diagnostic.Issues.Take(12).Select(issue =>
                    $"- [{issue.Severity}/3 {issue.Category}] {issue.Title}: {issue.SafeAction}"));
            }
            lines.Add("");
        }

        // Advice is kept only when the component name contains one of these graphics-related
        // terms, compared case-insensitively, with at most 12 items. Any failure in reading or
        // analysis is logged as degraded, and the remaining sections are still built.
        try
        {
            var advice = _advisor.Analyze(_inventoryService.Read(false, default))
                .Where(item => item.Component.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ||
                               item.Component.Contains("AMD", StringComparison.OrdinalIgnoreCase) ||
                               item.Component.Contains("Intel", StringComparison.OrdinalIgnoreCase) ||
                               item.Component.Contains("GPU", StringComparison.OrdinalIgnoreCase) ||
                               item.Component.Contains("Windows HAGS", StringComparison.OrdinalIgnoreCase) ||
                               item.Component.Contains("variable refresh", StringComparison.OrdinalIgnoreCase))
                .Take(12)
                .ToList();
            if (advice.Count > 0)
            {
                lines.Add("GRAPHICS SOFTWARE EXPERT");
                lines.AddRange(advice.Select(item =>
                    $"- [{item.Component}] {item.Suggestion} Impact: {item.Impact}"));
                lines.Add("");
            }
        }
        catch (Exception graphicsPanelEx)
        {
            _actionLog.Record("graphics-guidance", "degraded", graphicsPanelEx.GetBaseException().Message);
        }

        lines.Add("SESSION FINDINGS");
        if (session.BottlenecksDetected.Count == 0)
        {
            lines.Add("- No major bottleneck was detected.");
        }
        else
        {
            lines.AddRange(session.BottlenecksDetected.Select(item => "- " + item));
        }
        lines.Add("");

        lines.Add("NEXT STEP");
        lines.Add("Review the game-specific findings above. Use System Optimizations for Windows, hardware, preset and upgrade changes; use History for the complete session report.");

        var text = string.Join(Environment.NewLine, lines);
        // The text is assigned only when it differs, so repeated refreshes with the same data do
        // not reset the caret and scroll position.
        if (_simpleSuggestionsText.Text != text)
        {
            _simpleSuggestionsText.Text = text;
        }
    }

    /// <summary>
    /// Shows the recommendations for the latest session in a read-only modal window and does
    /// nothing when there is no session. The using declaration disposes the window, and the text
    /// box it contains, once the dialog closes.
    /// </summary>
    private void ShowLatestGameFindings()
    {
        var session = GetOptimizationSession();
        if (session == null)
        {
            return;
        }

        var lines = new List<string>
        {
            "GAME SESSION // " + session.GameName,
            "Process: " + session.ProcessName,
            $"Played: {session.StartTime:g}",
            "",
            "RECOMMENDATIONS"
        };
        lines.AddRange(session.Recommendations.Select(item => "- " + item));
        lines.Add("");
        lines.Add("Open the latest HTML report in History for the full data and timeline.");

        var box = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            Dock = DockStyle.Fill,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None,
            BackColor = Theme.Surface,
            ForeColor = Theme.Text,
            Font = Theme.BodyFont,
            Text = string.Join(Environment.NewLine, lines)
        };

        using var findings = new Form
        {
            Text = session.GameName + " suggestions",
            Icon = AppBranding.Icon,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(820, 620)
        };
        Theme.ApplyWindowChrome(findings);
        findings.Controls.Add(box);
        findings.ShowDialog(this);
    }

    /// <summary>
    /// Assembles the Settings page: a fixed header above a wrapping, scrollable flow of action
    /// cards. Each card runs its callback only when its button is clicked.
    /// </summary>
    private TabPage BuildSimpleSettingsTab()
    {
        var page = NewPage("Settings");

        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 108,
            BackColor = Theme.Surface
        };
        var title = Theme.MakeLabel("SETTINGS & ACCOUNT", Theme.TitleFont, Theme.Text);
        title.Location = new Point(24, 22);
        var subtitle = Theme.MakeLabel(
            "App behavior, overlay layouts, license information and updates are kept here so gameplay stays simple.",
            Theme.BodyFont,
            Theme.TextDim);
        subtitle.Location = new Point(24, 60);
        header.Controls.AddRange(new Control[] { title, subtitle });

        var layout = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            AutoScroll = true,
            Padding = new Padding(24),
            BackColor = Theme.Background
        };
        Theme.PaintBrandBackground(layout);

        layout.Controls.Add(BuildSettingsCard(
            "SYSTEM DETAILS",
            "Refresh and review the complete CPU, GPU, RAM, motherboard, storage, display, driver, game-client and graphics-software inventory.",
            "OPEN SYSTEM DETAILS",
            () => ShowSystemDetails(false)));
        layout.Controls.Add(BuildSettingsCard(
            "IN-GAME OVERLAY",
            "Choose visible stats, placement, translucency behavior and saved layouts.",
            "CUSTOMIZE OVERLAY",
            () =>
            {
                using var overlaySettings = new OverlaySettingsDialog(_overlaySettings.Current);
                if (overlaySettings.ShowDialog(this) == DialogResult.OK)
                {
                    SaveOverlaySettings(overlaySettings.Result);
                }
            }));
        layout.Controls.Add(BuildSettingsCard(
            "SAVED LAYOUTS",
            "Save the current overlay position and stats, or return to a previous layout.",
            "MANAGE LAYOUTS",
            ShowLayoutMenu));
        // The first entitled game counts as the included one and the rest as add-ons, floored at
        // zero. For example, 3 ids give "1 included game + 2 add-on games", and 0 ids give "+ 0".
        layout.Controls.Add(BuildSettingsCard(
            "LICENSE",
            $"Current plan: {TierLabel(_licenseTier)}. Device entitlement: 1 included game + {Math.Max(0, _licenseGrant.EntitledGameIds.Count - 1)} add-on games. " +
            "Additional games require an add-on game license.",
            "VIEW LICENSE",
            () =>
            {
                // A new license page is built on every click because CreatePageDialog disposes the
                // page when the window closes.
                using var dialog = CreatePageDialog("License", BuildLicenseTab());
                dialog.ShowDialog(this);
            }));
        layout.Controls.Add(BuildSettingsCard(
            "ADD ANOTHER GAME LICENSE",
            "Scan this PC, pick another installed game and add it to your license with an add-on game license.",
            "ADD A GAME",
            OpenGameChooser));
        layout.Controls.Add(BuildSettingsCard(
            "UPDATES & REPAIR",
            "Check for a verified release and repair this installation when needed.",
            "CHECK FOR UPDATES",
            () =>
            {
                using var dialog = CreatePageDialog("Updates & Repair", BuildUpdatesTab());
                dialog.ShowDialog(this);
            }));
        layout.Controls.Add(BuildSettingsCard(
            "HELP & FEEDBACK",
            "Send feedback or open a detailed local activity log.",
            "GET SUPPORT",
            () =>
            {
                using var dialog = CreatePageDialog("Help & Feedback", BuildFeedbackTab());
                dialog.ShowDialog(this);
            }));
        layout.Controls.Add(BuildSettingsCard(
            "CONTROLLERS & INPUT",
            "Open the local controller and input-device details when needed.",
            "VIEW DEVICES",
            () =>
            {
                using var dialog = CreatePageDialog("Controllers", BuildControllersTab());
                dialog.ShowDialog(this);
            }));
        layout.Controls.Add(BuildSettingsCard(
            "SYSTEM & DEEP CHECK",
            "Inspect recent Windows errors, resource pressure, page files, services, startup apps, ports, network state and hardware-sensitive configuration.",
            "RUN SYSTEM CHECK",
            ShowDeepSystemCheck));

        // At widths of 900 or more the cards form two columns; below that they use one column.
        // Each card keeps its 16-pixel right margin, so width is (client width − 48 for the
        // 24-pixel padding on each side − the scroll bar) / columns − 16, with a minimum of 360.
        // For example, 1000 with a 17-pixel scroll bar gives (1000 − 48 − 17) / 2 − 16 = 451.
        layout.SizeChanged += (_, _) =>
        {
            var columns = layout.ClientSize.Width >= 900 ? 2 : 1;
            var cardWidth = Math.Max(360, (layout.ClientSize.Width - 48 - SystemInformation.VerticalScrollBarWidth) / columns - 16);
            foreach (var card in layout.Controls.OfType<Panel>())
            {
                card.Width = cardWidth;
                card.Height = 150;
            }
        };

        // The filling panel is added before the top-docked header so the header claims its strip
        // first and the cards are laid out beneath it.
        page.Controls.Add(layout);
        page.Controls.Add(header);
        return page;
    }

    /// <summary>
    /// Creates a 460 by 150 card whose button runs the given action. When the card is resized, the
    /// button is kept 52 pixels above the bottom and the description spans the card width minus 38,
    /// with a minimum of 220. For example, a 468-wide card gets a 430-wide description and a button
    /// at top 98.
    /// </summary>
    private Panel BuildSettingsCard(
        string titleText,
        string descriptionText,
        string actionText,
        Action action)
    {
        var card = Theme.MakeCard();
        card.Width = 460;
        card.Height = 150;
        card.Margin = new Padding(0, 0, 16, 16);
        var title = Theme.MakeLabel(titleText, Theme.HeaderFont, Theme.Accent);
        title.Location = new Point(18, 18);
        var description = Theme.MakeLabel(descriptionText, Theme.BodyFont, Theme.Text);
        description.Location = new Point(18, 50);
        description.AutoSize = false;
        description.Size = new Size(650, 54);
        var button = Theme.MakeButton(actionText, (_, _) => action());
        // Anchoring to the right without the left makes the button keep its distance from the
        // card's right edge when the card's width changes.
        button.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        button.Location = new Point(18, 102);
        button.Size = new Size(195, 38);
        card.SizeChanged += (_, _) =>
        {
            button.Top = card.Height - 52;
            description.Width = Math.Max(220, card.Width - 38);
            description.Height = 44;
        };
        card.Controls.AddRange(new Control[] { title, description, button });
        return card;
    }

    /// <summary>
    /// Builds a context menu at the cursor with a save entry, one entry per saved layout and a
    /// reset entry.
    /// </summary>
    private void ShowLayoutMenu()
    {
        var menu = Theme.MakeMenu();
        menu.Items.Add("Save current layout...", null, (_, _) => SaveCurrentLayout());
        menu.Items.Add(new ToolStripSeparator());
        foreach (var layout in _overlaySettings.Layouts)
        {
            // The name is copied into a local so each menu handler loads the layout it was created
            // for. LoadLayout returning false means the layout no longer exists, which produces
            // the notice.
            var name = layout.Name;
            menu.Items.Add(name, null, (_, _) =>
            {
                if (!_overlaySettings.LoadLayout(name))
                {
                    MessageBox.Show(
                        this,
                        "That saved layout is no longer available.",
                        "Layout unavailable",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
            });
        }
        menu.Items.Add("Reset to bottom-right", null, (_, _) =>
        {
            // The current settings object is changed in place, then passed on to be saved.
            // Clearing HasCustomPosition makes the fixed bottom-right position apply.
            var settings = _overlaySettings.Current;
            settings.HasCustomPosition = false;
            settings.Position = OverlayPosition.BottomRight;
            SaveOverlaySettings(settings);
        });
        menu.Show(Cursor.Position);
    }

    /// <summary>
    /// Runs the full system scan once at a time. If the guard fails the method returns silently;
    /// otherwise the wait cursor is shown until the result window or the error opens on the UI thread.
    /// </summary>
    private void ShowDeepSystemCheck()
    {
        if (!StartOperation("deep-system-check"))
        {
            return;
        }
        UseWaitCursor = true;
        // The full check (capture, report window, error message and release of the key) is
        // RunDeepSystemCheckCore; it runs off the UI thread and posts its windows back.
        _ = Task.Run(RunDeepSystemCheckCore);
    }

    /// <summary>
    /// Fills a list with the games verified in the latest scan, sorted by name, each paired with
    /// the knowledge profile whose name matches case-insensitively, or null. If none were verified
    /// and showDefaults is true, every known profile is listed with no installed game. BeginUpdate
    /// and EndUpdate suppress redraws while the list is refilled, and the first entry is selected
    /// when there is one.
    /// </summary>
    private void PopulateGameList(
        ListBox list,
        IReadOnlyList<InstalledGameProfile> installed,
        bool showDefaults = true)
    {
        list.BeginUpdate();
        list.Items.Clear();
        var found = installed.Where(game => game.VerifiedThisScan).OrderBy(game => game.GameName).ToList();
        if (found.Count > 0)
        {
            foreach (var game in found)
            {
                var profile = _knowledge.Profiles.FirstOrDefault(item =>
                    item.Name.Equals(game.GameName, StringComparison.OrdinalIgnoreCase));
                list.Items.Add(new GameListEntry(game.GameName, profile, game));
            }
        }
        else if (showDefaults)
        {
            foreach (var profile in _knowledge.Profiles)
            {
                list.Items.Add(new GameListEntry(profile.Name, profile, null));
            }
        }
        list.EndUpdate();
        if (list.Items.Count > 0)
        {
            list.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Scans one game in the background and writes a text report into the given box. A second call
    /// while a scan is running only shows a busy message. The optional fix button is disabled
    /// during the scan and re-enabled only when at least one finding is marked likely detected.
    /// </summary>
    private void ScanGame(GameProfile profile, TextBox detail, Button? tryFixButton = null)
    {
        const string operation = "game-diagnostic";
        if (!StartOperation(operation))
        {
            detail.Text = "A game diagnostic scan is already running. Wait for it to finish.";
            return;
        }

        detail.Text = $"Scanning {profile.Name} install, recent logs, crash artifacts, audio/input drivers and network telemetry...";
        if (tryFixButton != null)
        {
            tryFixButton.Enabled = false;
        }

        _ = Task.Run(() =>
        {
            // The 45-second token is passed only to the inventory read, so the time limit takes
            // effect there. An OperationCanceledException raised by that read produces the
            // cancelled message below.
            using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(45));
            try
            {
                var installation = _inventoryService.Read(true, cancellation.Token);
                var report = _diagnostics.Scan(
                    profile,
                    _currentGame(),
                    installation,
                    _networkStats(),
                    _controllers.ReadDevices(false));
                var lines = new List<string>
                {
                    $"=== {profile.Name.ToUpperInvariant()} GAME PROBLEM SCAN ===",
                    $"Scanned: {report.ScannedAt:G}",
                    "Install: " + report.Installation,
                    $"Artifacts: {report.ScannedArtifacts.Count}",
                    ""
                };
                foreach (var artifact in report.ScannedArtifacts)
                {
                    lines.Add("  • " + artifact);
                }
                lines.Add("");
                lines.Add("LIKELY DETECTED");
                // Likely-detected findings are listed first. All remaining findings appear
                // afterwards under the fix-database heading, so every finding is printed exactly
                // once.
                var highConfidenceFindings = report.Findings.Where(finding => finding.LikelyDetected).ToList();
                if (highConfidenceFindings.Count == 0)
                {
                    lines.Add("  No supported local symptom was found. Review the fix database below if the issue is visible in the game.");
                }
                foreach (var finding in highConfidenceFindings)
                {
                    AppendFinding(lines, finding);
                }
                lines.Add("");
                lines.Add("OFFICIAL FIX DATABASE");
                foreach (var finding in report.Findings.Where(finding => !finding.LikelyDetected))
                {
                    AppendFinding(lines, finding);
                }
                lines.Add("");
                lines.Add("Completed: DorneVik does not bypass anti-cheat, alter protected game files, disable Defender, or claim a version-specific bug without official evidence.");
                // The optimization update is recorded for the game before the UI is refreshed, so
                // RefreshSimpleGameRows sees the new record.
                _gameLibrary.RecordOptimizationUpdate(profile.Name, null);
                BeginInvoke(() =>
                {
                    detail.Text = string.Join(Environment.NewLine, lines);
                    // The report object is stored on the text box alongside the text that
                    // describes it.
                    detail.Tag = report;
                    if (tryFixButton != null)
                    {
                        tryFixButton.Enabled = report.Findings.Any(finding => finding.LikelyDetected);
                    }
                    RefreshSimpleGameRows();
                });
            }
            catch (Exception ex)
            {
                // Both failure paths leave the fix button disabled, because it is only re-enabled
                // on success.
                BeginInvoke(() => detail.Text = ex is OperationCanceledException
                    ? $"CANCELLED: {profile.Name} diagnostic scan exceeded 45 seconds."
                    : $"FAILED: {profile.Name} diagnostic scan could not finish.\n{ex.Message}");
            }
            finally
            {
                // This runs on the background thread in every path, with the status "completed"
                // even after a failure. It can run before the queued BeginInvoke update has been
                // applied to the text box.
                FinishOperation(operation, "completed", null);
            }
        });
    }
}
