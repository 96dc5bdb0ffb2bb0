/*
 * Paints a rounded card with a thin accent bar on its left edge and stacks three docked labels
 * inside it: a title, a large value in the accent colour and a small detail line. The value starts
 * as "--", and callers update the public labels' text directly.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace DorneVik.UI;

/// <summary>Compact titled stat tile (used for the GPU / RAM / Power stat row).</summary>
internal sealed class StatTile : Panel
{
    public static readonly Font ValueFont = new("Segoe UI", 15f, FontStyle.Bold);

    public StatTile(string title, Color accent)
    {
        Accent = accent;
        DoubleBuffered = true;
        BackColor = Theme.Background;
        // The padding keeps the docked labels inside the rounded border and clear of the 3-pixel
        // accent bar at the left.
        Padding = new Padding(14, 8, 10, 6);
        TitleLabel = MakeLine(title, Theme.SmallFont, Theme.TextDim, 16);
        ValueLabel = MakeLine("--", ValueFont, accent, 28);
        DetailLabel = MakeLine("", Theme.SmallFont, Theme.TextDim, 18);
        DetailLabel.Font = new Font("Segoe UI", 8.25f);

        // Top-docked controls are laid out starting from the last one added, so adding them in
        // reverse puts the title on top, then the value, then the detail line.
        Controls.Add(DetailLabel);
        Controls.Add(ValueLabel);
        Controls.Add(TitleLabel);
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color Accent { get; set; }
    public Label TitleLabel { get; }
    public Label ValueLabel { get; }
    public Label DetailLabel { get; }

    private static Label MakeLine(string text, Font font, Color color, int height)
    {
        return new Label
        {
            Text = text,
            Font = font,
            ForeColor = color,
            BackColor = Theme.Surface,
            AutoSize = false,
            AutoEllipsis = true,
            Dock = DockStyle.Top,
            Height = height,
            TextAlign = ContentAlignment.MiddleLeft,
            UseMnemonic = false
        };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        // Clearing to the parent's colour first hides the square corners that fall outside the
        // rounded card.
        graphics.Clear(Parent?.BackColor ?? Theme.Background);
        // Very small sizes skip the card and bar entirely and leave only the cleared background.
        if (Width < 6 || Height < 6) return;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = Theme.RoundedPath(new Rectangle(0, 0, Width - 1, Height - 1), 10);
        using var brush = new SolidBrush(Theme.Surface);
        using var pen = new Pen(Theme.Border);
        graphics.FillPath(brush, path);
        graphics.DrawPath(pen, path);
        // Left accent rule.
        using var accentBrush = new SolidBrush(Accent);
        // The bar is inset 10 pixels top and bottom, so a 60-pixel tile gets a 40-pixel bar.
        graphics.FillRectangle(accentBrush, 0, 10, 3, Height - 20);
    }
}
