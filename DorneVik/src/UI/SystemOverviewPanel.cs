/*
 * Paints a read-only system overview entirely in OnPaint, from data pushed in through three
 * setters. SetData stores the inventory, capability, advice and a merged error list, and ranks the
 * hardware once. SetError and SetLoading switch the panel to a single message card. OnPaint picks
 * a mode in this order: error, then loading (no inventory or capability), then the full layout.
 * The full layout is a row of four summary cards, then readiness and storage side by side, then
 * system identity, advice and error history, stacked at fixed heights.
 */
using System.Drawing.Drawing2D;
using DorneVik.Models;
using DorneVik.Services;

namespace DorneVik.UI;

/// <summary>
/// Draws everything itself on a fixed vertical layout whose widths follow ClientSize.Width, so it
/// only needs a repaint, not relayout, when resized.
/// </summary>
public sealed class SystemOverviewPanel : Control
{
    /// <summary>
    /// Null until SetData runs and reset to null by SetLoading; OnPaint shows the loading card
    /// while this or _capability is null.
    /// </summary>
    private HardwareInventory? _inventory;
    private CapabilityAssessment? _capability;
    /// <summary>
    /// Computed in SetData from the inventory and read through GetScore and the overall readiness
    /// score; SetLoading leaves it in place.
    /// </summary>
    private HardwareCompetitiveRanking? _ranking;
    private IReadOnlyList<HardwareAdvice> _advice = [];
    private IReadOnlyList<ErrorInsight> _errors = [];
    /// <summary>
    /// An empty or whitespace value means no error; any other text makes OnPaint show only the
    /// error card.
    /// </summary>
    private string _error = "";

    /// <summary>
    /// Each of the three setters replaces this, so it always matches the mode the panel was last
    /// put in.
    /// </summary>
    public string CopyText { get; private set; } = "System information is still being collected.";

    public SystemOverviewPanel()
    {
        // The background is set here and also cleared again at the start of every paint.
        BackColor = Theme.Background;
        // Both double-buffering switches are set so a full-surface repaint is drawn off-screen
        // before it is shown.
        DoubleBuffered = true;
        // Card widths are derived from the client width, so a resize must repaint the whole
        // surface.
        ResizeRedraw = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
        // The fixed layout needs about 720 pixels across for four cards and starts its stacked
        // sections near 900 pixels down.
        MinimumSize = new Size(720, 900);
    }

    /// <summary>
    /// Finds a ranked component by name, ignoring case, and falls back to 1 when there is no
    /// ranking or no match. The names passed in ("CPU", "GPU / VRAM", "Memory", "Display",
    /// "Storage", "Network") must match the ranking's component names, or the card shows 1/10.
    /// </summary>
    private int GetScore(string component) => _ranking?.Components
        .FirstOrDefault(item => item.Component.Equals(component, StringComparison.OrdinalIgnoreCase))?.Score ?? 1;

    /// <summary>
    /// Runs on the calling thread, including the ranking and the error merge, and then requests one
    /// repaint. It clears any earlier error, so the panel leaves error mode.
    /// </summary>
    public void SetData(
        HardwareInventory inventory,
        CapabilityAssessment capability,
        IReadOnlyList<HardwareAdvice> advice,
        SystemDiagnosticSnapshot diagnostics,
        IReadOnlyList<UserActionEntry> appErrors,
        string copyText)
    {
        _inventory = inventory;
        _capability = capability;
        // The ranking is rebuilt from this inventory on every call, so scores always describe the
        // inventory now shown.
        _ranking = new HardwareCompetitiveRankingService().Rank(inventory);
        _advice = advice;
        _errors = BuildErrors(diagnostics, appErrors);
        // Clearing the error is required, because OnPaint checks _error before anything else and
        // would keep showing the old message.
        _error = "";
        CopyText = copyText;
        Invalidate();
    }

    /// <summary>
    /// Keeps the last inventory and advice, but the error check in OnPaint hides them until SetData
    /// or SetLoading clears the message.
    /// </summary>
    public void SetError(string message)
    {
        _error = message;
        CopyText = message;
        Invalidate();
    }

    /// <summary>
    /// Nulls only the inventory and capability, which is enough for OnPaint to show the loading
    /// card. The ranking, advice and errors remain until the next SetData replaces them.
    /// </summary>
    public void SetLoading(string message)
    {
        _inventory = null;
        _capability = null;
        _error = "";
        CopyText = message;
        Invalidate();
    }

    /// <summary>
    /// Repaints the whole surface each time; the three early-return branches decide between the
    /// error card, the loading card and the full overview.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.Clear(Theme.Background);
        DrawGrid(graphics);

        // The error check comes first, so an error set after data has loaded still replaces the
        // overview.
        if (!string.IsNullOrWhiteSpace(_error))
        {
            DrawMessage(graphics, "SYSTEM SCAN UNAVAILABLE", _error);
            return;
        }

        if (_inventory is null || _capability is null)
        {
            DrawMessage(graphics, "BUILDING SYSTEM PROFILE",
                "DorneVik is reading CPU, GPU, memory, storage, display, driver and Windows gaming state. This information remains local.");
            return;
        }

        // Copied to a local so the card expressions below use one non-null reference.
        var inventory = _inventory;
        const int margin = 22;
        const int gap = 14;
        // Four cards share the width left after two margins and three gaps. At the 720-pixel
        // minimum, (720 − 44 − 42) / 4 = 158 by integer division, so the cards start at x = 22,
        // 194, 366 and 538.
        var cardWidth = (ClientSize.Width - margin * 2 - gap * 3) / 4;
        // The last value of each card is its bar fill from 0 to 1. Memory uses configured speed
        // over rated speed, for example 3200 / 3600 ≈ 0.89, and uses 0.6 when the rated speed is
        // 0. Display uses the highest refresh rate over 360, so 144 Hz gives 0.4, and no monitors
        // gives 0 through DefaultIfEmpty.
        var cards = new[]
        {
            new SummaryCard("CPU  //  " + GetScore("CPU") + "/10", ShortName(inventory.CpuName),
                $"{inventory.CpuCores} cores / {inventory.CpuThreads} threads",
                $"{inventory.CpuMaxClockGhz:0.0} GHz max", 1.0),
            new SummaryCard("GPU  //  " + GetScore("GPU / VRAM") + "/10", ShortName(inventory.GpuName),
                $"{inventory.GpuVramGb:0.#} GB VRAM",
                "Driver " + ShortName(inventory.GpuDriverVersion), 1.0),
            new SummaryCard("MEMORY  //  " + GetScore("Memory") + "/10", $"{inventory.RamTotalGb:0} GB",
                $"{inventory.RamSticks} module(s) · {inventory.RamConfiguredSpeedMhz} MHz",
                inventory.RamChannelConfig,
                inventory.RamSpeedMhz > 0 ? (double)inventory.RamConfiguredSpeedMhz / inventory.RamSpeedMhz : 0.6),
            new SummaryCard("DISPLAY  //  " + GetScore("Display") + "/10",
                inventory.Monitors.FirstOrDefault(m => m.IsPrimary) is { } primary
                    ? $"{primary.Width} x {primary.Height}" : "No display data",
                inventory.Monitors.FirstOrDefault(m => m.IsPrimary) is { } mon
                    ? $"{mon.RefreshRateHz} Hz · VRR/HDR ready path" : "Display refresh unavailable",
                inventory.Monitors.Count + " detected display(s)",
                inventory.Monitors.DefaultIfEmpty().Max(item => item?.RefreshRateHz ?? 0) / 360.0)
        };

        // Card i starts at margin + i × (cardWidth + gap), and the index also chooses the card's
        // colour in DrawSummaryCard.
        for (var i = 0; i < cards.Length; i++)
            DrawSummaryCard(graphics, new Rectangle(margin + i * (cardWidth + gap), 22, cardWidth, 138), cards[i], i);

        // With the minimum width, contentWidth is 676 and halfWidth is (676 − 14) / 2 = 331. The
        // storage card takes the remainder, so any odd pixel goes to the right-hand card.
        var contentWidth = ClientSize.Width - margin * 2;
        var halfWidth = (contentWidth - gap) / 2;
        DrawReadiness(graphics, new Rectangle(margin, 176, halfWidth, 248), inventory, _capability);
        DrawStorage(graphics, new Rectangle(margin + halfWidth + gap, 176, contentWidth - halfWidth - gap, 248), inventory);
        DrawIdentity(graphics, new Rectangle(margin, 438, contentWidth, 190), inventory);

        // The advice section starts at a fixed y. Its height grows by 92 pixels per item with a
        // 240 minimum, so 3 items give 316 and 1 item gives 240.
        var adviceY = 642;
        var adviceHeight = Math.Max(240, _advice.Count * 92 + 40);
        DrawAdvice(graphics, new Rectangle(margin, adviceY, contentWidth, adviceHeight));
        // The error history is placed under the advice box and sized at 66 pixels per entry with a
        // 210 minimum; a full list of 25 is 25 × 66 + 48 = 1698 pixels tall.
        DrawErrorHistory(graphics, new Rectangle(margin, adviceY + adviceHeight + 14, contentWidth, Math.Max(210, _errors.Count * 66 + 48)));
    }

    /// <summary>
    /// Fills the whole client rectangle with the theme background, which has already been cleared
    /// in OnPaint.
    /// </summary>
    private void DrawGrid(Graphics graphics)
    {
        using var background = new SolidBrush(Theme.Background);
        graphics.FillRectangle(background, ClientRectangle);
    }

    /// <summary>
    /// Draws one card filling the client area, inset by 22 pixels, with a title line and a
    /// word-wrapped message up to 80 pixels tall.
    /// </summary>
    private void DrawMessage(Graphics graphics, string title, string copy)
    {
        var bounds = ClientRectangle;
        bounds.Inflate(-22, -22);
        DrawCard(graphics, bounds);
        TextRenderer.DrawText(graphics, title, Theme.TitleFont,
            new Rectangle(bounds.Left + 24, bounds.Top + 24, bounds.Width - 48, 32),
            Theme.Accent, TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(graphics, copy, Theme.BodyFont,
            new Rectangle(bounds.Left + 24, bounds.Top + 68, bounds.Width - 48, 80),
            Theme.TextDim, TextFormatFlags.Left | TextFormatFlags.WordBreak);
    }

    /// <summary>
    /// Card layout from the top: label, value in the accent colour, detail, footnote, then a score
    /// bar 24 pixels above the bottom edge.
    /// </summary>
    private static void DrawSummaryCard(Graphics graphics, Rectangle bounds, SummaryCard card, int index)
    {
        // Indexes 0 to 2 get their own colour, and any index from 3 on shares the warning colour.
        var color = index switch
        {
            0 => Theme.Accent,
            1 => Theme.Violet,
            2 => Theme.Good,
            _ => Theme.Warn
        };
        DrawCard(graphics, bounds);
        using var accent = new SolidBrush(color);
        // A 4-pixel stripe on the left edge, in the card's colour.
        graphics.FillRectangle(accent, bounds.Left, bounds.Top, 4, bounds.Height);
        DrawText(graphics, card.Label, Theme.HeaderFont, bounds.Left + 16, bounds.Top + 12, bounds.Width - 32, 18, Theme.TextDim);
        DrawText(graphics, card.Value, Theme.TitleFont, bounds.Left + 16, bounds.Top + 36, bounds.Width - 32, 30, color);
        DrawText(graphics, card.Detail, Theme.BodyFont, bounds.Left + 16, bounds.Top + 69, bounds.Width - 32, 20, Theme.Text);
        DrawText(graphics, card.Footnote, Theme.BodyFont, bounds.Left + 16, bounds.Top + 89, bounds.Width - 32, 20, Theme.TextDim);
        DrawBar(graphics, new Rectangle(bounds.Left + 16, bounds.Bottom - 24, bounds.Width - 32, 7), card.Score, color);
    }

    /// <summary>
    /// Shows the ranking's overall score next to the capability level, followed by four rows of
    /// label, detail and a bar.
    /// </summary>
    private void DrawReadiness(Graphics graphics, Rectangle bounds, HardwareInventory inventory, CapabilityAssessment capability)
    {
        DrawCard(graphics, bounds);
        DrawText(graphics, "GAMING READINESS", Theme.HeaderFont, bounds.Left + 18, bounds.Top + 14, bounds.Width - 36, 22, Theme.TextDim);
        // Falls back to 1 when no ranking exists, matching the GetScore default.
        DrawText(graphics,
            $"{_ranking?.OverallScore ?? 1}/10 OVERALL  //  " + capability.OverallLevel.ToString().ToUpperInvariant(),
            Theme.TitleFont, bounds.Left + 18, bounds.Top + 42,
            bounds.Width - 36, 32, Theme.Accent);

        // Each tuple is (label, bar fill, detail). The memory fill depends only on total RAM being
        // at least 16 GB (0.88, otherwise 0.35). Storage is 1.0 if any device is NVMe, otherwise
        // 0.55. Display is the highest refresh rate over 240, capped at 1, so 144 Hz gives 0.6.
        // Windows gaming is 1.0 only when Game Mode is on and HagsMode equals 2.
        var items = new[]
        {
            ("Memory speed", inventory.RamTotalGb >= 16 ? 0.88 : 0.35, $"{inventory.RamConfiguredSpeedMhz} / {inventory.RamSpeedMhz} MHz"),
            ("Storage", inventory.StorageDevices.Any(disk => disk.IsNvme) ? 1.0 : 0.55,
                inventory.StorageDevices.Any(disk => disk.IsNvme) ? "NVMe detected" : "Check storage path"),
            ("Display", Math.Min(1.0, inventory.Monitors.Select(m => m.RefreshRateHz).DefaultIfEmpty().Max() / 240.0),
                inventory.Monitors.Count + " display(s)"),
            ("Windows gaming", inventory.WindowsGaming.GameModeEnabled && inventory.WindowsGaming.HagsMode == 2 ? 1.0 : 0.55,
                "Game Mode " + (inventory.WindowsGaming.GameModeEnabled ? "on" : "off") +
                " · HAGS " + inventory.WindowsGaming.HagsMode)
        };

        // Rows start 84 pixels down and step 38 pixels, leaving room for the 18-pixel text line
        // and the bar 22 pixels under it.
        var y = bounds.Top + 84;
        foreach (var item in items)
        {
            DrawText(graphics, item.Item1, Theme.BodyFont, bounds.Left + 18, y, 150, 18, Theme.Text);
            DrawText(graphics, item.Item3, Theme.BodyFont, bounds.Right - 220, y, 202, 18, Theme.TextDim,
                TextFormatFlags.Right);
            // Fills of 0.8 or more are drawn in the good colour and anything lower in the warning
            // colour, so the memory row's 0.88 shows good and 0.35 shows warning.
            DrawBar(graphics, new Rectangle(bounds.Left + 18, y + 22, bounds.Width - 36, 6), item.Item2,
                item.Item2 >= 0.8 ? Theme.Good : Theme.Warn);
            y += 38;
        }
    }

    /// <summary>
    /// Lists up to five volumes with their free space as text and as a bar, under the storage score
    /// from the ranking.
    /// </summary>
    private void DrawStorage(Graphics graphics, Rectangle bounds, HardwareInventory inventory)
    {
        DrawCard(graphics, bounds);
        DrawText(graphics, "STORAGE HEADROOM  //  " + GetScore("Storage") + "/10", Theme.HeaderFont, bounds.Left + 18, bounds.Top + 14, bounds.Width - 36, 22, Theme.TextDim);
        // Only the first five volumes are drawn, in the order the inventory gives them.
        var volumes = inventory.StorageVolumes.Take(5).ToList();
        var y = bounds.Top + 50;
        // With no volumes, the placeholder text is drawn and no bars appear.
        if (volumes.Count == 0)
        {
            DrawText(graphics, "No volume details available.", Theme.BodyFont, bounds.Left + 18, y, bounds.Width - 36, 60, Theme.TextDim);
            return;
        }
        foreach (var volume in volumes)
        {
            DrawText(graphics, volume.DriveLetter + "  " + ShortName(volume.Label), Theme.HeaderFont, bounds.Left + 18, y, 190, 20, Theme.Text);
            DrawText(graphics, $"{volume.FreeGb:0.0} GB free of {volume.TotalGb:0.0}", Theme.BodyFont, bounds.Right - 270, y, 252, 20, Theme.TextDim, TextFormatFlags.Right);
            // The fill is the free percentage over 100. Under 15 % is drawn as bad, under 30 % as
            // warning, otherwise good; 20 % free, for example, draws a 0.2 warning bar.
            DrawBar(graphics, new Rectangle(bounds.Left + 18, y + 24, bounds.Width - 36, 8), volume.FreePercent / 100.0,
                volume.FreePercent < 15 ? Theme.Bad : volume.FreePercent < 30 ? Theme.Warn : Theme.Good);
            y += 44;
        }
    }

    /// <summary>
    /// Lays out eight label and value pairs in two columns of four rows.
    /// </summary>
    private void DrawIdentity(Graphics graphics, Rectangle bounds, HardwareInventory inventory)
    {
        DrawCard(graphics, bounds);
        DrawText(graphics, "SYSTEM & GAMING STACK", Theme.HeaderFont, bounds.Left + 18, bounds.Top + 14, bounds.Width - 36, 22, Theme.TextDim);
        // Order matters: index i is placed at column i / 4 and row i % 4, so the first four
        // entries fill the left column.
        var values = new[]
        {
            ("Windows", $"{inventory.OsVersion} · {inventory.OsArchitecture} · build {inventory.OsBuild}"),
            ("Platform", inventory.MotherboardManufacturer + " " + inventory.MotherboardModel),
            ("Firmware", $"{inventory.BiosMode} · Secure Boot {(inventory.SecureBootEnabled ? "on" : "off")} · TPM {(inventory.TpmPresent ? "present" : "not detected")}"),
            ("Network", $"{inventory.NetworkAdapterName} · {inventory.NetworkLinkSpeedMbps:0} Mbps · {(inventory.IsWifi ? "Wi-Fi" : "wired")}"),
            ("Power", inventory.ActivePowerPlan),
            ("Drivers", $"{inventory.Drivers.Count} relevant driver entries · {inventory.Drivers.Count(item => item.IsSigned == false)} unsigned"),
            ("Launchers", inventory.GameClients.Count == 0 ? "No supported launcher detected" : string.Join(" · ", inventory.GameClients.Select(client => client.Name))),
            ("Security", "Anti-cheat/security controls remain intact")
        };
        // Each column is half the card width. Text inside is narrowed by 38 pixels so it stays
        // clear of the card edges.
        var columnWidth = bounds.Width / 2;
        for (var i = 0; i < values.Length; i++)
        {
            // For example, i = 5 gives column 1 and row 1, which is the second row on the right.
            var column = i / 4;
            var row = i % 4;
            DrawText(graphics, values[i].Item1.ToUpperInvariant(), Theme.HeaderFont,
                bounds.Left + 18 + column * columnWidth, bounds.Top + 50 + row * 34, columnWidth - 38, 16, Theme.Accent);
            // Only the Network row, which lands at column 0 and row 3, gets a score drawn
            // right-aligned inside its column next to its label.
            if (values[i].Item1.Equals("Network", StringComparison.OrdinalIgnoreCase))
            {
                DrawText(graphics, GetScore("Network") + "/10", Theme.HeaderFont,
                    bounds.Left + 18 + column * columnWidth + columnWidth - 62, bounds.Top + 50 + row * 34, 44, 16,
                    Theme.Good, TextFormatFlags.Right);
            }
            DrawText(graphics, values[i].Item2, Theme.BodyFont, bounds.Left + 18 + column * columnWidth, bounds.Top + 66 + row * 34,
                columnWidth - 38, 18, Theme.Text, TextFormatFlags.EndEllipsis);
        }
    }

    /// <summary>
    /// Draws one block per advice item, or a single line when the list is empty.
    /// </summary>
    private void DrawAdvice(Graphics graphics, Rectangle bounds)
    {
        DrawCard(graphics, bounds);
        DrawText(graphics, "MEASURED CONFIGURATION ADVICE", Theme.HeaderFont, bounds.Left + 18, bounds.Top + 14, bounds.Width - 36, 22, Theme.TextDim);
        // An empty advice list is drawn as a good-coloured message rather than as blank space.
        if (_advice.Count == 0)
        {
            DrawText(graphics, "No high-confidence configuration issue was detected.", Theme.BodyFont, bounds.Left + 18,
                bounds.Top + 54, bounds.Width - 36, 40, Theme.Good);
            return;
        }

        var y = bounds.Top + 48;
        foreach (var item in _advice)
        {
            // A severity of 3 or more is marked bad, exactly 2 is warning, and anything else uses
            // the accent colour.
            using var marker = new SolidBrush(item.Severity >= 3 ? Theme.Bad : item.Severity == 2 ? Theme.Warn : Theme.Accent);
            graphics.FillRectangle(marker, bounds.Left + 18, y + 3, 4, 64);
            DrawText(graphics, $"[{item.Component}] {item.Issue}", Theme.HeaderFont, bounds.Left + 34, y,
                bounds.Width - 52, 26, Theme.Text, TextFormatFlags.EndEllipsis);
            DrawText(graphics, item.Suggestion + "  Impact: " + item.Impact, Theme.BodyFont, bounds.Left + 34,
                y + 27, bounds.Width - 52, 40, Theme.TextDim, TextFormatFlags.WordBreak);
            // The 92-pixel step matches the per-item height used for this box in OnPaint.
            y += 92;
        }
    }

    /// <summary>
    /// Shows each merged error with its time and source, a title coloured by severity, and a fix
    /// line.
    /// </summary>
    private void DrawErrorHistory(Graphics graphics, Rectangle bounds)
    {
        DrawCard(graphics, bounds);
        DrawText(graphics, "LATEST 25 SYSTEM & APP ERRORS", Theme.HeaderFont, bounds.Left + 18, bounds.Top + 14,
            bounds.Width - 36, 22, Theme.Bad);
        // An empty list is drawn as a good-coloured message.
        if (_errors.Count == 0)
        {
            DrawText(graphics, "No recent warning/error entries were found in Windows or the DorneVik action journal.",
                Theme.BodyFont, bounds.Left + 18, bounds.Top + 52, bounds.Width - 36, 44, Theme.Good);
            return;
        }

        var y = bounds.Top + 46;
        foreach (var item in _errors)
        {
            // The marker uses the same severity cut-offs as the advice list, but severity 1 uses
            // the dim text colour.
            using var marker = new SolidBrush(item.Severity >= 3 ? Theme.Bad : item.Severity == 2 ? Theme.Warn : Theme.TextDim);
            graphics.FillRectangle(marker, bounds.Left + 18, y + 6, 5, 46);
            DrawText(graphics, $"{item.Time:g}  //  {item.Source}", Theme.HeaderFont,
                bounds.Left + 34, y, bounds.Width - 52, 20, Theme.Text, TextFormatFlags.EndEllipsis);
            DrawText(graphics, item.Title, Theme.BodyFont, bounds.Left + 34, y + 19,
                bounds.Width - 52, 20, item.Severity >= 3 ? Theme.Bad : Theme.TextDim, TextFormatFlags.EndEllipsis);
            DrawText(graphics, "How to fix: " + item.Fix, Theme.BodyFont, bounds.Left + 34, y + 39,
                bounds.Width - 52, 26, Theme.TextDim, TextFormatFlags.WordBreak);
            y += 66;
        }
    }

    /// <summary>
    /// Merges Windows events and failing app journal entries into one list, sorted newest first and
    /// cut to 25. Event severity is 3 when the level mentions Critical, 2 for Error, and 1
    /// otherwise. App entries pass only when the phase contains fail, error, blocked or degraded; a
    /// phase containing fail scores 2, so a phase of "error" alone scores 1.
    /// </summary>
    private static IReadOnlyList<ErrorInsight> BuildErrors(
        SystemDiagnosticSnapshot diagnostics,
        IReadOnlyList<UserActionEntry> appErrors)
    {
        // App timestamps are turned into local DateTime values through LocalDateTime so they sort
        // against event times on one axis.
        return diagnostics.Events.Select(record => new ErrorInsight(
                record.CreatedAt,
                $"Windows Event {record.EventId} · {record.Provider}",
                ExplainEventTitle(record),
                ExplainEventFix(record),
                record.Level.Contains("Critical", StringComparison.OrdinalIgnoreCase) ? 3
                : record.Level.Contains("Error", StringComparison.OrdinalIgnoreCase) ? 2 : 1))
            .Concat(appErrors.Where(entry =>
                entry.Phase.Contains("fail", StringComparison.OrdinalIgnoreCase)
                || entry.Phase.Contains("error", StringComparison.OrdinalIgnoreCase)
                || entry.Phase.Contains("blocked", StringComparison.OrdinalIgnoreCase)
                || entry.Phase.Contains("degraded", StringComparison.OrdinalIgnoreCase))
                .Select(entry => new ErrorInsight(entry.Timestamp.LocalDateTime,
                    "DorneVik · " + entry.Action,
                    entry.Phase + ": " + entry.Details,
                    ExplainAppFix(entry),
                    entry.Phase.Contains("fail", StringComparison.OrdinalIgnoreCase) ? 2 : 1)))
            .OrderByDescending(item => item.Time)
            .Take(25)
            .ToList();
    }

    /// <summary>
    /// The checks run in order and the first match wins. An event from a provider whose name
    /// contains "Display" therefore gets the display title whatever its ID. Provider and message
    /// matches for Kernel-Power and bugcheck appear only here, so those records can get a specific
    /// title together with the generic fix from ExplainEventFix.
    /// </summary>
    private static string ExplainEventTitle(WindowsEventRecord record)
    {
        if (record.Provider.Contains("Display", StringComparison.OrdinalIgnoreCase) || record.EventId is 14 or 4101 or 4107)
            return "Display driver reset or GPU driver timeout";
        if (record.EventId is 7 or 51 or 55 or 129 or 153 or 154)
            return "Storage, disk, filesystem or device I/O warning";
        if (record.EventId == 41 || record.Provider.Contains("Kernel-Power", StringComparison.OrdinalIgnoreCase))
            return "Unexpected power loss, hang or forced restart";
        if (record.EventId == 1001 || record.Message.Contains("bugcheck", StringComparison.OrdinalIgnoreCase))
            return "Windows crash or driver bug check";
        if (record.EventId == 1000) return "An application stopped unexpectedly";
        if (record.EventId is >= 7000 and <= 7099) return "A Windows service failed to start";
        if (record.EventId == 1014) return "DNS resolution timeout";
        // Unmatched events show their own message, or "Unavailable" when it is blank.
        return ShortName(record.Message);
    }

    /// <summary>
    /// Uses the same order of checks as ExplainEventTitle, keyed on provider and event ID, so a
    /// title and its fix come from the same branch for matching IDs.
    /// </summary>
    private static string ExplainEventFix(WindowsEventRecord record)
    {
        if (record.Provider.Contains("Display", StringComparison.OrdinalIgnoreCase) || record.EventId is 14 or 4101 or 4107)
            return "Remove GPU/VRAM overclocks, verify temperatures and power cabling, then clean-install the supported GPU driver.";
        if (record.EventId is 7 or 51 or 55 or 129 or 153 or 154)
            return "Back up the drive now, inspect SMART/health and cables, then run the storage vendor diagnostic. Avoid stress tests.";
        if (record.EventId == 41)
            return "Check cooling, PSU/power cabling and sleep/hibernate. Correlate nearby driver, WHEA and dump events.";
        if (record.EventId == 1001)
            return "Preserve the minidump, identify the faulting signed driver, update that driver and retest one change at a time.";
        if (record.EventId == 1000)
            return "Repair or update the named application. If it repeats, open its WER report and avoid broad system reset guides.";
        if (record.EventId is >= 7000 and <= 7099)
            return "Repair the owning app/service or its dependency. Leave security and anti-cheat services enabled.";
        if (record.EventId == 1014)
            return "Test the configured DNS server, reboot the router, and compare wired versus Wi-Fi before changing adapters.";
        // The fallback is used for every event ID not listed above.
        return "Use the provider and event ID to search the exact signed component. Apply only its official repair path.";
    }

    /// <summary>
    /// Picks fix text from substrings of the action name, checked in order, so an action containing
    /// both "power" and "update" gets the first message.
    /// </summary>
    private static string ExplainAppFix(UserActionEntry entry)
    {
        if (entry.Action.Contains("tweak", StringComparison.OrdinalIgnoreCase) || entry.Action.Contains("power", StringComparison.OrdinalIgnoreCase))
            return "Refresh the current state, confirm the app is elevated, and retry the single change. Restore the prior state if needed.";
        if (entry.Action.Contains("capture", StringComparison.OrdinalIgnoreCase) || entry.Action.Contains("analysis", StringComparison.OrdinalIgnoreCase))
            return "Confirm the capture drive has space, recapture live gameplay, and retry analysis from the saved capture.";
        if (entry.Action.Contains("update", StringComparison.OrdinalIgnoreCase))
            return "Check the internet connection and retry the signed update; keep the current working installation intact.";
        if (entry.Action.Contains("game", StringComparison.OrdinalIgnoreCase))
            return "Rescan the game library, close the game, and retry only the verified repair shown by the diagnostic.";
        return "Retry the action, then review the complete local action log and official component guidance.";
    }

    /// <summary>
    /// Draws a translucent track and then the fill, scaled to the track width.
    /// </summary>
    private static void DrawBar(Graphics graphics, Rectangle bounds, double value, Color color)
    {
        using var background = new SolidBrush(Color.FromArgb(55, Theme.TextDim));
        graphics.FillRectangle(background, bounds);
        // Clamping keeps ratios above 1, such as a configured speed higher than the rated speed,
        // from drawing past the track.
        var safe = Math.Clamp(value, 0, 1);
        // A zero or negative value leaves only the track visible.
        if (safe <= 0) return;
        using var fill = new SolidBrush(color);
        // Any positive value draws at least 2 pixels. For example, 0.01 on a 100-pixel track
        // truncates to 1 and is raised to 2, so a small value still shows.
        graphics.FillRectangle(fill, new Rectangle(bounds.Left, bounds.Top, Math.Max(2, (int)(bounds.Width * safe)), bounds.Height));
    }

    /// <summary>
    /// Fills and outlines a rounded rectangle with a 12-pixel corner value. The path, brush and pen
    /// are disposed after each call.
    /// </summary>
    private static void DrawCard(Graphics graphics, Rectangle bounds)
    {
        using var path = Theme.RoundedPath(bounds, 12);
        using var fill = new SolidBrush(Theme.Surface);
        graphics.FillPath(fill, path);
        using var border = new Pen(Theme.Border);
        graphics.DrawPath(border, path);
    }

    /// <summary>
    /// Wrapper used by every section for single-box text drawing; extra flags are added to the
    /// fixed ones.
    /// </summary>
    private static void DrawText(
        Graphics graphics, string text, Font font, int x, int y, int width, int height, Color color,
        TextFormatFlags extra = default)
    {
        // NoPrefix makes TextRenderer draw '&' literally instead of as a mnemonic marker.
        // EndEllipsis is always on, so passing it again as an extra flag changes nothing.
        TextRenderer.DrawText(graphics, text, font, new Rectangle(x, y, width, height), color,
            TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | extra);
    }

    /// <summary>
    /// Normalises display strings. Blank values become "Unavailable", and three fixed two-word
    /// phrases are cut to their second word, matched without regard to case.
    /// </summary>
    private static string ShortName(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "Unavailable";
        // Replace with a comparison argument matches anywhere in the string, not only at the
        // start.
        return value.Replace("Microsoft Windows", "Windows", StringComparison.OrdinalIgnoreCase)
            .Replace("NVIDIA GeForce", "GeForce", StringComparison.OrdinalIgnoreCase)
            .Replace("AMD Ryzen", "Ryzen", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Score is the 0 to 1 bar fill passed to DrawBar.
    /// </summary>
    private sealed record SummaryCard(string Label, string Value, string Detail, string Footnote, double Score);
    /// <summary>
    /// Severity runs from 1 to 3 as set in BuildErrors, and Time is the sort key for the
    /// newest-first list.
    /// </summary>
    private sealed record ErrorInsight(DateTime Time, string Source, string Title, string Fix, int Severity);
}
