/*
 * Provides an owner-drawn horizontal slider and a flicker-free panel. DarkSlider keeps minimum ≤
 * value ≤ maximum and maps between values and pixel positions along a track inset from both sides.
 * Mouse press, drag, wheel and arrow keys become SetFromUser calls, which clamp, repaint and raise
 * Scroll only when the value changed. The property setters also clamp and repaint, but stay
 * silent. OnPaint draws the track, a gradient fill up to the thumb, and a thumb that grows while
 * hovered, focused or dragged.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Windows.Forms.Layout;

namespace DorneVik.UI;

// A dark, fully owner-drawn replacement for the horizontal TrackBar: no native themed slider
// chrome, with drag, wheel and keyboard input.
internal sealed class DarkSlider : Control
{
    private int _minimum;
    private int _maximum = 10;
    private int _value;
    private bool _dragging;
    private bool _hover;

    public DarkSlider()
    {
        // Selectable lets the slider take focus so key presses reach it;
        // SupportsTransparentBackColor permits Color.Transparent, which OnPaint swaps for the
        // theme background.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Theme.Background;
        Height = 32;
        Cursor = Cursors.Hand;
        TabStop = true;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int TickFrequency { get; set; } = 1;

    public event EventHandler? Scroll;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Minimum
    {
        get => _minimum;
        set
        {
            _minimum = value;
            // Raising Minimum past Maximum drags Maximum along, then the value is clamped: range
            // 0..10 with value 8, then Minimum = 12, gives 12..12 with value 12.
            if (_maximum < value)
            {
                _maximum = value;
            }

            _value = Math.Clamp(_value, _minimum, _maximum);
            Invalidate();
        }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Maximum
    {
        get => _maximum;
        set
        {
            // Maximum cannot drop below Minimum: setting 3 while Minimum is 5 leaves Maximum at 5.
            _maximum = Math.Max(_minimum, value);
            _value = Math.Clamp(_value, _minimum, _maximum);
            Invalidate();
        }
    }

    // Setting Value programmatically never raises Scroll.
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Value
    {
        get => _value;
        set
        {
            int clamped = Math.Clamp(value, _minimum, _maximum);
            if (clamped == _value)
            {
                return;
            }

            _value = clamped;
            Invalidate();
        }
    }

    private Rectangle Track
    {
        get
        {
            int inset = 10;
            // A 6-pixel bar centred vertically, inset 10 on each side so the thumb fits at either
            // end; width is at least 1 so XToValue never divides by zero.
            return new Rectangle(inset, Height / 2 - 3, Math.Max(1, Width - inset * 2), 6);
        }
    }

    private int ValueToX(int value)
    {
        Rectangle track = Track;
        // Range is floored at 1, so when minimum equals maximum the thumb sits at the track's left
        // edge. Example: 0..10 on a 200-wide track at x 10 puts value 5 at 10 + 100 = 110.
        int range = Math.Max(1, _maximum - _minimum);
        return track.Left + (int)Math.Round((double)(value - _minimum) * track.Width / range);
    }

    private int XToValue(int x)
    {
        Rectangle track = Track;
        // Positions past either end clamp to the extremes; on that same track, x 70 gives fraction
        // 0.3 and value 3.
        double fraction = Math.Clamp((double)(x - track.Left) / track.Width, 0, 1);
        return _minimum + (int)Math.Round(fraction * (_maximum - _minimum));
    }

    private void SetFromUser(int value)
    {
        int clamped = Math.Clamp(value, _minimum, _maximum);
        if (clamped == _value)
        {
            return;
        }

        _value = clamped;
        Invalidate();
        // Raised after the value is stored, so handlers reading Value see the new one.
        Scroll?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        Focus();
        _dragging = true;
        // Capture keeps moves arriving when the pointer leaves the control mid-drag; the press
        // itself already jumps the thumb to the click point.
        Capture = true;
        SetFromUser(XToValue(e.X));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragging)
        {
            SetFromUser(XToValue(e.X));
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Any button release ends the drag, not only the left one.
        _dragging = false;
        Capture = false;
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _hover = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = false;
        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // One notch moves a fiftieth of the range, at least 1: 0..1000 moves 20 per notch whatever
        // the delta's size.
        int step = Math.Max(1, (_maximum - _minimum) / 50);
        SetFromUser(_value + (e.Delta > 0 ? step : -step));
    }

    protected override bool IsInputKey(Keys keyData)
    {
        // Claiming these keys as input stops the form from using them for focus navigation, so
        // OnKeyDown receives them.
        bool arrow = keyData is Keys.Left or Keys.Right or Keys.Up or Keys.Down or Keys.Home or Keys.End;
        return arrow || base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // One key press moves a hundredth of the range, at least 1: 0..1000 gives 10, 0..50 gives
        // 1.
        int step = Math.Max(1, (_maximum - _minimum) / 100);
        switch (e.KeyCode)
        {
            case Keys.Left:
            case Keys.Down:
                SetFromUser(_value - step);
                break;
            case Keys.Right:
            case Keys.Up:
                SetFromUser(_value + step);
                break;
            case Keys.Home:
                SetFromUser(_minimum);
                break;
            case Keys.End:
                SetFromUser(_maximum);
                break;
        }
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        // Focus enlarges the thumb in OnPaint, so both focus events repaint.
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // A transparent BackColor is replaced by the theme background for the clear.
        g.Clear(BackColor == Color.Transparent ? Theme.Background : BackColor);

        Rectangle track = Track;
        using (GraphicsPath trackPath = Theme.RoundedPath(track, 3))
        using (SolidBrush trackBrush = new(Theme.SurfaceRaised))
        {
            g.FillPath(trackBrush, trackPath);
        }

        int thumbX = ValueToX(_value);
        Rectangle fill = new(track.Left, track.Top, Math.Max(0, thumbX - track.Left), track.Height);
        // Fills of 2 pixels or less are skipped, leaving the bare track near the minimum.
        if (fill.Width > 2)
        {
            using GraphicsPath fillPath = Theme.RoundedPath(fill, 3);
            using LinearGradientBrush gradient = new(new Rectangle(track.Left, track.Top, Math.Max(1, track.Width), track.Height), Theme.Primary, Theme.Violet, LinearGradientMode.Horizontal);
            // The gradient spans the whole track rather than just the fill, so a given x always
            // has the same color whatever the value.
            g.FillPath(gradient, fillPath);
        }

        // Radius 9 while dragged, hovered or focused, 7 otherwise; the halo extends 3 pixels
        // further all round at alpha 70.
        int radius = _dragging || _hover || Focused ? 9 : 7;
        using (SolidBrush haloBrush = new(Color.FromArgb(70, Theme.Accent)))
        {
            g.FillEllipse(haloBrush, thumbX - radius - 3, Height / 2 - radius - 3, (radius + 3) * 2, (radius + 3) * 2);
        }

        using (SolidBrush thumbBrush = new(Theme.Text))
        {
            g.FillEllipse(thumbBrush, thumbX - radius, Height / 2 - radius, radius * 2, radius * 2);
        }

        using Pen ringPen = new(Theme.Accent, 2f);
        g.DrawEllipse(ringPen, thumbX - radius, Height / 2 - radius, radius * 2, radius * 2);
    }
}

// A double-buffered, user-painted panel that redraws on resize.
internal sealed class DoubleBufferedPanel : Panel
{
    public DoubleBufferedPanel()
    {
        // AllPaintingInWmPaint with UserPaint puts background and Paint handlers into one buffered
        // pass, and ResizeRedraw repaints the whole panel on resize rather than only the newly
        // exposed area.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
    }
}
