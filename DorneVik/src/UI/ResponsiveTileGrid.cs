/*
 * Lays its child controls out as a wrapping grid of equal tiles: as many columns as fit at
 * MinimumTileWidth (at most MaximumColumns), each tile TileHeight tall, and the grid's own height
 * grows to hold every row, so it can be docked to the top of a scrolling page.
 */
namespace DorneVik.UI;

internal sealed class ResponsiveTileGrid : Panel
{
    private const int Gap = 12;

    public int MinimumTileWidth { get; set; } = 200;

    public int TileHeight { get; set; } = 76;

    public int MaximumColumns { get; set; } = int.MaxValue;

    public ResponsiveTileGrid() => BackColor = Color.Transparent;

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        var tiles = Controls.Cast<Control>().Where(control => control.Visible).ToList();
        int width = Math.Max(1, ClientSize.Width - Padding.Horizontal);
        int columns = Math.Max(1, Math.Min(MaximumColumns, (width + Gap) / (MinimumTileWidth + Gap)));
        int tileWidth = Math.Max(1, (width - Gap * (columns - 1)) / columns);
        for (int i = 0; i < tiles.Count; i++)
        {
            int row = i / columns, column = i % columns;
            tiles[i].SetBounds(Padding.Left + column * (tileWidth + Gap), Padding.Top + row * (TileHeight + Gap), tileWidth, TileHeight);
        }

        int rows = (tiles.Count + columns - 1) / columns;
        int height = Padding.Vertical + (rows == 0 ? 0 : rows * TileHeight + (rows - 1) * Gap);
        if (Height != height) Height = height;
    }
}
