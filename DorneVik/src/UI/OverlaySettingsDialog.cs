/*
 * Edits a copy of the overlay settings: which stats show, whether the overlay is on, and its
 * corner. Choosing a corner drops a dragged custom position. OK returns the edited copy as Result.
 */
using DorneVik.Models;

namespace DorneVik.UI;

internal sealed class OverlaySettingsDialog : Form
{
    public OverlaySettingsDialog(OverlaySettings settings)
    {
        // Until Save is clicked, Result is the settings object passed in, which is never modified
        // here, so closing the dialog any other way leaves the caller with the original values.
        Result = settings;
        Text = "Customize overlay";
        Icon = AppBranding.Icon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(420, 400);
        Theme.ApplyWindowChrome(this);
        var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(18), WrapContents = false };
        // Each call appends one check box to the top-down flow, so the call order below is the
        // order in which the boxes appear on screen.
        CheckBox Add(string text, bool value)
        {
            var box = new CheckBox { Text = text, Checked = value, AutoSize = true, ForeColor = Theme.Text, Margin = new Padding(0, 4, 0, 4) };
            layout.Controls.Add(box);
            return box;
        }
        var enabled = Add("Show the overlay while a game runs", settings.Enabled);
        var fps = Add("FPS", settings.ShowFps);
        var frameTime = Add("Frame time", settings.ShowFrameTime);
        var cpu = Add("CPU load and temperature", settings.ShowCpu);
        var gpu = Add("GPU load and temperature", settings.ShowGpu);
        var memory = Add("Memory", settings.ShowMemory);
        var ping = Add("Ping", settings.ShowPing);
        layout.Controls.Add(Theme.MakeLabel("Position", Theme.HeaderFont, Theme.Text));
        var position = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220, BackColor = Theme.Surface, ForeColor = Theme.Text };
        // The items are boxed OverlayPosition values, which lets the Save handler cast
        // SelectedItem straight back to the enum.
        position.Items.AddRange(Enum.GetValues(typeof(OverlayPosition)).Cast<object>().ToArray());
        position.SelectedItem = settings.Position;
        layout.Controls.Add(position);
        var save = Theme.MakeAccentButton("SAVE", (_, _) =>
        {
            // With nothing selected, the original corner is kept, and so is any custom position.
            var selected = (OverlayPosition)(position.SelectedItem ?? settings.Position);
            // A new object is built instead of editing the one passed in. For example, if the
            // settings had a dragged position and the selected corner is unchanged,
            // HasCustomPosition stays true; any other corner makes it false, and CustomX and
            // CustomY are copied unchanged in both cases.
            Result = new OverlaySettings
            {
                Enabled = enabled.Checked,
                ShowFps = fps.Checked,
                ShowFrameTime = frameTime.Checked,
                ShowCpu = cpu.Checked,
                ShowGpu = gpu.Checked,
                ShowMemory = memory.Checked,
                ShowPing = ping.Checked,
                Position = selected,
                HasCustomPosition = settings.HasCustomPosition && selected == settings.Position,
                CustomX = settings.CustomX,
                CustomY = settings.CustomY
            };
            // On a form shown with ShowDialog, setting DialogResult closes it and makes ShowDialog
            // return OK.
            DialogResult = DialogResult.OK;
        });
        save.Margin = new Padding(0, 16, 0, 0);
        layout.Controls.Add(save);
        Controls.Add(layout);
    }

    /// <summary>
    /// Only the constructor and the Save handler assign this.
    /// </summary>
    public OverlaySettings Result { get; private set; }
}
