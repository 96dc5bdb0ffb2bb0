/*
 * Builds the system-optimization tab and runs the on/off flow for each optimization, plus a
 * separate graphics-advice dialog. BuildAutoOptimizeTab lays out a fixed left column (header,
 * coverage summary, chart, action buttons, benchmark panel) beside a scrolling list of cards, one
 * per tweak. BuildSystemTweakRow registers each card's toggle button and state label in
 * _systemTweakRows and _systemTweakCards by tweak Id, so the summary button and RefreshTweakStates
 * can reach a card later. Each toggle goes through ToggleSystemTweakAsync, which reads the live
 * state off the UI thread and then runs the checks, in order, before calling Apply or Disable.
 * ShowGraphicsExpertGuide filters advisor output into a plain-text help dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net.NetworkInformation;
using System.Resources;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using DorneVik.Licensing;
using DorneVik.Models;

namespace DorneVik.UI;

public sealed partial class MainForm : Form
{
    private TabPage BuildAutoOptimizeTab()
    {
        // The page holds a two-column grid: a fixed 478-pixel left column of controls and a right
        // column for the tweak list that takes the remaining width.
        var tab = NewPage("System Optimizations");
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 6,
            Padding = new Padding(20),
            BackColor = Theme.Surface
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // Six fixed or fractional rows in order: title, intro text, summary label, summary button,
        // chart (takes the leftover height), and a 96-pixel row of action buttons that may wrap.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 82F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 96F));

        var title = Theme.MakeLabel("SYSTEM OPTIMIZATIONS", new Font(Theme.TitleFont.FontFamily, 16, FontStyle.Bold), Theme.Accent);
        title.Dock = DockStyle.Fill;
        title.TextAlign = ContentAlignment.MiddleLeft;
        var intro = Theme.MakeLabel("Every supported optimization is listed from easy/safe to aggressive. The state is detected directly from Windows. Inactive items are shown first. Turn any setting on or off without recording game data. Moderate and aggressive changes create a Windows restore point before they are enabled.", Theme.BodyFont, Theme.TextDim);
        intro.AutoSize = false;
        intro.Dock = DockStyle.Fill;
        _optimizationSummaryLabel = Theme.MakeLabel("OPTIMIZATION COVERAGE", Theme.HeaderFont, Theme.TextDim);
        _optimizationSummaryLabel.Dock = DockStyle.Fill;
        _optimizationSummaryLabel.TextAlign = ContentAlignment.MiddleRight;
        _optimizationSummaryLabel.AutoSize = false;
        _optimizationSummaryButton = Theme.MakeButton("CHECKING OPTIMIZATIONS...", (_, _) =>
        {
            // Scrolls back to the top first so ScrollControlIntoView measures from a known
            // position. It then jumps to the first card found whose state label does not start
            // with "ON / APPLIED", or that has no row entry. The click does nothing if every card
            // reads as applied.
            _tweakList.AutoScrollPosition = new Point(0, 0);
            var target = _systemTweakCards.Where(card => !_systemTweakRows.TryGetValue(card.Key, out var row) || !row.State.Text.StartsWith("ON / APPLIED", StringComparison.Ordinal))
                .Select(card => card.Value)
                .FirstOrDefault();
            if (target != null) _tweakList.ScrollControlIntoView(target);
        });
        _optimizationSummaryButton.Dock = DockStyle.Fill;
        _optimizationSummaryButton.AutoSize = false;
        _optimizationSummaryButton.Margin = new Padding(0, 4, 0, 4);
        _optimizationCoverageChart = new OptimizationCoverageChart { Dock = DockStyle.Fill, Margin = new Padding(0, 4, 0, 4), BackColor = Color.Transparent };

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            AutoScroll = false,
            Padding = new Padding(0, 4, 0, 0),
            BackColor = Color.Transparent
        };
        var refresh = Theme.MakeButton("REFRESH STATES", (_, _) => RefreshTweakStates());
        refresh.Size = new Size(138, 38);
        refresh.Margin = new Padding(0, 0, 6, 6);
        var cleanup = Theme.MakeButton("CLEAN & REGISTRY", (_, _) =>
        {
            // The dialog gets the parent folder of the reports directory. Path.GetDirectoryName
            // returns null for a root path, and in that case the local application-data folder is
            // used instead.
            using var dialog = new CleanupAndRegistryDialog(Path.GetDirectoryName(_reports.ReportsDirectory) ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            dialog.ShowDialog(this);
            // Cleanup can change registry values the cards show, so states are re-read once the
            // modal dialog closes.
            RefreshTweakStates();
        });
        cleanup.Size = new Size(146, 38);
        cleanup.Margin = new Padding(0, 0, 6, 6);
        var deep = Theme.MakeButton("SYSTEM & DEEP CHECK", (_, _) => ShowDeepSystemCheck());
        deep.Size = new Size(166, 38);
        deep.Margin = new Padding(0, 0, 6, 6);
        var details = Theme.MakeButton("HARDWARE DETAILS", (_, _) => ShowSystemDetails(false));
        details.Size = new Size(148, 38);
        details.Margin = new Padding(0, 0, 6, 6);
        var restore = Theme.MakeButton("RESTORE DEFAULTS", (_, _) => RestoreDefaults());
        restore.Size = new Size(146, 38);
        restore.Margin = new Padding(0, 0, 0, 6);
        actions.Controls.AddRange(new Control[] { refresh, cleanup, deep, details, restore });

        layout.Controls.Add(title, 0, 0);
        layout.Controls.Add(intro, 0, 1);
        layout.Controls.Add(_optimizationSummaryLabel, 0, 2);
        layout.Controls.Add(_optimizationSummaryButton, 0, 3);
        layout.Controls.Add(_optimizationCoverageChart, 0, 4);
        layout.Controls.Add(actions, 0, 5);

        // Game benchmark workflow is intentionally separate from the Windows
        // settings above. Keep it visible at the bottom instead of making users
        // scroll through unrelated system toggles to find it.
        var experimentPanel = BuildGameExperimentPanel();
        // Fill overrides the Top docking set inside BuildGameExperimentPanel, so the panel fills
        // the 32% row below the settings block.
        experimentPanel.Dock = DockStyle.Fill;

        // _tweakList must be assigned before the card loop below, because BuildSystemTweakRow
        // reads its ClientSize to size each card.
        _tweakList = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(14),
            BackColor = Theme.Background
        };
        Theme.PaintBrandBackground(_tweakList);
        // Both dictionaries are cleared before cards are rebuilt. BuildSystemTweakRow writes
        // through the indexer, so a repeated Id would silently overwrite the earlier entry rather
        // than throw.
        _systemTweakRows.Clear();
        _systemTweakCards.Clear();
        // Cards are ordered by Risk first, then Category, then Name, so lower risk values come
        // first in the list.
        foreach (var tweak in _engine.Tweaks.OrderBy(item => item.Risk).ThenBy(item => item.Category).ThenBy(item => item.Name))
            _tweakList.Controls.Add(BuildSystemTweakRow(tweak));
        _tweakList.SizeChanged += (_, _) =>
        {
            // Keeps every card as wide as the visible list minus padding and the scrollbar, with a
            // 260-pixel floor. Example: a client width of 800 with a 17-pixel scrollbar gives 800
            // - 34 - 17 = 749.
            var width = Math.Max(260, _tweakList.ClientSize.Width - 34 - SystemInformation.VerticalScrollBarWidth);
            foreach (var card in _tweakList.Controls.OfType<Panel>()) card.Width = width;
        };

        var columns = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = Theme.Background,
            Padding = Padding.Empty,
        };
        columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        columns.RowStyles.Add(new RowStyle(SizeType.Percent, 68F));
        columns.RowStyles.Add(new RowStyle(SizeType.Percent, 32F));
        columns.Controls.Add(layout, 0, 0);
        columns.Controls.Add(experimentPanel, 0, 1);

        var optimizationPage = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Padding = Padding.Empty
        };
        optimizationPage.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 478F));
        optimizationPage.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        optimizationPage.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        optimizationPage.Controls.Add(columns, 0, 0);
        optimizationPage.Controls.Add(_tweakList, 1, 0);
        tab.Controls.Add(optimizationPage);
        // Live states are re-read every time the tab is entered, so changes made outside the app
        // show up when the user returns.
        tab.Enter += (_, _) => RefreshTweakStates();
        return tab;
    }

    private async Task ShowGraphicsExpertGuide()
    {
        // The wait cursor is cleared in the finally block, so it resets on success and on any
        // failure.
        UseWaitCursor = true;
        try
        {
            // Skip the expensive hardware probes so the guide populates quickly.
            var inventory = await Task.Run(() => _inventoryService.Read(includeExpensiveProbes: false));
            // Keeps only advice whose Component contains one of the listed vendor or feature
            // keywords, ignoring case, and caps the dialog at 20 entries.
            var graphicsAdvice = _advisor.Analyze(inventory)
                .Where(item => item.Component.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)
                    || item.Component.Contains("AMD", StringComparison.OrdinalIgnoreCase)
                    || item.Component.Contains("Intel", StringComparison.OrdinalIgnoreCase)
                    || item.Component.Contains("GPU", StringComparison.OrdinalIgnoreCase)
                    || item.Component.Contains("G-SYNC", StringComparison.OrdinalIgnoreCase)
                    || item.Component.Contains("VRR", StringComparison.OrdinalIgnoreCase)
                    || item.Component.Contains("HAGS", StringComparison.OrdinalIgnoreCase))
                .Take(20)
                .ToList();

            var lines = new List<string>
            {
                "GPU: " + inventory.GpuName,
                "Driver: " + inventory.GpuDriverVersion + (inventory.GpuDriverDate is { } date ? $" ({date:yyyy-MM-dd})" : ""),
                "Detected software: " + (inventory.GpuSoftware.Count == 0 ? "none" : string.Join(", ", inventory.GpuSoftware.Select(item => item.Name + " " + (item.Running ? "[running]" : "[installed]")))),
                "",
                "Use per-game profiles and benchmark one setting at a time. Keep resolution, scene, display mode and overlays unchanged during a comparison.",
                ""
            };
            foreach (var advice in graphicsAdvice)
            {
                lines.Add(advice.Component.ToUpperInvariant());
                lines.Add("Check: " + advice.Issue);
                lines.Add("Action: " + advice.Suggestion);
                lines.Add("Why: " + advice.Impact);
                if (advice.OfficialUrl != null) lines.Add("Official: " + advice.OfficialUrl);
                lines.Add("");
            }
            ShowHelpDialog("GRAPHICS SOFTWARE // " + inventory.GpuProfile.Vendor.ToUpperInvariant(), string.Join(Environment.NewLine, lines));
        }
        catch (Exception ex)
        {
            // Any failure, from the inventory read through building the dialog, lands here. The
            // innermost exception's message is shown rather than a wrapper's.
            MessageBox.Show(this, "The graphics profile could not be loaded.\n\n" + ex.GetBaseException().Message,
                "Graphics guide unavailable", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    private Panel BuildGameExperimentPanel()
    {
        var panel = new Panel { Dock = DockStyle.Top, Height = 142, Padding = new Padding(18), BackColor = Theme.Surface };
        var title = Theme.MakeLabel("GAME-SPECIFIC BENCHMARK TUNING", Theme.HeaderFont, Theme.Accent);
        title.Location = new Point(18, 14);
        _autoStatusLabel = Theme.MakeLabel("Uses a completed baseline for the selected game. DorneVik tests one candidate at a time, asks you to replay, and keeps it only when the before/after benchmark proves a meaningful gain. This workflow is separate from the system toggles above.", Theme.BodyFont, Theme.TextDim);
        _autoStatusLabel.AutoSize = false;
        _autoStatusLabel.Size = new Size(760, 92);
        _autoStatusLabel.Location = new Point(18, 45);
        panel.Controls.AddRange(new Control[] { title, _autoStatusLabel });
        // Tracks panel resizes so the status text keeps a 20-pixel margin on each side, never
        // narrower than 240 pixels.
        panel.SizeChanged += (_, _) => _autoStatusLabel.Width = Math.Max(240, panel.ClientSize.Width - 40);
        return panel;
    }

    private Control BuildSystemTweakRow(Tweak tweak)
    {
        var card = Theme.MakeCard();
        // The Tag holds the tweak Id, which ties the card back to its entries in the row and card
        // dictionaries.
        card.Tag = tweak.Id;
        card.Width = Math.Max(260, _tweakList.ClientSize.Width - 34 - SystemInformation.VerticalScrollBarWidth);
        card.Height = 114;
        card.ParentChanged += (_, _) =>
        {
            // Re-sizes the card with the same formula once it is added to the list, because the
            // width set above came from _tweakList, not from the card's eventual parent.
            if (card.Parent != null) card.Width = Math.Max(260, card.Parent.ClientSize.Width - 34 - SystemInformation.VerticalScrollBarWidth);
        };

        var title = Theme.MakeLabel(tweak.Name, Theme.HeaderFont, Theme.Text);
        title.Location = new Point(14, 10);
        var description = Theme.MakeLabel(tweak.Description, Theme.BodyFont, Theme.TextDim);
        description.AutoSize = false;
        // Leaves room for the right-anchored state, toggle and risk labels. Example: a 749-pixel
        // card gives a 349-pixel description, with 180 as the minimum.
        description.Size = new Size(Math.Max(180, card.Width - 400), 58);
        description.Location = new Point(14, 38);
        description.AutoEllipsis = true;
        var state = Theme.MakeLabel("CHECKING...", Theme.BodyFont, Theme.TextDim);
        state.AutoSize = false;
        state.Size = new Size(172, 24);
        state.TextAlign = ContentAlignment.MiddleRight;
        state.Location = new Point(card.Width - 338, 14);
        state.Anchor = AnchorStyles.Top | AnchorStyles.Right;

        // The button starts as "WAIT" until a state refresh updates it. Each click reads the
        // tweak's current state again rather than trusting the label.
        var toggle = Theme.MakeButton("WAIT", async (_, _) => await ToggleSystemTweakAsync(tweak));
        toggle.Size = new Size(140, 38);
        toggle.Location = new Point(card.Width - 154, 8);
        toggle.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Pro-only tweaks stay disabled unless the license tier is paid. Other tweaks are always
        // clickable.
        toggle.Enabled = _licenseTier.IsPaid() || !tweak.RequiresPro;
        toggle.BackColor = Theme.SurfaceRaised;

        var flags = tweak.Risk.ToString().ToUpperInvariant();
        if (tweak.RequiresRestart) flags += " • RESTART";
        if (tweak.RequiresPro && !_licenseTier.IsPaid()) flags += " • PRO";
        var metadata = flags + "  •  " + CategoryTitle(tweak.Category);
        // Safe tweaks get the good color, Moderate the warning color, and every other risk level
        // the bad color.
        var risk = Theme.MakeLabel(metadata, Theme.BodyFont, tweak.Risk == RiskLevel.Safe
            ? Theme.Good
            : tweak.Risk == RiskLevel.Moderate ? Theme.Warn : Theme.Bad);
        risk.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        risk.Location = new Point(card.Width - 376, 62);
        risk.AutoSize = false;
        risk.Size = new Size(360, 24);
        risk.TextAlign = ContentAlignment.MiddleRight;

        // Each card gets its own ToolTip instance. The description tip shows the full text plus
        // the benefit, because the label itself may be cut off with an ellipsis.
        var tooltip = new ToolTip();
        tooltip.SetToolTip(description, tweak.Description + "\n\nBenefit: " + tweak.Benefit);
        tooltip.SetToolTip(toggle, tweak.Benefit);
        card.Controls.AddRange(new Control[] { title, description, state, toggle, risk });
        card.SizeChanged += (_, _) =>
        {
            state.Left = card.ClientSize.Width - 338;
            toggle.Left = card.ClientSize.Width - 154;
            risk.Left = card.ClientSize.Width - 376;
            // The state label sits at width - 338 and the risk label at width - 376, so the
            // minimum is always the risk label's edge. This yields width - 400, matching the
            // initial description width.
            description.Width = Math.Max(180, Math.Min(state.Left, risk.Left) - 24);
        };
        // Stores the toggle and state label so other code can update a card without searching the
        // control tree.
        _systemTweakRows[tweak.Id] = (toggle, state);
        _systemTweakCards[tweak.Id] = card;
        return card;
    }

    private async Task ToggleSystemTweakAsync(Tweak tweak)
    {
        // The check runs before anything else, so no state read, restore point or registry change
        // happens while a game is detected as running.
        if (IsGameActivelyRunning())
        {
            MessageBox.Show(this, "Close the running game before changing Windows settings. DorneVik never modifies a protected live game process.", "Anti-cheat safety", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // State is read on a thread-pool thread, and the decision below uses this fresh value
        // rather than the card's text.
        var state = await Task.Run(() => _engine.GetState(tweak));
        if (state is Models.TweakState.Unknown or Models.TweakState.NotApplicable)
        {
            // An Unknown state only triggers a refresh of the list. NotApplicable explains why
            // nothing can be done.
            if (state == Models.TweakState.Unknown) RefreshTweakStates();
            else MessageBox.Show(this, "This optimization is not supported by the detected Windows or hardware configuration.", "Optimization unavailable", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Only NotApplied leads to Apply. Every other detected state leads to Disable, so a second
        // click on an enabled tweak turns it off.
        var apply = state == Models.TweakState.NotApplied;
        if (apply)
        {
            // Safety validation and the aggressive-change confirmation apply only when enabling.
            // Disabling skips both.
            var issue = _safety.Validate(tweak);
            if (issue != null)
            {
                MessageBox.Show(this, issue, "Change blocked", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }
        if (apply && tweak.Risk == RiskLevel.Aggressive)
        {
            var confirm = MessageBox.Show(this,
                $"{tweak.Name} is aggressive.\n\n{tweak.Description}\n\nA Windows restore point will be created first. Continue?",
                "Aggressive system optimization",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            if (confirm != DialogResult.Yes)
                return;
        }
        // StartOperation acts as a single-entry gate under the "system-modification" name. Every
        // later exit path must call FinishOperation with the same name to release it.
        if (!StartOperation("system-modification"))
        {
            MessageBox.Show(this, "Another system optimization action is still running.", "Busy", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // A restore point is needed only when enabling a Moderate or Aggressive tweak. If creation
        // fails, the gate is released and the change is abandoned before Apply runs.
        if (apply && tweak.Risk is RiskLevel.Moderate or RiskLevel.Aggressive)
        {
            // Create a restore point before a moderate or aggressive change.
            var restore = await Task.Run(() =>
            {
                var created = _coach.CreateBackupForManualChanges(out var error);
                return (Created: created, Error: error);
            });
            if (!restore.Created)
            {
                MessageBox.Show(this, restore.Error, "Restore point required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                FinishOperation("system-modification", "completed");
                return;
            }
            // Whatever message came back from creating the restore point is logged as the detail
            // alongside the created entry.
            _actionLog.Record("system-restore-point", "created", restore.Error);
        }
        UseWaitCursor = true;
        try
        {
            // Apply and Disable return null on success or an error message. The action log records
            // enabled, disabled or failed from that value.
            var error = await Task.Run(() => apply ? _engine.Apply(tweak) : _engine.Disable(tweak));
            _actionLog.Record("tweak:" + tweak.Id, error == null ? (apply ? "enabled" : "disabled") : "failed", error);
            if (error != null)
            {
                MessageBox.Show(this, error, "Optimization failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            RefreshTweakStates();
            // The restart notice appears only after a successful enable of a tweak flagged
            // RequiresRestart. Disabling never shows it.
            if (apply && tweak.RequiresRestart)
                MessageBox.Show(this, $"{tweak.Name} is enabled. Restart Windows to finish applying it.", "Restart required", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        finally
        {
            UseWaitCursor = false;
            FinishOperation("system-modification", "completed");
        }
    }
}
