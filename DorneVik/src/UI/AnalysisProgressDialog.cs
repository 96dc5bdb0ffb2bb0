/*
 * Shows the stage, detail and percent of a running review analysis, and offers CANCEL, which
 * cancels the token that the analysis was started with. Progress arrives on the UI thread through
 * Progress<ReviewAnalysisProgress>. Closing the window cancels too.
 */
using DorneVik.Services;

namespace DorneVik.UI;

internal sealed class AnalysisProgressDialog : Form
{
    private readonly CancellationTokenSource _cancellation = new();
    private readonly Label _stage;
    private readonly Label _detail;
    private readonly ProgressBar _bar;

    public AnalysisProgressDialog()
    {
        Text = "Analyzing recording";
        Icon = AppBranding.Icon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(480, 150);
        Theme.ApplyWindowChrome(this);
        _stage = Theme.MakeLabel("Starting analysis", Theme.HeaderFont, Theme.Text);
        _stage.Location = new Point(18, 14);
        _detail = Theme.MakeLabel("", Theme.BodyFont, Theme.TextDim);
        _detail.AutoSize = false;
        _detail.AutoEllipsis = true;
        _detail.SetBounds(18, 44, 444, 22);
        _bar = new ProgressBar { Minimum = 0, Maximum = 100, Location = new Point(18, 72), Size = new Size(444, 18) };
        var cancel = Theme.MakeButton("CANCEL", (_, _) => Cancel());
        cancel.Location = new Point(342, 100);
        Controls.AddRange([_stage, _detail, _bar, cancel]);
    }

    public CancellationToken CancellationToken => _cancellation.Token;

    public void UpdateProgress(ReviewAnalysisProgress progress)
    {
        if (IsDisposed) return;
        _stage.Text = progress.Stage;
        _detail.Text = progress.Detail;
        _bar.Value = Math.Clamp(progress.Percent, 0, 100);
    }

    private void Cancel()
    {
        _stage.Text = "Cancelling...";
        _cancellation.Cancel();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        _cancellation.Cancel();
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _cancellation.Dispose();
        base.Dispose(disposing);
    }
}
