/*
 * A game's cover art as a control: the image cover-fitted to the control, and when a title is
 * set (games without cover art), the title and subtitle on a dark scrim over the bottom.
 */
namespace DorneVik.UI;

internal sealed class GameArtView : Control
{
    private Image? _image;
    private string _title = "";
    private string? _subtitle;

    public GameArtView()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.SurfaceRaised;
    }

    public Image? Image { get => _image; set { _image = value; Invalidate(); } }

    public string Title { get => _title; set { _title = value ?? ""; Invalidate(); } }

    public string? Subtitle { get => _subtitle; set { _subtitle = value; Invalidate(); } }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        ArtRenderer.DrawCover(e.Graphics, _image, ClientRectangle);
        if (_title.Length > 0) ArtRenderer.DrawTitleScrim(e.Graphics, ClientRectangle, _title, Theme.SmallFont, _subtitle);
    }
}
