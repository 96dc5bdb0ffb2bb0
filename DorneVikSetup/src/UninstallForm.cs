/*
 * Confirmation dialog that removes the installed app: the user chooses whether to keep personal
 * data, then Uninstall stops running copies on a worker thread. It copies the running executable
 * to the temp folder and starts that copy with a cleanup request for this install folder. The form
 * itself deletes nothing; it records progress through SetupActionLog and reports the result in a
 * message box. A Resize handler swaps the two-column layout for a stacked one on narrow windows
 * and re-centres the buttons.
 */
using System.Diagnostics;

namespace DorneVik.Setup;

public sealed class UninstallForm : Form
{
    /// <summary>
    /// Read only when cleanup starts; checked by default so profiles and settings survive unless
    /// the user opts out.
    /// </summary>
    private readonly CheckBox _keepData = new()
    {
        Text = "Keep profiles, reports, settings, licenses, feedback and action history",
        Checked = true,
        AutoSize = true
    };
    /// <summary>
    /// Stops a second click from starting another cleanup while the first is still awaiting.
    /// </summary>
    private bool _uninstalling;

    public UninstallForm()
    {
        Text = "Uninstall DorneVik";
        Icon = SetupTheme.Icon;
        BackColor = SetupTheme.Background;
        ForeColor = SetupTheme.Text;
        Font = new Font("Segoe UI", 10F);
        ClientSize = new Size(780, 390);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimumSize = new Size(640, 520);
        MaximizeBox = false;

        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = SetupTheme.Background
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var header = new Panel { Dock = DockStyle.Fill, BackColor = SetupTheme.Header };
        var title = new Label
        {
            Text = "Remove DorneVik",
            Font = new Font("Segoe UI", 19F, FontStyle.Bold),
            ForeColor = SetupTheme.Accent,
            AutoSize = true,
            Location = new Point(26, 30)
        };
        var subtitle = new Label
        {
            Text = "Choose what stays on this PC before removing the app. Your games are never touched.",
            ForeColor = SetupTheme.Dim,
            AutoSize = false,
            Size = new Size(220, 90),
            Location = new Point(26, 84)
        };
        header.Controls.AddRange([title, subtitle]);

        var card = SetupTheme.MakeCard();
        card.Dock = DockStyle.Fill;
        card.Margin = new Padding(24);
        var label = new Label
        {
            Text = "The app and its Windows shortcuts will be removed. Installed Steam, Epic, Riot, Xbox and Rockstar game files are never deleted.",
            Location = new Point(20, 20),
            Size = new Size(430, 70),
            ForeColor = SetupTheme.Text
        };
        _keepData.ForeColor = SetupTheme.Text;
        var yes = new Button { Text = "UNINSTALL DORNEVIK", Size = new Size(190, 40) };
        var no = new Button { Text = "KEEP INSTALLED", Size = new Size(140, 40) };
        SetupTheme.StyleButton(yes, true);
        SetupTheme.StyleButton(no, false);
        yes.Click += (_, _) => Uninstall();
        no.Click += (_, _) => Close();
        _keepData.Location = new Point(20, 112);
        _keepData.MaximumSize = new Size(410, 0);
        no.Location = new Point(118, 188);
        yes.Location = new Point(268, 188);
        card.Controls.AddRange([label, _keepData, no, yes]);

        var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0), BackColor = SetupTheme.Background };
        content.Controls.Add(card);
        root.Controls.Add(header, 0, 0);
        root.Controls.Add(content, 1, 0);
        Controls.Add(root);

        Resize += (_, _) =>
        {
            // Below 720 pixels the header moves above the content in a 140-pixel row instead of
            // taking 35% of the width.
            bool narrow = ClientSize.Width < 720;
            // Layout is suspended while cells and styles change, then performed once, so the sizes
            // read below already reflect the new arrangement.
            root.SuspendLayout();
            root.ColumnStyles.Clear();
            root.RowStyles.Clear();
            if (narrow)
            {
                root.ColumnCount = 1;
                root.RowCount = 2;
                root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 140));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                root.SetCellPosition(header, new TableLayoutPanelCellPosition(0, 0));
                root.SetCellPosition(content, new TableLayoutPanelCellPosition(0, 1));
            }
            else
            {
                root.ColumnCount = 2;
                root.RowCount = 1;
                root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
                root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                root.SetCellPosition(header, new TableLayoutPanelCellPosition(0, 0));
                root.SetCellPosition(content, new TableLayoutPanelCellPosition(1, 0));
            }
            root.ResumeLayout(true);
            subtitle.Width = Math.Max(180, header.ClientSize.Width - 52);
            // Widths follow the card's new size, never below 300. A 500-pixel card gives 460 for
            // the text; with buttons of 190 and 140 plus a 10-pixel gap, the 340-pixel pair starts
            // at 80 and the uninstall button at 230.
            int cardWidth = Math.Max(300, card.ClientSize.Width - 40);
            label.Width = cardWidth;
            _keepData.MaximumSize = new Size(cardWidth, 0);
            int actionsWidth = yes.Width + no.Width + 10;
            no.Left = Math.Max(20, (card.ClientSize.Width - actionsWidth) / 2);
            yes.Left = no.Right + 10;
        };
        SetupActionLog.Record("uninstall", "started", "User opened the uninstall workflow.");
    }

    private async void Uninstall()
    {
        if (_uninstalling) return;
        _uninstalling = true;
        UseWaitCursor = true;
        // AppContext.BaseDirectory ends with a separator; trimming it passes the folder to the
        // helper as a plain directory path.
        string installDirectory = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        string? helper = null;
        try
        {
            // Stopping runs off the UI thread so the dialog stays responsive; each status message
            // from the controller is logged as a checkpoint.
            await Task.Run(() => InstalledApplicationController.Stop(
                installDirectory,
                status => SetupActionLog.Record("uninstall", "checkpoint", status)));
            // The helper runs from the temp folder under a unique name, because a running
            // executable inside the install folder could not be deleted.
            helper = Path.Combine(Path.GetTempPath(), "DorneVik-uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
            File.Copy(typeof(UninstallForm).Assembly.Location, helper, true);
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = helper,
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList = { "--cleanup", Environment.ProcessId.ToString(), installDirectory, _keepData.Checked.ToString() }
            });
            // Process.Start can return null without throwing; that case becomes an exception so
            // the catch block removes the copy and reports it.
            if (process is null)
                throw new InvalidOperationException("Windows could not schedule removal of the installation folder.");
            // Only one of these two entries is written, depending on the checkbox; the completed
            // entry appears only when data is kept.
            if (!_keepData.Checked)
                SetupActionLog.Record("uninstall", "checkpoint", "User requested deletion of local DorneVik game profile and app data.");
            if (_keepData.Checked)
                SetupActionLog.Record("uninstall", "completed", "App scheduled for removal; user data preserved.");
            MessageBox.Show(
                "DorneVik uninstall cleanup was scheduled and will wait for Setup to exit. Windows registration and shortcuts are removed only after cleanup succeeds.",
                "Uninstall scheduled",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            Close();
        }
        catch (Exception ex)
        {
            // On failure at any step the temp copy is removed if it exists; errors from that
            // deletion are swallowed so the original failure is the one logged and shown.
            try { if (helper is not null && File.Exists(helper)) File.Delete(helper); } catch { }
            SetupActionLog.Record("uninstall", "failed", ex.Message);
            MessageBox.Show(
                "The uninstall could not finish and the remaining installation files were not removed.\n\n" + ex.Message,
                "Uninstall failed",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            // Reset on both paths so a failed attempt can be retried from the same dialog.
            _uninstalling = false;
            UseWaitCursor = false;
        }
    }
}
