/*
 * Guards a recording that will overwrite kept replays. It describes the replays, asks
 * Yes/No/Cancel, and on Yes exports each replay in turn through the progress dialog. The first
 * failed export stops the loop, reports what was already exported and blocks the recording. When
 * every export succeeds, it lists the returned locations. The boolean result tells the caller
 * whether to start recording.
 */
using DorneVik.Services;

namespace DorneVik.UI;

/// <summary>Before a new recording replaces the kept replays, offers to export their videos
/// first.</summary>
internal static class ReplayReplacementPrompt
{
    /// <summary>True when the recording may start; false when the user cancels or an export
    /// fails. With no replay to protect, the recording simply proceeds.</summary>
    public static bool Confirm(IWin32Window owner, IReadOnlyList<ReviewCaptureInfo> replays, Func<ReviewCaptureInfo, (bool Ok, string Info)>? export)
    {
        if (replays.Count == 0) return true;
        // replays[0] is the one labelled newest in the message.
        var what = replays.Count == 1
            ? "Your current replay (" + Describe(replays[0]) + ") will be replaced"
            : $"Your {replays.Count} saved replays (newest: {Describe(replays[0])}) will be replaced";
        var choice = Show(owner, "DorneVik keeps one replay to save space. " + what + " when this recording is saved.\n\n"
            + (replays.Count == 1 ? "Export its video" : "Export their videos") + " to Videos\\DorneVik first?\n\n"
            + "Yes: export, then record\nNo: record without exporting\nCancel: keep " + (replays.Count == 1 ? "it" : "them") + " and don't record",
            "Replace your replay?", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        if (choice == DialogResult.Cancel) return false;
        // No, closing the box, or Yes without an export delegate all let the recording proceed
        // with nothing exported.
        if (choice != DialogResult.Yes || export is null) return true;
        // Collects the Info text of each successful export for the failure or final report.
        var exported = new List<string>();
        foreach (var replay in replays)
        {
            // Exports run one at a time, each in its own modal progress window.
            var (ok, info) = ExportProgressDialog.Run(owner, "Exporting " + Describe(replay) + "...", () => export(replay));
            if (!ok)
            {
                Show(owner, Describe(replay) + ": " + info + "\n\nThe recording was not started, so your replays are safe."
                    + (exported.Count > 0 ? "\n\nAlready exported:\n" + string.Join("\n", exported) : ""),
                    "Export failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            exported.Add(info);
        }
        Show(owner, (exported.Count == 1 ? "Replay exported to:\n" : "Replays exported to:\n") + string.Join("\n", exported),
            "Replay exported", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return true;
    }

    private static string Describe(ReviewCaptureInfo replay)
        => (string.IsNullOrWhiteSpace(replay.GameName) ? "replay" : replay.GameName) + ", " + replay.CapturedAtUtc.ToLocalTime().ToString("g");

    /// <summary>Modal on the caller's form when it is visible; otherwise a standalone dialog.</summary>
    private static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        => owner is Control control && control.IsHandleCreated && control.Visible
            ? MessageBox.Show(owner, text, caption, buttons, icon) : MessageBox.Show(text, caption, buttons, icon);
}
