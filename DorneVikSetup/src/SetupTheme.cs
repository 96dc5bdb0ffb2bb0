/*
 * Shared look for the setup dialogs: a fixed dark palette, a flat button style, rounded card
 * panels, and the brand icon read from the assembly's embedded resources. Forms read the colours
 * directly, call StyleButton on each button and MakeCard for content panels. MakeCard's painter
 * draws its outline with RoundedPath, and the icon is loaded lazily the first time Icon is read.
 */
using System.Drawing.Drawing2D;

namespace DorneVik.Setup;

internal static class SetupTheme
{
    internal static readonly Color Background = Color.FromArgb(7, 10, 18);
    internal static readonly Color Surface = Color.FromArgb(15, 21, 34);
    internal static readonly Color SurfaceSoft = Color.FromArgb(22, 30, 46);
    internal static readonly Color Header = Color.FromArgb(28, 22, 48);
    internal static readonly Color Border = Color.FromArgb(47, 59, 80);
    internal static readonly Color Accent = Color.FromArgb(139, 92, 246);
    internal static readonly Color Purple = Color.FromArgb(111, 66, 216);
    internal static readonly Color Text = Color.FromArgb(239, 243, 250);
    internal static readonly Color Dim = Color.FromArgb(157, 170, 192);
    internal static readonly Color Good = Color.FromArgb(44, 210, 151);
    internal static readonly Color Warn = Color.FromArgb(245, 166, 35);
    internal static readonly Color Bad = Color.FromArgb(255, 92, 122);

    /// <summary>
    /// Lazy delays reading the resource until first use, then hands the same Icon instance to every
    /// form that asks.
    /// </summary>
    private static readonly Lazy<Icon> BrandIcon = new(LoadIcon);

    internal static Icon Icon => BrandIcon.Value;

    /// <summary>
    /// Primary buttons get the accent fill, white text and a darker purple on hover and press;
    /// secondary buttons use the surface colours, so one call covers both looks.
    /// </summary>
    internal static void StyleButton(Button button, bool primary)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = primary ? Accent : Surface;
        button.ForeColor = primary ? Color.White : Text;
        button.UseVisualStyleBackColor = false;
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.BorderColor = primary ? Accent : Border;
        button.FlatAppearance.MouseOverBackColor = primary ? Purple : SurfaceSoft;
        button.FlatAppearance.MouseDownBackColor = primary
            ? Color.FromArgb(78, 34, 174)
            : Header;
        button.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
        button.Cursor = Cursors.Hand;
        button.Padding = new Padding(14, 7, 14, 7);
    }

    internal static Panel MakeCard()
    {
        var card = new Panel { BackColor = Surface };
        card.Paint += (_, e) =>
        {
            // Below 4 pixels the rectangle inset by one pixel on each side would collapse, so
            // nothing is painted.
            if (card.Width < 4 || card.Height < 4) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Insetting by one pixel keeps the border stroke inside the client area, so its right
            // and bottom edges are not clipped.
            using var path = RoundedPath(Rectangle.Inflate(card.ClientRectangle, -1, -1), 12);
            using var fill = new SolidBrush(Surface);
            using var stroke = new Pen(Border);
            e.Graphics.FillPath(fill, path);
            e.Graphics.DrawPath(stroke, path);
        };
        return card;
    }

    /// <summary>
    /// Builds a closed rounded rectangle from four quarter arcs of diameter 2r, clockwise from the
    /// top-left, with r never below 2. For bounds 0,0,100,50 and radius 12, the right arcs start at
    /// x=75 and the bottom arcs at y=25. The caller owns and disposes the path.
    /// </summary>
    internal static GraphicsPath RoundedPath(Rectangle bounds, int radius)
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

    private static Icon LoadIcon()
    {
        using var stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("DorneVik.Setup.Assets.DorneVik.ico");
        return stream is null
            ? throw new InvalidOperationException("The DorneVik installer icon is missing.")
            : new Icon(stream);
    }
}
