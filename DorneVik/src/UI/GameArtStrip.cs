/*
 * Draws the user's games as a rounded card that holds a caption with the game count and a row of
 * cover tiles. The tiles are sized from the control's height, and as many as fit across its width
 * are drawn. SetGames replaces the entry list and repaints. Every paint rebuilds _hits with one
 * rectangle per drawn tile, in entry order. The mouse handlers hit-test against that list to pick
 * the hovered tile, set the tooltip and raise GameClicked. Entries that do not fit are neither
 * drawn nor clickable.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using DorneVik.Models;

namespace DorneVik.UI;

/// <summary>The user's installed games as a row of cover art tiles: press a cover to launch it.
/// The tile of the game playing right now gets a highlighted border.</summary>
internal sealed class GameArtStrip : Control
{
    private sealed record Entry(InstalledGameProfile Game, Image? Art, bool Active);

    private readonly ToolTip _tip = new();
    private IReadOnlyList<Entry> _entries = [];
    /// <summary>
    /// Rebuilt on every paint, so it holds only the tiles from the last paint; its index equals the
    /// entry index because tiles are added from index 0 upward.
    /// </summary>
    private readonly List<(Rectangle Bounds, Entry Entry)> _hits = [];
    /// <summary>
    /// Index into _hits of the tile under the pointer, or -1 for none.
    /// </summary>
    private int _hovered = -1;

    /// <summary>
    /// Hidden keeps the designer from writing the caption into generated form code.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Caption { get; set; } = "YOUR GAMES";

    /// <summary>Fires when a tile is pressed.</summary>
    public event Action<InstalledGameProfile>? GameClicked;

    public GameArtStrip()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = Theme.Background;
        Cursor = Cursors.Hand;
    }

    public void SetGames(IEnumerable<(InstalledGameProfile Game, Image? Art, bool Active)> games)
    {
        _entries = games.Select(item => new Entry(item.Game, item.Art, item.Active)).ToList();
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _tip.Dispose();
        base.Dispose(disposing);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Returning early when the hit index is unchanged avoids a repaint and a tooltip reset on
        // every pixel of movement.
        var hit = _hits.FindIndex(h => h.Bounds.Contains(e.Location));
        if (hit == _hovered) return;
        _hovered = hit;
        _tip.SetToolTip(this, hit >= 0 ? _hits[hit].Entry.Game.GameName : "");
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hovered = -1;
        Invalidate();
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // With no hit, FirstOrDefault returns a default tuple whose Entry is null, so no event is
        // raised.
        var hit = _hits.FirstOrDefault(h => h.Bounds.Contains(e.Location));
        if (hit.Entry is not null) GameClicked?.Invoke(hit.Entry.Game);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Background);
        _hits.Clear();
        // Too small for the caption and a tile; _hits stays empty, so clicks do nothing.
        if (Width < 20 || Height < 40) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        using (var card = Theme.RoundedPath(new Rectangle(0, 0, Width - 1, Height - 1), 12))
        using (var cardBrush = new SolidBrush(Theme.Surface))
        using (var cardPen = new Pen(Theme.Border))
        {
            g.FillPath(cardBrush, card);
            g.DrawPath(cardPen, card);
        }

        TextRenderer.DrawText(g, $"{Caption}  •  {_entries.Count}", Theme.SmallFont,
            new Rectangle(14, 10, Width - 28, 18), Theme.TextDim,
            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);

        if (_entries.Count == 0)
        {
            TextRenderer.DrawText(g, "Installed games appear here after the library scan.", Theme.BodyFont,
                new Rectangle(14, 32, Width - 28, Height - 44), Theme.TextDim,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            return;
        }

        var tileH = Height - 46;
        // Tiles keep a 2:3 portrait shape and are at least 60 wide; for Height 246, tileH is 200
        // and tileW is 133.
        var tileW = Math.Max(60, (int)(tileH * 2 / 3f));
        var avail = Width - 28;
        var gap = 10;
        // Counts tiles with gaps only between them: Width 600 gives avail 572 and (572 + 10) / 143
        // = 4 tiles; at least one tile is drawn even if it overflows.
        var fit = Math.Max(1, (avail + gap) / (tileW + gap));
        for (var i = 0; i < Math.Min(fit, _entries.Count); i++)
        {
            var entry = _entries[i];
            var tile = new Rectangle(14 + i * (tileW + gap), 34, tileW, tileH);
            using var shape = Theme.RoundedPath(tile, 8);
            {
                // The clip keeps the art and title scrim inside the rounded corners, and it is
                // restored so the ring below is drawn unclipped.
                var previous = g.Save();
                g.SetClip(shape);
                ArtRenderer.DrawCover(g, entry.Art, tile);
                ArtRenderer.DrawTitleScrim(g, tile, entry.Game.GameName, Theme.SmallFont,
                    entry.Active ? "PLAYING NOW" : entry.Game.LastPlayedAt is { } p ? $"Played {p:M/d}" : null);
                g.Restore(previous);
            }

            // The playing tile gets a 2px ring in the good colour, the hovered tile a 2px accent
            // ring, and the others a faint 1px border; playing takes precedence over hover.
            var ring = new Pen(entry.Active ? Theme.Good
                : i == _hovered ? Theme.Accent : Color.FromArgb(90, Theme.Border),
                entry.Active || i == _hovered ? 2 : 1);
            using (ring) g.DrawPath(ring, shape);
            _hits.Add((tile, entry));
        }
    }
}
