/*
 * Draws game artwork: DrawCover fills a rectangle with the image centre-cropped to its shape
 * (a plain surface when there is no image), DrawTitleScrim darkens the bottom of a tile and writes
 * the title and optional subtitle over it.
 */
using System.Drawing.Drawing2D;

namespace DorneVik.UI;

internal static class ArtRenderer
{
    public static void DrawCover(Graphics g, Image? image, Rectangle bounds)
    {
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        if (image is null || image.Width <= 0 || image.Height <= 0)
        {
            using var empty = new SolidBrush(Theme.SurfaceRaised);
            g.FillRectangle(empty, bounds);
            return;
        }

        double scale = Math.Max(bounds.Width / (double)image.Width, bounds.Height / (double)image.Height);
        double sourceWidth = bounds.Width / scale, sourceHeight = bounds.Height / scale;
        var source = new RectangleF((float)((image.Width - sourceWidth) / 2), (float)((image.Height - sourceHeight) / 2),
            (float)sourceWidth, (float)sourceHeight);
        g.DrawImage(image, bounds, source, GraphicsUnit.Pixel);
    }

    public static void DrawTitleScrim(Graphics g, Rectangle bounds, string title, Font font, string? subtitle)
    {
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        int scrimHeight = Math.Min(bounds.Height, subtitle is null ? 40 : 58);
        var scrim = new Rectangle(bounds.Left, bounds.Bottom - scrimHeight, bounds.Width, scrimHeight);
        using (var shade = new LinearGradientBrush(new Rectangle(scrim.X, scrim.Y - 1, scrim.Width, scrim.Height + 1),
            Color.FromArgb(0, Color.Black), Color.FromArgb(210, Color.Black), LinearGradientMode.Vertical))
        {
            g.FillRectangle(shade, scrim);
        }

        using var format = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
        using var text = new SolidBrush(Theme.Text);
        int titleTop = scrim.Bottom - (subtitle is null ? 24 : 42);
        g.DrawString(title, font, text, new RectangleF(scrim.Left + 8, titleTop, scrim.Width - 16, 20), format);
        if (subtitle is null) return;
        using var dim = new SolidBrush(Theme.TextDim);
        g.DrawString(subtitle, Theme.SmallFont, dim, new RectangleF(scrim.Left + 8, scrim.Bottom - 22, scrim.Width - 16, 18), format);
    }
}
