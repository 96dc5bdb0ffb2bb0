/*
 * Draws a dark tab strip over a TabControl while the native control still handles selection and
 * page switching. The constructor turns on user painting with fixed owner-drawn tabs. OnPaint
 * fills the background, a strip band and one rounded tab per page, and OnSelectedIndexChanged
 * repaints so the highlight follows the selection. WndProc intercepts the display-rectangle query
 * to either hide the headers or enlarge the page area, and HideTabs re-runs layout when it
 * changes. Pages are restyled as they are added so they match the dark background.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace DorneVik.UI;

// Dark tab strip. This control paints the strip itself while still driving TabPages for
// selection state.
internal sealed class DarkTabControl : TabControl
{
    private const int TcmAdjustRect = 0x1328;
    private bool _hideTabs;

    public DarkTabControl()
    {
        // UserPaint sends all drawing through OnPaintBackground and OnPaint instead of native tab
        // rendering; double buffering with AllPaintingInWmPaint keeps the two fills from
        // flickering.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        DrawMode = TabDrawMode.OwnerDrawFixed;
        // Fixed sizing gives every header the same height, so the strip band can take its height
        // from tab 0 alone.
        SizeMode = TabSizeMode.Fixed;
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    // Color of the tab strip band; the app background by default.
    public Color StripColor { get; set; } = Theme.Background;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool HideTabs
    {
        get => _hideTabs;
        set
        {
            if (_hideTabs == value)
            {
                return;
            }

            _hideTabs = value;
            // Without a handle there is nothing laid out yet; afterwards OnResize makes the pages
            // lay out again against the new display rectangle.
            if (IsHandleCreated)
            {
                OnResize(EventArgs.Empty);
                Invalidate();
            }
        }
    }

    protected override void OnControlAdded(ControlEventArgs e)
    {
        base.OnControlAdded(e);
        if (e.Control is TabPage page)
        {
            // Themed TabPages paint a light background whenever UseVisualStyleBackColor is on.
            page.UseVisualStyleBackColor = false;
            // Only default-looking colors are replaced, so a page given its own BackColor keeps
            // it; ForeColor is always overwritten.
            if (page.BackColor == SystemColors.Control || page.BackColor == Color.White || page.BackColor == Color.Transparent)
            {
                page.BackColor = Theme.Background;
            }
            page.ForeColor = Theme.Text;
        }
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == TcmAdjustRect && !DesignMode)
        {
            // Returning 1 from TCM_ADJUSTRECT leaves the display rectangle untouched, which hides
            // the tab headers while keeping page switching intact.
            if (HideTabs)
            {
                m.Result = (IntPtr)1;
                return;
            }

            // The native control computes the rectangle first; its result is then adjusted in
            // place.
            base.WndProc(ref m);

            // Grow the display rectangle past every edge so pages reach the control's own boundary and
            // the themed parent chrome stays out of view.
            if (m.LParam != IntPtr.Zero)
            {
                NativeRect rect = Marshal.PtrToStructure<NativeRect>(m.LParam);
                // WParam zero asks for the display area from a window rectangle; the reverse
                // conversion passes through unchanged. Example: a page area of (4, 28, 396, 296)
                // becomes (0, 26, 400, 300).
                if (m.WParam == IntPtr.Zero)
                {
                    rect.Left -= 4;
                    rect.Right += 4;
                    rect.Bottom += 4;
                    rect.Top -= 2;
                }

                Marshal.StructureToPtr(rect, m.LParam, false);
            }

            return;
        }

        base.WndProc(ref m);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        using SolidBrush brush = new(Theme.Background);
        e.Graphics.FillRectangle(brush, ClientRectangle);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        using (SolidBrush backBrush = new(Theme.Background))
        {
            e.Graphics.FillRectangle(backBrush, ClientRectangle);
        }

        if (HideTabs || TabCount == 0)
        {
            return;
        }

        // Paint one band across the full width under the tab shapes, with a border line at its
        // bottom edge.
        Rectangle firstTab = GetTabRect(0);
        // Band height follows the first tab's bottom plus 2, so it tracks tab size and font
        // without a stored constant.
        Rectangle strip = new(0, 0, Width, firstTab.Bottom + 2);
        using (SolidBrush barBrush = new(StripColor))
        {
            e.Graphics.FillRectangle(barBrush, strip);
        }

        using (Pen stripEdge = new(Theme.Border))
        {
            e.Graphics.DrawLine(stripEdge, 0, strip.Bottom - 1, Width, strip.Bottom - 1);
        }

        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        for (int i = 0; i < TabCount; i++)
        {
            Rectangle tab = GetTabRect(i);
            // Shrinking each tab by 2 on every side leaves a gap between neighbouring tabs.
            tab.Inflate(-2, -2);
            bool selected = i == SelectedIndex;

            using (GraphicsPath path = Theme.RoundedPath(tab, 8))
            using (SolidBrush fill = new(selected ? Theme.Secondary : Theme.Surface))
            {
                e.Graphics.FillPath(fill, path);
            }

            if (selected)
            {
                using SolidBrush accent = new(Theme.Accent);
                // The accent bar is inset 10 pixels from each side and 3 high; on a 120-wide tab
                // it spans 100 pixels.
                e.Graphics.FillRectangle(accent, tab.Left + 10, tab.Bottom - 3, tab.Width - 20, 3);
            }

            // NoPrefix shows ampersands literally, and EndEllipsis trims titles too long for the
            // fixed tab width.
            TextRenderer.DrawText(
                e.Graphics,
                TabPages[i].Text,
                Theme.HeaderFont,
                tab,
                selected ? Theme.Text : Theme.TextDim,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }

    protected override void OnSelectedIndexChanged(EventArgs e)
    {
        base.OnSelectedIndexChanged(e);
        // Repaints so the selected fill, accent bar and bright text move to the new tab.
        Invalidate();
    }

    /// <summary>
    /// Matches the Win32 RECT layout that TCM_ADJUSTRECT passes through LParam.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
