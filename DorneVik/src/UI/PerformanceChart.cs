/*
 * Charts average FPS and 1% low FPS for up to the ten latest sessions, above a legend with the net
 * change in average FPS and the three most frequent performance limits. SetData stores the list
 * and builds the headline from the last session. OnPaint draws everything else on each redraw: the
 * background grid, the axes, the two lines and the cause cards. DrawAxes and DrawLine each derive
 * the same rounded vertical maximum from the sessions shown, so gridline labels and plotted points
 * share one scale. Sessions are taken in list order, and the last one is treated as the newest.
 */
using System.Drawing.Drawing2D;
using DorneVik.Models;

namespace DorneVik.UI;

public sealed class PerformanceChart : UserControl
{
    private IReadOnlyList<GameSession> _sessions = Array.Empty<GameSession>();
    private string _headline = "Play a game to begin tracking performance.";

    public PerformanceChart()
    {
        BackColor = Theme.Background;
        DoubleBuffered = true;
        MinimumSize = new Size(500, 300);
        SetStyle(ControlStyles.ResizeRedraw, true);
    }

    public void SetData(IReadOnlyList<GameSession> sessions)
    {
        _sessions = sessions;
        var latest = sessions.LastOrDefault();
        // An empty list restores the opening prompt; otherwise the headline names the newest
        // session's game and its comparison state.
        _headline = latest is null ? "Play a game to begin tracking performance." : $"{latest.GameName} // {DescribeDelta(latest)}";
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Theme.Background);
        ThemePaintGrid(g, ClientRectangle);

        using var title = new SolidBrush(Theme.Accent);
        g.DrawString(_headline, Theme.TitleFont, title, new PointF(18, 14));
        // Stops before the axes, which need at least one session for their Max.
        if (_sessions.Count == 0) { DrawNoData(g); return; }

        // Only the last ten sessions are charted, so the net change compares the oldest and newest
        // of those ten.
        var sessions = _sessions.TakeLast(10).ToList();
        // The plot keeps at least 100px in each direction and leaves about 124px below it for the
        // legend and cause cards.
        var chart = new Rectangle(58, 66, Math.Max(100, Width - 84), Math.Max(100, Height - 190));
        DrawAxes(g, chart, sessions);
        DrawLine(g, chart, sessions, s => s.FinalFpsStats.AverageFps, Theme.Accent, "AVERAGE FPS");
        DrawLine(g, chart, sessions, s => s.FinalFpsStats.OnePercentLowFps, Theme.Violet, "1% LOW");
        DrawLegendAndCauses(g, sessions, chart.Bottom + 18);
    }

    private static void DrawNoData(Graphics g)
    {
        using var text = new SolidBrush(Theme.TextDim);
        var message = "Frames are recorded only while a detected game is active.\nWhen the game closes, DorneVik compares average FPS, 1% lows,\nworst frame time, temperature, memory pressure and network stability.";
        g.DrawString(message, Theme.BodyFont, text, new RectangleF(20, 80, 600, 100));
    }

    private static void DrawAxes(Graphics g, Rectangle chart, List<GameSession> sessions)
    {
        var max = sessions.Max(s => Math.Max(s.FinalFpsStats.AverageFps, s.FinalFpsStats.OnePercentLowFps));
        // Rounds the peak up to a multiple of 20, never below 60: a peak of 87 gives 100, and a
        // peak of 40 gives 60.
        max = Math.Max(60, Math.Ceiling(max / 20) * 20);
        using var rule = new Pen(Color.FromArgb(48, Theme.Border));
        using var text = new SolidBrush(Theme.TextDim);
        for (var i = 0; i <= 4; i++)
        {
            // Five gridlines sit at quarters of the height; with a max of 100 they are labelled 0,
            // 25, 50, 75 and 100.
            var y = chart.Bottom - i * chart.Height / 4;
            g.DrawLine(rule, chart.Left, y, chart.Right, y);
            g.DrawString(((i * max) / 4).ToString("0"), Theme.BodyFont, text, new PointF(18, y - 8));
        }
        using var centered = new StringFormat { Alignment = StringAlignment.Center };
        for (var i = 0; i < sessions.Count; i++)
        {
            var x = PointX(chart, sessions.Count, i);
            g.DrawLine(rule, x, chart.Top, x, chart.Bottom);
            g.DrawString(sessions[i].StartTime.ToString("M/d"), Theme.BodyFont, text, new RectangleF(x - 30, chart.Bottom + 5, 60, 20), centered);
        }
    }

    private static void DrawLine(Graphics g, Rectangle chart, List<GameSession> sessions, Func<GameSession, double> value, Color color, string label)
    {
        // Repeats the scale from DrawAxes so each point lines up with the same labels.
        var max = sessions.Max(s => Math.Max(s.FinalFpsStats.AverageFps, s.FinalFpsStats.OnePercentLowFps));
        max = Math.Max(60, Math.Ceiling(max / 20) * 20);
        var points = new PointF[sessions.Count];
        for (var i = 0; i < sessions.Count; i++)
        {
            var v = value(sessions[i]);
            // Values are measured upward from the bottom edge: 50 FPS against a max of 100 lands
            // halfway up.
            points[i] = new PointF(PointX(chart, sessions.Count, i), chart.Bottom - (float)(v / max * chart.Height));
        }
        using var pen = new Pen(color, 2.5f);
        // A curve needs two points, so a single session shows only its dot.
        if (points.Length > 1) g.DrawCurve(pen, points, 0.3f);
        using var fill = new SolidBrush(color);
        foreach (var p in points) g.FillEllipse(fill, p.X - 4, p.Y - 4, 8, 8);
        var last = points[^1];
        var text = $"{label} {value(sessions[^1]):0.0}";
        // Within 120px of the right edge, the label moves to the left of the last point so it
        // stays inside the chart.
        var labelX = last.X > chart.Right - 120 ? last.X - 132 : last.X + 8;
        g.DrawString(text, Theme.HeaderFont, fill, new PointF(labelX, last.Y - 9));
    }

    private void DrawLegendAndCauses(Graphics g, List<GameSession> sessions, int top)
    {
        const int maximum = 3;
        // Bottleneck texts are grouped by normalized label and ranked by count; the stable sort
        // leaves ties in first-seen order.
        var causes = sessions.SelectMany(s => s.BottlenecksDetected).Select(NormalizeCause).GroupBy(x => x)
            .OrderByDescending(x => x.Count()).Take(maximum).ToList();

        using var secondary = new SolidBrush(Theme.TextDim);
        using var positive = new SolidBrush(Theme.Good);
        using var negative = new SolidBrush(Theme.Bad);
        using var violet = new SolidBrush(Theme.Violet);
        using var accent = new SolidBrush(Theme.Accent);
        using var primary = new SolidBrush(Theme.Text);
        g.FillRectangle(accent, 18, top, 18, 4);
        g.DrawString("Average FPS", Theme.BodyFont, secondary, 42, top - 6);
        g.FillRectangle(violet, 150, top, 18, 4);
        g.DrawString("1% low", Theme.BodyFont, secondary, 174, top - 6);
        // Percent change from the oldest to the newest charted average: 60 to 75 FPS gives +25.0;
        // a zero on either side gives 0 instead of a division by zero.
        var change = sessions[^1].FinalFpsStats.AverageFps > 0 && sessions[0].FinalFpsStats.AverageFps > 0
            ? (sessions[^1].FinalFpsStats.AverageFps / sessions[0].FinalFpsStats.AverageFps - 1) * 100 : 0;
        // Zero falls into the first format section, so it shows as +0.0 in the positive colour.
        g.DrawString($"NET CHANGE {change:+0.0;-0.0}%", Theme.HeaderFont, change >= 0 ? positive : negative, 300, top - 8);

        g.DrawString("WHAT IS LIMITING PERFORMANCE", Theme.HeaderFont, primary, 18, top + 28);
        if (causes.Count == 0)
        {
            g.DrawString("No measured bottleneck detected in recent sessions.", Theme.BodyFont, secondary, 18, top + 54);
            return;
        }

        var x = 18;
        // Cards share the width evenly but never drop below 180px; Width 700 with three causes
        // gives 213px, or 201px after the gap.
        var width = Math.Max(180, (Width - 60) / causes.Count);
        foreach (var cause in causes)
        {
            var card = new Rectangle(x, top + 50, width - 12, 46);
            using var surface = new SolidBrush(Theme.Surface);
            g.FillRectangle(surface, card);
            // CPU-bound cards get the warning border.
            using var border = new Pen(cause.Key.Contains("CPU", StringComparison.OrdinalIgnoreCase) ? Theme.Warn : Theme.Border);
            g.DrawRectangle(border, card);
            g.DrawString($"{cause.Key} ({cause.Count()})", Theme.BodyFont, secondary, new RectangleF(card.Left + 8, card.Top + 7, card.Width - 16, 32));
            x += width;
        }
    }

    /// <summary>
    /// A single session sits centred; otherwise points span the full width with integer division,
    /// so five points over 400px fall 100px apart.
    /// </summary>
    private static int PointX(Rectangle chart, int count, int index) => count <= 1 ? chart.Left + chart.Width / 2 : chart.Left + index * chart.Width / (count - 1);

    private static string DescribeDelta(GameSession session)
    {
        // A session without an end time is still running, and one without a comparison has nothing
        // to be measured against yet.
        if (!session.EndTime.HasValue) return "live baseline updating";
        if (session.Comparison is null) return "baseline recorded";
        return session.Comparison.IsImprovement
            ? $"gain {session.Comparison.AverageFpsChangePercent:+0.0;-0.0}% average / {session.Comparison.OnePercentLowChangePercent:+0.0;-0.0}% 1% low"
            : $"change {session.Comparison.AverageFpsChangePercent:+0.0;-0.0}% average / rolled back or inconclusive";
    }

    private static string NormalizeCause(string issue)
    {
        if (issue.StartsWith("CPU", StringComparison.OrdinalIgnoreCase)) return "CPU-bound";
        if (issue.StartsWith("GPU", StringComparison.OrdinalIgnoreCase)) return "GPU-bound";
        // VRAM is tested before RAM because any text containing VRAM also contains RAM.
        if (issue.Contains("VRAM", StringComparison.OrdinalIgnoreCase)) return "VRAM pressure";
        if (issue.Contains("RAM", StringComparison.OrdinalIgnoreCase)) return "RAM pressure";
        if (issue.Contains("frame", StringComparison.OrdinalIgnoreCase)) return "Frame pacing";
        if (issue.Contains("temperature", StringComparison.OrdinalIgnoreCase) || issue.Contains("thrott", StringComparison.OrdinalIgnoreCase)) return "Thermal limit";
        // Unmatched text forms its own group, cut to 28 characters plus an ellipsis.
        return issue.Length <= 28 ? issue : issue[..28] + "...";
    }

    private static void ThemePaintGrid(Graphics g, Rectangle bounds)
    {
        using var bg = new SolidBrush(Theme.Surface);
        g.FillRectangle(bg, bounds);
        using var grid = new Pen(Color.FromArgb(35, Theme.Border));
        // Grid lines run every 30px from the control's origin.
        for (var x = 0; x < bounds.Width; x += 30) g.DrawLine(grid, x, 0, x, bounds.Height);
        for (var y = 0; y < bounds.Height; y += 30) g.DrawLine(grid, 0, y, bounds.Width, y);
    }
}
