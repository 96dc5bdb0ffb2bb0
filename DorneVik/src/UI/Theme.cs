/*
 * Shared look of the dashboard and its dialogs: the dark palette, the fonts, and the factories
 * for labels, buttons, cards and menus that every page uses. It follows the setup program's
 * SetupTheme (same palette roots, same rounded card and RoundedPath), with the extra members the
 * app's pages call. The chart colours Accent, Violet, Good and Warn match the report sparklines.
 */
using System.Drawing.Drawing2D;

namespace DorneVik.UI;

internal static class Theme
{
    public static readonly Color Background = Color.FromArgb(7, 10, 18);
    public static readonly Color Surface = Color.FromArgb(15, 21, 34);
    public static readonly Color SurfaceRaised = Color.FromArgb(22, 30, 46);
    public static readonly Color SurfaceAlt = Color.FromArgb(18, 26, 41);
    public static readonly Color Border = Color.FromArgb(47, 59, 80);
    public static readonly Color Text = Color.FromArgb(239, 243, 250);
    public static readonly Color TextDim = Color.FromArgb(157, 170, 192);
    public static readonly Color Accent = Color.FromArgb(0x51, 0xda, 0xff);
    public static readonly Color Primary = Color.FromArgb(111, 66, 216);
    public static readonly Color Secondary = Color.FromArgb(28, 22, 48);
    public static readonly Color Violet = Color.FromArgb(0xa4, 0x79, 0xff);
    public static readonly Color Good = Color.FromArgb(0x36, 0xd3, 0x99);
    public static readonly Color Warn = Color.FromArgb(0xfb, 0xbf, 0x24);
    public static readonly Color Bad = Color.FromArgb(255, 92, 122);

    public static readonly Font HeroFont = new("Segoe UI", 20F, FontStyle.Bold);
    public static readonly Font TitleFont = new("Segoe UI", 14F, FontStyle.Bold);
    public static readonly Font HeaderFont = new("Segoe UI", 11F, FontStyle.Bold);
    public static readonly Font BodyFont = new("Segoe UI", 9.5F);
    public static readonly Font SmallFont = new("Segoe UI", 8.25F);
    public static readonly Font MonoFont = new("Consolas", 9.5F);
    public static readonly Font BigValueFont = new("Segoe UI", 22F);

    public static Label MakeLabel(string text, Font font, Color color) =>
        new() { Text = text, Font = font, ForeColor = color, BackColor = Color.Transparent, AutoSize = true, UseMnemonic = false };

    public static Button MakeButton(string text, EventHandler onClick) => Styled(text, onClick, false);

    public static Button MakeAccentButton(string text, EventHandler onClick) => Styled(text, onClick, true);

    // A tall page action: the glyph in the accent colour before the caption, left aligned.
    public static Button MakeActionButton(string text, string glyph, EventHandler onClick)
    {
        var button = Styled($"{glyph}   {text}", onClick, false);
        button.TextAlign = ContentAlignment.MiddleLeft;
        return button;
    }

    // A small round "?" button whose tooltip says what help it opens.
    public static Button MakeHelpButton(string tooltip, EventHandler onClick)
    {
        var button = Styled("?", onClick, false);
        button.Width = 40;
        new ToolTip().SetToolTip(button, tooltip);
        return button;
    }

    private static Button Styled(string text, EventHandler onClick, bool primary)
    {
        var button = new Button
        {
            Text = text,
            UseMnemonic = false,
            FlatStyle = FlatStyle.Flat,
            BackColor = primary ? Accent : Surface,
            ForeColor = primary ? Background : Text,
            UseVisualStyleBackColor = false,
            Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
            Cursor = Cursors.Hand,
            AutoSize = true,
            MinimumSize = new Size(120, 36),
            Padding = new Padding(14, 4, 14, 4)
        };
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = primary ? Accent : Border;
        button.FlatAppearance.MouseOverBackColor = primary ? Violet : SurfaceRaised;
        button.FlatAppearance.MouseDownBackColor = Secondary;
        button.Click += onClick;
        return button;
    }

    public static Panel MakeCard()
    {
        var card = new Panel { BackColor = Surface };
        card.Paint += (_, e) =>
        {
            if (card.Width < 4 || card.Height < 4) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var path = RoundedPath(Rectangle.Inflate(card.ClientRectangle, -1, -1), 12);
            using var stroke = new Pen(Border);
            e.Graphics.DrawPath(stroke, path);
        };
        return card;
    }

    public static ContextMenuStrip MakeMenu() =>
        new() { BackColor = Surface, ForeColor = Text, Font = BodyFont, ShowCheckMargin = true, ShowImageMargin = false, RenderMode = ToolStripRenderMode.System };

    // Dark background with a faint accent glow in the top-left corner, repainted on resize.
    public static void PaintBrandBackground(Control control)
    {
        control.BackColor = Background;
        control.ForeColor = Text;
        control.Paint += (_, e) =>
        {
            var bounds = control.ClientRectangle;
            if (bounds.Width < 2 || bounds.Height < 2) return;
            using var glow = new LinearGradientBrush(bounds, Color.FromArgb(36, Primary), Color.FromArgb(0, Background), LinearGradientMode.ForwardDiagonal);
            e.Graphics.FillRectangle(glow, bounds);
        };
        control.Resize += (_, _) => control.Invalidate();
    }

    public static void ApplyWindowChrome(Form form)
    {
        form.BackColor = Background;
        form.ForeColor = Text;
        form.Font = BodyFont;
        DarkChrome.Attach(form);
    }

    public static void PaintRowBorder(Control row, Graphics graphics)
    {
        if (row.Width < 4 || row.Height < 4) return;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = RoundedPath(Rectangle.Inflate(row.ClientRectangle, -1, -1), 10);
        using var stroke = new Pen(Border);
        graphics.DrawPath(stroke, path);
    }

    /// <summary>
    /// Builds a closed rounded rectangle from four quarter arcs of diameter 2r, clockwise from the
    /// top-left, with r never below 2. The caller owns and disposes the path.
    /// </summary>
    public static GraphicsPath RoundedPath(Rectangle bounds, int radius)
    {
        var path = new GraphicsPath();
        int r = Math.Max(2, radius);
        path.AddArc(bounds.Left, bounds.Top, r * 2, r * 2, 180, 90);
        path.AddArc(bounds.Right - r * 2 - 1, bounds.Top, r * 2, r * 2, 270, 90);
        path.AddArc(bounds.Right - r * 2 - 1, bounds.Bottom - r * 2 - 1, r * 2, r * 2, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - r * 2 - 1, r * 2, r * 2, 90, 90);
        path.CloseFigure();
        return path;
    }

    // A square badge with centred text (a game's initials) on the border colour.
    public static Label MakeAccentBadge(string text, int size) => new()
    {
        Text = text,
        AutoSize = false,
        Size = new Size(size, size),
        TextAlign = ContentAlignment.MiddleCenter,
        Font = HeaderFont,
        ForeColor = Accent,
        BackColor = Border
    };

    // "Call of Duty: Warzone" gives "CW"; one word gives its first two letters.
    public static string GameInitials(string name)
    {
        var words = name.Split([' ', ':', '-', '_'], StringSplitOptions.RemoveEmptyEntries)
            .Where(word => char.IsLetterOrDigit(word[0])).ToArray();
        if (words.Length == 0) return "?";
        return words.Length == 1
            ? words[0].Substring(0, Math.Min(2, words[0].Length)).ToUpperInvariant()
            : string.Concat(words.Take(2).Select(word => char.ToUpperInvariant(word[0])));
    }

    public static string HumanWorkload(string? genre) =>
        string.IsNullOrWhiteSpace(genre) ? "game" : genre!.Trim().ToLowerInvariant();

    // Scales the image to cover width x height and crops the overflow evenly on both sides.
    public static Bitmap CropToFill(Image source, int width, int height)
    {
        var bitmap = new Bitmap(Math.Max(1, width), Math.Max(1, height));
        using var g = Graphics.FromImage(bitmap);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        ArtRenderer.DrawCover(g, source, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
        return bitmap;
    }

    public static void ApplyRoundedCorners(Control control, int radius)
    {
        void Clip()
        {
            if (control.Width < 4 || control.Height < 4) return;
            using var path = RoundedPath(new Rectangle(0, 0, control.Width + 1, control.Height + 1), radius);
            control.Region = new Region(path);
        }
        Clip();
        control.SizeChanged += (_, _) => Clip();
    }
}
