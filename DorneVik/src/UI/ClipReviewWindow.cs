/*
 * The review viewer's clip tools. ClipRangeDialog picks a 1 to 3 minute range around the current
 * position; ClipReviewWindow replays the recorded frames of that range in a loop, with the timed
 * coaching lines (ClipReviewEvidence) that overlap the moment on screen shown under the picture.
 */
namespace DorneVik.UI;

internal sealed record ClipReviewEvidence(double StartMs, double EndMs, string Text);

internal sealed class ClipRangeDialog : Form
{
    private readonly NumericUpDown _start;
    private readonly NumericUpDown _length;
    private readonly double _durationMs;

    public ClipRangeDialog(double durationMs, double currentMs)
    {
        _durationMs = durationMs;
        Text = "Clip 1-3 minutes";
        Icon = AppBranding.Icon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(380, 170);
        Theme.ApplyWindowChrome(this);
        decimal totalSeconds = (decimal)Math.Max(1, durationMs / 1000);
        var startLabel = Theme.MakeLabel("Start (seconds)", Theme.BodyFont, Theme.Text);
        startLabel.Location = new Point(18, 20);
        _start = new NumericUpDown { Minimum = 0, Maximum = totalSeconds, DecimalPlaces = 0, Location = new Point(200, 16), Width = 150,
            Value = Math.Min(totalSeconds, (decimal)Math.Max(0, currentMs / 1000)) };
        var lengthLabel = Theme.MakeLabel("Length (minutes)", Theme.BodyFont, Theme.Text);
        lengthLabel.Location = new Point(18, 60);
        _length = new NumericUpDown { Minimum = 1, Maximum = 3, Value = 1, Location = new Point(200, 56), Width = 150 };
        var ok = Theme.MakeAccentButton("CLIP", (_, _) => DialogResult = DialogResult.OK);
        ok.Location = new Point(230, 110);
        Controls.AddRange([startLabel, _start, lengthLabel, _length, ok]);
        AcceptButton = ok;
    }

    public double StartMs => (double)_start.Value * 1000;

    public double EndMs => Math.Min(_durationMs, StartMs + (double)_length.Value * 60_000);
}

internal sealed class ClipReviewWindow : Form
{
    private readonly List<(string Frame, double ElapsedMs)> _clip;
    private readonly List<ClipReviewEvidence> _evidence;
    private readonly PictureBox _picture = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Black };
    private readonly Label _caption;
    private readonly System.Windows.Forms.Timer _timer = new();
    private int _index;

    public ClipReviewWindow(string[] frames, double[] frameElapsedMs, double startMs, double endMs, List<ClipReviewEvidence> evidence)
    {
        _clip = frames.Zip(frameElapsedMs, (frame, elapsed) => (frame, elapsed))
            .Where(item => item.elapsed >= startMs && item.elapsed <= endMs).ToList();
        _evidence = evidence;
        Text = $"Clip {TimeSpan.FromMilliseconds(startMs):mm\\:ss} - {TimeSpan.FromMilliseconds(endMs):mm\\:ss}";
        Icon = AppBranding.Icon;
        MinimumSize = new Size(640, 480);
        Theme.ApplyWindowChrome(this);
        _caption = Theme.MakeLabel(_clip.Count == 0 ? "No recorded frames fall inside this range." : "", Theme.BodyFont, Theme.Text);
        _caption.AutoSize = false;
        _caption.Dock = DockStyle.Bottom;
        _caption.Height = 64;
        _caption.Padding = new Padding(12, 8, 12, 8);
        Controls.Add(_picture);
        Controls.Add(_caption);
        _timer.Tick += (_, _) => ShowNext();
        Shown += (_, _) => ShowNext();
    }

    public void FitToOwner(Form owner)
    {
        var area = Screen.FromControl(owner).WorkingArea;
        ClientSize = new Size(Math.Min(area.Width - 48, Math.Max(640, owner.ClientSize.Width - 36)),
            Math.Min(area.Height - 88, Math.Max(480, owner.ClientSize.Height - 24)));
        StartPosition = FormStartPosition.CenterParent;
    }

    private void ShowNext()
    {
        if (_clip.Count == 0 || IsDisposed) return;
        var (frame, elapsed) = _clip[_index];
        try
        {
            var previous = _picture.Image;
            _picture.Image = AppBranding.LoadImageUnlocked(frame);
            previous?.Dispose();
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
        }
        _caption.Text = string.Join("  //  ", _evidence.Where(item => elapsed >= item.StartMs - 250 && elapsed <= item.EndMs + 250).Select(item => item.Text));
        int next = (_index + 1) % _clip.Count;
        // Frames keep their recorded spacing; the loop restarts after a short pause.
        _timer.Interval = next == 0 ? 1000 : (int)Math.Clamp(_clip[next].ElapsedMs - elapsed, 15, 1000);
        _index = next;
        _timer.Start();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Dispose();
            _picture.Image?.Dispose();
        }
        base.Dispose(disposing);
    }
}
