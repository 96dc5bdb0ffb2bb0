/*
 * Handles game licensing and per-game actions for the game list in the main window.
 * StartMonitoringGame checks entitlement with IsGameEntitled, asks the license service to select
 * or refresh the game when needed, stores the answer through SetLicenseGrant, and only then makes
 * the game the monitoring target. The other entitlement helpers trace a recorded session, capture
 * folder or report file back to an installed profile, so history is gated by the same shared
 * _licenseGrant. RefreshSimpleGameStates repaints every game row from the grant, the monitoring
 * target and live telemetry. ShowGameOptions builds each game's context menu for overlay settings,
 * artwork, reports, settings repair and backups.
 */
using DorneVik.Licensing;
using DorneVik.Models;
using DorneVik.Reports;
using DorneVik.Services;
using Microsoft.VisualBasic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Management;
using System.Text.Json;

namespace DorneVik.UI;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Every branch that fails, is refused or is cancelled returns before _monitoringTargetGame is
    /// set, so a game is only targeted once its entitlement holds.
    /// </summary>
    private async Task StartMonitoringGame(InstalledGameProfile game)
    {
        // The guard stops a second click from starting a parallel selection while the awaited
        // license calls run. This early return happens before the try block, so FinishOperation
        // runs only for a selection that actually started.
        if (!StartOperation("game-monitor-selection"))
        {
            _simpleScanStatus.Text = "Another game selection is already being validated.";
            return;
        }

        try
        {
            string gameId = GameEntitlementIdentity.For(game);
            // A game that already looks entitled under a non-demo grant is still checked with the
            // server, so a refused refresh stops monitoring here. Demo grants skip this round
            // trip.
            if (IsGameEntitled(gameId) && !_licenseGrant.Issuer.StartsWith("DorneVik Development Demo", StringComparison.Ordinal))
            {
                UseWaitCursor = true;
                LicenseCheckResult refresh = await _licenseService.SelectGameAsync(gameId, CancellationToken.None);
                if (!refresh.Authorized || refresh.Grant is null)
                {
                    // A refused refresh ends the selection even though the local grant covered the
                    // game.
                    MessageBox.Show(this, refresh.Message, "Game license refresh required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                SetLicenseGrant(refresh.Grant);
            }

            if (!IsGameEntitled(gameId))
            {
                // No base game is recorded yet, so the user's first choice becomes the included
                // game. The prompt asks for explicit confirmation before the server call is made.
                if (_licenseGrant.SelectedGameId is null)
                {
                    DialogResult choose = MessageBox.Show(this,
                        $"Your DorneVik device license includes one game.\n\nSelect {game.GameName} as the included game for this computer?\n\nThis selection is recorded by DorneVik.com and cannot be changed by reinstalling the app. Contact account support for an authorized transfer.",
                        "License one game to this computer", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (choose != DialogResult.Yes)
                    {
                        return;
                    }

                    UseWaitCursor = true;
                    LicenseCheckResult selected = await _licenseService.SelectGameAsync(gameId, CancellationToken.None);
                    if (!selected.Authorized || selected.Grant is null)
                    {
                        MessageBox.Show(this, selected.Message, "Game license required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    SetLicenseGrant(selected.Grant);
                    _actionLog.Record("game-license", "base-game-selected", game.GameName);
                    RefreshSimpleGameRows();
                }
                else
                {
                    // A newly purchased add-on should entitle the game without
                    // changing the original base-game selection.
                    UseWaitCursor = true;
                    // If the refresh is refused, the code treats it as "no add-on" and shows the
                    // purchase prompt instead of an error dialog.
                    LicenseCheckResult refresh = await _licenseService.SelectGameAsync(gameId, CancellationToken.None);
                    if (refresh.Authorized && refresh.Grant is not null)
                    {
                        SetLicenseGrant(refresh.Grant);
                        _actionLog.Record("game-license", "addon-entitlement-refreshed", game.GameName);
                        RefreshSimpleGameRows();
                    }
                    else
                    {
                        ShowBuyGameLicense(game);
                        return;
                    }
                }
            }

            // The target name is set before the callback runs so RefreshSimpleGameStates can show
            // WAITING FOR GAME on this row.
            _monitoringTargetGame = game.GameName;
            _monitorGameSelected(game);
            // A game with PlayCount 0 gets the first-session instructions. Any later count gets
            // the shorter "ready" text.
            _simpleScanStatus.Text = game.PlayCount == 0
                ? $"Launch {game.GameName}, then play one complete session. DorneVik will tell you when it has enough data for suggestions."
                : $"Benchmark is ready for {game.GameName}. Launch the game and play normally; the result is automatic.";
            _actionLog.Record("game-monitoring", "selected-game", game.GameName);
            RefreshSimpleGameRows();
        }
        catch (Exception exception)
        {
            // GetBaseException unwraps wrapped exceptions, so both the log and the dialog show the
            // root cause.
            _actionLog.Record("game-monitor-selection", "failed", exception.GetBaseException().Message);
            MessageBox.Show(this, "The selected game could not be prepared for monitoring.\n\n" + exception.GetBaseException().Message,
                "Game selection failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // The wait cursor is cleared here because several branches turn it on and then return
            // early.
            UseWaitCursor = false;
            FinishOperation("game-monitor-selection", "completed");
        }
    }

    /// <summary>
    /// A game is entitled when the grant issuer has the demo prefix, when any entitled id covers
    /// the game id, or when the selected base id covers it. With no matching entry and a null
    /// SelectedGameId, the result is false. Matching always goes through
    /// GameEntitlementIdentity.Covers, not plain string equality.
    /// </summary>
    private bool IsGameEntitled(string gameId)
    {
        if (!_licenseGrant.Issuer.StartsWith("DorneVik Development Demo", StringComparison.Ordinal) &&
            !_licenseGrant.EntitledGameIds.Any(id => GameEntitlementIdentity.Covers(id, gameId)))
        {
            string? id = _licenseGrant.SelectedGameId;
            return id is not null && GameEntitlementIdentity.Covers(id, gameId);
        }
        return true;
    }

    /// <summary>
    /// The running game must match a library profile that is itself entitled. A detected game with
    /// no profile in the library is never entitled.
    /// </summary>
    private bool IsDetectedGameEntitled(DetectedGame game) =>
        _gameLibrary.Games.FirstOrDefault(item => GameEntitlementIdentity.Matches(item, game) &&
            IsGameEntitled(GameEntitlementIdentity.For(item))) is not null;

    private bool IsSessionEntitled(GameSession session) => IsRecordedGameEntitled(session.GameName, session.ProcessName, null);

    private bool IsCaptureEntitled(ReviewCaptureInfo capture) => IsRecordedGameEntitled(capture.GameName, null, capture.Directory);

    /// <summary>
    /// The profile is looked up in this order: a case-insensitive capture-directory match, then the
    /// game name or its canonical name, then the process name. The process-name fallback only
    /// considers profiles for which OwnCallOfDutyTitle returns null, and a null processName matches
    /// nothing.
    /// </summary>
    private bool IsRecordedGameEntitled(string gameName, string? processName, string? captureDirectory)
    {
        string canonical = GameFamilyCatalog.CanonicalName(gameName, processName);
        InstalledGameProfile? profile = captureDirectory is null
            ? null
            : _gameLibrary.Games.FirstOrDefault(item => item.ReviewCaptureDirectories.Any(directory => directory.Equals(captureDirectory, StringComparison.OrdinalIgnoreCase)));
        profile ??= _gameLibrary.Games.FirstOrDefault(item =>
            item.GameName.Equals(gameName, StringComparison.OrdinalIgnoreCase) ||
            item.GameName.Equals(canonical, StringComparison.OrdinalIgnoreCase))
            ?? _gameLibrary.Games.FirstOrDefault(item => GameEntitlementIdentity.OwnCallOfDutyTitle(item.GameName) is null &&
                !string.IsNullOrWhiteSpace(item.ProcessName) &&
                item.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase));

        // A resolved family profile that has no specific title can only be entitled by the legacy
        // family grant, never by its own id.
        if (profile is not null && GameFamilyCatalog.IsCallOfDuty(profile.GameName, profile.ProcessName) &&
            GameFamilyCatalog.CallOfDutyTitle(profile.GameName) is null)
        {
            return HoldsLegacyCallOfDutyFamilyGrant();
        }
        if (profile is not null)
            return IsGameEntitled(GameEntitlementIdentity.For(profile));
        // With no profile found, only the family's canonical name falls back to the legacy grant.
        // Every other unknown game counts as not entitled.
        return canonical.Equals("Call of Duty", StringComparison.OrdinalIgnoreCase) ? HoldsLegacyCallOfDutyFamilyGrant() : false;
    }

    /// <summary>
    /// Unlike IsGameEntitled, this check uses exact ordinal comparison against the legacy family
    /// id. The id can appear in the entitled list or as the selected base id, and the demo issuer
    /// always passes.
    /// </summary>
    private bool HoldsLegacyCallOfDutyFamilyGrant()
    {
        string legacyId = GameEntitlementIdentity.LegacyCallOfDutyFamilyId;
        return _licenseGrant.Issuer.StartsWith("DorneVik Development Demo", StringComparison.Ordinal) ||
            _licenseGrant.EntitledGameIds.Contains(legacyId, StringComparer.Ordinal) ||
            legacyId.Equals(_licenseGrant.SelectedGameId, StringComparison.Ordinal);
    }

    private bool IsReportEntitled(string reportPath)
    {
        // The session data sits next to the report under the same name. For example, "run.html" is
        // checked against "run.json".
        string jsonPath = Path.ChangeExtension(reportPath, ".json");
        if (!File.Exists(jsonPath))
        {
            // A report with no sibling JSON has nothing to trace to a game, so it stays visible.
            return true;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(jsonPath));
            // JSON without a ProcessName property is not treated as a session export, so it is
            // allowed.
            if (!document.RootElement.TryGetProperty("ProcessName", out _))
            {
                return true;
            }
            // The session is deserialized from the already parsed root, so the file is not read
            // twice.
            GameSession? session = JsonSerializer.Deserialize<GameSession>(document.RootElement);
            return session is not null && IsSessionEntitled(session);
        }
        catch (Exception exception) when (exception is JsonException or IOException)
        {
            // A corrupt historical export is not an entitlement signal.
            return false;
        }
    }

    private void ShowBuyGameLicense(InstalledGameProfile game)
    {
        // Both the game name and the entitlement id are escaped, so spaces or ampersands in a name
        // cannot break the query string.
        string url = "https://DorneVik.com/account?add-game=" + Uri.EscapeDataString(game.GameName) + "&game-id=" + Uri.EscapeDataString(GameEntitlementIdentity.For(game));
        if (MessageBox.Show(this,
            $"{game.GameName} is not licensed on this device.\n\nYour subscription includes one game. Add-on game licenses are purchased per game from your DorneVik account and are signed for this same device.\n\nOpen your account to purchase the additional game license?",
            "Additional game license required", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
        {
            // The account page opens only after the user answers Yes.
            OpenExternalTarget(url);
        }
    }

    private void RefreshSimpleGameStates()
    {
        // The list does not exist until the simple view is built, so calls made before that do
        // nothing.
        if (_simpleGamesList is null)
        {
            return;
        }

        DetectedGame? activeGame = _currentGame();
        foreach (SimpleGameRow row in _simpleGameRows)
        {
            // A row is marked active when the currently detected game matches its profile, using
            // the same matching as licensing.
            row.Active = activeGame is not null && GameEntitlementIdentity.Matches(row.Game, activeGame);
            bool targeted = _monitoringTargetGame?.Equals(row.Game.GameName, StringComparison.OrdinalIgnoreCase) ?? false;
            bool entitled = IsGameEntitled(GameEntitlementIdentity.For(row.Game));
            // The label is chosen in priority order: live session, then waiting (targeted and
            // monitoring enabled), then RUN BENCHMARK if entitled. Otherwise it asks the user to
            // choose a main game while no base game exists, or to buy a license once one does.
            row.MonitorButton.Text = row.Active ? "MONITORING NOW" :
                (targeted && _monitoringEnabled()) ? "WAITING FOR GAME" : (entitled ? "RUN BENCHMARK" : (_licenseGrant.SelectedGameId is null ? "CHOOSE AS MAIN GAME" : "BUY GAME LICENSE"));
            // Violet marks only rows that need a paid add-on. The first free choice keeps the
            // accent color.
            row.MonitorButton.BackColor = row.Active ? Theme.Good : (entitled || _licenseGrant.SelectedGameId is null ? Theme.Accent : Theme.Violet);
            row.SessionNote.Text = row.Active ? "Live session in progress - keep playing normally." :
                (targeted && _monitoringEnabled()) ? "Waiting for launch or the next game window." :
                row.Game.PlayCount == 0 ? "Monitor one full session to unlock suggestions." : "";
            row.SessionNote.ForeColor = row.Active ? Theme.Good : Theme.Accent;
            // This override is applied last, so it replaces every note set above, including the
            // live-session text.
            if (!entitled && _licenseGrant.SelectedGameId is not null)
            {
                row.SessionNote.Text = "Additional per-game license required to view detailed data and optimize.";
                row.SessionNote.ForeColor = Theme.Violet;
            }
            // The card drawing depends on Active, so it is repainted after each update.
            row.Card.Invalidate();
        }

        if (activeGame is not null)
        {
            _simpleSessionStatus.Text = _reviewRecording()
                ? $"RECORDING {activeGame.ProcessName}  //  {_reviewRecordingStatus()}"
                : $"Benchmarking {activeGame.ProcessName}. Keep playing normally; the score and action plan appear automatically after exit.";
        }
        else
        {
            // With no game running, the status shows the most recent optimization session as the
            // baseline, or setup instructions if there is none.
            GameSession? latest = GetOptimizationSession();
            _simpleSessionStatus.Text = latest is null
                ? "Scan, choose a game, then monitor one complete session. Suggestions unlock when the game closes."
                : $"LATEST BASELINE  //  {latest.GameName}  //  {latest.StartTime:g}  //  {latest.FinalFpsStats.AverageFps:0.0} avg FPS  //  {latest.FinalFpsStats.OnePercentLowFps:0.0} 1% low  //  {latest.FinalFpsStats.P95FrameTimeMs:0.00} ms P95";
        }

        HardwareSnapshot? hw = _latestSnapshot();
        FpsStats? fps = _fpsStats();
        NetworkStats? net = _networkStats();
        NetworkPortSnapshot? np = _networkPorts();
        // Missing hardware or port snapshots are sent to the panel as zeros, so the gauges drop to
        // empty instead of keeping stale values.
        _gamesTelemetryPanel?.SetData(
            (float)fps.CurrentFps,
            hw?.CpuLoadPercent ?? 0f,
            hw?.CpuTempC ?? 0f,
            hw?.GpuLoadPercent ?? 0f,
            hw?.GpuTempC ?? 0f,
            hw?.GpuVramUsedMb ?? 0f,
            hw?.GpuVramTotalMb ?? 0f,
            hw?.RamUsedGb ?? 0f,
            hw?.RamTotalGb ?? 0f,
            net.AveragePingMs,
            np?.ActiveTcpConnections ?? 0,
            np?.ListeningTcpPorts ?? 0);
    }

    /// <summary>A short confirmation of a finished menu action.</summary>
    private void Notify(string title, string message) =>
        MessageBox.Show(this, message, title, MessageBoxButtons.OK, MessageBoxIcon.Information);

    /// <summary>
    /// Reads a report as text, whether it is a plain file or a ".secure" copy protected for the
    /// Windows account; false when it cannot be read or was protected for another account.
    /// </summary>
    private static bool TryReadProtectedText(string path, out string text)
    {
        try
        {
            text = System.Text.Encoding.UTF8.GetString(SecureCaptureStore.ReadFile(path));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            text = "";
            return false;
        }
    }

    private void ShowGameOptions(Button button, InstalledGameProfile game)
    {
        // The menu is built fresh on every click, so check states, report lists and saved layouts
        // always match the current settings.
        ContextMenuStrip menu = Theme.MakeMenu();
        var handlers = new GameMenu { owner = this, menu = menu, game = game };
        // Each toggle reads its initial state from the shared overlay settings, then writes its
        // new value and saves immediately when changed.
        ToolStripMenuItem overlayOptions(string label, Func<OverlaySettings, bool> read, Action<OverlaySettings, bool> write)
        {
            ToolStripMenuItem i = new(label) { Checked = read(_overlaySettings.Current), CheckOnClick = true };
            i.CheckedChanged += (_, _) => { var settings = _overlaySettings.Current; write(settings, i.Checked); SaveOverlaySettings(settings); };
            return i;
        }
        menu.Items.Add(overlayOptions("Show in-game overlay", s => s.Enabled, (s, v) => s.Enabled = v));
        menu.Items.Add(overlayOptions("FPS", s => s.ShowFps, (s, v) => s.ShowFps = v));
        menu.Items.Add(overlayOptions("Frame time", s => s.ShowFrameTime, (s, v) => s.ShowFrameTime = v));
        menu.Items.Add(overlayOptions("CPU", s => s.ShowCpu, (s, v) => s.ShowCpu = v));
        menu.Items.Add(overlayOptions("GPU", s => s.ShowGpu, (s, v) => s.ShowGpu = v));
        menu.Items.Add(overlayOptions("Memory", s => s.ShowMemory, (s, v) => s.ShowMemory = v));
        menu.Items.Add(overlayOptions("Ping and loss", s => s.ShowPing, (s, v) => s.ShowPing = v));
        menu.Items.Add(new ToolStripSeparator());
        ToolStripMenuItem artwork = new("Game artwork");
        artwork.DropDownItems.Add("Use local licensed cover...", null, (_, _) =>
            ChooseGameArtwork(game, false));
        artwork.DropDownItems.Add("Use local licensed page background...", null, (_, _) =>
            ChooseGameArtwork(game, true));
        artwork.DropDownItems.Add(new ToolStripSeparator());
        artwork.DropDownItems.Add("Artwork rights & source", null, (_, _) => MessageBox.Show(this,
            "Only licensed publisher artwork you may use should be selected, for example an official developer press-kit image. DorneVik does not include restricted sub-pages, uses fair low-resolution thumbnails only, monitors it from a safe distance outside the game, and does not redistribute it.",
            "Artwork rights", MessageBoxButtons.OK, MessageBoxIcon.Information));
        menu.Items.Add(artwork);
        menu.Items.Add(new ToolStripSeparator());
        // The scan item stays in the menu but is disabled unless a knowledge profile matches this
        // game's name or process.
        menu.Items.Add("Scan this game for known problems", null, handlers.ShowGameFixes).Enabled = _knowledge.Profiles.Any(item => item.Matches(game.GameName, game.ProcessName));
        // These are plain text tests on the name and process, separate from the GameFamilyCatalog
        // checks used for licensing.
        if (game.GameName.Contains("Call of Duty", StringComparison.OrdinalIgnoreCase) ||
            game.GameName.Contains("Warzone", StringComparison.OrdinalIgnoreCase) ||
            game.ProcessName.StartsWith("cod", StringComparison.OrdinalIgnoreCase))
        {
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Fix Call of Duty settings not saving", null,
                (_, _) => RepairCodSettings(game));
        }
        ToolStripMenuItem reports = new("Monitoring history");
        List<string> gameReports = _reports.ListGameReports(game.GameName, game.ProcessName);
        if (gameReports.Count == 0)
        {
            reports.DropDownItems.Add(new ToolStripMenuItem("No completed sessions yet") { Enabled = false });
        }
        else
        {
            // At most 15 reports are listed, in the order ListGameReports returns them. Any more
            // are reached through "Open all history".
            foreach (string path in gameReports.Take(15))
            {
                // The label uses the file's creation time, not the session's start time.
                string label = $"{File.GetCreationTime(path):yyyy-MM-dd HH:mm}  {Path.GetFileNameWithoutExtension(path)}";
                reports.DropDownItems.Add(label, null, (_, _) => OpenExternalTarget(path));
            }
            if (gameReports.Count > 15)
            {
                reports.DropDownItems.Add(new ToolStripSeparator());
                reports.DropDownItems.Add("Open all history", null, (_, _) => OpenExternalTarget(_reports.ReportsDirectory));
            }
        }
        menu.Items.Add(reports);
        menu.Items.Add("Copy latest game results", null, (_, _) =>
        {
            // The first entry from ListGameReports is taken as the latest report.
            string? latest = _reports.ListGameReports(game.GameName, game.ProcessName).FirstOrDefault();
            // A report for an unentitled game gets the same "no session" message as a missing one.
            if (latest is null || !IsReportEntitled(latest))
            {
                MessageBox.Show(this,
                    $"No completed {game.GameName} session has been recorded yet. Launch the game and finish one benchmark session first.",
                    "No session to copy", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // If the protected text cannot be read, a notice is copied to the clipboard instead of
            // the report body.
            Clipboard.SetText(TryReadProtectedText(latest, out string body) ? body : "DorneVik report is encrypted for another account.");
            _actionLog.Record("game-actions", "copied-results", game.GameName);
            Notify("Copied", $"{game.GameName} results were copied.");
        });
        menu.Items.Add("Open full reports folder", null, (_, _) => OpenExternalTarget(_reports.ReportsDirectory));
        menu.Items.Add("Save current overlay layout...", null, (_, _) =>
        {
            // InputBox returns an empty string on Cancel, and the check below treats that as
            // cancelling.
            string name = Interaction.InputBox("Layout name", "Save overlay layout", "Default");
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }
            try
            {
                _overlaySettings.SaveLayout(name);
                Notify("Overlay layout saved", "You can load it from this game's Overlay menu.");
            }
            catch (Exception ex)
            {
                ShowOverlaySaveError(ex);
            }
        });
        menu.Items.Add("Reset overlay to bottom-right", null, (_, _) =>
        {
            // Clearing the flag makes the next overlay use its default corner instead of the
            // stored position.
            var settings = _overlaySettings.Current;
            settings.HasCustomPosition = false;
            settings.Position = OverlayPosition.BottomRight;
            SaveOverlaySettings(settings);
            Notify("Overlay position reset", "The next overlay starts at the bottom-right corner of the game.");
        });
        if (_overlaySettings.Layouts.Count > 0)
        {
            ToolStripMenuItem loadLayout = new("Load saved layout");
            foreach (SavedOverlayLayout layout in _overlaySettings.Layouts)
            {
                // Each handler captures its own layout name, so every item loads the layout it
                // shows.
                string name = layout.Name;
                loadLayout.DropDownItems.Add(name, null, (_, _) => { _overlaySettings.LoadLayout(name); Notify("Overlay layout loaded", name); });
            }
            menu.Items.Add(loadLayout);
        }
        menu.Items.Add(new ToolStripSeparator());
        ToolStripMenuItem gameData = new("Game data");
        gameData.DropDownItems.Add("Export monitored data...", null, (_, _) => ExportGameData(game));
        gameData.DropDownItems.Add("Import monitored data...", null, (_, _) => ImportGameData(game));
        gameData.DropDownItems.Add("Clear game data", null, (_, _) => ClearGameData(game));
        menu.Items.Add(gameData);
        ToolStripMenuItem backups = new("App backups");
        backups.DropDownItems.Add("Export app backup...", null, (_, _) => ExportAppBackup());
        backups.DropDownItems.Add("Import app backup...", null, (_, _) => ImportAppBackup());
        backups.DropDownItems.Add(new ToolStripSeparator());
        backups.DropDownItems.Add("Create Windows restore point", null, handlers.CreateRestorePoint);
        menu.Items.Add(backups);
        ToolStripMenuItem overlayBackup = new("Layout files");
        overlayBackup.DropDownItems.Add("Export layouts...", null, (_, _) => ExportLayouts());
        overlayBackup.DropDownItems.Add("Import layouts...", null, (_, _) => ImportLayouts());
        menu.Items.Add(overlayBackup);
        menu.Show(button, new Point(0, button.Height));
    }

    private void ChooseGameArtwork(InstalledGameProfile game, bool hero)
    {
        // The file dialog only opens after the user confirms the artwork terms.
        if (MessageBox.Show(this, "Use only artwork you own or have permission to display, such as an official publisher press-kit asset. DorneVik stores the selected image locally and never redistributes it.\n\nContinue?",
            "Licensed game artwork", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
        {
            return;
        }
        using OpenFileDialog dialog = new()
        {
            Title = (hero ? "Choose " : "Choose ") + game.GameName + (hero ? " page background" : " cover"),
            Filter = "Images|*.jpg;*.jpeg;*.png;*.webp|All files|*.*"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        // A false result means the library rejected the image. Nothing else changes, and the rows
        // are refreshed only on success.
        if (!_gameLibrary.SetCustomArtwork(game.GameName, dialog.FileName, hero))
        {
            MessageBox.Show(this, "The image could not be used. Choose a readable JPG, PNG or WebP image at least 240 x 120 pixels.",
                "Artwork not imported", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        RefreshSimpleGameRows();
    }

    private void RepairCodSettings(InstalledGameProfile game)
    {
        // Any running game blocks the repair, not only this one, because the check does not look
        // at which game is active.
        if (IsGameActivelyRunning())
        {
            MessageBox.Show(this, "Close Call of Duty before repairing saved settings. The repair only changes player config file attributes, never a live game process.", "Close game first", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        CodSettingsRepairService repair = new();
        // The diagnosis runs first, and up to eight of its notes are shown, so the user confirms
        // before anything is changed.
        CodSettingsRepairResult diagnosis = repair.Diagnose(game);
        if (MessageBox.Show(this, diagnosis.Summary + "\n\n" + string.Join(Environment.NewLine, diagnosis.Notes.Take(8)) + "\n\nContinue with the safe repair? A backup is made before any Read-only file is changed.",
            "Repair Call of Duty settings", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }
        CodSettingsRepairResult result = repair.Repair(game, true);
        // The log records whether the repair completed or needs attention, together with its
        // summary.
        _actionLog.Record("cod-settings-repair", result.Success ? "completed" : "needs-attention", result.Summary);
        // The result dialog shows up to twelve notes plus every backup path, and the warning icon
        // shows when the repair did not succeed.
        MessageBox.Show(this, result.Summary + "\n\n" + string.Join(Environment.NewLine, result.Notes.Take(12)) +
            (result.BackupFiles.Count > 0 ? "\n\nBackups:\n" + string.Join(Environment.NewLine, result.BackupFiles) : ""),
            "Call of Duty settings repair", MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }
}
