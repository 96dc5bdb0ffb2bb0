/*
 * Runs the main window's tweak, preset and restore actions, and builds the system hardware view.
 * Both apply paths follow the same order on the UI thread before anything changes. They refuse
 * while a game is running, check each tweak against the anti-cheat rules for the game profile
 * matched from the coach's latest session, ask the user to confirm aggressive risk, and require a
 * backup. The engine work then runs on a pool thread under the shared "system-modification"
 * operation key, which StartOperation refuses while another action holds it, and results return to
 * the UI through BeginInvoke. ShowSystemDetails keeps one details window open, and every call to
 * it refreshes the hardware data.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Net.Http;
using System.Diagnostics.Eventing.Reader;
using System.Collections.Concurrent;
using DorneVik.Licensing;
using DorneVik.Optimizations;
using DorneVik.Models;
using DorneVik.Native;
using DorneVik.Services;

namespace DorneVik.UI;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Applies the checked tweaks, or reverts them when apply is false. The safety check,
    /// aggressive prompt and backup happen only on apply.
    /// </summary>
    private void RunTweakBatch(bool apply)
    {
        if (IsGameActivelyRunning()) { MessageBox.Show(this, "Close the running game before changing Windows or vendor settings. DorneVik will not modify a protected live process.", "Anti-cheat safety", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // The result follows the engine's tweak order, not the order the boxes were checked, and
        // it includes only tweaks that have a row on screen.
        var selected = _engine.Tweaks.Where(t => _tweakRows.TryGetValue(t.Id, out var r) && r.Box.Checked).ToList();
        if (selected.Count == 0) { MessageBox.Show(this, "Nothing checked.", "DorneVik"); return; }
        var session = _coach.LatestSession;
        // With no session the profile is null, and Validate is still called with that null
        // profile.
        var profile = session == null ? null : _knowledge.Match(session.ProcessName, session.GameName);
        // One blocked tweak cancels the whole batch, so nothing is applied in part. Revert skips
        // validation, so undoing a change is never blocked here.
        var blocked = apply
            ? selected.Select(t => (tweak: t, reason: _safety.Validate(t, profile))).Where(x => x.reason != null).ToList()
            : [];
        if (blocked.Count > 0) { MessageBox.Show(this, "Anti-cheat safety blocked these changes:\n\n" + string.Join(Environment.NewLine, blocked.Select(x => "• " + x.tweak.Name + ": " + x.reason)), "Change blocked", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        var aggressive = selected.Where(t => t.Risk == RiskLevel.Aggressive).ToList();
        if (apply && aggressive.Count > 0)
            if (MessageBox.Show(this, "You checked aggressive tweaks:\n\n" +
                string.Join("\n", aggressive.Select(t => "  - " + t.Name)) +
                "\n\nThese trade security/power/features for performance. Continue?",
                "Aggressive tweaks", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // When the backup fails, backupPath carries the text shown to the user rather than a path.
        if (apply && !_coach.CreateBackupForManualChanges(out var backupPath)) { MessageBox.Show(this, backupPath, "Backup required", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        // The wait cursor is set before StartOperation, so every refusal path below has to clear
        // it again.
        UseWaitCursor = true;
        if (!StartOperation("system-modification")) {
            UseWaitCursor = false;
            MessageBox.Show(this, "Another optimization action is still running.", "Busy", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Each tweak runs on its own: a failure is recorded and the loop carries on with the rest.
        var operation = Task.Run(() =>
        {
            var failed = new List<string>(); bool restart = false;
            foreach (var t in selected)
            {
                _actionLog.Record("tweak:" + t.Id, apply ? "starting" : "reverting", null);
                var err = apply ? _engine.Apply(t) : _engine.Revert(t);
                if (err != null) { failed.Add(t.Name + ": " + err); _actionLog.Record("tweak:" + t.Id, "failed", err); }
                else { _actionLog.Record("tweak:" + t.Id, "completed", null); if (apply && t.RequiresRestart) restart = true; }
            }
            // RefreshTweakStates and MessageBox touch controls, so they are moved back to the UI
            // thread.
            BeginInvoke(new Action(() =>
            {
                UseWaitCursor = false; RefreshTweakStates();
                // For example, 5 selected with 2 failures reads "Applied 3/5 tweaks.", or
                // "Reverted 3/5 tweaks." when reverting.
                string msg = $"{(apply ? "Applied" : "Reverted")} {selected.Count - failed.Count}/{selected.Count} tweaks.";
                // The restart note appears only when a tweak that needs a restart was applied
                // without error, never after a revert.
                if (restart) msg += "\n\nSome changes need a RESTART to take effect.";
                if (failed.Count > 0) msg += "\n\nFailed:\n" + string.Join("\n", failed);
                MessageBox.Show(this, msg, "DorneVik");
            }));
        });
        // The handler clears the cursor because, if the task throws, the BeginInvoke block that
        // normally does so never runs.
        ObserveOperation("system-modification", operation, ex =>
        {
            UseWaitCursor = false;
            MessageBox.Show(this,
                "The optimization batch stopped unexpectedly.\n\n" + ex.Message,
                "Operation failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        });
    }

    /// <summary>
    /// Only a yes/no confirmation comes before the engine's own restore. The engine returns the
    /// count restored and the failure lines.
    /// </summary>
    private void RestoreDefaults()
    {
        if (MessageBox.Show(this, "Revert every tweak this app has applied back to Windows defaults?",
            "Restore defaults", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        UseWaitCursor = true;
        // Here a busy refusal is silent: no message is shown.
        if (!StartOperation("system-modification")) { UseWaitCursor = false; return; }
        var operation = Task.Run(() =>
        {
            var (n, failed) = _engine.RestoreDefaults();
            BeginInvoke(new Action(() =>
            {
                UseWaitCursor = false; RefreshTweakStates();
                string msg = $"Restored {n} tweaks to defaults.";
                if (failed.Count > 0) msg += "\n\nFailed:\n" + string.Join("\n", failed);
                MessageBox.Show(this, msg, "DorneVik");
            }));
        });
        ObserveOperation("system-modification", operation, ex =>
        {
            UseWaitCursor = false;
            MessageBox.Show(this, "Restore did not complete.\n\n" + ex.Message, "Operation failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        });
    }

    /// <summary>
    /// Runs the gates in this order: running game, licence tier, anti-cheat rules, confirmation,
    /// then backup.
    /// </summary>
    private void ApplyPreset(Preset preset)
    {
        if (IsGameActivelyRunning()) { MessageBox.Show(this, "Close the running game before applying a preset. DorneVik does not change a protected live process.", "Anti-cheat safety", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // Ids the engine does not know resolve to null, and null?.RequiresPro == true is false, so
        // unknown ids never trigger the Pro block.
        if (_licenseTier == LicenseTier.Free && preset.TweakIds.Select(id => _engine.Tweaks.FirstOrDefault(t => t.Id == id)).Any(t => t?.RequiresPro == true))
        { MessageBox.Show(this, "This preset contains registry, service, power, or kernel-related Pro fixes. Upgrade at DorneVik.example or use the individual simple fix marked as available in the Free license.", "DorneVik Pro required", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        var session = _coach.LatestSession;
        var profile = session == null ? null : _knowledge.Match(session.ProcessName, session.GameName);
        // Unknown ids are dropped by the null filter, which is why t! is used after it.
        var presetBlocked = preset.TweakIds
            .Select(id => _engine.Tweaks.FirstOrDefault(t => t.Id == id))
            .Where(t => t != null)
            .Select(t => (tweak: t!, reason: _safety.Validate(t!, profile)))
            .Where(x => x.reason != null)
            .ToList();
        if (presetBlocked.Count > 0) { MessageBox.Show(this, "This preset contains changes that are blocked for the detected game profile:\n\n" + string.Join(Environment.NewLine, presetBlocked.Select(x => "• " + x.tweak.Name + ": " + x.reason)), "Anti-cheat safety", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // Only the prompt text and its icon change here; aggressive tweaks do not block the
        // preset.
        bool hasAggressive = preset.TweakIds
            .Select(id => _engine.Tweaks.FirstOrDefault(t => t.Id == id))
            .Any(t => t?.Risk == RiskLevel.Aggressive);
        // The count is the raw id count. A preset with 6 ids, one of them unknown, still says 6
        // tweaks.
        string msg = $"Apply \"{preset.Name}\" ({preset.TweakIds.Count} tweaks)?" +
            (hasAggressive ? "\n\nIncludes AGGRESSIVE tweaks - read the preset description." : "");
        if (MessageBox.Show(this, msg, "Apply preset", MessageBoxButtons.YesNo,
            hasAggressive ? MessageBoxIcon.Warning : MessageBoxIcon.Question) != DialogResult.Yes) return;
        // The backup is made after the confirmation, so cancelling the prompt leaves no backup
        // behind.
        if (!_coach.CreateBackupForManualChanges(out var backupPath)) { MessageBox.Show(this, backupPath, "Backup required", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        UseWaitCursor = true;
        if (!StartOperation("system-modification")) { UseWaitCursor = false; return; }
        var operation = Task.Run(() =>
        {
            var (applied, failed, restart) = _engine.ApplyPreset(preset);
            BeginInvoke(new Action(() =>
            {
                UseWaitCursor = false; RefreshTweakStates();
                string result = $"Applied {applied} tweaks.";
                if (restart) result += "\n\nSome changes need a RESTART to take effect.";
                if (failed.Count > 0) result += "\n\nFailed:\n" + string.Join("\n", failed);
                MessageBox.Show(this, result, "DorneVik");
            }));
        });
        ObserveOperation("system-modification", operation, ex =>
        {
            UseWaitCursor = false;
            MessageBox.Show(this, "Preset application stopped unexpectedly.\n\n" + ex.Message, "Operation failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        });
    }

    // ---------------------------------------------------------- HARDWARE ----
    private TabPage BuildHardwareTab()
    {
        // Built for the details window and not as a fixed tab. Each call makes a fresh overview
        // panel and stores it in _systemOverview.
        var page = NewPage("System Overview");
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(10), BackColor = Theme.Background
        };
        buttons.Controls.Add(Theme.MakeAccentButton("REFRESH SYSTEM", (_, _) => RefreshHardwareTab(false)));
        buttons.Controls.Add(Theme.MakeButton("COPY SYSTEM INFO", (_, _) => CopySystemOverview()));
        // The comparison needs an inventory from an earlier refresh. Each click ranks it with a
        // new service instance.
        buttons.Controls.Add(Theme.MakeAccentButton("COMPARE YOUR SYSTEM TO TOP COMPETITIVE PLAYERS", (_, _) =>
        {
            if (_latestHardwareInventory == null)
            {
                MessageBox.Show(this, "Refresh the system information first.", "System comparison", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var ranking = new DorneVik.Services.HardwareCompetitiveRankingService().Rank(_latestHardwareInventory);
            using var dialog = new HardwareComparisonDialog(ranking);
            dialog.ShowDialog(this);
        }));
        // The async lambda awaits the scan, so the UI thread stays free while it runs.
        buttons.Controls.Add(Theme.MakeButton("SCAN WINDOWS DRIVE",
            async (_, _) => await ScanWindowsDriveAsync()));
        buttons.Controls.Add(Theme.MakeButton("OPEN DRIVE OPTIMIZER", (_, _) =>
        {
            try
            {
                // Shell execution lets Windows find dfrgui.exe. Disposing the Process object
                // releases only the handle, and the optimizer keeps running.
                using var optimizer = Process.Start(new ProcessStartInfo("dfrgui.exe") { UseShellExecute = true });
                if (optimizer == null) throw new InvalidOperationException("Windows did not open the Drive Optimizer.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Windows Drive Optimizer could not be opened.\n\n" + ex.Message,
                    "Drive tool unavailable", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }));

        // The expert audit and the upgrade analysis read the same inventory; each writes its text
        // box under the overview.
        buttons.Controls.Add(Theme.MakeButton("EXPERT AUDIT", (_, _) => RefreshExpertAuditTab()));
        buttons.Controls.Add(Theme.MakeButton("UPGRADE ADVISOR", (_, _) => RefreshUpgradesTab()));
        TextBox Report(string text) => new() { Dock = DockStyle.Top, Height = 420, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = Theme.Surface, ForeColor = Theme.Text, Font = Theme.MonoFont, Text = text };
        _auditText = Report("EXPERT AUDIT // not run yet");
        _upgradeText = Report("UPGRADE ADVISOR // not run yet");

        // AutoScroll on the host lets the fixed 960-pixel-high panel scroll vertically.
        var host = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Background };
        _systemOverview = new SystemOverviewPanel { Dock = DockStyle.Top, Height = 960 };
        // Top-docked controls stack from the last one added: overview, audit, then upgrades.
        host.Controls.Add(_upgradeText);
        host.Controls.Add(_auditText);
        host.Controls.Add(_systemOverview);
        host.SizeChanged += (_, _) =>
        {
            // The width never drops below 720: a 600-pixel host gives 720 and horizontal
            // scrolling, while a 1000-pixel host gives 1000.
            _systemOverview.Width = Math.Max(720, host.ClientSize.Width);
            _systemOverview.Invalidate();
        };

        // The Fill host is added before the Top button strip, so the strip takes its space first
        // and the host fills what remains.
        page.Controls.Add(host);
        page.Controls.Add(buttons);
        // Do not block the one-click first-run recommendation. Hardware is collected
        // the moment the System Information window is opened.
        return page;
    }

    /// <summary>
    /// Brings up the single System Details window and starts a hardware refresh, passing along
    /// whether to close once the scan completes.
    /// </summary>
    public void ShowSystemDetails(bool closeWhenScanCompletes = false)
    {
        // Calls from other threads are sent back to the UI thread with the same argument.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => ShowSystemDetails(closeWhenScanCompletes)));
            return;
        }
        try
        {
            // An open, undisposed window is restored from hidden or minimized and brought forward
            // instead of building a second one.
            if (_systemDetailsWindow is { IsDisposed: false })
            {
                if (!_systemDetailsWindow.Visible)
                    _systemDetailsWindow.Show(this);
                if (_systemDetailsWindow.WindowState == FormWindowState.Minimized)
                    _systemDetailsWindow.WindowState = FormWindowState.Normal;
                _systemDetailsWindow.BringToFront();
                _systemDetailsWindow.Activate();
                RefreshHardwareTab(
                    closeWhenScanCompletes
                );
                return;
            }
            // A new window builds a new tab, which replaces the _systemOverview panel that the
            // refresh draws into.
            var tab = BuildHardwareTab();
            tab.Text = "System Details";
            _systemDetailsWindow = CreatePageDialog("System Details", tab);
            // Clearing the field on close makes the next call build a new window instead of using
            // a disposed one.
            _systemDetailsWindow.FormClosed += (_, _) => _systemDetailsWindow = null;
            _systemDetailsWindow.Show(this);
            _systemDetailsWindow.BringToFront();
            _systemDetailsWindow.Activate();
            RefreshHardwareTab(
                closeWhenScanCompletes
            );
        }
        catch (Exception ex)
        {
            // GetBaseException reports the innermost cause, so wrapped exceptions show their root
            // message in both the log and the dialog.
            _actionLog.Record("system-details", "failed", ex.GetBaseException().Message);
            MessageBox.Show(this, "System Details could not be opened.\n\n" + ex.GetBaseException().Message, "System Details unavailable", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
