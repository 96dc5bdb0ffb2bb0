/*
 * Refreshes the main dashboard from a set of reading providers and builds and refreshes the
 * optimization tweak rows. RefreshDashboard calls each provider (current game, monitoring flag,
 * FPS, hardware snapshot, network, controllers) once per call. It pushes the results into the
 * banner, the game strip, the labels and the telemetry panels. RefreshTweakStates queries every
 * tweak's state on a worker thread and marshals the results back to the UI thread to update rows
 * in _tweakRows and _systemTweakRows. It then calls ReorderSystemTweaks, which rebuilds _tweakList
 * into pending and enabled sections from the cards held in _systemTweakCards.
 */
using DorneVik.Models;
using DorneVik.Licensing;
using DorneVik.Optimizations;
using DorneVik.Services;
using System.Drawing;

namespace DorneVik.UI;

public sealed partial class MainForm : Form
{
    private void RefreshDashboard()
    {
        // Does nothing while the form is hidden or before the banner exists, so later code can
        // rely on the dashboard controls being built.
        if (!Visible || _activeGameBanner is null) return;
        var game = _currentGame();
        var monitoring = _monitoringEnabled();
        // A profile is looked up only when a game is detected, so every profile-based value below
        // falls back when no game is running.
        var profile = game is null ? null : FindInstalledProfile(game);
        _chooseGameButton.Visible = !HasPickedLicensedGame;
        _monitorButton.Text = monitoring
            ? game is null ? "MONITORING" : "MONITORING LIVE"
            : game is null ? "START MONITORING" : "MONITOR THIS GAME";
        // The width is taken from the measured text plus 38 px of padding, so switching between
        // the four captions never clips the text.
        _monitorButton.Width = TextRenderer.MeasureText(_monitorButton.Text, Theme.HeaderFont).Width + 38;
        _monitorButton.BackColor = monitoring ? Theme.Secondary : Theme.Accent;
        _monitorButton.ForeColor = monitoring ? Theme.Text : Theme.Background;
        var session = _activeSession();
        // Prefers the profile's name, then the window title, then the process name; with no game
        // it shows the waiting or paused wording.
        var gameName = profile?.GameName ?? (game is null ? monitoring ? "Waiting for a game" : "Monitoring paused" : string.IsNullOrWhiteSpace(game.WindowTitle) ? game.ProcessName : game.WindowTitle);
        // A blank or "Unknown" launcher falls back to the profile's launcher, then to "PC". For
        // example, process "foo" with no session and no profile gives "PC  •  foo.exe".
        var meta = game is null
            ? monitoring ? "Launch a game and DorneVik picks it up automatically." : "Turn on monitoring to capture sessions, FPS and gameplay."
            : $"{(string.IsNullOrWhiteSpace(game.Launcher) || game.Launcher == "Unknown" ? profile?.Launcher : game.Launcher) ?? "PC"}  •  {game.ProcessName}.exe{(session is not null ? $"  •  session {session.Duration:h\\:mm\\:ss}" : "")}{(profile is not null ? $"  •  {profile.PlayCount} sessions" : "")}";
        _activeGameBanner.SetGame(gameName, meta,
            game is null ? monitoring ? "WAITING" : "PAUSED" : "PLAYING",
            game is null ? monitoring ? Theme.Warn : Theme.TextDim : Theme.Good,
            profile is null ? null : GetCachedArtwork(profile, hero: false),
            profile is null ? null : GetCachedArtwork(profile, hero: true));
        // Only games verified this scan are listed, with the current profile first (true sorts
        // before false when descending), then the most recently played, then play count, then
        // name, capped at 12.
        var stripGames = _gameLibrary.Games.Where(game => game.VerifiedThisScan).OrderByDescending(game => profile is not null && ReferenceEquals(game, profile)).ThenByDescending(game => game.LastPlayedAt ?? DateTime.MinValue).ThenByDescending(game => game.PlayCount).ThenBy(game => game.GameName).Take(12).ToList();
        // The signature joins each shown game's name and artwork path plus the current profile
        // name. SetGames runs only when the list, its artwork or the highlighted game changes, not
        // on every refresh.
        var signature = string.Join("|", stripGames.Select(game => game.GameName + game.ArtworkPath)) + "|" + profile?.GameName;
        if (signature != _overviewStripSignature)
        {
            _overviewStripSignature = signature;
            _overviewGameStrip!.SetGames(stripGames.Select(game => (game, GetCachedArtwork(game, false), profile is not null && ReferenceEquals(game, profile))));
        }
        _gameLabel.Text = !monitoring ? "Monitoring paused" : game is null ? "Monitoring • waiting" : "Monitoring live";
        _gameLabel.ForeColor = !monitoring ? Theme.TextDim : game is null ? Theme.Warn : Theme.Good;
        // CR becomes a space and LF becomes a bullet separator, so a multi-line status fits on one
        // label line.
        _backgroundStatusLabel.Text = _backgroundStatus().Replace("\r", " ").Replace("\n", "  •  ");
        var fps = _fpsStats();
        // A current FPS of zero or below shows "--" rather than 0.
        _fpsLabel.Text = fps.CurrentFps > 0 ? $"{fps.CurrentFps:0}" : "--";
        // Averages are shown only once frames have been counted; before that the text says whether
        // a game is present.
        _fpsDetailLabel.Text = fps.FrameCount > 0 ? $"avg {fps.AverageFps:0} • 1% low {fps.OnePercentLowFps:0} • {fps.AverageFrameTimeMs:0.0} ms" : game is null ? "Waiting for a game" : "Capturing…";
        var snapshot = _latestSnapshot();
        // Without a snapshot the hardware labels keep their previous text.
        if (snapshot is not null)
        {
            _cpuLabel.Text = $"{snapshot.CpuLoadPercent:0}%  {snapshot.CpuTempC:0}°C";
            _cpuDetailLabel.Text = $"{snapshot.CpuClockMhz:0} MHz • {snapshot.CpuPowerWatts:0} W • fan {snapshot.CpuFanRpm:0} RPM";
            // CPU colour thresholds: above 90 °C is bad and above 80 °C is a warning, so 85 °C
            // shows as a warning.
            _cpuLabel.ForeColor = snapshot.CpuTempC > 90 ? Theme.Bad : snapshot.CpuTempC > 80 ? Theme.Warn : Theme.Violet;
            _gpuLabel.Text = $"{snapshot.GpuLoadPercent:0}%  {snapshot.GpuTempC:0}°C";
            _gpuDetailLabel.Text = $"{snapshot.GpuCoreClockMhz:0} MHz • {snapshot.GpuPowerWatts:0} W • hotspot {snapshot.GpuHotspotTempC:0}°C";
            // GPU thresholds are lower than the CPU's: above 85 °C is bad and above 78 °C is a
            // warning.
            _gpuLabel.ForeColor = snapshot.GpuTempC > 85 ? Theme.Bad : snapshot.GpuTempC > 78 ? Theme.Warn : Theme.Good;
            _ramLabel.Text = $"{snapshot.RamUsedGb:0.0} / {snapshot.RamTotalGb:0} GB";
            // VRAM is divided by 1024 to show GB and only appears when a total is reported, e.g.
            // 4096 of 8192 MB shows "VRAM 4.0/8.0 GB".
            _ramDetailLabel.Text = $"{snapshot.RamLoadPercent:0}% used{(snapshot.GpuVramTotalMb > 0 ? $" • VRAM {snapshot.GpuVramUsedMb / 1024:0.0}/{snapshot.GpuVramTotalMb / 1024:0.0} GB" : "")}";
            _ramLabel.ForeColor = snapshot.RamLoadPercent > 92 ? Theme.Bad : Theme.Warn;
            // The fan sensor count decides between "No fan sensors" and an RPM reading, and the
            // reading shown is the highest of the four fan values.
            var fanSensorCount = snapshot.Sensors.Count(sensor => sensor.SensorType.Equals("Fan", StringComparison.OrdinalIgnoreCase));
            var primaryFan = Math.Max(Math.Max(snapshot.GpuFanRpm, snapshot.CpuFanRpm), Math.Max(snapshot.SystemFanRpm, snapshot.PumpRpm));
            _fanLabel.Text = fanSensorCount == 0 ? "No fan sensors" : $"{primaryFan:0} RPM";
            _fanDetailLabel.Text = $"CPU {snapshot.CpuFanRpm:0} • GPU {snapshot.GpuFanRpm:0} • case {snapshot.SystemFanRpm:0} • pump {snapshot.PumpRpm:0}";
        }
        var network = _networkStats();
        var ports = _networkPorts();
        _netLabel.Text = network.SampleCount > 0 ? $"{network.AveragePingMs:0} ms" : "--";
        _netDetailLabel.Text = $"{(network.SampleCount > 0 ? $"jitter {network.JitterMs:0.#} ms • " : "")}{ports?.ActiveTcpConnections ?? 0} TCP • {ports?.ListeningTcpPorts ?? 0} listening";
        // Average pings above 60 ms are shown as a warning.
        _netLabel.ForeColor = network.AveragePingMs > 60 ? Theme.Warn : Theme.Accent;
        // Both telemetry panels receive the same values, with zeros when no snapshot exists. The
        // telemetry page panel is null-conditional because it may not be built yet.
        _overviewTelemetryPanel!.SetData((float)fps.CurrentFps, snapshot?.CpuLoadPercent ?? 0, snapshot?.CpuTempC ?? 0, snapshot?.GpuLoadPercent ?? 0, snapshot?.GpuTempC ?? 0, snapshot?.GpuVramUsedMb ?? 0, snapshot?.GpuVramTotalMb ?? 0, snapshot?.RamUsedGb ?? 0, snapshot?.RamTotalGb ?? 0, network.AveragePingMs, ports?.ActiveTcpConnections ?? 0, ports?.ListeningTcpPorts ?? 0);
        _telemetryPageLivePanel?.SetData((float)fps.CurrentFps, snapshot?.CpuLoadPercent ?? 0, snapshot?.CpuTempC ?? 0, snapshot?.GpuLoadPercent ?? 0, snapshot?.GpuTempC ?? 0, snapshot?.GpuVramUsedMb ?? 0, snapshot?.GpuVramTotalMb ?? 0, snapshot?.RamUsedGb ?? 0, snapshot?.RamTotalGb ?? 0, network.AveragePingMs, ports?.ActiveTcpConnections ?? 0, ports?.ListeningTcpPorts ?? 0);
        _overviewSensors!.SetData(snapshot);
        // Only connected controllers are counted. Indexes are shown 1-based, and the battery level
        // is added only for wireless controllers.
        var controllers = _controllers.Poll().Where(p => p.Connected).ToList();
        _controllerLabel.Text = controllers.Count == 0 ? "None" : $"{controllers.Count} connected";
        _controllerDetailLabel.Text = controllers.Count == 0 ? "Plug in or pair a controller" : string.Join(" • ", controllers.Select(c => $"#{c.Index + 1} {c.BatteryType}" + (c.IsWireless ? " (" + c.BatteryLevel + ")" : "")));
        RefreshOverviewHistory(false);
    }

    /// <summary>
    /// The state label starts as "..." until RefreshTweakStates fills it in. The row is registered
    /// by tweak Id, replacing any earlier row for the same Id.
    /// </summary>
    private Control BuildTweakRow(Tweak tweak)
    {
        var card = Theme.MakeCard();
        // Width is the list's client width less 30 px and the scroll bar, with a minimum of 260.
        // It is recomputed against the real parent once the card is attached.
        card.Width = Math.Max(260, _tweakList!.ClientSize.Width - 30 - SystemInformation.VerticalScrollBarWidth);
        card.Height = 86;
        card.ParentChanged += (_, _) =>
        {
            if (card.Parent is not null)
                card.Width = Math.Max(260, card.Parent.ClientSize.Width - 30 - SystemInformation.VerticalScrollBarWidth);
        };
        // Pro tweaks get a disabled checkbox unless the license tier is paid.
        var cb = new CheckBox { Text = tweak.Name, Font = Theme.HeaderFont, ForeColor = Theme.Text, AutoSize = true, Location = new Point(12, 10), BackColor = Color.Transparent, Enabled = !tweak.RequiresPro || _licenseTier.IsPaid() };
        var riskColor = tweak.Risk == RiskLevel.Safe ? Theme.Good : tweak.Risk == RiskLevel.Moderate ? Theme.Warn : Theme.Bad;
        var risk = Theme.MakeLabel($"[{tweak.Risk}]{(tweak.RequiresRestart ? " [Restart]" : "")}", Theme.BodyFont, riskColor);
        risk.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        risk.Location = new Point(card.Width - 245, 12);
        // The PRO tag is added only when the tier is exactly Free.
        if (tweak.RequiresPro && _licenseTier == LicenseTier.Free)
        {
            risk.Text += " [PRO]";
            risk.ForeColor = Theme.Violet;
        }
        var state = Theme.MakeLabel("...", Theme.BodyFont, Theme.TextDim);
        state.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        state.Location = new Point(card.Width - 105, 12);
        var desc = Theme.MakeLabel(tweak.Description, Theme.BodyFont, Theme.TextDim);
        desc.Location = new Point(12, 36);
        desc.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        desc.MaximumSize = Size.Empty;
        desc.AutoEllipsis = true;
        desc.AutoSize = false;
        // The description has a fixed 44 px height with ellipsis; the full text plus the benefit
        // is available in the tooltip.
        desc.Size = new Size(card.Width - 24, 44);
        var tip = new ToolTip();
        tip.SetToolTip(desc, tweak.Description + "\n\nBenefit: " + tweak.Benefit);
        tip.SetToolTip(cb, tweak.Benefit);
        card.Controls.AddRange([cb, risk, state, desc]);
        // On resize the right-hand labels track the card edge, but minimum lefts keep them from
        // sliding over the checkbox on narrow cards.
        card.SizeChanged += (_, _) =>
        {
            desc.Width = Math.Max(200, card.ClientSize.Width - 24);
            risk.Left = Math.Max(220, card.ClientSize.Width - 245);
            state.Left = Math.Max(160, card.ClientSize.Width - state.Width - 12);
        };
        _tweakRows[tweak.Id] = (cb, state);
        return card;
    }

    private void RefreshTweakStates()
    {
        // Returns at once when StartOperation declines the "tweak-states" key.
        if (!StartOperation("tweak-states")) return;
        UseWaitCursor = true;
        var task = Task.Run(() =>
        {
            // GetState runs for every tweak off the UI thread. ToDictionary throws if two tweaks
            // share an Id.
            var states = _engine.Tweaks.ToDictionary(t => t.Id, t => _engine.GetState(t));
            // Control updates must happen on the UI thread, so the results are posted back with
            // BeginInvoke.
            BeginInvoke(() =>
            {
                foreach (var (id, state) in states)
                {
                    if (_tweakRows.TryGetValue(id, out var row))
                    {
                        row.State.Text = state switch { TweakState.Applied => "APPLIED", TweakState.NotApplied => "not applied", TweakState.NotApplicable => "n/a", _ => "unknown" };
                        row.State.ForeColor = state == TweakState.Applied ? Theme.Good : Theme.TextDim;
                        // Rows that are not applied start checked, so ApplyChecked targets them by
                        // default.
                        row.Box.Checked = state == TweakState.NotApplied;
                    }
                    if (_systemTweakRows.TryGetValue(id, out var card))
                    {
                        var tweak = _engine.Tweaks.First(item => item.Id.Equals(id, StringComparison.Ordinal));
                        var active = state == TweakState.Applied;
                        var inactive = state == TweakState.NotApplied;
                        card.State.Text = state switch { TweakState.Applied => "ON / APPLIED", TweakState.NotApplied => "OFF / NOT APPLIED", TweakState.NotApplicable => "NOT AVAILABLE", _ => "CHECK FAILED" };
                        card.State.ForeColor = active ? Theme.Good : Theme.TextDim;
                        // An applied tweak without SupportsDisable shows "WINDOWS DEFAULT", but
                        // the rule below leaves that button disabled.
                        card.Apply.Text = state switch { TweakState.Applied => tweak.SupportsDisable ? "TURN OFF" : "WINDOWS DEFAULT", TweakState.NotApplied => "TURN ON", _ => "RECHECK" };
                        card.Apply.BackColor = active ? Theme.Bad : Theme.Accent;
                        // Traced: Applied needs SupportsDisable, NotApplied and Unknown are
                        // allowed, and NotApplicable is never enabled. A pro tweak also needs a
                        // paid tier.
                        card.Apply.Enabled = (active || inactive || state == TweakState.Unknown) && (!active || tweak.SupportsDisable) && (!tweak.RequiresPro || _licenseTier.IsPaid());
                    }
                }

                // Reordering runs after all labels are updated, in the same UI-thread callback.
                ReorderSystemTweaks(states);
                UseWaitCursor = false;
            });
        });
        // On failure the wait cursor is cleared and the error message is shown.
        ObserveOperation("tweak-states", task, ex =>
        {
            UseWaitCursor = false;
            MessageBox.Show(this, "Could not refresh optimization states.\n\n" + ex.Message, "Operation failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        });
    }

    private void ReorderSystemTweaks(IReadOnlyDictionary<string, TweakState> states)
    {
        var totalTweaks = _engine.Tweaks.Count;
        // Pending covers every non-applied state plus tweaks missing from the states. Both lists
        // sort by risk, category and name. With 10 tweaks and 7 applied, the button reads "7 OF 10
        // ENABLED  /  REVIEW 3".
        var pending = _engine.Tweaks
            .Where(tweak => states.TryGetValue(tweak.Id, out var state) && state != TweakState.Applied)
            .Concat(_engine.Tweaks.Where(tweak => !states.ContainsKey(tweak.Id)))
            .OrderBy(tweak => tweak.Risk)
            .ThenBy(tweak => tweak.Category)
            .ThenBy(tweak => tweak.Name)
            .ToList();
        var enabled = _engine.Tweaks
            .Where(tweak => states.TryGetValue(tweak.Id, out var state) && state == TweakState.Applied)
            .OrderBy(tweak => tweak.Risk)
            .ThenBy(tweak => tweak.Category)
            .ThenBy(tweak => tweak.Name)
            .ToList();

        _optimizationSummaryLabel.Text = $"OPTIMIZATION COVERAGE  //  {enabled.Count} OF {totalTweaks} ENABLED";
        _optimizationSummaryButton.Text = enabled.Count == totalTweaks ? $"{totalTweaks} OF {totalTweaks} ENABLED" : $"{enabled.Count} OF {totalTweaks} ENABLED  /  REVIEW {pending.Count}";
        _optimizationSummaryButton.ForeColor = pending.Count == 0 ? Theme.Good : Theme.Text;
        _optimizationCoverageChart.SetData(enabled.Count, pending.Count, totalTweaks);

        // Layout is suspended while the list is cleared and refilled from _systemTweakCards; a
        // tweak without a card is skipped.
        _tweakList!.SuspendLayout();
        var oldSectionLabels = _tweakList.Controls.OfType<Label>().ToList();
        _tweakList.Controls.Clear();
        foreach (var oldLabel in oldSectionLabels) oldLabel.Dispose();
        if (pending.Count > 0)
        {
            _tweakList.Controls.Add(MakeTweakSectionLabel("NOT ENABLED  //  REVIEW FIRST", Theme.Warn));
            foreach (var tweak in pending)
                if (_systemTweakCards.TryGetValue(tweak.Id, out var card)) _tweakList.Controls.Add(card);
        }
        if (enabled.Count > 0)
        {
            _tweakList.Controls.Add(MakeTweakSectionLabel("ENABLED  //  CURRENTLY APPLIED", Theme.Good));
            foreach (var tweak in enabled)
                if (_systemTweakCards.TryGetValue(tweak.Id, out var card)) _tweakList.Controls.Add(card);
        }
        _tweakList.ResumeLayout(true);
    }

    private static Label MakeTweakSectionLabel(string text, Color color)
    {
        var label = Theme.MakeLabel(text, Theme.HeaderFont, color);
        label.Margin = new Padding(4, 16, 4, 4);
        return label;
    }
    /// <summary>
    /// Applying and reverting share RunTweakBatch, differing only in the apply flag.
    /// </summary>
    private void ApplyChecked() => RunTweakBatch(apply: true);
    private void RevertChecked() => RunTweakBatch(apply: false);
}
