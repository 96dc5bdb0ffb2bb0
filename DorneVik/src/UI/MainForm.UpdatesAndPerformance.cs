/*
 * Implements the Updates & Repair tab, the self-update and repair hand-off, the action log text,
 * the automatic optimization flow and the Performance tab with its chart. BuildUpdatesTab creates
 * _updateStatusLabel and _installUpdateButton, and the update and repair handlers then write to
 * those same controls. Update checks, self-update and system changes each run under a key passed
 * to StartOperation and later closed with FinishOperation. After an installer has started,
 * _shutdownRequested is called so the running app exits. GetOptimizationSession picks the newest
 * stored session for an entitled game, and both RunAutomaticOptimization and
 * RefreshCompletedSession build on it, while RefreshPerformanceChart adds a live snapshot to the
 * stored sessions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using DorneVik.Licensing;
using DorneVik.Models;
using DorneVik.Optimizations;
using DorneVik.Reports;
using DorneVik.Services;

namespace DorneVik.UI
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Must run before any update handler fires, because CheckForUpdate, InstallAvailableUpdate
        /// and LaunchRepair all write to the label and button created here.
        /// </summary>
        private TabPage BuildUpdatesTab()
        {
            var page = NewPage("Updates & Repair");
            var host = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24), BackColor = Theme.Background };
            host.AutoScroll = true;
            // With an empty minimum size, the scroll range comes only from where the child
            // controls sit, which is why the labels and buttons use fixed locations.
            host.AutoScrollMinSize = Size.Empty;
            var panel = host;
            Theme.PaintBrandBackground(panel);
            var title = Theme.MakeLabel("UPDATES & WINDOWS APP REPAIR", Theme.TitleFont, Theme.Accent); title.Location = new Point(24, 18);
            _updateStatusLabel = Theme.MakeLabel("Status: " + _updates.Status, Theme.HeaderFont, Theme.Text);
            _updateStatusLabel.AutoSize = false; _updateStatusLabel.Size = new Size(760, 78); _updateStatusLabel.Location = new Point(24, 62);
            var explanation = Theme.MakeLabel("Updates are downloaded from the latest GitHub release only. The package digest, signed Setup executable, and embedded payload hashes are verified before launch. Local profiles, reports, settings, licenses, game data and action history are preserved.", Theme.BodyFont, Theme.TextDim); explanation.Location = new Point(24, 145);
            explanation.AutoSize = false; explanation.Size = new Size(760, 68);
            var check = Theme.MakeAccentButton("CHECK FOR UPDATE", async (_, _) => await CheckForUpdate()); check.Location = new Point(24, 230); check.Size = new Size(190, 38);
            // The button starts enabled only when an earlier check in this session left an update
            // in _updates.AvailableUpdate.
            _installUpdateButton = Theme.MakeButton("DOWNLOAD & INSTALL", async (_, _) => await InstallAvailableUpdate()); _installUpdateButton.Location = new Point(225, 230); _installUpdateButton.Size = new Size(210, 38); _installUpdateButton.Enabled = _updates.AvailableUpdate is not null;
            var repair = Theme.MakeButton("REPAIR INSTALLATION", (_, _) => LaunchRepair()); repair.Location = new Point(450, 230); repair.Size = new Size(210, 38);
            panel.Controls.AddRange(new Control[] { title, _updateStatusLabel, explanation, check, _installUpdateButton, repair });
            // The 48 covers the 24-pixel padding on each side, so a 500-pixel client gives labels
            // 452 pixels, and anything under 308 is held at 260.
            panel.SizeChanged += (_, _) => { var width = Math.Max(260, panel.ClientSize.Width - 48); _updateStatusLabel!.Width = width; explanation!.Width = width; };
            page.Controls.Add(host);
            // The tab re-checks every time it is entered, so repeated visits rely on
            // StartOperation to avoid overlapping checks.
            page.Enter += async (_, _) => await CheckForUpdate();
            return page;
        }

        private async Task CheckForUpdate()
        {
            // When StartOperation refuses the "update-check" key, the method returns without
            // changing the label or the button.
            if (!StartOperation("update-check")) return;
            try
            {
                _updateStatusLabel.Text = "Started: checking the latest stable release...";
                var (available, update, status) = await _updates.CheckAsync(System.Threading.CancellationToken.None);
                // The button follows the latest result, so an update found earlier is disabled
                // again when a newer check finds none.
                _installUpdateButton.Enabled = update is not null;
                // The publish date and release notes are appended only when a check returns an
                // update.
                _updateStatusLabel.Text = "Completed: " + status + (update is null ? "" : $"\nPublished: {update.PublishedAt:g}\n{update.ReleaseNotes}");
                FinishOperation("update-check", "completed");
            }
            catch (Exception ex)
            {
                // The failure path leaves the install button in whatever state the previous check
                // set.
                _updateStatusLabel.Text = "FAILED: update check did not complete.\n" + ex.Message;
                _actionLog.Record("update-check", "failed", ex.Message);
                FinishOperation("update-check", "failed");
            }
        }

        /// <summary>
        /// Works from the update cached by the last check and asks for confirmation before taking
        /// the "self-update" operation key, so declining never occupies that key.
        /// </summary>
        private async Task InstallAvailableUpdate()
        {
            var update = _updates.AvailableUpdate;
            if (update is null)
            {
                MessageBox.Show(this, "Check for an available update first.", "No update available", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show(this,
                "Install DorneVik " + update.Version + "?\n\nThe current app will close and the signed update installer will open. Local data, reports, profiles, settings and logs are preserved.",
                "Install update", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            if (!StartOperation("self-update")) return;
            try
            {
                // The button is disabled for the download and re-enabled only on failure, because
                // a successful run ends with the app exiting.
                _installUpdateButton.Enabled = false;
                _updateStatusLabel.Text = "Started: downloading and verifying update package...";
                // When download or verification throws, the catch block runs and the installer is
                // never launched.
                var installer = await _updates.DownloadAndVerifyAsync(update, System.Threading.CancellationToken.None);
                _actionLog.Record("self-update", "checkpoint", "Verified " + update.Version + " and installer signature.");
                _updates.LaunchUpdateInstaller(installer);
                _actionLog.Record("self-update", "completed", "Signed update installer started; active app is exiting.");
                // The log entries and the operation finish are written before _shutdownRequested,
                // so they are recorded before the app closes.
                FinishOperation("self-update", "completed");
                _shutdownRequested();
            }
            catch (Exception ex)
            {
                _updateStatusLabel.Text = "FAILED: update was not installed.\n" + ex.Message;
                _installUpdateButton.Enabled = true;
                _actionLog.Record("self-update", "failed", ex.Message);
                FinishOperation("self-update", "failed");
            }
        }

        /// <summary>
        /// Hands repair to the setup executable beside the app binaries, passing the --repair
        /// argument. Unlike the update path, it does not take an operation key.
        /// </summary>
        private void LaunchRepair()
        {
            var installer = Path.Combine(AppContext.BaseDirectory, "DorneVikSetup.exe");
            // When the executable is missing, only the status label changes and nothing is logged.
            if (!File.Exists(installer))
            {
                _updateStatusLabel.Text = "Repair installer is unavailable. Run the latest signed DorneVik package.";
                return;
            }
            try
            {
                _actionLog.Record("repair-installation", "started");
                // UseShellExecute makes the shell start the executable, which is what lets an
                // executable that asks for elevation show its prompt.
                var startInfo = new ProcessStartInfo(installer, "--repair") { UseShellExecute = true };
                // Disposing the Process object only releases this app's handle to it, and the
                // installer keeps running.
                using var process = Process.Start(startInfo);
                // Process.Start can return null when no new process is created, which is treated
                // as failure so the app does not exit.
                if (process is null) throw new InvalidOperationException("Windows did not start the repair installer.");
                _actionLog.Record("repair-installation", "completed", "Repair installer started; the active app is exiting.");
                _shutdownRequested();
            }
            catch (Exception ex)
            {
                _updateStatusLabel.Text = "Repair failed to start.\n" + ex.Message;
                _actionLog.Record("repair-installation", "failed", ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the whole log text on every call: three header lines, then up to 1000 recent
        /// entries, with a log read error appended last.
        /// </summary>
        private void RefreshActionLog()
        {
            var lines = new List<string> { "=== DORNEVIK USER ACTION & SYSTEM CHANGE LOG ===", "Local-only timestamps for actions, scans, system changes, failures and lifecycle checkpoints.", "" };
            foreach (var entry in _actionLog.ReadRecent(1000))
            {
                // Each entry becomes one line with its local timestamp including the UTC offset,
                // the phase in brackets and then the action. Non-blank details go on an indented
                // second line.
                lines.Add($"{entry.Timestamp:yyyy-MM-dd HH:mm:ss zzz} [{entry.Phase}] {entry.Action}");
                if (!string.IsNullOrWhiteSpace(entry.Details)) lines.Add("  " + entry.Details);
            }
            if (_actionLog.LastError is not null) lines.Add("Log error: " + _actionLog.LastError);
            _actionLogText.Text = string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Runs a series of gates in order: a baseline session, an anti-cheat confirmation for
        /// known games, the license tier, whether the plan has fixes, and a backup confirmation.
        /// Only then does it run the change under the "system-modification" key.
        /// </summary>
        private async Task RunAutomaticOptimization()
        {
            var session = GetOptimizationSession();
            if (session is null)
            {
                MessageBox.Show(this, "Play and then exit a game first so the app can establish a baseline.", "Baseline required", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The anti-cheat prompt appears only when the knowledge base matches the session's
            // process or game name, and unmatched games skip straight to planning.
            var profile = _knowledge.Match(session.ProcessName, session.GameName);
            if (profile is not null)
            {
                var explanation = string.Join(Environment.NewLine, _safety.Explain(profile));
                if (MessageBox.Show(this,
                    "ANTI-CHEAT SAFETY REVIEW\n\n" + explanation + "\n\nDorneVik will apply only reversible Windows settings after the game is closed. Continue?",
                    "Protected game safety", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;
            }
            var plan = _coach.BuildPlan(session);
            if (_licenseTier == LicenseTier.Free)
            {
                // On the Free tier the flow stops only when every tweak has RequiresPro set. For
                // example, a plan holding one Pro tweak and one free tweak continues.
                var freeChanges = plan.Tweaks.Where(t => !t.RequiresPro).ToList();
                if (freeChanges.Count == 0)
                {
                    MessageBox.Show(this, "The measurements are clear, but the recommended automatic fixes require DorneVik Pro because they include complex registry, power, service, or system behavior changes.\n\nYour Free license still includes full monitoring, diagnosis, reports, charts, hardware analysis, and game-specific guidance.", "Pro fix required", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }
            // A plan without automatic fixes shows its reasons instead of the change list.
            if (!plan.HasAutomaticFixes)
            {
                MessageBox.Show(this, string.Join(Environment.NewLine, plan.Reasons), "No automatic fix indicated", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var changes = string.Join(Environment.NewLine, plan.Tweaks.Select(t => "  - " + t.Name));
            var answer = MessageBox.Show(this,
                "The app will first create a Windows restore point. Make sure you have a recent personal-file backup too.\n\nTargeted changes:\n" + changes + "\n\nContinue?",
                "Backup before optimization", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (answer != DialogResult.Yes) return;
            // The wait cursor is set before the operation gate, which is why the busy branch has
            // to reset it itself.
            UseWaitCursor = true;
            if (!StartOperation("system-modification")) { UseWaitCursor = false; MessageBox.Show(this, "Another automatic optimization is still running.", "Busy", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            var operationStatus = "failed";
            try
            {
                // StartExperiment runs on the thread pool so the form stays responsive, and the
                // await brings the follow-up UI work back to the form's thread.
                var result = await Task.Run(() => _coach.StartExperiment(session));
                operationStatus = result.Started ? "completed" : "failed";
                // The game library and its rows are updated only when the experiment actually
                // started. A refused or partial start still reaches the summary message.
                if (result.Started) _gameLibrary.RecordOptimizationUpdate(session.GameName, session.ProcessName);
                if (result.Started) RefreshSimpleGameRows();
                RefreshCompletedSession();
                // Individual failures are listed under the message even when the experiment
                // started.
                var failures = result.Failed.Count > 0 ? "\n\nFailures:\n" + string.Join(Environment.NewLine, result.Failed) : "";
                MessageBox.Show(this, result.Message + failures, result.Started ? "Ready for retest" : "Optimization not started", MessageBoxButtons.OK, result.Started ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                _actionLog.Record("system-modification", "failed", ex.Message);
                MessageBox.Show(this, "The automatic optimization lifecycle stopped before completion.\n\n" + ex.Message, "Optimization failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                UseWaitCursor = false;
                // This runs in finally, so the wait cursor is cleared and the operation is closed
                // whether the experiment returned or threw.
                FinishOperation("system-modification", operationStatus);
            }
        }

        /// <summary>
        /// Resolves a session's family title from the game name first. If that yields nothing and
        /// GameFamilyCatalog recognises the family from the game or process name, it uses the
        /// subgame name. Returns null for sessions outside the family.
        /// </summary>
        private static string? SessionCallOfDutyTitle(GameSession session)
        {
            var title = GameEntitlementIdentity.OwnCallOfDutyTitle(session.GameName);
            if (title is null && GameFamilyCatalog.IsCallOfDuty(session.GameName, session.ProcessName))
                title = GameFamilyCatalog.CallOfDutyTitle([session.SubgameName]);
            return title;
        }

        private GameSession? GetOptimizationSession()
        {
            // With a license issuer starting with this prefix and no target game, the coach's
            // latest session is returned without the library and entitlement selection below.
            if (_licenseGrant.Issuer.StartsWith("DorneVik Development Demo", StringComparison.Ordinal) && _monitoringTargetGame is null)
                return _coach.LatestSession;
            InstalledGameProfile? selected = null;
            if (_monitoringTargetGame is not null)
            {
                // The monitoring target is matched by game name ignoring case, and it is dropped
                // when not entitled so that the fallback below picks a game instead.
                selected = _gameLibrary.Games.FirstOrDefault(game => game.GameName.Equals(_monitoringTargetGame, StringComparison.OrdinalIgnoreCase));
                if (selected is not null && !IsGameEntitled(GameEntitlementIdentity.For(selected)))
                    selected = null;
            }
            // The fallback takes the first entitled library game. When the license names a
            // SelectedGameId, that game must also be covered by it, and without one any entitled
            // game qualifies.
            selected ??= _gameLibrary.Games.FirstOrDefault(game => IsGameEntitled(GameEntitlementIdentity.For(game)) && (_licenseGrant.SelectedGameId is not string licensed || GameEntitlementIdentity.Covers(licensed, GameEntitlementIdentity.For(game))));
            if (selected is null) return null;
            // For a game with a family title, sessions are matched by title, so sessions recorded
            // under a subgame still count. Other games match on game name or, when one is set,
            // process name.
            var selectedTitle = GameEntitlementIdentity.OwnCallOfDutyTitle(selected.GameName);
            // Reloads every stored session on each call and takes the newest, ordered by EndTime
            // or by StartTime for sessions that never ended.
            return _reports.LoadAllSessions()
                .Where(candidate => selectedTitle is not null
                    ? string.Equals(SessionCallOfDutyTitle(candidate), selectedTitle, StringComparison.OrdinalIgnoreCase)
                    : candidate.GameName.Equals(selected.GameName, StringComparison.OrdinalIgnoreCase)
                      || (!string.IsNullOrWhiteSpace(selected.ProcessName) && candidate.ProcessName.Equals(selected.ProcessName, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(candidate => candidate.EndTime ?? candidate.StartTime)
                .FirstOrDefault();
        }

        /// <summary>
        /// The lists and chart refresh even when no session qualifies, and only the workflow
        /// captures, final report and status text need a session.
        /// </summary>
        public void RefreshCompletedSession()
        {
            RefreshSimpleGameRows();
            RefreshSimpleSuggestions();
            RefreshReportList();
            RefreshPerformanceChart();
            var session = GetOptimizationSession();
            if (session is null) return;
            RefreshWorkflowCaptures();
            RefreshFinalReport();
            var plan = _coach.BuildPlan(session);
            var lines = new List<string>
            {
                "Latest baseline: " + session.GameName,
                $"Average FPS: {session.FinalFpsStats.AverageFps:0.0}",
                $"1% low FPS: {session.FinalFpsStats.OnePercentLowFps:0.0}",
                $"P95 frame time: {session.FinalFpsStats.P95FrameTimeMs:0.00} ms",
                $"Worst frame time: {session.FinalFpsStats.MaxFrameTimeMs:0.0} ms",
                $"Measured limiter: {session.FinalBenchmarkSummary.PrimaryLimiter} ({session.FinalBenchmarkSummary.PrimaryLimiterConfidencePercent:0}% time)",
                ""
            };
            var comparison = session.Comparison;
            if (comparison is not null)
            {
                lines.Add("RETEST RESULT");
                lines.Add(comparison.Summary);
                // In the "+0.0;-0.0" format, positives get a plus sign and negatives a minus: 4.25
                // shows "+4.3", -2 shows "-2.0", and zero uses the first section as "+0.0".
                lines.Add($"Average {comparison.AverageFpsChangePercent:+0.0;-0.0}% | 1% low {comparison.OnePercentLowChangePercent:+0.0;-0.0}% | worst frame {comparison.WorstFrameTimeChangePercent:+0.0;-0.0}%");
                lines.Add($"Lag: ping {comparison.PingChangePercent:+0.0;-0.0}%, jitter {comparison.JitterChangePercent:+0.0;-0.0}%, stutter {comparison.StutterRateChangePercent:+0.0;-0.0}%");
                lines.Add(comparison.LagAssessment);
                lines.Add(comparison.ReactionAssessment);
                lines.Add("");
            }
            lines.Add("DIAGNOSIS");
            lines.AddRange(plan.Reasons);
            if (session.BottlenecksDetected.Count > 0)
            {
                lines.Add("");
                // Detected bottlenecks are listed as bullets after the plan's reasons, separated
                // by a blank line.
                lines.AddRange(session.BottlenecksDetected.Select(f => "• " + f));
            }
            lines.Add("");
            lines.Add(plan.HasAutomaticFixes ? "Automatic fixes ready: " + string.Join(", ", plan.Tweaks.Select(t => t.Name)) : "No automatic change is justified by this run.");
            // _autoStatusLabel is checked for null because this method can be called whether or
            // not the control holding it has been created.
            if (_autoStatusLabel is not null) _autoStatusLabel.Text = string.Join(Environment.NewLine, lines);
        }

        private TabPage BuildPerformanceTab()
        {
            var page = NewPage("Performance");
            var head = new Panel { Dock = DockStyle.Top, Height = 58, Padding = new Padding(14), BackColor = Theme.Surface };
            var title = Theme.MakeLabel("LIVE TELEMETRY & PERFORMANCE HISTORY", Theme.TitleFont, Theme.Accent); title.Dock = DockStyle.Fill; title.TextAlign = ContentAlignment.MiddleLeft;
            var refresh = Theme.MakeAccentButton("REFRESH CHART", (_, _) => RefreshPerformanceChart()); refresh.Dock = DockStyle.Right; refresh.Width = 148; refresh.Margin = new Padding(0);
            head.Controls.Add(title); head.Controls.Add(refresh);
            var liveTelemetry = new LiveTelemetryPanel { Dock = DockStyle.Top, Height = 154, BackColor = Theme.Background };
            _telemetryPageLivePanel = liveTelemetry;
            _performanceChart = new PerformanceChart { Dock = DockStyle.Fill };
            // The chart card gets 75% of the width and the insight rail 25%, within one
            // full-height row.
            var frame = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(14) };
            frame.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 75));
            frame.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            frame.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var cardContainer = Theme.MakeCard(); cardContainer.Dock = DockStyle.Fill; cardContainer.Controls.Add(_performanceChart);
            var insightRail = Theme.MakeCard(); insightRail.Dock = DockStyle.Fill;
            var insightTitle = Theme.MakeLabel("WHAT TELEMETRY DOES", Theme.HeaderFont, Theme.Accent); insightTitle.Location = new Point(18, 18);
            var insightCopy = Theme.MakeLabel("Telemetry tracks live FPS, CPU/GPU loads & temps, VRAM, RAM, and network ping/jitter in real time, then charts your before/after game sessions.", Theme.BodyFont, Theme.TextDim); insightCopy.Location = new Point(18, 54);
            insightCopy.AutoSize = false; insightCopy.Size = new Size(176, 150);
            var reportsButton = Theme.MakeAccentButton("OPEN RESULTS", (_, _) => SelectMainPage("Reports")); reportsButton.Location = new Point(18, 220); reportsButton.Width = 176;
            insightRail.Controls.AddRange(new Control[] { insightTitle, insightCopy, reportsButton });
            frame.Controls.Add(cardContainer, 0, 0); frame.Controls.Add(insightRail, 1, 0);
            // The copy and the button shrink with the rail at 18 pixels of margin per side, never
            // going below 150 pixels.
            insightRail.SizeChanged += (_, _) => { var width = Math.Max(150, insightRail.ClientSize.Width - 36); insightCopy!.Width = width; reportsButton.Width = width; };
            // Docking is applied from the last-added control first, so head takes the top edge,
            // liveTelemetry sits below it and frame fills what is left. Entering the tab redraws
            // the chart.
            page.Controls.Add(frame); page.Controls.Add(liveTelemetry); page.Controls.Add(head); page.Enter += (_, _) => RefreshPerformanceChart();
            return page;
        }

        /// <summary>
        /// Charts up to 12 stored sessions the license covers, oldest first, and appends a snapshot
        /// of any entitled active session.
        /// </summary>
        private void RefreshPerformanceChart()
        {
            if (_performanceChart is null) return;
            var sessions = _reports.LoadRecentSessions(12).Where(IsSessionEntitled).OrderBy(session => session.StartTime).ToList();
            var active = _activeSession();
            if (active is not null && IsSessionEntitled(active))
            {
                // The snapshot has a null EndTime to mark it as running. CloneFpsStats gives it
                // its own FpsStats instance rather than the object _fpsStats returned.
                var live = new GameSession
                {
                    SessionId = active.SessionId,
                    GameName = active.GameName,
                    ProcessName = active.ProcessName,
                    ProcessId = active.ProcessId,
                    StartTime = active.StartTime,
                    EndTime = null,
                    FinalFpsStats = CloneFpsStats(_fpsStats()),
                    FinalNetworkStats = _networkStats()
                };
                // Only the last 300 hardware samples are copied, which bounds the live series
                // however long the game runs.
                if (active.HardwareSamples.Count > 0)
                    live.HardwareSamples.AddRange(active.HardwareSamples.TakeLast(300));
                // When benchmark samples exist, the session's detected bottlenecks are shown.
                // Before that, the last three adaptive tuning messages stand in.
                live.BottlenecksDetected.AddRange(active.BenchmarkSamples.Count > 0
                    ? active.BottlenecksDetected
                    : active.AdaptiveTuningEvents.TakeLast(3).Select(item => item.Message));
                // A stored session with the same id is removed first, so a session already saved
                // is not charted twice.
                sessions.RemoveAll(session => session.SessionId.Equals(live.SessionId, StringComparison.Ordinal));
                sessions.Add(live);
            }
            _performanceChart.SetData(sessions);
            // Records the refresh time in UTC.
            _lastPerformanceRefresh = DateTime.UtcNow;
        }

        /// <summary>
        /// Copies the fields one by one, so a property added to FpsStats stays at its default in
        /// chart snapshots until it is copied here.
        /// </summary>
        private static FpsStats CloneFpsStats(FpsStats stats) => new()
        {
            CurrentFps = stats.CurrentFps,
            AverageFps = stats.AverageFps,
            OnePercentLowFps = stats.OnePercentLowFps,
            PointOnePercentLowFps = stats.PointOnePercentLowFps,
            AverageFrameTimeMs = stats.AverageFrameTimeMs,
            MedianFrameTimeMs = stats.MedianFrameTimeMs,
            P95FrameTimeMs = stats.P95FrameTimeMs,
            P99FrameTimeMs = stats.P99FrameTimeMs,
            P999FrameTimeMs = stats.P999FrameTimeMs,
            FrameTimeStandardDeviationMs = stats.FrameTimeStandardDeviationMs,
            FrameTimeCoefficientOfVariationPercent = stats.FrameTimeCoefficientOfVariationPercent,
            StutterFramePercent = stats.StutterFramePercent,
            SevereStutterFramePercent = stats.SevereStutterFramePercent,
            MaxFrameTimeMs = stats.MaxFrameTimeMs,
            FrameCount = stats.FrameCount
        };
    }
}
