/*
 * A chart control that takes game sessions, keeps the 14 latest by start time that have a positive
 * average frame rate, and draws one gradient bar per session for the average plus a line with dots
 * for the 1% low. SetSessions converts the sessions into private SessionPoint records and requests
 * a repaint. OnPaint scales everything against one shared maximum and adds grid labels,
 * per-session dates when space allows, and a summary of the newest session.
 */
using DorneVik.Models;
using System.Drawing.Drawing2D;

namespace DorneVik.UI;

internal sealed class SessionHistoryChart : Control
{
    private IReadOnlyList<SessionPoint> _points = Array.Empty<SessionPoint>();

    public SessionHistoryChart()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Background;
    }

    public void SetSessions(IEnumerable<GameSession> sessions)
    {
        // Sorting before TakeLast keeps the newest 14 sessions, ordered oldest to newest from left
        // to right. A blank game name falls back to the process name.
        _points = sessions.Where(session => session.FinalFpsStats.AverageFps > 0)
            .OrderBy(session => session.StartTime)
            .TakeLast(14)
            .Select(session => new SessionPoint(
                string.IsNullOrWhiteSpace(session.GameName) ? session.ProcessName : session.GameName,
                session.StartTime,
                session.FinalFpsStats.AverageFps,
                session.FinalFpsStats.OnePercentLowFps,
                session.Duration))
            .ToList();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        graphics.Clear(Parent?.BackColor ?? Theme.Background);
        if (Width < 20 || Height < 20) return;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;

        using (var outer = Theme.RoundedPath(new Rectangle(0, 0, Width - 1, Height - 1), 12))
        using (var brush = new SolidBrush(Theme.Surface))
        using (var border = new Pen(Theme.Border))
        {
            graphics.FillPath(brush, outer);
            graphics.DrawPath(border, outer);
        }

        TextRenderer.DrawText(graphics, "RECENT SESSIONS  •  AVG FPS / 1% LOW", Theme.SmallFont,
            new Rectangle(14, 10, Width - 28, 18), Theme.TextDim,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        // The plot leaves 44 pixels at the left for axis labels, 36 at the top for the caption,
        // and 34 at the bottom for dates and the summary line.
        var plot = new Rectangle(44, 36, Width - 60, Height - 70);
        if (_points.Count == 0 || plot.Width < 20 || plot.Height < 20)
        {
            TextRenderer.DrawText(graphics, "Play a monitored session to see FPS history here.", Theme.BodyFont,
                plot, Theme.TextDim, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            return;
        }

        // The scale adds 15% headroom above the highest average, with 60 as the minimum. A best of
        // 100 gives 115, labelled 0, 29, 58, 86, 115. A best of 40 gives 46, so the scale uses 60.
        double maximum = Math.Max(60, _points.Max(point => point.Average) * 1.15);
        using var gridPen = new Pen(Color.FromArgb(60, Theme.Border));
        for (int i = 0; i <= 4; i++)
        {
            // i = 0 is the bottom line and i = 4 the top one.
            int y = plot.Bottom - (int)(plot.Height * i / 4.0);
            graphics.DrawLine(gridPen, plot.Left, y, plot.Right, y);
            TextRenderer.DrawText(graphics, $"{maximum * i / 4.0:0}", Theme.SmallFont,
                new Rectangle(4, y - 8, 36, 16), Theme.TextDim, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        }

        // Example: a 420-pixel plot with 14 sessions gives 30-pixel slots and bars 16.5 pixels
        // wide. Date labels need slots of 34 pixels or more, so here they are hidden.
        float slot = (float)plot.Width / _points.Count;
        float barWidth = Math.Clamp(slot * 0.55f, 6f, 34f);
        // The gradient spans the whole plot, so a bar's colour depends on its height within the
        // plot, not on the bar itself.
        using var averageBrush = new LinearGradientBrush(plot, Theme.Accent, Theme.Primary, LinearGradientMode.Vertical);
        using var lowPen = new Pen(Theme.Good, 2f);
        using var lowBrush = new SolidBrush(Theme.Good);
        var lows = new List<PointF>();

        for (int i = 0; i < _points.Count; i++)
        {
            SessionPoint point = _points[i];
            float x = plot.Left + slot * i + slot / 2f;
            float barHeight = (float)(point.Average / maximum * plot.Height);
            var bar = new RectangleF(x - barWidth / 2f, plot.Bottom - barHeight, barWidth, barHeight);
            // Bars under 2 pixels tall are not drawn. The 1% low dot still marks the session.
            if (bar.Height >= 2)
            {
                using var path = Theme.RoundedPath(Rectangle.Round(bar), 3);
                graphics.FillPath(averageBrush, path);
            }
            float lowY = plot.Bottom - (float)(point.OnePercentLow / maximum * plot.Height);
            lows.Add(new PointF(x, lowY));
            if (slot >= 34)
                TextRenderer.DrawText(graphics, point.Started.ToString("M/d"), Theme.SmallFont,
                    new Rectangle((int)(x - slot / 2f), plot.Bottom + 2, (int)slot, 14), Theme.TextDim, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
        }

        // DrawLines needs at least two points, so a single session shows only its dot.
        if (lows.Count > 1) graphics.DrawLines(lowPen, lows.ToArray());
        foreach (PointF point in lows) graphics.FillEllipse(lowBrush, point.X - 3, point.Y - 3, 6, 6);
        var latest = _points[^1];
        TextRenderer.DrawText(graphics, $"Latest: {latest.Game}  •  {latest.Average:0} avg / {latest.OnePercentLow:0} low  •  {FormatDuration(latest.Duration)}",
            Theme.SmallFont, new Rectangle(14, Height - 18, Width - 28, 16), Theme.Text,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// At one hour or more this gives hours and minutes, so 2:05:30 becomes "2h 5m". Shorter
    /// durations give minutes and seconds, such as "12m 7s". Negative components are shown as 0.
    /// </summary>
    private static string FormatDuration(TimeSpan duration)
        => duration.TotalHours >= 1 ? $"{(int)duration.TotalHours}h {duration.Minutes}m"
            : $"{Math.Max(0, duration.Minutes)}m {Math.Max(0, duration.Seconds)}s";

    private sealed record SessionPoint(string Game, DateTime Started, double Average, double OnePercentLow, TimeSpan Duration);
}
