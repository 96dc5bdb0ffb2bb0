/*
 * Loads a capture's saved analysis JSON once, when the control is built, into a list of visible
 * position samples, two summary figures and a list of labelled counts. OnPaint then draws these on
 * every paint: a speed line and a position heatmap side by side, a bar list below them, and a
 * footer line. Load fills the fields, and the drawing helpers only read them. Missing files,
 * missing properties and unreadable JSON leave the fields empty or zero, and each panel then shows
 * the empty-data notice.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text.Json;

namespace DorneVik.UI;

/// <summary>
/// Chart control for capture review. It intentionally
/// reads only already verified capture evidence: world-path, visible events,
/// and labelled/unlabelled audio events.
/// </summary>
public sealed class ReviewEvidenceChart : Control
{
    /// <summary>
    /// Read from coverage_percent and printed with a literal percent sign, so it is expected to be
    /// already scaled to 0–100.
    /// </summary>
    private double _positionCoverage;
    /// <summary>
    /// Printed with the 0% format, which multiplies by 100, so it is expected as a fraction: 0.83
    /// shows as 83%.
    /// </summary>
    private double _averageConfidence;
    /// <summary>
    /// Holds only samples flagged visible, in file order; that order sets the left-to-right order
    /// of the speed line.
    /// </summary>
    private readonly List<EvidencePoint> _points = [];
    /// <summary>
    /// May hold the same label more than once, from different files; DrawCategoryBars merges these.
    /// </summary>
    private readonly List<(string Label, double Value)> _categories = [];

    public ReviewEvidenceChart(string captureDirectory)
    {
        BackColor = Theme.Surface;
        DoubleBuffered = true;
        MinimumSize = new Size(240, 220);
        // ResizeRedraw repaints the whole control on resize, since every panel's layout is
        // computed from Width and Height.
        SetStyle(ControlStyles.ResizeRedraw, true);
        // Runs once; nothing reloads, so later changes to the files are not shown.
        Load(captureDirectory);
    }

    private void Load(string captureDirectory)
    {
        string analysis = Path.Combine(captureDirectory, "analysis");
        // A JSON or IO failure partway through keeps whatever points and categories were already
        // added; the rest stays empty or zero.
        try
        {
            string path = Path.Combine(analysis, "world-path.json");
            if (File.Exists(path))
            {
                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
                JsonElement root = document.RootElement;
                if (root.TryGetProperty("samples", out JsonElement samples))
                {
                    // Samples whose visible property is missing or not true are skipped.
                    foreach (JsonElement item in samples.EnumerateArray()
                        .Where(item => item.TryGetProperty("visible", out JsonElement visible) && visible.ValueKind == JsonValueKind.True))
                    {
                        _points.Add(new EvidencePoint { TimestampMs = Number(item, "timestamp_ms"), X = Number(item, "x"),
                            Y = Number(item, "y"), Speed = Number(item, "speed"), Confidence = Number(item, "confidence") });
                    }
                }
                // Read even when samples is absent; missing or non-numeric values become 0.
                _positionCoverage = Number(root, "coverage_percent");
                _averageConfidence = Number(root, "average_position_confidence");
            }

            // Visible events come first, then labelled audio; both are appended rather than
            // replacing each other.
            _categories.AddRange(CountLabels(Path.Combine(analysis, "visible-events.json"), "events", "event_type"));
            _categories.AddRange(CountAudio(Path.Combine(analysis, "audio-events-labeled.json")));
            // The unlabelled audio file is only a fallback. It is read only when neither visible
            // events nor labelled audio yielded any group, so it is skipped whenever visible
            // events exist, even without a labelled file.
            if (_categories.Count == 0)
            {
                _categories.AddRange(CountAudio(Path.Combine(analysis, "audio-events.json")));
            }
        }
        catch (Exception exception) when (exception is JsonException or IOException)
        {
            // Evidence charts are advisory. Corrupt optional diagnostics should
            // never prevent the user from opening the review/training screen.
        }
    }

    /// <summary>
    /// Groups the array items by one string property, counting a missing, null or non-string value
    /// as "unknown". Keeps the six largest groups and returns each label, shortened by Short, with
    /// its count. Returns empty when the file or array is missing or reading fails.
    /// </summary>
    private static IEnumerable<(string Label, double Value)> CountLabels(string path, string arrayName, string property)
    {
        if (!File.Exists(path))
        {
            return [];
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
            if (!document.RootElement.TryGetProperty(arrayName, out JsonElement items))
            {
                return [];
            }
            return items.EnumerateArray()
                .GroupBy(item => item.TryGetProperty(property, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "unknown" : "unknown")
                .OrderByDescending(group => group.Count()).Take(6)
                .Select(group => (Short(group.Key), (double)group.Count()))
                .ToList();
        }
        catch (JsonException) { return []; }
        catch (IOException) { return []; }
    }

    /// <summary>
    /// Works like CountLabels on the kind property of events, but keeps four groups and falls back
    /// to "audio". Each label gets an "AUDIO " prefix so audio counts stay apart from visual event
    /// names.
    /// </summary>
    private static IEnumerable<(string Label, double Value)> CountAudio(string path)
    {
        if (!File.Exists(path))
        {
            return [];
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
            if (!document.RootElement.TryGetProperty("events", out JsonElement items))
            {
                return [];
            }
            return items.EnumerateArray()
                .GroupBy(item => item.TryGetProperty("kind", out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "audio" : "audio")
                .OrderByDescending(group => group.Count()).Take(4)
                .Select(group => ("AUDIO " + Short(group.Key), (double)group.Count()))
                .ToList();
        }
        catch (JsonException) { return []; }
        catch (IOException) { return []; }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.Clear(Theme.Surface);
        // Two panels side by side, each half the width minus 12 and 120 tall; at Width 600 each is
        // 288 wide and the heatmap starts at x 304.
        Rectangle movement = new(8, 8, (Width / 2) - 12, 120);
        Rectangle heatmap = new((Width / 2) + 4, 8, (Width / 2) - 12, 120);
        DrawMovement(graphics, movement);
        DrawHeatmap(graphics, heatmap);
        // The bars fill the rest below y 136 and are at least 70 tall, even when the control is
        // shorter.
        DrawCategoryBars(graphics, new Rectangle(8, 136, Width - 16, Math.Max(70, Height - 144)));
        using SolidBrush brush = new(Theme.TextDim);
        graphics.DrawString($"POSITION COVERAGE {_positionCoverage:0}%  //  " +
            $"CONFIDENCE {_averageConfidence:0%}  //  POINTS {_points.Count:N0}",
            Theme.HeaderFont, brush, new PointF(10, Height - 18));
    }

    private void DrawMovement(Graphics graphics, Rectangle bounds)
    {
        DrawTitle(graphics, bounds, "MOVEMENT SPEED");
        if (_points.Count == 0)
        {
            DrawEmpty(graphics, bounds);
            return;
        }
        // Shrinking by 12 and 28 and moving down 22 leaves room for the title; for a 120-tall
        // panel the plot is 64 high and starts 50 below the panel top.
        Rectangle area = Rectangle.Inflate(bounds, -12, -28);
        area.Y += 22;
        // The floor keeps the division below from being by zero when every speed is 0.
        double max = Math.Max(0.001, _points.Max(item => item.Speed));
        // Points are spaced evenly by index, not by timestamp, with the peak at the top.
        // Math.Max(1, …) avoids dividing by zero when there is a single sample.
        PointF[] points = [.. _points.Select((item, index) => new PointF(
            area.Left + ((float)index * area.Width / Math.Max(1, _points.Count - 1)),
            area.Bottom - (float)(item.Speed / max * area.Height)))];
        using Pen pen = new(Color.FromArgb(45, Theme.Border));
        graphics.DrawRectangle(pen, area);
        // Guide line at half the peak speed.
        graphics.DrawLine(pen, area.Left, area.Top + (area.Height / 2), area.Right, area.Top + (area.Height / 2));
        // DrawLines needs at least two points, so a single sample shows only the frame and the
        // peak label.
        if (points.Length > 1)
        {
            using Pen line = new(Theme.Accent, 2);
            graphics.DrawLines(line, points);
        }
        using SolidBrush text = new(Theme.TextDim);
        graphics.DrawString($"peak {max:0.000}", Theme.BodyFont, text, area.Left + 6, area.Top + 4);
    }

    private void DrawHeatmap(Graphics graphics, Rectangle bounds)
    {
        DrawTitle(graphics, bounds, "VISIBLE POSITION HEATMAP");
        Rectangle area = Rectangle.Inflate(bounds, -12, -28);
        area.Y += 22;
        using Pen pen = new(Color.FromArgb(55, Theme.Border));
        // The frame is drawn before the empty check, so an empty heatmap still shows its box.
        graphics.DrawRectangle(pen, area);
        if (_points.Count == 0)
        {
            DrawEmpty(graphics, bounds);
            return;
        }
        using SolidBrush brush = new(Color.FromArgb(110, Theme.Good));
        foreach (EvidencePoint item in _points)
        {
            // X and Y are clamped to 0..1 and scaled to the area, so they are expected to be
            // normalized; Y grows downward as on screen.
            float x = area.Left + ((float)Math.Clamp(item.X, 0, 1) * area.Width);
            float y = area.Top + ((float)Math.Clamp(item.Y, 0, 1) * area.Height);
            // Offsetting by 2 roughly centres the 5-pixel dot on the position.
            graphics.FillEllipse(brush, x - 2, y - 2, 5, 5);
        }
    }

    private void DrawCategoryBars(Graphics graphics, Rectangle bounds)
    {
        DrawTitle(graphics, bounds, "VERIFIED EVENTS / AUDIO / SITUATIONS");
        if (_categories.Count == 0)
        {
            DrawEmpty(graphics, bounds);
            return;
        }
        // Merges equal labels by summing their values, for example two long labels that Short cut
        // to the same 18 characters, then keeps the eight largest.
        List<(string Label, double Value)> rows = _categories.GroupBy(item => item.Label)
            .Select(group => (Label: group.Key, Value: group.Sum(item => item.Value))).OrderByDescending(item => item.Value).Take(8).ToList();
        // At least 1, so the largest row spans the full bar width and no division is by zero.
        double max = Math.Max(1, rows.Max(item => item.Value));
        // Rows share the height left under the title evenly; a 120-tall area with 4 rows gives 23
        // each.
        float rowHeight = (bounds.Height - 28f) / Math.Max(1, rows.Count);
        float y = bounds.Top + 26;
        using SolidBrush text = new(Theme.TextDim);
        using SolidBrush brush = new(Theme.Violet);
        foreach ((string label, double value) in rows)
        {
            graphics.DrawString(label, Theme.BodyFont, text, bounds.Left + 4, y);
            // Labels get 128 pixels at the left, and the bar starts at 132. The bar is at most
            // Width minus 180 wide, which leaves room for the count near the right edge. Bar
            // height never falls below 5.
            graphics.FillRectangle(brush, bounds.Left + 132, y + 3, (float)(value / max * (bounds.Width - 180)), Math.Max(5, rowHeight - 6));
            graphics.DrawString(value.ToString("0"), Theme.HeaderFont, text, bounds.Right - 34, y);
            y += rowHeight;
        }
    }

    private static void DrawTitle(Graphics graphics, Rectangle bounds, string title)
    {
        using SolidBrush brush = new(Theme.Text);
        graphics.DrawString(title, Theme.HeaderFont, brush, bounds.Left + 4, bounds.Top + 2);
    }

    private static void DrawEmpty(Graphics graphics, Rectangle bounds)
    {
        using SolidBrush brush = new(Theme.TextDim);
        graphics.DrawString("No verified data captured for this visual.", Theme.BodyFont, brush,
            new RectangleF(bounds.Left + 8, bounds.Top + 40, bounds.Width - 16, 40));
    }

    /// <summary>
    /// Returns 0 for a missing property or any non-number value, including null and strings, so
    /// absent fields read as zero.
    /// </summary>
    private static double Number(JsonElement item, string property)
        => item.TryGetProperty(property, out JsonElement value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : 0;

    /// <summary>
    /// Cuts labels longer than 18 characters to their first 18 plus an ellipsis.
    /// </summary>
    private static string Short(string value) => value.Length > 18 ? value[..18] + "…" : value;

    /// <summary>
    /// One visible world-path sample as read through Number, with 0 for any missing field.
    /// </summary>
    private sealed class EvidencePoint
    {
        public double TimestampMs { get; init; }
        public double X { get; init; }
        public double Y { get; init; }
        public double Speed { get; init; }
        public double Confidence { get; init; }
    }
}
