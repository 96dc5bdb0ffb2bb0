/*
 * Draws one coloured dot per event along a rail, placed by its share of the session duration, with
 * colours fixed at construction from keywords in the event text; hovering and clicking reuse that
 * same time-to-pixel mapping for tooltips and SeekRequested.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace DorneVik.UI;

public sealed class ReviewTimelineRail : Control
{
    private readonly List<(double Ms, string Text, Color Color)> _events = [];
    private readonly ToolTip _tooltip = new();
    private double _durationMs;
    public event Action<double>? SeekRequested;

    public ReviewTimelineRail(IEnumerable<(double Ms, string Text)> events, double durationMs)
    {
        // Flooring at 1 ms keeps the time-to-pixel divisions in painting and hit-testing from
        // dividing by zero.
        _durationMs = Math.Max(1, durationMs);
        BackColor = Color.FromArgb(11, 18, 32);
        Height = 28;
        DoubleBuffered = true;
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.ResizeRedraw, true);
        foreach (var item in events) _events.Add((item.Ms, item.Text, ColorFor(item.Text)));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var line = new SolidBrush(Color.FromArgb(36, 51, 79));
        e.Graphics.FillRectangle(line, 0, Height / 2 - 3, Width, 6);
        foreach (var item in _events)
        {
            // Example: 30000 ms of 60000 on a 400-pixel rail gives x = 200; the clamp keeps end
            // dots from being cut off.
            var x = (int)Math.Clamp(item.Ms / _durationMs * Width, 2, Math.Max(2, Width - 3));
            using var glow = new SolidBrush(Color.FromArgb(80, item.Color));
            e.Graphics.FillEllipse(glow, x - 7, 6, 14, 14);
            using var dot = new SolidBrush(item.Color);
            e.Graphics.FillEllipse(dot, x - 3, 10, 6, 6);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var nearest = _events.OrderBy(item => Math.Abs(item.Ms / _durationMs * Width - e.X)).FirstOrDefault();
        // On an empty list FirstOrDefault yields a default tuple with null Text, so this check
        // also covers having no events.
        if (!string.IsNullOrWhiteSpace(nearest.Text) && Math.Abs(nearest.Ms / _durationMs * Width - e.X) < 12)
            _tooltip.SetToolTip(this, $"{nearest.Ms / 1000:0.0}s  //  {nearest.Text}");
        else _tooltip.RemoveAll();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        var selected = Math.Clamp(e.X / (double)Math.Max(1, Width), 0, 1) * _durationMs;
        var nearest = _events.OrderBy(item => Math.Abs(item.Ms - selected)).FirstOrDefault();
        // Snaps to an event within 1800 ms of the click, otherwise seeks the raw time; clicking
        // x=200 of 400 over 60000 ms with an event at 31000 seeks 31000.
        SeekRequested?.Invoke(!string.IsNullOrWhiteSpace(nearest.Text) && Math.Abs(nearest.Ms - selected) < 1800 ? nearest.Ms : selected);
    }

    private static Color ColorFor(string text)
    {
        // Checks run in order and the first match wins, so "audio death" is coloured as a death.
        if (text.Contains("death", StringComparison.OrdinalIgnoreCase)) return Theme.Bad;
        if (text.Contains("audio", StringComparison.OrdinalIgnoreCase)) return Theme.Violet;
        if (text.Contains("ping", StringComparison.OrdinalIgnoreCase) || text.Contains("situation", StringComparison.OrdinalIgnoreCase)) return Theme.Warn;
        if (text.Contains("input", StringComparison.OrdinalIgnoreCase) || text.Contains("controller", StringComparison.OrdinalIgnoreCase)) return Theme.Accent;
        return text.Contains("worked", StringComparison.OrdinalIgnoreCase) ? Theme.Good : Color.FromArgb(174, 194, 220);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _tooltip.Dispose();
        base.Dispose(disposing);
    }
}
