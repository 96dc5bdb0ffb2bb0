/*
 * Handles the main window's actions: the repair attempt for a scanned game, the installed-game
 * scan, the controller inventory tab, the dashboard layout, a game artwork cache and the reload of
 * session history. Slow work runs on the thread pool, and its results go back to the UI thread
 * through BeginInvoke or an awaited continuation. A set of running operation names, guarded by
 * _operationsLock, stops the same named job from starting twice. StartOperation must succeed
 * before a job starts, and FinishOperation or ObserveOperation releases the name afterwards.
 * WaitForOperationsAsync waits for that set to empty. User actions are written to _actionLog as
 * started, completed, blocked or failed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Management;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using DorneVik.Licensing;
using DorneVik.Models;
using DorneVik.Reports;
using DorneVik.Services;

namespace DorneVik.UI;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// This is async void, so every exception after the await is caught here, because otherwise it
    /// would reach the message loop. The order of steps is: require a report, refuse while a game
    /// runs, confirm, then repair off the UI thread.
    /// </summary>
    private async void TryFixGameProblems(GameProfile profile, TextBox detail)
    {
        // The scan leaves its report in the detail box's Tag, so an empty or foreign Tag means no
        // scan has run for this box.
        if (detail.Tag is not GameDiagnosticReport report)
        {
            MessageBox.Show(this, "Run the known-problem scan first, then try the safe fixes.", "Scan required",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (IsGameActivelyRunning())
        {
            MessageBox.Show(this, "Close the running game before DorneVik attempts repairs. Protected game processes are never modified while active.",
                "Close game first", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Only findings flagged as likely are named, and categories are deduplicated, so findings
        // in categories A, A and B give "Try safe fixes for A, B?". With none flagged, the prompt
        // still appears and Yes still continues.
        var likely = report.Findings.Where(finding => finding.LikelyDetected).ToList();
        var summary = likely.Count == 0
            ? "No likely issue is currently selected."
            : "Try safe fixes for " + string.Join(", ", likely.Select(finding => finding.Category).Distinct()) + "?";
        if (MessageBox.Show(this, summary + "\n\nSupported repairs may include Call of Duty settings permissions and the Windows DNS cache. Game files, drivers, anti-cheat and security controls are not changed. Official launcher/driver steps remain separate.",
                "Try safe fixes", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        UseWaitCursor = true;
        // This is resolved on the UI thread before the background call and may be null. In that
        // case TryFix receives null for the library entry. A match is by library name or by any of
        // the profile's process names, and case is ignored.
        var profileForRepair = _gameLibrary.Games.FirstOrDefault(game =>
            game.GameName.Equals(profile.Name, StringComparison.OrdinalIgnoreCase)
            || profile.ProcessNames.Contains(game.ProcessName, StringComparer.OrdinalIgnoreCase));
        try
        {
            // The await resumes on the form's synchronization context, so the text box, log and
            // dialogs below run on the UI thread.
            var result = await Task.Run(() => new GameProblemRepairService().TryFix(profile, profileForRepair, report));
            var text = result.Summary + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, result.Notes.Select(note => "• " + note));
            detail.AppendText(Environment.NewLine + Environment.NewLine + "=== SAFE FIX ATTEMPT ===" + Environment.NewLine + text);
            // A run with zero repairs is logged as needing manual action rather than as completed,
            // and its dialog uses the warning icon.
            _actionLog.Record("game-problem-repair", result.Repaired > 0 ? "completed" : "needs-manual-action", result.Summary);
            MessageBox.Show(this, text, "Game problem fixes", MessageBoxButtons.OK,
                result.Repaired > 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            // GetBaseException unwraps wrapped or inner exceptions so the root message is logged
            // and shown.
            _actionLog.Record("game-problem-repair", "failed", ex.GetBaseException().Message);
            MessageBox.Show(this, "The safe repair attempt did not complete.\n\n" + ex.GetBaseException().Message,
                "Repair failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // This runs on success, failure and exception, so the wait cursor set earlier is
            // always cleared.
            UseWaitCursor = false;
        }
    }

    private void ScanInstalledGames(ListBox list, TextBox detail)
    {
        const string operation = "game-library";
        // A second click while a scan runs is refused here, and StartOperation has already logged
        // it as "blocked".
        if (!StartOperation(operation))
        {
            detail.Text = "The installed-game scan is already running. Wait for it to finish.";
            return;
        }

        detail.Text = "Started: scanning Steam, Epic, Riot, registry uninstall records, standard game folders and running executables...";
        // The task is not awaited. Errors are handled inside it, and the finally block releases
        // the operation name on every path.
        Task.Run(() =>
        {
            try
            {
                var summary = _gameLibrary.Scan();
                BeginInvoke(() =>
                {
                    list.Items.Clear();

                    // With no games, the list stays empty and no index is selected, because
                    // setting SelectedIndex to 0 on an empty ListBox throws. The strip is still
                    // reset and the diagnostic report is still shown.
                    if (_gameLibrary.Games.Count == 0)
                    {
                        _overviewGameStrip.SetGames(_gameLibrary.Games.Select(game => (game, GetCachedArtwork(game, false), false)));
                        detail.Text = summary + Environment.NewLine + Environment.NewLine + _gameLibrary.GetDebugReport();
                        return;
                    }

                    foreach (var game in _gameLibrary.Games)
                    {
                        list.Items.Add(game);
                    }

                    list.SelectedIndex = 0;
                    _overviewGameStrip.SetGames(_gameLibrary.Games.Select(game => (game, GetCachedArtwork(game, false), false)));
                    // Forcing the reload skips the 60-second throttle so history matches the fresh
                    // library.
                    RefreshOverviewHistory(true);
                    detail.Text = summary + Environment.NewLine + Environment.NewLine + _gameLibrary.GetDebugReport();
                });
            }
            catch (Exception ex)
            {
                // Once the form is disposed, BeginInvoke would throw, so the error is dropped.
                if (IsDisposed)
                {
                    return;
                }

                BeginInvoke(() => detail.Text = "FAILED\n" + ex.Message);
            }
            finally
            {
                FinishOperation(operation);
            }
        });
    }

    /// <summary>
    /// HashSet.Add returns false for a name already present, and that is what blocks a duplicate.
    /// Different names can run at the same time. Logging happens inside the lock, so the log order
    /// matches the order of acceptance.
    /// </summary>
    private bool StartOperation(string name)
    {
        lock (_operationsLock)
        {
            bool started = _runningOperations.Add(name);
            _actionLog.Record(name, started ? "started" : "blocked", started ? "Operation accepted." : "Another instance is already running.");
            return started;
        }
    }

    /// <summary>
    /// Phase defaults to "completed". ObserveOperation calls this without a phase even after it
    /// logs a failure, so a failed job gets a "failed" entry followed by this one.
    /// </summary>
    private void FinishOperation(string name, string phase = "completed", string? details = null)
    {
        lock (_operationsLock) { _runningOperations.Remove(name); }
        _actionLog.Record(name, phase, details);
    }

    private void OpenExternalTarget(string target)
    {
        _actionLog.Record("open-external", "started", target);
        try
        {
            // UseShellExecute lets Windows pick the handler for a URL, folder or document. The
            // using disposes only the Process object, not the program it started.
            using var process = Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            // A null result means an already running shell handler took the request, so it is
            // logged as a successful open.
            _actionLog.Record("open-external", "completed", target);
        }
        catch (Exception ex)
        {
            _actionLog.Record("open-external", "failed", ex.Message);
            MessageBox.Show(this, $"Could not open '{target}'.\n\n{ex.Message}", "Open failed",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// The continuation runs on the thread pool whatever the task's outcome. Only a faulted task
    /// reports an error, while cancelled and successful tasks just release the name. The callback
    /// is marshalled only if the form still has a window handle.
    /// </summary>
    private void ObserveOperation(string name, Task task, Action<Exception> failure)
    {
        task.ContinueWith(completed =>
        {
            if (completed.IsFaulted)
            {
                // The task's AggregateException is unwrapped to its first root cause. The fallback
                // covers a fault with no exception object.
                var error = completed.Exception?.GetBaseException() ?? new InvalidOperationException(name + " failed.");
                if (IsHandleCreated) BeginInvoke(() => failure(error));
                _actionLog.Record(name, "failed", error.Message);
            }
            FinishOperation(name);
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// This polls every 100 ms. With a 2-second timeout it checks about 20 times, and then
    /// Task.Delay throws OperationCanceledException to the caller instead of returning.
    /// </summary>
    public async Task WaitForOperationsAsync(TimeSpan timeout)
    {
        using var cancellation = new CancellationTokenSource(timeout);
        while (true)
        {
            // The lock covers only the count check, because a lock cannot be held across an await.
            lock (_operationsLock) if (_runningOperations.Count == 0) return;
            await Task.Delay(100, cancellation.Token);
        }
    }

    /// <summary>
    /// Each finding starts with a blank line. For example, category Net, symptom "Lag", likely at
    /// 80 gives "[Net] Lag [LIKELY 80%]", and one that is not likely gets "[CHECK]".
    /// </summary>
    private static void AppendFinding(List<string> lines, GameDiagnosticFinding finding)
    {
        lines.Add("");
        lines.Add($"[{finding.Category}] {finding.Symptom} {(finding.LikelyDetected ? $"[LIKELY {finding.Confidence}%]" : "[CHECK]")}");
        lines.Add("  Evidence: " + finding.Evidence);
        foreach (var fix in finding.Fixes) lines.Add("  Fix: " + fix);
        lines.Add($"  Official: {finding.OfficialUrl} (database checked {finding.VerifiedOn:yyyy-MM-dd})");
    }

    private TabPage BuildControllersTab()
    {
        var page = NewPage("Controllers");
        var top = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(10),
            BackColor = Theme.Background
        };
        top.Controls.Add(Theme.MakeAccentButton("RESCAN CONTROLLERS", (_, _) => RefreshControllerTab(true)));

        _controllerText = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = Theme.Surface,
            ForeColor = Theme.Text,
            BorderStyle = BorderStyle.None,
            Font = Theme.MonoFont
        };

        page.Controls.Add(_controllerText);
        // The Fill box is added before the Top bar. WinForms docks later-added controls first, so
        // the bar takes its strip and the text fills what remains.
        page.Controls.Add(top);
        // Entering the tab refreshes without force, while the button forces ReadDevices to bypass
        // whatever it keeps between calls.
        page.Enter += (_, _) => RefreshControllerTab();
        return page;
    }

    private void RefreshControllerTab(bool force = false)
    {
        // The tab may not have been built yet, and in that case there is nothing to update.
        if (_controllerText is null)
            return;

        if (!StartOperation("controllers"))
        {
            _controllerText.Text = "A controller scan is already running...";
            return;
        }

        _controllerText.Text = "Reading controller devices...";
        // Both reads run on the thread pool. The finished text is marshalled back in one
        // BeginInvoke, and ObserveOperation below releases the "controllers" name.
        var task = Task.Run(() =>
        {
            var xinput = _controllers.Poll();
            var devices = _controllers.ReadDevices(force);
            var lines = new List<string>
            {
                "=== LIVE XINPUT / BATTERY / LOCAL DRIVER PATH ===",
                "XInput includes Xbox-compatible gamepads. PlayStation, Switch and generic HID devices may appear below without an XInput slot.",
                string.Empty
            };

            foreach (var controller in xinput.Where(controller => controller.Connected))
            {
                lines.Add($"Slot {controller.Index + 1}: XInput connected, {controller.BatteryType}, battery {controller.BatteryLevel}");
                lines.Add($"  Last packet: {controller.PacketNumber}; local driver query: {controller.DriverPollMicroseconds:0.0} µs");
            }
            // All returns true on an empty sequence, so an empty poll result also shows the
            // no-controller line.
            if (xinput.All(controller => !controller.Connected))
            {
                lines.Add("No live XInput controller is connected.");
            }

            lines.Add(string.Empty);
            lines.Add("=== DETECTED CONTROLLER HARDWARE ===");
            if (devices.Count == 0)
            {
                lines.Add("No controller-specific PnP device was identified. Check USB/Bluetooth Device Manager state and supported drivers.");
            }
            foreach (var device in devices)
            {
                lines.Add("[" + device.Vendor + "] " + device.Name);
                lines.Add("  Connection: " + device.ConnectionType);
                // DriverSigned has three states: true, false, and null when unknown. Null adds no
                // tag.
                lines.Add("  Driver/service: " + device.Driver + " " + device.DriverVersion +
                          (device.DriverDate is { } date ? $" ({date:yyyy-MM-dd})" : "") +
                          (device.DriverSigned == true ? " [signed]" : device.DriverSigned == false ? " [UNSIGNED]" : ""));
                lines.Add("  Device state: " + device.DeviceStatus);
                // The USB ID line is written only when at least one of the two IDs is non-empty.
                if (device.VendorId.Length > 0 || device.ProductId.Length > 0) lines.Add("  USB IDs: VID " + device.VendorId + ", PID " + device.ProductId);
                lines.Add($"  Features: rumble {(device.SupportsRumble ? "yes" : "unknown")}, triggers {(device.SupportsTriggers ? "yes" : "unknown")}, motion {(device.SupportsMotion ? "yes" : "unknown")}, touchpad {(device.SupportsTouchpad ? "yes" : "no/unknown")}");
                lines.Add("  Recommended mode: " + device.RecommendedMode);
                foreach (var guidance in device.Guidance) lines.Add("  • " + guidance);
                lines.Add(string.Empty);
            }

            lines.Add("=== RESPONSE / INPUT-LATENCY GUIDANCE ===");
            lines.AddRange(_controllers.GetAdvice(xinput).Select(advice => "• " + advice));
            lines.Add("• Preferred path: wired USB or the controller vendor's 2.4 GHz receiver, then a current Bluetooth adapter if wireless convenience matters.");
            lines.Add("• Set polling in the official vendor utility only. Never automate undocumented HID/driver changes in protected games.");
            lines.Add("• Compare the same game scene, display mode and FPS cap. A local USB driver response time does not equal end-to-end controller-to-display latency.");
            lines.Add("• If shots move late, separate controller, render queue, frame time, network and display latency; changing all four at once produces unreliable decisions.");

            BeginInvoke(() => _controllerText.Text = string.Join(Environment.NewLine, lines));
        });
        // A failure text is written on the UI thread, and the operation name is released whether
        // the task succeeded or not.
        ObserveOperation("controllers", task, ex => _controllerText.Text = "FAILED: controller inventory did not complete.\n" + ex.Message);
    }

    /// <summary>
    /// Top-docked controls stack with the last added at the top. Adding sensors, history, tiles,
    /// telemetry, then banner therefore shows them in the reverse order, with the banner at the
    /// top.
    /// </summary>
    private TabPage BuildDashboardTab()
    {
        var page = NewPage("Dashboard");
        var content = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Background, Padding = new Padding(0, 4, 0, 12) };
        Theme.PaintBrandBackground(content);

        _activeGameBanner = new ActiveGameBanner { Dock = DockStyle.Top };
        _monitorButton = Theme.MakeAccentButton("MONITOR GAMES", (_, _) => ToggleMonitoring());
        _activeGameBanner.AddAction(_monitorButton);
        _activeGameBanner.AddAction(Theme.MakeButton("OVERLAY", (_, _) => ToggleOverlay()));
        _chooseGameButton = Theme.MakeButton("CHOOSE A GAME", (_, _) => OpenGameChooser());
        // The chooser button is hidden once the license grant holds a selected game ID.
        _chooseGameButton.Visible = !HasPickedLicensedGame;
        _activeGameBanner.AddAction(_chooseGameButton);
        _activeGameBanner.AddAction(Theme.MakeButton("MORE", (_, _) => ShowSimpleHomeMore()));

        _overviewTelemetryPanel = new LiveTelemetryPanel { Dock = DockStyle.Top, BackColor = Theme.Background };

        var tiles = new ResponsiveTileGrid { Dock = DockStyle.Top, MinimumTileWidth = 200, TileHeight = 76 };
        var fps = AddTile(tiles, "FPS  •  ETW CAPTURE", Theme.Accent);
        _fpsLabel = fps.ValueLabel; _fpsDetailLabel = fps.DetailLabel;
        var cpu = AddTile(tiles, "CPU", Theme.Violet);
        _cpuLabel = cpu.ValueLabel; _cpuDetailLabel = cpu.DetailLabel;
        var gpu = AddTile(tiles, "GPU", Theme.Good);
        _gpuLabel = gpu.ValueLabel; _gpuDetailLabel = gpu.DetailLabel;
        var memory = AddTile(tiles, "MEMORY", Theme.Warn);
        _ramLabel = memory.ValueLabel; _ramDetailLabel = memory.DetailLabel;
        var network = AddTile(tiles, "NETWORK", Theme.Accent);
        _netLabel = network.ValueLabel; _netDetailLabel = network.DetailLabel;
        StatTile fans = AddTile(tiles, "FANS & COOLING", Theme.Good);
        _fanLabel = fans.ValueLabel; _fanDetailLabel = fans.DetailLabel;
        StatTile controllers = AddTile(tiles, "CONTROLLERS", Theme.Violet);
        _controllerLabel = controllers.ValueLabel; _controllerDetailLabel = controllers.DetailLabel;
        StatTile app = AddTile(tiles, "APP STATUS", Theme.TextDim);
        // the game's name is longer than a stat value and resizes with the active game, so it uses the
        // smaller header face on this one tile rather than the big FPS/CPU number style.
        app.ValueLabel.Font = Theme.HeaderFont;
        app.ValueLabel.ForeColor = Theme.Text;
        _gameLabel = app.ValueLabel;
        _backgroundStatusLabel = app.DetailLabel;

        var historyRow = new ResponsiveTileGrid { Dock = DockStyle.Top, MinimumTileWidth = 340, TileHeight = 210, MaximumColumns = 2 };
        _sessionHistoryChart = new SessionHistoryChart();
        _overviewGameStrip = new GameArtStrip { Caption = "YOUR GAMES" };
        // A clicked tile starts the game's executable with its install folder as the working
        // directory, so relative paths inside the game resolve there.
        _overviewGameStrip.GameClicked += game =>
        {
            _actionLog.Record("game-launch", "started", game.GameName);
            try { using var process = Process.Start(new ProcessStartInfo(game.ExecutablePath) { WorkingDirectory = game.InstallDirectory, UseShellExecute = true }); _actionLog.Record("game-launch", "completed", game.GameName); }
            catch (Exception ex) { _actionLog.Record("game-launch", "failed", ex.Message); MessageBox.Show(this, ex.Message, "Launch failed", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        };
        historyRow.Controls.Add(_sessionHistoryChart);
        historyRow.Controls.Add(_overviewGameStrip);

        _overviewSensors = new SensorMatrixPanel { Dock = DockStyle.Top, Height = 300, BackColor = Theme.Background, Padding = new Padding(16, 8, 16, 0) };
        content.Controls.Add(_overviewSensors);
        content.Controls.Add(historyRow);
        content.Controls.Add(tiles);
        content.Controls.Add(_overviewTelemetryPanel);
        content.Controls.Add(_activeGameBanner);
        page.Controls.Add(content);
        // Each time the page becomes visible, the history reload is forced past the 60-second
        // throttle.
        page.VisibleChanged += (_, _) =>
        {
            if (page.Visible) RefreshOverviewHistory(true);
        };
        RefreshOverviewHistory(true);
        return page;
    }

    private static StatTile AddTile(Control grid, string title, Color accent)
    {
        var tile = new StatTile(title, accent);
        grid.Controls.Add(tile);
        return tile;
    }

    /// <summary>Switches game monitoring on or off; the next refresh shows the new state.</summary>
    private void ToggleMonitoring()
    {
        _setMonitoringEnabled(!_monitoringEnabled());
        RefreshDashboard();
    }

    /// <summary>Shows or hides the in-game overlay by saving the overlay setting.</summary>
    private void ToggleOverlay()
    {
        var settings = _overlaySettings.Current;
        settings.Enabled = !settings.Enabled;
        SaveOverlaySettings(settings);
        Notify("In-game overlay", settings.Enabled ? "The overlay shows over the monitored game." : "The overlay is hidden.");
    }

    /// <summary>
    /// Opens the game picker: the games of the latest scan as cards, a rescan button, and on a
    /// card's choice the licence selection and monitoring of that game (GameSelectionPage and
    /// GameCard hold the handlers).
    /// </summary>
    private void OpenGameChooser()
    {
        var games = _gameLibrary.Games.Where(game => game.VerifiedThisScan).OrderBy(game => game.GameName).ToList();
        var selection = new GameSelectionPage { app = this };
        using var page = new Form
        {
            Text = "Choose a game for this license",
            ClientSize = new Size(980, 720),
            MinimumSize = new Size(760, 520),
            StartPosition = FormStartPosition.CenterParent,
            Icon = AppBranding.Icon
        };
        Theme.ApplyWindowChrome(page);
        selection.page = page;
        selection.hero = new Panel { Dock = DockStyle.Top, Height = 136, BackColor = Theme.Surface };
        var title = Theme.MakeLabel("CHOOSE YOUR LICENSED GAME", Theme.TitleFont, Theme.Text);
        title.Location = new Point(26, 22);
        selection.copy = Theme.MakeLabel("Select the installed game to use with your license. Rescan if it is missing.", Theme.BodyFont, Theme.TextDim);
        selection.copy.AutoSize = false;
        selection.copy.Location = new Point(26, 62);
        selection.copy.Height = 52;
        selection.scan = Theme.MakeAccentButton(games.Count == 0 ? "SCAN FOR GAMES" : "RESCAN GAMES", selection.ScanGames);
        selection.scan.AutoSize = false;
        selection.scan.Size = new Size(180, 44);
        selection.scan.Top = 46;
        selection.hero.Controls.AddRange(new Control[] { title, selection.copy, selection.scan });
        selection.hero.Resize += selection.ArrangeHero;
        selection.list = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.LeftToRight, BackColor = Theme.Background, Padding = new Padding(16) };
        selection.list.SizeChanged += selection.ResizeCards;
        selection.status = Theme.MakeLabel(games.Count == 0 ? "No scan results yet." : $"{games.Count} installed game(s) ready to choose.", Theme.HeaderFont, Theme.TextDim);
        selection.status.AutoSize = false;
        selection.status.Dock = DockStyle.Bottom;
        selection.status.Height = 38;
        selection.status.Padding = new Padding(24, 10, 24, 8);
        page.Controls.Add(selection.list);
        page.Controls.Add(selection.status);
        page.Controls.Add(selection.hero);
        selection.ArrangeHero(null, EventArgs.Empty);
        selection.RenderGames(games);
        page.ShowDialog(this);
    }

    private bool HasPickedLicensedGame => !string.IsNullOrWhiteSpace(_licenseGrant.SelectedGameId);

    /// <summary>
    /// The match is made in two passes. An exact executable path match wins first, and games with
    /// no path skip this pass. The second pass accepts a process name, a window title equal to the
    /// library name, or a sub-game's process name, and blank process names never match.
    /// </summary>
    private InstalledGameProfile? FindInstalledProfile(DetectedGame game) =>
        _gameLibrary.Games.FirstOrDefault(item => !string.IsNullOrWhiteSpace(game.ExecutablePath)
                                                  && item.ExecutablePath.Equals(game.ExecutablePath, StringComparison.OrdinalIgnoreCase))
        ?? _gameLibrary.Games.FirstOrDefault(item => (!string.IsNullOrWhiteSpace(item.ProcessName)
                                                      && item.ProcessName.Equals(game.ProcessName, StringComparison.OrdinalIgnoreCase))
                                                     || item.GameName.Equals(game.WindowTitle, StringComparison.OrdinalIgnoreCase)
                                                     || item.SubGames.Any(sub => !string.IsNullOrWhiteSpace(sub.ProcessName)
                                                         && sub.ProcessName.Equals(game.ProcessName, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// The key combines the image kind, game name and path, so a changed path creates a new entry.
    /// A null load result is stored too, so a missing image is not reloaded. Entries are never
    /// removed here.
    /// </summary>
    private Image? GetCachedArtwork(InstalledGameProfile game, bool hero)
    {
        var key = (hero ? "hero|" : "cover|") + game.GameName + "|" + (hero ? game.HeroArtworkPath : game.ArtworkPath);
        if (_overviewArtCache.TryGetValue(key, out var image))
        {
            return image;
        }
        var loaded = LoadGameArtwork(game, hero);
        _overviewArtCache[key] = loaded;
        return loaded;
    }

    /// <summary>
    /// Without force, calls within 60 seconds of the last start are skipped. For example, a call at
    /// 0 s loads, one at 30 s returns, and one at 65 s loads again. The loading flag blocks
    /// overlapping loads even when force is set.
    /// </summary>
    private void RefreshOverviewHistory(bool force = false)
    {
        if (_sessionHistoryChart is null || _overviewHistoryLoading
            || (!force && DateTime.UtcNow - _overviewHistoryLoadedAt < TimeSpan.FromSeconds(60)))
        {
            return;
        }
        _overviewHistoryLoading = true;
        // The time stamp is taken when the load starts, not when it finishes, so a slow load still
        // counts toward the throttle.
        _overviewHistoryLoadedAt = DateTime.UtcNow;
        Task.Run(() =>
        {
            // A load failure becomes an empty list, so the chart is cleared rather than left
            // stale. The background task itself therefore always runs to completion.
            try { return _reports.LoadRecentSessions(14); } catch (Exception) { return new List<GameSession>(); }
        }).ContinueWith(task =>
        {
            // After disposal, the flag is left set, but nothing reads it any more.
            if (IsDisposed)
            {
                return;
            }
            // The continuation runs on the thread pool, so marshalling is normally needed. The
            // direct branch covers a call that is already on the UI thread.
            if (InvokeRequired)
            {
                BeginInvoke(() =>
                {
                    _overviewHistoryLoading = false;
                    if (task.Status != TaskStatus.RanToCompletion) return;
                    this._sessionHistoryChart?.SetSessions(task.Result);
                });
            }
            else
            {
                _overviewHistoryLoading = false;
                if (task.Status != TaskStatus.RanToCompletion) return;
                this._sessionHistoryChart?.SetSessions(task.Result);
            }
        }, TaskScheduler.Default);
    }
}
