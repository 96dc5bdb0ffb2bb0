/*
 * Builds the plain-text reports for the hardware and upgrade views and runs two one-off actions:
 * copying the overview and a drive scan. Each long task first claims a named operation key with
 * StartOperation, which refuses a second concurrent run of the same key. The work then runs on a
 * thread-pool task, and the result reaches the controls only through BeginInvoke. ObserveOperation
 * is handed the same key, the task and a failure callback, while the drive scan releases its key
 * through FinishOperation. The shared fields _systemOverview, _latestHardwareInventory and
 * _upgradeText carry results between these methods, and CopySystemOverview reads whatever text the
 * last hardware scan left behind.
 */
using DorneVik.Reports;
using DorneVik.Services;
using DorneVik.Models;

namespace DorneVik.UI;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// When closeWhenScanCompletes is true, the details window is closed after the scan either
    /// succeeds or fails, so the scan can run as a one-shot refresh behind that window.
    /// </summary>
    private void RefreshHardwareTab(bool closeWhenScanCompletes = false)
    {
        // A false result means the "hardware" key is already taken, so only the status text
        // changes and no second scan starts.
        if (!StartOperation("hardware"))
        {
            // The property pattern covers both a null field and a disposed control.
            if (_systemOverview is { IsDisposed: false }) _systemOverview.SetLoading("A system inventory scan is already running.");
            return;
        }
        // The control is captured in a local so the background closure and both callbacks work on
        // the same instance even if the field is reassigned later.
        var scanOutput = _systemOverview!;
        scanOutput.SetLoading("Scanning local system information...");
        // The window is captured now so that the window open when the scan started is the one that
        // gets closed, not one opened afterwards.
        var autoCloseWindow = closeWhenScanCompletes ? _systemDetailsWindow : null;
        // Nothing in this lambda touches a control until the BeginInvoke call, because it runs off
        // the UI thread.
        var task = Task.Run(() =>
        {
            // One inventory snapshot feeds every analyzer below, so advice, tier, ranking and the
            // text all describe the same reading.
            var inv = _inventoryService.Read(true);
            var advice = _advisor.Analyze(inv);
            var capability = _capability.Analyze(inv);
            var ranking = new HardwareCompetitiveRankingService().Rank(inv);
            var diagnostics = _captureSystemDiagnostics();
            // Up to 500 recent action-log entries are read, then filtered further down to failures
            // only.
            var actionErrors = _actionLog.ReadRecent(500);
            // These lines become the text passed to SetData. Cache sizes are divided by 1024d, so
            // an L3 of 16384 KB prints as "16.0 MB".
            var lines = new List<string>
            {
                "=== SYSTEM INVENTORY ===",
                "",
                $"OS:           {inv.OsVersion} / build {inv.OsBuild} / {inv.OsArchitecture}",
                $"Boot:         {inv.BiosMode}, Secure Boot {(inv.SecureBootEnabled ? "on" : "off")}, TPM {(inv.TpmPresent ? "present" : "not detected")}",
                $"System:       {inv.SystemType}{(inv.IsVirtualMachine ? " [VIRTUAL MACHINE]" : "")}",
                $"Last boot:    {inv.LastBootTime?.ToString("yyyy-MM-dd HH:mm") ?? "unknown"}",
                $"Power:        {inv.ActivePowerPlan}, Game Mode {(inv.GameModeEnabled ? "on" : "off")}, HAGS mode {inv.HardwareGpuSchedulingMode}",
                "",
                $"CPU:          {inv.CpuName}",
                $"              {inv.CpuCores} cores / {inv.CpuThreads} threads @ {inv.CpuMaxClockGhz:0.0} GHz; socket {inv.CpuSocket}; {inv.CpuAddressWidth}-bit",
                $"              L2 {inv.CpuL2CacheKb / 1024d:0.0} MB / L3 {inv.CpuL3CacheKb / 1024d:0.0} MB; firmware virtualization {(inv.CpuVirtualizationFirmwareEnabled ? "enabled" : "off")}",
                $"GPU:          {inv.GpuName}  ({inv.GpuVramGb:0.#} GB VRAM, {inv.GpuDacType})",
                $"              Driver {inv.GpuDriverVersion}{(inv.GpuDriverDate.HasValue ? $" ({inv.GpuDriverDate:yyyy-MM-dd})" : "")}; status {inv.GpuStatus}; {inv.GpuCurrentBitsPerPixel}-bit output",
                $"Motherboard:  {inv.MotherboardManufacturer} {inv.MotherboardModel}",
                $"BIOS:         {inv.BiosVersion}{(inv.BiosDate.HasValue ? $"  ({inv.BiosDate:yyyy-MM-dd})" : "")}",
                $"RAM:          {inv.RamTotalGb:0} GB, {inv.RamSticks} stick(s), rated {inv.RamSpeedMhz} MHz, running {inv.RamConfiguredSpeedMhz} MHz - {inv.RamChannelConfig}",
                $"Network:      {inv.NetworkAdapterName} ({inv.NetworkLinkSpeedMbps:0} Mbps{(inv.IsWifi ? ", Wi-Fi" : ", wired")})",
                $"              Driver {inv.NetworkDriverVersion}{(inv.NetworkDriverDate.HasValue ? $" ({inv.NetworkDriverDate:yyyy-MM-dd})" : "")}",
                $"Pagefile:     {(inv.PageFileSystemManaged ? "Windows-managed" : "manually configured")}",
                "",
                "=== REALISTIC GAMING CAPABILITY ===",
                $"Tier: {capability.OverallLevel}",
                capability.Summary,
                "Most likely limit: " + capability.LimitingComponent
            };
            // The warnings block is only emitted when collection reported problems, which keeps
            // the report free of an empty heading.
            if (inv.CollectionWarnings.Count > 0)
            {
                lines.Add("");
                lines.Add("=== INVENTORY COLLECTION WARNINGS ===");
                lines.AddRange(inv.CollectionWarnings.Select(warning => "  - " + warning));
            }
            // Each target adds two lines: its expectation with a confidence percentage, then its
            // recommended settings.
            foreach (var target in capability.Targets)
            {
                lines.Add($"  {target.Name}: {target.Expectation} ({target.Confidence}% inventory confidence)");
                lines.Add("    Settings: " + target.RecommendedSettings);
            }
            lines.Add("");
            lines.Add("=== COMPETITIVE COMPONENT RANKING (1-10) ===");
            lines.Add($"Overall: {ranking.OverallScore}/10");
            // Each ranked component adds one line that pairs its measured value with the reference
            // it was scored against.
            foreach (var item in ranking.Components) lines.Add($"{item.Component}: {item.Score}/10 - {item.Measured} Reference: {item.EliteReference}");
            if (capability.Limits.Count > 0)
            {
                lines.Add("Hard limits:");
                lines.AddRange(capability.Limits.Select(limit => "  - " + limit));
            }
            lines.AddRange(new[] { "Storage devices:" });
            // The RPM suffix appears only for a positive spindle speed, so a drive reporting 0
            // gets no RPM text.
            foreach (var d in inv.StorageDevices) lines.Add(
                $"  - {d.Model}  {d.SizeGb:0} GB  [{d.MediaType}/{d.BusType}/{d.Connection}]  " +
                $"health {d.HealthStatus}, firmware {d.FirmwareRevision}" +
                (d.SpindleSpeedRpm > 0 ? $", {d.SpindleSpeedRpm} RPM" : ""));
            lines.Add("Volumes:");
            foreach (var d in inv.StorageVolumes) lines.Add(
                $"  - {d.DriveLetter} {d.Label} {d.FileSystem}: {d.FreeGb:0.0}/{d.TotalGb:0.0} GB free ({d.FreePercent:0}%)");
            lines.Add("");
            lines.Add("RAM modules:");
            foreach (var m in inv.RamModules) lines.Add($"  - {m.Slot} / {m.Bank}: {m.Manufacturer} {m.PartNumber}, {m.CapacityGb:0} GB, rated {m.RatedSpeedMhz} MHz, configured {m.ConfiguredSpeedMhz} MHz");
            lines.Add("");
            lines.Add("Displays:");
            // Refresh rate, maximum rate and bit depth are each appended only when positive. A
            // display reporting a 0 Hz refresh rate therefore shows just its name and resolution.
            foreach (var display in inv.Monitors)
                lines.Add($"  - {display.Name}  {display.Width}x{display.Height}" +
                    (display.RefreshRateHz > 0 ? $" @ {display.RefreshRateHz} Hz" : "") +
                    (display.MaximumRefreshRateHz > 0 ? $" (supported max {display.MaximumRefreshRateHz} Hz)" : "") +
                    (display.BitsPerPixel > 0 ? $" / {display.BitsPerPixel}-bit" : "") +
                    (display.IsPrimary ? "  [primary]" : ""));
            lines.Add("");
            lines.Add("Installed game clients and libraries:");
            // The placeholder line covers the empty case, and the loop below then adds nothing.
            if (inv.GameClients.Count == 0) lines.Add("  - No supported game client was detected.");
            foreach (var client in inv.GameClients)
            {
                lines.Add($"  - {client.Name} {client.Version} [{(client.Running ? "running" : "not running")}] {client.InstallPath}");
                foreach (var path in client.LibraryPaths) lines.Add("      Library: " + path);
                lines.Add("      Policy: " + client.OptimizationNotes);
            }
            lines.Add("");
            lines.Add("GPU software stack:");
            if (inv.GpuSoftware.Count == 0) lines.Add("  - No named vendor control software was detected.");
            foreach (var software in inv.GpuSoftware)
                lines.Add($"  - {software.Vendor}: {software.Name} {software.Version} " +
                    $"[{(software.Running ? "running" : "not running")}] {software.InstallPath}");
            // Each upscaler and latency feature is printed as "supported" or "n/a" from the vendor
            // profile flags.
            lines.Add($"  Profile: {inv.GpuProfile.Vendor}; " +
                $"Reflex {(inv.GpuProfile.SupportsReflex ? "supported" : "n/a")}; " +
                $"DLSS {(inv.GpuProfile.SupportsDlss ? "supported" : "n/a")}; " +
                $"XeSS {(inv.GpuProfile.SupportsXess ? "supported" : "n/a")}; " +
                $"FSR {(inv.GpuProfile.SupportsFsr ? "supported" : "n/a")}");
            lines.Add("  Official driver: " + inv.GpuProfile.DriverDownloadUrl);
            lines.Add("  Official settings: " + inv.GpuProfile.OfficialSettingsUrl);
            lines.Add("");
            lines.Add("Windows gaming stack:");
            lines.Add("  Game Mode: " + (inv.WindowsGaming.GameModeEnabled ? "on" : "off"));
            lines.Add($"  HAGS mode: {inv.WindowsGaming.HagsMode}");
            lines.Add("  Windowed optimizations: " +
                (inv.WindowsGaming.WindowedOptimizationsEnabled ? "enabled" : "off/unknown"));
            lines.Add("  VRR optimization: " +
                (inv.WindowsGaming.VrrOptimizationEnabled ? "enabled" : "off/unknown"));
            lines.Add("  Auto HDR: " + (inv.WindowsGaming.AutoHdrEnabled ? "enabled" : "off"));
            lines.Add("  HDR active: " + (inv.WindowsGaming.HdrActive ? "yes" : "no"));
            lines.Add("");
            lines.Add("Relevant installed drivers:");
            // The drivers are sorted by class and then by device for a stable reading order. The
            // list is capped at 100 entries to bound the report length.
            foreach (var driver in inv.Drivers.OrderBy(d => d.DeviceClass).ThenBy(d => d.Device).Take(100))
                lines.Add($"  - [{driver.DeviceClass}] {driver.Device}: {driver.Version}" +
                    $"{(driver.Date.HasValue ? $" ({driver.Date:yyyy-MM-dd})" : "")}, " +
                    $"{(driver.IsSigned == true ? "signed" : driver.IsSigned == false ? "unsigned" : "signature unknown")}" +
                    $", {driver.Provider}");
            lines.Add("");
            lines.Add("Gaming-relevant system and registry state:");
            foreach (var setting in inv.GamingSettings)
            {
                lines.Add($"  - {setting.Area}: {setting.Value}");
                lines.Add($"    {setting.Interpretation}");
            }
            lines.Add("");
            lines.Add("=== UPGRADE & CONFIGURATION ADVICE ===");
            lines.Add("");
            // An empty advice list yields only this line, and the loop below adds nothing.
            if (advice.Count == 0) lines.Add("No issues found - this system is well configured for gaming.");
            foreach (var a in advice)
            {
                // Severity is drawn as repeated '!', so a severity of 3 prints as "[!!!]". new
                // string throws ArgumentOutOfRangeException for a negative count.
                lines.Add($"[{new string('!', a.Severity)}] {a.Component}: {a.Issue}");
                lines.Add("     Fix:    " + a.Suggestion);
                lines.Add("     Impact: " + a.Impact);
                // The verified-tweak note is appended only when TweakId is non-null.
                lines.Add($"     Method: {a.Remediation}{(a.TweakId != null ? " (verified tweak: " + a.TweakId + ")" : "")}");
                if (a.OfficialUrl != null) lines.Add("     Official: " + a.OfficialUrl);
                lines.Add("");
            }
            lines.Add("");
            lines.Add("=== LATEST SYSTEM & APP ERRORS ===");
            // Only the 25 newest Windows events are listed, newest first.
            foreach (var item in diagnostics.Events.OrderByDescending(item => item.CreatedAt).Take(25))
                lines.Add($"{item.CreatedAt:g} [Windows {item.EventId}] {item.Provider}: {item.Message}");
            // Action-log entries are kept when Phase contains "fail", "error" or "blocked",
            // ignoring case. Up to 25 are taken in the order ReadRecent returned them, without
            // re-sorting.
            foreach (var entry in actionErrors
                .Where(entry => entry.Phase.Contains("fail", StringComparison.OrdinalIgnoreCase) ||
                               entry.Phase.Contains("error", StringComparison.OrdinalIgnoreCase) ||
                               entry.Phase.Contains("blocked", StringComparison.OrdinalIgnoreCase)).Take(25))
                lines.Add($"{entry.Timestamp.LocalDateTime:g} [DorneVik] {entry.Action} {entry.Phase}: {entry.Details}");
            // BeginInvoke posts the update to the form's UI thread, because SetData and Height
            // must not be touched from the worker.
            BeginInvoke(new Action(() =>
            {
                // The overview may have been closed during the scan, and updating a disposed
                // control would throw.
                if (!scanOutput.IsDisposed)
                {
                    scanOutput.SetData(inv, capability, advice, diagnostics, actionErrors, string.Join(Environment.NewLine, lines));
                    // The cached inventory is replaced only when the result was actually shown.
                    _latestHardwareInventory = inv;
                    // The height grows by 92 per advice item and by 66 per error line, with the
                    // error count capped at 25. For example, 4 advice items with 10 events and 3
                    // matching log entries gives 1200 + 368 + 13 × 66 = 2426.
                    scanOutput.Height = Math.Max(960, 1200 + advice.Count * 92 + Math.Min(25, diagnostics.Events.Count + actionErrors.Count(entry =>
                        entry.Phase.Contains("fail", StringComparison.OrdinalIgnoreCase) ||
                        entry.Phase.Contains("error", StringComparison.OrdinalIgnoreCase) ||
                        entry.Phase.Contains("blocked", StringComparison.OrdinalIgnoreCase))) * 66);
                }
                // The window is closed even when the overview was disposed, so the auto-close
                // request is always honoured.
                if (closeWhenScanCompletes && autoCloseWindow is { IsDisposed: false }) autoCloseWindow.Close();
            }));
        });
        // The failure callback reports the exception text and applies the same auto-close rule as
        // the success path.
        ObserveOperation("hardware", task, ex =>
        {
            if (!scanOutput.IsDisposed) scanOutput.SetError("FAILED: system inventory did not complete.\n" + ex.Message);
            if (closeWhenScanCompletes && autoCloseWindow is { IsDisposed: false }) autoCloseWindow.Close();
        });
    }
    /// <summary>
    /// Copies the text from the most recent hardware scan. It does nothing when no overview control
    /// exists.
    /// </summary>
    private void CopySystemOverview()
    {
        if (_systemOverview is null || _systemOverview.IsDisposed) return;
        // ExternalException covers a clipboard held open by another process, and
        // InvalidOperationException covers a caller not on an STA thread. Both are shown to the
        // user as a warning, not thrown.
        try
        {
            Clipboard.SetText(_systemOverview.CopyText);
            MessageBox.Show(this, "The complete system information was copied to the clipboard.",
                "System info copied", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException or InvalidOperationException)
        {
            MessageBox.Show(this, "The system information could not be copied.\n\n" + ex.Message,
                "Copy failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
    /// <summary>
    /// Unlike the other operations, this one reports completion itself through FinishOperation on
    /// every path after the key is claimed.
    /// </summary>
    private async Task ScanWindowsDriveAsync()
    {
        if (!StartOperation("drive-scan")) return;
        // For a system directory such as C:\Windows\system32, the root is "C:\". Without one (Mono
        // has none), the SystemDrive variable names the drive, such as "C:".
        var drive = Environment.SystemDirectory.Length > 0 ? Path.GetPathRoot(Environment.SystemDirectory) : Environment.GetEnvironmentVariable("SystemDrive");
        if (string.IsNullOrWhiteSpace(drive))
        {
            // FinishOperation releases the key here, so a later scan is not blocked by this early
            // exit.
            FinishOperation("drive-scan", "failed", "Windows system drive could not be identified.");
            return;
        }
        UseWaitCursor = true;
        try
        {
            // The trailing separator is trimmed so "C:\" becomes "C:", giving the command line "C:
            // /scan", chkdsk's online read-only scan mode. The third argument, 180000, bounds how
            // long the run may take.
            var result = await Task.Run(() => DorneVik.Optimizations.CommandRunner.Run("chkdsk.exe", drive.TrimEnd(Path.DirectorySeparatorChar) + " /scan", 180000));
            // Only exit code 0 counts as passed, and every other code is reported as a failure
            // with chkdsk's own output.
            var passed = result.ExitCode == 0;
            FinishOperation("drive-scan", passed ? "completed" : "failed", result.Output.Trim());
            MessageBox.Show(this,
                passed
                    ? $"Windows completed a read-only online scan of {drive}\n\n{result.Output.Trim()}"
                    : $"The drive scan could not complete.\n\n{result.Output.Trim()}",
                "Windows drive scan", MessageBoxButtons.OK,
                passed ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            // GetBaseException unwraps any wrapping exception so the innermost message is logged
            // and shown.
            FinishOperation("drive-scan", "failed", ex.GetBaseException().Message);
            MessageBox.Show(this, "The read-only drive scan could not complete.\n\n" + ex.GetBaseException().Message,
                "Drive scan failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { UseWaitCursor = false; }
    }
    /// <summary>
    /// Builds the upgrade report from the current inventory, the latest snapshot and the last of
    /// the recent sessions, then writes it into _upgradeText.
    /// </summary>
    private void RefreshUpgradesTab()
    {
        // A second request only changes the text, and the running analysis is left to finish.
        if (!StartOperation("upgrades"))
        {
            _upgradeText!.Text = "Upgrade analysis is already running...";
            return;
        }
        var task = Task.Run(() =>
        {
            // LastOrDefault yields null when no sessions exist, so the advisor then receives no
            // session.
            var sessions = _reports.LoadRecentSessions(12);
            var inventory = _inventoryService.Read(true);
            // _latestSnapshot is a delegate invoked here on the worker thread, so its value is
            // read when the analysis runs.
            var plan = _upgradeAdvisor.Analyze(inventory, _latestSnapshot(), sessions.LastOrDefault());
            var lines = new List<string>
            {
                "=== DORNEVIK HARDWARE UPGRADE ANALYZER ===",
                plan.Summary,
                plan.EvidenceSummary,
                "",
                "Estimated gains are workload-sensitive ranges, not promises. Buy only after repeated gameplay measurements show the same limiting component.",
                ""
            };
            // An empty plan gets two fallback lines pointing to configuration checks instead of
            // purchases.
            if (plan.Recommendations.Count == 0)
            {
                lines.Add("No high-confidence hardware purchase is indicated by the current inventory and telemetry.");
                lines.Add("Check display refresh, XMP/EXPO, drivers, cooling and software state in Expert Audit first.");
            }
            foreach (var item in plan.Recommendations)
            {
                // Priority is drawn as repeated '!' in the same way as advice severity, so
                // priority 2 prints as "[!!]".
                lines.Add($"[{new string('!', item.Priority)}] {item.Component} - {item.Confidence}% confidence");
                lines.Add("  Current:       " + item.CurrentSystem);
                lines.Add("  Suggested:     " + item.RecommendedUpgrade);
                lines.Add("  Estimated gain:" + item.EstimatedBenefit);
                lines.Add("  Why now:       " + item.Evidence);
                lines.Add("  Compatibility:" + item.CompatibilityChecks);
                lines.Add("  Tradeoffs:     " + item.Tradeoffs);
                if (item.OfficialUrl != null) lines.Add("  Official:      " + item.OfficialUrl);
                lines.Add("");
            }
            lines.Add("Important: faster storage and monitors can improve loading, motion and latency without increasing rendered average FPS.");
            lines.Add("DorneVik does not receive commissions or select products; use independent game-specific benchmarks at the intended resolution and settings.");
            // Unlike the hardware path, this update does not check whether _upgradeText has been
            // disposed.
            BeginInvoke(new Action(() => _upgradeText!.Text = string.Join(Environment.NewLine, lines)));
        });
        // On failure the exception message replaces the report text.
        ObserveOperation("upgrades", task, ex => _upgradeText!.Text = "FAILED: upgrade analysis did not complete.\n" + ex.Message);
    }
}
