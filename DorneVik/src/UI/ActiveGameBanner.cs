/*
 * Paints a fixed-height card with optional hero artwork that fades in from the left, a cover
 * thumbnail ringed in the status colour, and a status line, title and subtitle beside it. Callers
 * feed it through SetGame, which stores the values and repaints only when one of them changed, and
 * through AddAction, which puts buttons into a child flow panel. PositionActions places that panel
 * at the right, vertically centred, or along the bottom under the text when the banner is narrower
 * than 640 pixels. OnPaint then uses the panel's left edge to decide where the text must stop.
 */
using System.Drawing.Drawing2D;

namespace DorneVik.UI;

/// <summary>
/// Dashboard banner with the live game's hero image as the backdrop, its box art, the game
/// title, and an "ACTIVE GAME"/status line. Holds action buttons laid out at the right.
/// </summary>
internal sealed class ActiveGameBanner : Panel
{
    private Image? _cover;
    private Image? _hero;
    private string _title = "No game running";
    private string _subtitle = "Start a game and DorneVik will pick it up automatically.";
    private Color _statusColor = Theme.TextDim;
    private string _status = "IDLE";
    private readonly FlowLayoutPanel _actions;

    public ActiveGameBanner()
    {
        // ResizeRedraw is needed because the card, artwork and text layout all depend on the
        // current width.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Surface;
        Height = 112;

        // AutoSize lets GetPreferredSize report the combined size of the buttons for positioning.
        _actions = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            FlowDirection = FlowDirection.LeftToRight,
            BackColor = Color.Transparent,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        Controls.Add(_actions);
    }

    /// <summary>Add an action button to the banner (laid out at the right).</summary>
    public void AddAction(Button button)
    {
        button.Height = 36;
        button.MinimumSize = new Size(90, 34);
        button.Margin = new Padding(6, 0, 0, 0);
        _actions.Controls.Add(button);
        // The panel's preferred size has grown, so the buttons are placed again right away.
        PositionActions();
    }

    public void SetGame(string title, string subtitle, string status, Color statusColor, Image? cover, Image? hero)
    {
        // Images are compared by reference, so a different Image instance still triggers a
        // repaint. Identical values return early with no Invalidate.
        if (_title == title && _subtitle == subtitle && _status == status && _statusColor == statusColor && ReferenceEquals(_cover, cover) && ReferenceEquals(_hero, hero))
            return;
        _title = title; _subtitle = subtitle; _status = status; _statusColor = statusColor;
        _cover = cover; _hero = hero;
        Invalidate();
    }

    protected override void OnResize(EventArgs eventargs)
    {
        base.OnResize(eventargs);
        PositionActions();
    }

    private void PositionActions()
    {
        // Setting Height in the constructor raises OnResize before _actions is assigned, so the
        // first call finds it null.
        if (_actions is null) return;
        var size = _actions.GetPreferredSize(Size.Empty);
        bool compact = Width < 640;
        // Compact mode starts the buttons at x 108, the text column's left edge, and puts them 10
        // pixels above the bottom. Wide mode right-aligns them 18 pixels from the edge: at width
        // 800 with 200-pixel buttons, x is 582, and it is never less than 108.
        _actions.Location = compact
            ? new Point(108, Height - size.Height - 10)
            : new Point(Math.Max(108, Width - size.Width - 18), (Height - size.Height) / 2);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Theme.Background);
        // The card is inset 16 pixels left, 8 top, about 17 right and 9 bottom. At the default
        // height of 112 it is 95 pixels tall.
        var bounds = new Rectangle(16, 8, Math.Max(10, Width - 33), Height - 17);
        using var path = Theme.RoundedPath(bounds, 12);
        // The clip is saved and restored so the border can be drawn afterwards without being cut
        // off by its own path.
        var state = g.Save();
        g.SetClip(path);

        // Card backdrop: hero art on the right fading into the surface on the left.
        using (var back = new SolidBrush(Theme.Surface))
            g.FillRectangle(back, bounds);
        if (_hero is not null)
        {
            // The hero art covers only the right two-thirds of the card.
            var heroBox = new Rectangle(bounds.Left + bounds.Width / 3, bounds.Top, bounds.Width - bounds.Width / 3, bounds.Height);
            ArtRenderer.DrawCover(g, _hero, heroBox);
            // The gradient runs from opaque surface colour to 150-alpha, so the art shows more
            // strongly toward the right. The brush rectangle is one pixel wider on each side so
            // the brush's wrapping doesn't tint the edge columns.
            using var fade = new LinearGradientBrush(new Rectangle(heroBox.X - 1, heroBox.Y, heroBox.Width + 2, heroBox.Height),
                Theme.Surface, Color.FromArgb(150, Theme.Surface), LinearGradientMode.Horizontal);
            g.FillRectangle(fade, heroBox);
        }
        g.Restore(state);
        using (var border = new Pen(Theme.Border)) g.DrawPath(border, path);

        // Box art thumbnail at the left.
        var thumb = new Rectangle(bounds.Left + 12, bounds.Top + 10, 64, bounds.Height - 20);
        using (var thumbPath = Theme.RoundedPath(thumb, 8))
        {
            var ts = g.Save();
            g.SetClip(thumbPath);
            using (var frame = new SolidBrush(Theme.SurfaceRaised)) g.FillRectangle(frame, thumb);
            if (_cover is not null) ArtRenderer.DrawCover(g, _cover, thumb);
            g.Restore(ts);
            // The status ring is drawn after the clip is restored so the full 2-pixel stroke is
            // visible.
            using var statusRing = new Pen(Color.FromArgb(140, _statusColor), 2f);
            g.DrawPath(statusRing, thumbPath);
        }

        // Text.
        bool compact = Width < 640;
        int textLeft = thumb.Right + 16;
        // In wide mode the text stops 12 pixels before the buttons. In compact mode the buttons
        // sit below, so the text may run to the card's edge. Width never drops under 40.
        int textRight = compact ? bounds.Right - 12 : _actions.Left - 12;
        int textWidth = Math.Max(40, textRight - textLeft);
        TextRenderer.DrawText(g, $"ACTIVE GAME  •  {_status}", Theme.SmallFont, new Rectangle(textLeft, bounds.Top + 12, textWidth, 16),
            _statusColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(g, _title, Theme.TitleFont, new Rectangle(textLeft, bounds.Top + 28, textWidth, 34),
            Theme.Text, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        // The subtitle row is skipped in compact mode because the buttons occupy that space.
        if (!compact)
            TextRenderer.DrawText(g, _subtitle, Theme.BodyFont, new Rectangle(textLeft, bounds.Top + 62, textWidth, 20),
                Theme.TextDim, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }
}
