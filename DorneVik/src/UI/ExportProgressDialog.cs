/*
 * Runs one export delegate behind a modal marquee window. Run builds the dialog and shows it
 * modally. OnShown starts the work on the thread pool, records its result or the exception
 * message, marks the dialog done and closes it. Run then returns that result. Until the work
 * finishes, the user cannot close the window.
 */
namespace DorneVik.UI;

/// <summary>Modal progress window for the export; the export runs once, when first shown.</summary>
internal sealed class ExportProgressDialog : Form
{
    private readonly Func<(bool Ok, string Info)> _work;
    private bool _done;
    /// <summary>
    /// Returned if the window closes before the work finishes.
    /// </summary>
    private (bool Ok, string Info) _result = (false, "The export was interrupted.");

    private ExportProgressDialog(string message, Func<(bool Ok, string Info)> work)
    {
        _work = work;
        Text = "Exporting replay";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        ControlBox = false;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(420, 96);
        Controls.Add(new Label { Text = message, AutoEllipsis = true, Location = new Point(16, 16), Size = new Size(388, 24) });
        Controls.Add(new ProgressBar { Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30, Location = new Point(16, 52), Size = new Size(388, 20) });
    }

    public static (bool Ok, string Info) Run(IWin32Window owner, string message, Func<(bool Ok, string Info)> work)
    {
        using var dlg = new ExportProgressDialog(message, work);
        // Centred on a visible owner; otherwise shown without an owner, centred on screen and kept
        // on top.
        if (owner is Control control && control.IsHandleCreated && control.Visible) dlg.ShowDialog(owner);
        else { dlg.StartPosition = FormStartPosition.CenterScreen; dlg.TopMost = true; dlg.ShowDialog(); }
        return dlg._result;
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The await resumes on the UI thread, so Close runs there.
        try { _result = await Task.Run(_work); }
        catch (Exception ex) { _result = (false, "The video could not be exported: " + ex.Message); }
        _done = true;
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // With no control box, this mainly blocks Alt+F4; other close reasons, such as shutdown,
        // still go through.
        if (!_done && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
        base.OnFormClosing(e);
    }
}
