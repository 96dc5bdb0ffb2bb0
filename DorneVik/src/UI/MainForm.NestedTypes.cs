/*
 * Nested helper types for the main form: small holders that pair a game or capture with its
 * controls or list text, custom-painted controls for optimisation progress, option coverage and
 * live telemetry cards, a sortable sensor grid, and the shapes of game-export and full-backup
 * packages. The controls follow one pattern: a caller passes values through SetData (or the
 * control reads a shared profile), the values are stored in fields, and Invalidate makes OnPaint
 * redraw from those fields. The telemetry panel also keeps rolling queues of the last 36 samples
 * per metric, which its cards draw as small area graphs. Both package types carry a PackageType
 * tag naming their kind and a local ExportedAt time set when they are created.
 */
using Microsoft.Win32;
using DorneVik.Models;
using DorneVik.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace DorneVik.UI;

public sealed partial class MainForm
{
    /// <summary>
    /// Links one game profile to the card, monitor button and session note that show it; Active is
    /// the only member that can change after construction.
    /// </summary>
    private sealed class SimpleGameRow(InstalledGameProfile game, Panel card, Button monitorButton, Label sessionNote)
    {
        public InstalledGameProfile Game { get; } = game;
        public Panel Card { get; } = card;
        public Button MonitorButton { get; } = monitorButton;
        public Label SessionNote { get; } = sessionNote;
        public bool Active { get; set; }
    }

    /// <summary>
    /// List entry whose ToString returns the label given at construction, so a list control shows
    /// that text while Capture keeps the underlying capture for selection handling.
    /// </summary>
    private sealed class ReviewCaptureListItem(ReviewCaptureInfo capture, string label)
    {
        public ReviewCaptureInfo Capture { get; } = capture;

        public override string ToString()
        {
            return label;
        }
    }

    /// <summary>
    /// List entry that shows the map as its name and format joined by "  //  ".
    /// </summary>
    private sealed class ReviewMapListItem(ReviewMapOption map)
    {
        public ReviewMapOption Map { get; } = map;

        public override string ToString()
        {
            return Map.Name + "  //  " + Map.Format;
        }
    }

    /// <summary>
    /// Bar that reads the shared game profile each time it paints and keeps no copy, so it only
    /// reflects a changed profile after something invalidates it.
    /// </summary>
    private sealed class OptimizationProgressPanel : Control
    {
        private readonly InstalledGameProfile _game;

        public OptimizationProgressPanel(InstalledGameProfile game)
        {
            _game = game;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Clamped so an out-of-range value can never draw a fill wider than the control or a
            // negative width.
            var progress = Math.Clamp(_game.OptimizationProgress, 0, 100);
            // The track sits at y 21, below the 18-pixel text strip drawn at the top.
            var track = new Rectangle(0, 21, Width - 1, 10);
            using var trackBrush = new SolidBrush(Color.FromArgb(45, Theme.TextDim));
            e.Graphics.FillRectangle(trackBrush, track);
            if (progress > 0)
            {
                // Fill width is proportional to progress, at least 2 pixels so a small value still
                // shows; for example Width 150 at 1% gives 1.5, truncated to 1, raised to 2.
                var fill = new Rectangle(0, 21, Math.Max(2, (int)(Width * progress / 100.0)), 10);
                using var fillBrush = new SolidBrush(progress == 100 ? Theme.Good : Theme.Accent);
                e.Graphics.FillRectangle(fillBrush, fill);
            }
            // The counters are capped at 5 only in the text, so a game played 8 times still reads
            // 5/5.
            var text = progress == 100
                ? "OPTIMIZATION COMPLETE 100%"
                : $"OPTIMIZATION {progress}%  /  {Math.Min(5, _game.PlayCount)}/5 monitored sessions  /  {Math.Min(5, _game.OptimizationUpdates)}/5 checks or updates";
            TextRenderer.DrawText(e.Graphics, text, Theme.HeaderFont, new Rectangle(0, 0, Width, 18), progress == 100 ? Theme.Good : Theme.TextDim, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }
    }

    /// <summary>
    /// Ring chart of enabled against total options; until SetData is called all counts are zero and
    /// it shows 0%.
    /// </summary>
    private sealed class OptimizationCoverageChart : Control
    {
        private int _enabled;
        private int _available;
        private int _total;

        public OptimizationCoverageChart()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        }

        public void SetData(int enabled, int available, int total)
        {
            _enabled = enabled;
            _available = available;
            _total = total;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            var ring = new Rectangle(6, 5, 66, 66);
            using var trackPen = new Pen(Color.FromArgb(62, Theme.TextDim), 8);
            graphics.DrawEllipse(trackPen, ring);
            // A total of zero gives 0 instead of dividing by zero, and enabled above total is
            // clamped to a full ring; for example 12 of 16 gives 0.75, an arc of 270 degrees
            // starting at the top (-90).
            var ratio = _total > 0 ? Math.Clamp((float)_enabled / _total, 0, 1) : 0;
            if (ratio > 0)
            {
                using var progressPen = new Pen(Theme.Accent, 8);
                graphics.DrawArc(progressPen, ring, -90, 360 * ratio);
            }
            TextRenderer.DrawText(graphics, $"{Math.Round(ratio * 100):0}%", Theme.HeaderFont, ring, Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(graphics, "ENABLED", Theme.HeaderFont, new Rectangle(84, 10, Width - 90, 20), Theme.Good, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(graphics, $"{_enabled:N0} active  /  {_total:N0} total", Theme.BodyFont, new Rectangle(84, 30, Width - 90, 20), Theme.TextDim, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
            // The third line turns to the warning colour and a review count while any options are
            // available; at zero it reports that everything is enabled.
            TextRenderer.DrawText(graphics, _available > 0 ? $"{_available:N0} ready for review" : "All supported changes enabled", Theme.BodyFont, new Rectangle(84, 50, Width - 90, 20), _available > 0 ? Theme.Warn : Theme.Good, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }

    /// <summary>
    /// Read-only grid with one row per hardware sensor reading and a title line that shows count,
    /// update time and state.
    /// </summary>
    private sealed class SensorMatrixPanel : Panel
    {
        private readonly DataGridView _grid = new();
        private readonly Label _title;

        public SensorMatrixPanel()
        {
            DoubleBuffered = true;
            Padding = new Padding(12);
            // Title shown before the first snapshot arrives.
            _title = Theme.MakeLabel("LIVE SENSOR MATRIX // waiting for hardware readings", Theme.HeaderFont, Theme.TextDim);
            _title.Dock = DockStyle.Top;
            _title.Height = 30;
            _title.TextAlign = ContentAlignment.MiddleLeft;
            _grid.Dock = DockStyle.Fill;
            _grid.ReadOnly = true;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.AllowUserToResizeRows = false;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _grid.BackgroundColor = Theme.Surface;
            _grid.BorderStyle = BorderStyle.None;
            _grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            _grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            _grid.EnableHeadersVisualStyles = false;
            _grid.GridColor = Theme.Border;
            _grid.RowHeadersVisible = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.MultiSelect = false;
            _grid.DefaultCellStyle.BackColor = Theme.Surface;
            _grid.DefaultCellStyle.ForeColor = Theme.Text;
            _grid.DefaultCellStyle.SelectionBackColor = Theme.Secondary;
            _grid.DefaultCellStyle.SelectionForeColor = Theme.Text;
            _grid.DefaultCellStyle.Font = Theme.SmallFont;
            _grid.AlternatingRowsDefaultCellStyle.BackColor = Theme.SurfaceRaised;
            _grid.ColumnHeadersDefaultCellStyle.BackColor = Theme.Secondary;
            _grid.ColumnHeadersDefaultCellStyle.ForeColor = Theme.Accent;
            _grid.ColumnHeadersDefaultCellStyle.Font = Theme.HeaderFont;
            _grid.ColumnHeadersHeight = 30;
            _grid.RowTemplate.Height = 24;
            AddColumn("Component", 24);
            AddColumn("Sensor", 28);
            AddColumn("Type", 12);
            AddColumn("Now", 12);
            AddColumn("Min", 12);
            AddColumn("Max", 12);
            Controls.Add(_grid);
            // The title is added after the grid so it is docked first and takes the top 30 pixels,
            // and the Fill grid gets only the space left below it.
            Controls.Add(_title);
        }

        private void AddColumn(string name, int fillWeight)
        {
            // Fill weights are relative shares; the six columns use 24+28+12*4 = 100, so each
            // weight is a percentage of the width. Automatic sort mode lets a header click sort
            // that column.
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = name.ToUpperInvariant(),
                FillWeight = fillWeight,
                SortMode = DataGridViewColumnSortMode.Automatic
            });
        }

        public void SetData(HardwareSnapshot? snapshot)
        {
            // A null snapshot leaves existing rows untouched and only changes the title.
            if (snapshot is null)
            {
                _title.Text = "LIVE SENSOR MATRIX // collecting hardware readings";
                return;
            }

            // Sorting by hardware type, hardware, sensor type and sensor name gives the list a
            // fixed order from one refresh to the next, which the positional update below writes
            // into.
            var sensors = snapshot.Sensors
                .OrderBy(sensor => sensor.HardwareType)
                .ThenBy(sensor => sensor.Hardware)
                .ThenBy(sensor => sensor.SensorType)
                .ThenBy(sensor => sensor.Sensor)
                .ToList();
            _title.Text = $"{sensors.Count:N0} LIVE SENSOR READINGS  //  " +
                          $"updated {snapshot.Timestamp:HH:mm:ss}  //  " +
                          "click a column to sort";
            _title.ForeColor = sensors.Count == 0 ? Theme.Warn : Theme.Accent;
            // Rows are cleared and rebuilt only when the sensor count changes; with the same count
            // each existing row is overwritten in place by its position in the ordered list, so
            // rows are not removed and re-added on every refresh. Either way a column the user
            // sorted by is sorted again afterwards.
            if (_grid.Rows.Count != sensors.Count)
            {
                _grid.Rows.Clear();
                foreach (var sensor in sensors)
                    _grid.Rows.Add(
                        sensor.Hardware,
                        sensor.Sensor,
                        sensor.SensorType,
                        FormatReading(sensor.Value, sensor.Unit),
                        FormatReading(sensor.Min, sensor.Unit),
                        FormatReading(sensor.Max, sensor.Unit));
            }
            else
            {
                for (var index = 0; index < sensors.Count; index++)
                {
                    var sensor = sensors[index];
                    var row = _grid.Rows[index];
                    row.Cells[0].Value = sensor.Hardware;
                    row.Cells[1].Value = sensor.Sensor;
                    row.Cells[2].Value = sensor.SensorType;
                    row.Cells[3].Value = FormatReading(sensor.Value, sensor.Unit);
                    row.Cells[4].Value = FormatReading(sensor.Min, sensor.Unit);
                    row.Cells[5].Value = FormatReading(sensor.Max, sensor.Unit);
                }
            }
            if (_grid.SortedColumn is not null)
                _grid.Sort(_grid.SortedColumn, _grid.SortOrder == SortOrder.Descending ? ListSortDirection.Descending : ListSortDirection.Ascending);
        }

        /// <summary>
        /// Null shows "--"; values of magnitude 100 or more drop decimals, others keep one, in the
        /// current culture, with the unit after a space if one is given: 65.43 with °C gives "65.4
        /// °C", 1234.6 with MHz gives "1235 MHz".
        /// </summary>
        private static string FormatReading(float? value, string unit)
        {
            if (value is null) return "--";
            var format = Math.Abs(value.Value) >= 100 ? "0" : "0.0";
            return value.Value.ToString(format) + (string.IsNullOrWhiteSpace(unit) ? "" : " " + unit);
        }
    }

    /// <summary>
    /// Four metric cards (FPS, CPU, GPU, memory plus network), each with a headline value, a detail
    /// line and a graph of recent samples.
    /// </summary>
    private sealed class LiveTelemetryPanel : Panel
    {
        /// <summary>
        /// Static fonts are created once and shared by every instance.
        /// </summary>
        private static readonly Font MetricValueFont = new Font("Segoe UI", 18, FontStyle.Bold);

        private static readonly Font MetricDetailFont = new Font("Segoe UI", 8.5f);
        private float _fpsValue;
        private float _cpuTemp;
        private float _gpuTemp;
        private float _vramUsed;
        private float _vramTotal;
        private float _ramUsed;
        private float _ramTotal;
        private float _ping;
        private int _activeConnections;
        private int _listeningPorts;
        private const int CardHeight = 124;

        public LiveTelemetryPanel()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            Height = 140;
        }

        /// <summary>
        /// Below 760 pixels of client width the four cards form a 2 by 2 grid, otherwise a single
        /// row of four.
        /// </summary>
        private int Columns => ClientSize.Width < 760 ? 2 : 4;

        protected override void OnResize(EventArgs eventargs)
        {
            base.OnResize(eventargs);
            // rows is the ceiling of 4/Columns; preferred height adds 124 per row, 10 between rows
            // and 16 padding: one row gives 140 (the constructor height), two rows give
            // 124*2+10+16 = 274.
            var rows = (4 + Columns - 1) / Columns;
            var preferred = rows * CardHeight + (rows - 1) * 10 + 16;
            // Height is only adjusted when docked top or bottom; with other docking the panel
            // keeps its given height and OnPaint stretches the cards to fit.
            if ((Dock == DockStyle.Top || Dock == DockStyle.Bottom) && Height != preferred)
                Height = preferred;
        }

        /// <summary>
        /// Rolling histories, each capped at the last 36 samples by Push.
        /// </summary>
        private readonly Queue<float> _fps = new Queue<float>();
        private readonly Queue<float> _cpu = new Queue<float>();
        private readonly Queue<float> _gpu = new Queue<float>();
        private readonly Queue<float> _memory = new Queue<float>();
        private readonly Queue<float> _cpuTemperatures = new Queue<float>();
        private readonly Queue<float> _gpuTemperatures = new Queue<float>();

        public void SetData(
            float fps,
            float cpu,
            float cpuTemp,
            float gpu,
            float gpuTemp,
            float vramUsedMb,
            float vramTotalMb,
            float ramUsed,
            float ramTotal,
            double ping,
            int activeConnections,
            int listeningPorts)
        {
            _fpsValue = fps;
            _cpuTemp = cpuTemp;
            _gpuTemp = gpuTemp;
            _vramUsed = vramUsedMb;
            _vramTotal = vramTotalMb;
            _ramUsed = ramUsed;
            _ramTotal = ramTotal;
            _ping = (float)ping;
            _activeConnections = activeConnections;
            _listeningPorts = listeningPorts;
            Push(_fps, fps);
            Push(_cpu, cpu);
            Push(_gpu, gpu);
            // Memory history is stored as percent used, zero when total is unknown; 12 of 32 gives
            // 37.5.
            Push(_memory, ramTotal > 0 ? ramUsed / ramTotal * 100 : 0);
            // Keep temperature history independent from utilization. A GPU at 100%
            // may still report zero temperature while sensors initialize, and that
            // must not erase the valid temperature samples already collected.
            if (cpuTemp > 0) Push(_cpuTemperatures, cpuTemp);
            if (gpuTemp > 0) Push(_gpuTemperatures, gpuTemp);
            Invalidate();
        }

        /// <summary>
        /// Negative readings are stored as 0, and the oldest samples are dropped once the queue
        /// passes 36.
        /// </summary>
        private static void Push(Queue<float> queue, float value)
        {
            queue.Enqueue(Math.Max(0, value));
            while (queue.Count > 36) queue.Dequeue();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            const int gap = 10;
            const int padding = 16;
            var columns = Columns;
            // Cards share the width after padding and gaps, at least 60 pixels; at width 1000 with
            // 4 columns that is (1000-32-30)/4 = 234.
            var cardWidth = Math.Max(60, (ClientSize.Width - padding * 2 - gap * (columns - 1)) / columns);
            // Docked top or bottom the card height is fixed; otherwise the remaining height is
            // split between rows, never below 124. Height 400 with 2 columns gives (400-16-10)/2 =
            // 187.
            var cardHeight = Dock == DockStyle.Top || Dock == DockStyle.Bottom
                ? CardHeight
                : Math.Max(CardHeight, (Height - 16 - gap * ((4 + columns - 1) / columns - 1)) / ((4 + columns - 1) / columns));
            // CPU and GPU cards graph temperature history on a 110 scale once any temperature
            // sample exists, and otherwise load on a 100 scale. FPS uses a 240 scale, so higher
            // rates draw at the top edge. VRAM appears only while the current GPU temperature is
            // positive.
            var metrics = new[]
            {
                new Metric("FPS", _fpsValue > 0 ? $"{_fpsValue:0}" : "--",
                    _fpsValue > 0 ? "Live frame rate" : "Waiting for a game", Theme.Accent, _fps, 240),
                new Metric("CPU", _cpu.Count > 0 ? $"{_cpu.Last():0}%" : "--",
                    TemperatureDetail(_cpuTemp, _cpuTemperatures),
                    Theme.Violet, _cpuTemperatures.Count > 0 ? _cpuTemperatures : _cpu,
                    _cpuTemperatures.Count > 0 ? 110 : 100),
                new Metric("GPU", _gpu.Count > 0 ? $"{_gpu.Last():0}%" : "--",
                    _gpuTemp > 0
                        ? $"{TemperatureDetail(_gpuTemp, _gpuTemperatures)}  //  " +
                          $"VRAM {_vramUsed / 1024:0.0}/{_vramTotal / 1024:0.0} GB"
                        : "Live load",
                    Theme.Good, _gpuTemperatures.Count > 0 ? _gpuTemperatures : _gpu,
                    _gpuTemperatures.Count > 0 ? 110 : 100),
                new Metric("MEMORY + NETWORK", _ramTotal > 0 ? $"{_ramUsed:0.0} / {_ramTotal:0} GB" : "--",
                    _ping > 0 ? $"{_ping:0} ms / {_activeConnections} TCP / {_listeningPorts} listening" : $"{_activeConnections} TCP / {_listeningPorts} listening ports",
                    Theme.Warn, _memory, 100)
            };
            for (var index = 0; index < metrics.Length; index++)
            {
                // Cards fill left to right then down: with 2 columns, index 3 lands in column 1 of
                // row 1.
                var bounds = new Rectangle(padding + index % columns * (cardWidth + gap), 8 + index / columns * (cardHeight + gap), cardWidth, cardHeight);
                DrawMetric(graphics, bounds, metrics[index]);
            }
        }

        /// <summary>
        /// Falls back to "Live load" without a current reading or history; otherwise the current
        /// value and the history range, for example 70 with history 61, 64, 70 gives "NOW 70°C  //
        /// PAST 61-70°C".
        /// </summary>
        private static string TemperatureDetail(float current, Queue<float> history)
        {
            if (current <= 0 || history.Count == 0) return "Live load";
            return $"NOW {current:0}°C  //  " +
                   $"PAST {history.Min():0}-{history.Max():0}°C";
        }

        /// <summary>
        /// Draws a rounded card with a 4-pixel accent bar, label, value and detail at fixed
        /// offsets, then a graph from 82 pixels down to 10 above the bottom edge (at least 16
        /// high); fewer than two samples draws no graph.
        /// </summary>
        private static void DrawMetric(Graphics graphics, Rectangle bounds, Metric metric)
        {
            using var path = Theme.RoundedPath(bounds, 12);
            using var background = new SolidBrush(Theme.Surface);
            graphics.FillPath(background, path);
            using var border = new Pen(Theme.Border);
            graphics.DrawPath(border, path);
            using var accent = new SolidBrush(metric.Color);
            graphics.FillRectangle(accent, bounds.Left, bounds.Top, 4, bounds.Height);
            TextRenderer.DrawText(graphics, metric.Label, Theme.SmallFont,
                new Rectangle(bounds.Left + 14, bounds.Top + 8, bounds.Width - 28, 18), Theme.TextDim, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(graphics, metric.Value, MetricValueFont,
                new Rectangle(bounds.Left + 13, bounds.Top + 26, bounds.Width - 26, 34), metric.Color, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(graphics, metric.Detail, MetricDetailFont,
                new Rectangle(bounds.Left + 14, bounds.Top + 60, bounds.Width - 28, 18), Theme.TextDim, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            var values = metric.History.ToArray();
            if (values.Length < 2) return;
            var graphLeft = bounds.Left + 14;
            var graphTop = bounds.Top + 82;
            var graphWidth = bounds.Width - 28;
            var graphHeight = Math.Max(16, bounds.Bottom - 10 - graphTop);
            // Samples are spread evenly across the width, oldest at the left, and scaled against
            // Maximum with clamping; on a 100 scale in a 32-pixel-high graph, 50 sits 16 pixels
            // above the baseline.
            var points = values.Select((value, index) => new PointF(
                graphLeft + index / (float)(values.Length - 1) * graphWidth,
                graphTop + graphHeight - Math.Clamp(value / metric.Maximum, 0, 1) * graphHeight)).ToArray();
            using var fillPath = new GraphicsPath();
            fillPath.AddLines(points);
            // The path drops from the last point to the baseline and back under the first point so
            // the area under the line can be filled.
            fillPath.AddLine(points[^1].X, graphTop + graphHeight, points[0].X, graphTop + graphHeight);
            fillPath.CloseFigure();
            using var fill = new SolidBrush(Color.FromArgb(38, metric.Color));
            graphics.FillPath(fill, fillPath);
            using var line = new Pen(metric.Color, 2);
            graphics.DrawLines(line, points);
        }

        /// <summary>
        /// Everything one card needs to draw: text, colour, the sample queue and the value that
        /// maps to the top of the graph.
        /// </summary>
        private sealed record Metric(
            string Label,
            string Value,
            string Detail,
            Color Color,
            Queue<float> History,
            float Maximum);
    }

    /// <summary>
    /// Export package for one game and its sessions; PackageType holds TypeName so a reader can
    /// tell it from a full backup.
    /// </summary>
    private sealed class GameDataPackage
    {
        public const string TypeName = "DorneVik.GameData.v1";

        public string PackageType { get; set; } = TypeName;

        public InstalledGameProfile? Game { get; set; }

        public DateTime ExportedAt { get; set; } = DateTime.Now;

        public List<GameSession> Sessions { get; set; } = new();
    }

    /// <summary>
    /// Full backup of all games, sessions, overlay settings and saved layouts, tagged with its own
    /// TypeName.
    /// </summary>
    private sealed class AppBackupPackage
    {
        public const string TypeName = "DorneVik.AppBackup.v1";

        public string PackageType { get; set; } = TypeName;

        public DateTime ExportedAt { get; set; } = DateTime.Now;

        public List<InstalledGameProfile> Games { get; set; } = new();

        public List<GameSession> Sessions { get; set; } = new();

        public OverlaySettings Overlay { get; set; } = new();

        public List<SavedOverlayLayout> Layouts { get; set; } = new();

        // Accepted only while opening older Mr. GameFix backups.
        public List<InstalledGameProfile>? LegacyCallOfDutyHistory { get; set; }
    }
}
