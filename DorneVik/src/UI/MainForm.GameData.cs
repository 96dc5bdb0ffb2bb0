/*
 * These MainForm methods run the per-game and whole-app data actions and build each game's
 * diagnosis tab. A game's sessions are found by matching either its name or its process name,
 * ignoring case. Those sessions are copied to the clipboard as text, or saved to and loaded from
 * JSON packages through WritePackage and ReadPackage. After any import or clear, the coach is
 * updated first and then the game rows, report list and suggestions are refreshed, so every view
 * reads the new stored data. Overlay actions share one error handler that shows a warning and
 * writes an action-log entry.
 */
using DorneVik.Models;
using DorneVik.Optimizations;
using DorneVik.Reports;
using DorneVik.Services;
using Microsoft.Web.WebView2.WinForms;

namespace DorneVik.UI;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Builds a plain-text summary of the newest matching session and puts it on the clipboard, or
    /// tells the user there is nothing to copy yet.
    /// </summary>
    private void CopyLatestGameResults(InstalledGameProfile game)
    {
        // A session matches on either name, so it is found even when only the process name agrees.
        // Sorting by StartTime newest first means sessions at 19:00 and 21:00 yield the 21:00 one.
        var session = _reports.LoadAllSessions()
            .Where(session => session.GameName.Equals(
                game.GameName,
                StringComparison.OrdinalIgnoreCase) ||
                              session.ProcessName.Equals(
                                  game.ProcessName,
                                  StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(
                session => session.StartTime)
            .FirstOrDefault();

        // Null here means no stored session matched this game, including when no sessions are
        // stored at all.
        if (session is null)
        {
            MessageBox.Show(
                this,
                "Complete one monitoring session first, then its results can be copied.",
                "No session results",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);

            return;
        }

        // Only the last diagnostics entry is used. The null-conditional and the ?? [] give an
        // empty list both when SystemDiagnostics is empty and when that entry's Issues is null.
        var issues = session.SystemDiagnostics
            .LastOrDefault()
            ?.Issues ?? [];

        // The ":0" format rounds to a whole number, so 59.6 FPS prints as 60. ":0.0" keeps one
        // decimal and ":g" is the short date and time in the current culture.
        var lines = new List<string>
        {
            $"DorneVik results — {session.GameName}",
            $"Session: {session.StartTime:g}",
            $"Average FPS: {session.FinalFpsStats.AverageFps:0}",
            $"1% low FPS: {session.FinalFpsStats.OnePercentLowFps:0}",
            $"Worst frame time: {session.FinalFpsStats.MaxFrameTimeMs:0.0} ms",
            $"Ping: {session.FinalNetworkStats.AveragePingMs:0} ms",
            "",
            "Next steps:"
        };

        // At most five recommendations are listed, in stored order. With none, the "Next steps:"
        // heading stands alone.
        lines.AddRange(
            session.Recommendations
                .Take(5)
                .Select(item => "- " + item));

        // The issues section and its blank separator line are added only when the latest
        // diagnostics reported at least one issue.
        if (issues.Count > 0)
        {
            lines.Add("");
            lines.Add("Computer issues:");
            lines.AddRange(
                issues.Select(issue =>
                    "- " + issue.Title + ": " + issue.SafeAction));
        }

        // The header lines are always present, so the joined text is never empty when it is set on
        // the clipboard.
        Clipboard.SetText(string.Join(
            Environment.NewLine,
            lines));

        MessageBox.Show(
            this,
            "The latest results are copied and ready to paste.",
            "Results copied",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    /// <summary>
    /// Writes the game profile and all of its matching sessions into one package file chosen by the
    /// user.
    /// </summary>
    private void ExportGameData(
        InstalledGameProfile game)
    {
        // The suggested file name uses the sanitized game name, so characters not allowed in file
        // names never reach the dialog.
        using var dialog = new SaveFileDialog
        {
            Title = "Export " + game.GameName + " data",
            Filter =
                "DorneVik game data (*.mgfgame)|*.mgfgame|JSON files (*.json)|*.json",
            FileName =
                SanitizeFileName(game.GameName) +
                "-game-data.mgfgame"
        };

        // Cancelling the dialog returns before anything is read or written.
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        try
        {
            // This uses the same name-or-process match as the copy action but keeps every session,
            // in the order LoadAllSessions returns them.
            var sessions = _reports.LoadAllSessions()
                .Where(session =>
                    session.GameName.Equals(
                        game.GameName,
                        StringComparison.OrdinalIgnoreCase) ||
                    session.ProcessName.Equals(
                        game.ProcessName,
                        StringComparison.OrdinalIgnoreCase))
                .ToList();

            var package = new GameDataPackage
            {
                Game = game,
                Sessions = sessions
            };

            // Serialization and write errors both land in the catch below, which only shows the
            // message. Nothing is rethrown.
            WritePackage(
                dialog.FileName,
                package);

            MessageBox.Show(
                this,
                $"Exported {sessions.Count} monitored session(s) " +
                $"for {game.GameName}.",
                "Game data exported",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                "Game data export failed.\n\n" + ex.Message,
                "Export failed",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Loads a game package into the library and report store, but only for the game row it was
    /// opened from.
    /// </summary>
    private void ImportGameData(
        InstalledGameProfile game)
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Import " + game.GameName + " data",
            Filter =
                "DorneVik game data (*.mgfgame;*.json)|*.mgfgame;*.json"
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        try
        {
            // Malformed JSON throws during deserialization, and a null result throws inside
            // ReadPackage. Both reach the catch below.
            var package = ReadPackage<GameDataPackage>(
                dialog.FileName);

            // The type string must match exactly, including case. A missing Game object is
            // rejected here before its name is read.
            if (package.Game is null ||
                package.PackageType != "DorneVik.GameData.v1")
            {
                throw new InvalidDataException(
                    "This is not a valid DorneVik game-data file.");
            }

            // Only the game name is checked, and case is ignored, so a file for "foo" imports into
            // a row named "Foo". The process name is not compared.
            if (!package.Game.GameName.Equals(
                    game.GameName,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    $"This file belongs to {package.Game.GameName}, " +
                    $"not {game.GameName}.");
            }

            package.Sessions ??= [];

            // The profile is imported before the sessions. If a SaveReports call throws partway,
            // the profile and any sessions already saved stay stored.
            _gameLibrary.ImportGame(package.Game);

            foreach (var session in package.Sessions)
                _reports.SaveReports(session);

            // The coach reloads only after all sessions are saved, so its latest session can come
            // from the imported file.
            _coach.ReloadLatestSession();

            RefreshSimpleGameRows();
            RefreshReportList();
            RefreshSimpleSuggestions();

            // The count is the number of sessions in the file, not the number that changed stored
            // data.
            MessageBox.Show(
                this,
                $"Imported {package.Sessions.Count} monitored " +
                $"session(s) for {game.GameName}.",
                "Game data imported",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                "Game data import failed.\n\n" + ex.Message,
                "Import failed",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Removes one game's stored reports and progress after a Yes confirmation. The game row itself
    /// stays in the list.
    /// </summary>
    private void ClearGameData(
        InstalledGameProfile game)
    {
        // Any answer other than Yes, including closing the box, leaves all data untouched.
        var result = MessageBox.Show(
            this,
            "Clear monitored sessions, progress, and detailed reports for " +
            game.GameName + "?\n\nThe installed game remains in the list. " +
            "This cannot be undone unless you have exported a game-data file or app backup.",
            "Clear game data",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);

        if (result != DialogResult.Yes)
            return;

        try
        {
            // The returned count of deleted reports is used only in the closing message.
            var deleted = _reports.DeleteGameReports(
                game.GameName,
                game.ProcessName);

            // Reports are deleted first, then library progress, then the coach's memory of the
            // game. If an earlier step throws, the later ones do not run.
            _gameLibrary.ClearGameData(game.GameName);
            _coach.ForgetGame(game.GameName, game.ProcessName);
            // The monitoring target is cleared every time, even when a different game was the
            // target.
            _monitoringTargetGame = null;

            RefreshSimpleGameRows();
            RefreshReportList();
            RefreshSimpleSuggestions();

            MessageBox.Show(
                this,
                $"Cleared {deleted} detailed report(s) and reset progress " +
                $"for {game.GameName}.",
                "Game data cleared",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                "Game data could not be cleared.\n\n" + ex.Message,
                "Clear failed",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Writes the library, reports, overlay settings and saved layouts to one backup package.
    /// </summary>
    private void ExportAppBackup()
    {
        // The default name includes the local date in year-month-day form.
        using var dialog = new SaveFileDialog
        {
            Title = "Export DorneVik backup",
            Filter = "DorneVik backup (*.mgfbackup)|*.mgfbackup",
            FileName =
                "DorneVik-backup-" +
                DateTime.Now.ToString("yyyy-MM-dd") +
                ".mgfbackup"
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        try
        {
            // ToList takes a copy of each collection at this moment. Overlay is the current
            // settings object as is.
            var package = new AppBackupPackage
            {
                Games = _gameLibrary.Games.ToList(),
                LegacyCallOfDutyHistory =
                    _gameLibrary.LegacyCallOfDutyHistory().ToList(),
                Sessions = _reports.LoadAllSessions(),
                Overlay = _overlaySettings.Current,
                Layouts = _overlaySettings.Layouts.ToList()
            };

            WritePackage(
                dialog.FileName,
                package);

            MessageBox.Show(
                this,
                "The game library, monitored reports, overlay settings and saved " +
                "layouts were exported. This app-data backup does not replace " +
                "Windows System Restore.",
                "Backup exported",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                "App backup export failed.\n\n" + ex.Message,
                "Export failed",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Restores a whole-app backup by importing each part in turn. Nothing already stored is
    /// cleared first.
    /// </summary>
    private void ImportAppBackup()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Import DorneVik backup",
            Filter = "DorneVik backup (*.mgfbackup)|*.mgfbackup"
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        try
        {
            var package = ReadPackage<AppBackupPackage>(
                dialog.FileName);

            // Only the exact type string is checked. Unlike the game import, no game name must
            // match.
            if (package.PackageType != "DorneVik.AppBackup.v1")
            {
                throw new InvalidDataException(
                    "This is not a valid DorneVik app-backup file.");
            }

            package.Games ??= [];
            package.Sessions ??= [];
            package.Layouts ??= [];
            package.Overlay ??= new OverlaySettings();

            // Games are imported before the legacy history and the sessions, so a later failure
            // leaves the games already imported.
            foreach (var savedGame in package.Games)
                _gameLibrary.ImportGame(savedGame);

            var legacyCallOfDutyHistory =
                package.LegacyCallOfDutyHistory;

            // The legacy history is imported only when the file has a non-empty list. A false
            // result becomes an IOException, which the catch shows. Sessions, overlay and layouts
            // are then skipped.
            if (legacyCallOfDutyHistory is not null &&
                legacyCallOfDutyHistory.Count > 0 &&
                !_gameLibrary.ImportLegacyCallOfDutyHistory(
                    legacyCallOfDutyHistory))
            {
                throw new IOException(
                    "The backup's earlier Call of Duty history could not be saved. " +
                    "Keep the backup file and import it again.");
            }

            // Each session goes through the same SaveReports call that normal monitoring uses.
            foreach (var session in package.Sessions)
                _reports.SaveReports(session);

            // Overlay settings are saved before the layouts are imported. The coach reloads only
            // after every store has been written.
            _overlaySettings.Save(package.Overlay);
            _overlaySettings.ImportLayouts(package.Layouts);

            _coach.ReloadLatestSession();

            RefreshSimpleGameRows();
            RefreshReportList();
            RefreshSimpleSuggestions();

            MessageBox.Show(
                this,
                "App backup imported. Existing progress is preserved when " +
                "it is newer or higher; matching reports are restored.",
                "Backup imported",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                "App backup import failed.\n\n" + ex.Message,
                "Import failed",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }


    /// <summary>Exports saved overlay layouts to a file.</summary>
    private void ExportLayouts()
    {
        // Any export error goes to the shared overlay handler, which shows a warning and logs the
        // error.
        using var dialog = new SaveFileDialog
        {
            Title = "Export overlay layouts",
            Filter = "DorneVik layouts (*.mgflayouts;*.json)|*.mgflayouts;*.json",
            FileName = "DorneVik-layouts.mgflayouts"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            _overlaySettings.ExportLayouts(dialog.FileName);
            MessageBox.Show(this, "Overlay layouts exported.", "Layouts exported", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            ShowOverlaySaveError(ex);
        }
    }

    /// <summary>Imports an DorneVik layout package.</summary>
    private void ImportLayouts()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Import overlay layouts",
            Filter = "DorneVik layouts (*.mgflayouts;*.json)|*.mgflayouts;*.json"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // ImportLayouts returns the number of layouts it took from the file, and that number
            // is shown to the user.
            var imported = _overlaySettings.ImportLayouts(dialog.FileName);
            MessageBox.Show(this, $"Imported {imported} overlay layout(s).", "Layouts imported", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            ShowOverlaySaveError(ex);
        }
    }

    /// <summary>
    /// Serializes any package as indented JSON and hands the text to AtomicFile.WriteAllText. New
    /// options are built on each call.
    /// </summary>
    private static void WritePackage<T>(
        string path,
        T package)
    {
        AtomicFile.WriteAllText(
            path,
            System.Text.Json.JsonSerializer.Serialize(
                package,
                new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = true
                }));
    }

    /// <summary>
    /// Reads the whole file and deserializes it. A null result, as from JSON text that is just
    /// null, becomes an InvalidDataException so callers never receive null. Malformed text throws
    /// JsonException from Deserialize.
    /// </summary>
    private static T ReadPackage<T>(
        string path)
    {
        var content = File.ReadAllText(path);

        var package = System.Text.Json.JsonSerializer
            .Deserialize<T>(content);

        if (package is null)
        {
            throw new InvalidDataException(
                "The selected file is empty.");
        }

        return package;
    }

    /// <summary>
    /// Replaces each character the platform forbids in file names with '-', so "a/b" becomes "a-b".
    /// A whitespace-only name falls back to "game".
    /// </summary>
    private static string SanitizeFileName(
        string name)
    {
        foreach (var invalid in Path.GetInvalidFileNameChars())
            name = name.Replace(invalid, '-');

        return string.IsNullOrWhiteSpace(name)
            ? "game"
            : name;
    }

    /// <summary>
    /// The action-log entry is written only after Save returns. On failure only the error entry is
    /// logged.
    /// </summary>
    private void SaveOverlaySettings(OverlaySettings settings)
    {
        try
        {
            _overlaySettings.Save(settings);
            _actionLog.Record("overlay", "updated", "Overlay options saved.");
        }
        catch (Exception ex)
        {
            ShowOverlaySaveError(ex);
        }
    }

    /// <summary>
    /// The dialog shows the outer exception message, while the log keeps the innermost exception's
    /// message.
    /// </summary>
    private void ShowOverlaySaveError(Exception ex)
    {
        MessageBox.Show(
            this,
            "The overlay settings could not be saved.\n\n" + ex.Message,
            "Overlay settings",
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning);
        _actionLog.Record(
            "overlay",
            "save-failed",
            ex.GetBaseException().Message);
    }

    /// <summary>
    /// Asks for a name and saves the current overlay as a named layout. Cancel returns null and
    /// blank input is rejected.
    /// </summary>
    private void SaveCurrentLayout()
    {
        var name = PromptForText(
            "Save layout",
            "Name this overlay layout:",
            "My setup");
        if (string.IsNullOrWhiteSpace(name)) return;
        try
        {
            // SaveLayout receives the name untrimmed, while the confirmation message shows it
            // trimmed.
            _overlaySettings.SaveLayout(name);
            MessageBox.Show(this, $"Layout \"{name.Trim()}\" was saved.", "Layout saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            ShowOverlaySaveError(ex);
        }
    }

    /// <summary>Themed one-line text prompt used for layout naming.</summary>
    private string? PromptForText(string title, string prompt, string initial)
    {
        // The using block disposes the form and its controls after ShowDialog returns. The input
        // text is read before that happens.
        using var dialog = new Form
        {
            Text = title,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ClientSize = new Size(420, 180),
            BackColor = Theme.Background,
            ForeColor = Theme.Text,
            Font = Theme.BodyFont
        };
        Theme.PaintBrandBackground(dialog);
        var label = Theme.MakeLabel(prompt, Theme.HeaderFont, Theme.Text);
        label.Location = new Point(22, 24);
        var input = new TextBox
        {
            Text = initial,
            Location = new Point(22, 58),
            Width = 376,
            BackColor = Theme.SurfaceRaised,
            ForeColor = Theme.Text,
            BorderStyle = BorderStyle.FixedSingle
        };
        // Only SAVE sets an OK result. CANCEL and the window's close box close the modal form with
        // a non-OK result.
        var save = Theme.MakeAccentButton("SAVE", (_, _) =>
        {
            dialog.DialogResult = DialogResult.OK;
            dialog.Close();
        });
        save.Location = new Point(208, 116);
        save.Width = 190;
        var cancel = Theme.MakeButton("CANCEL", (_, _) => dialog.Close());
        cancel.Location = new Point(22, 116);
        cancel.Width = 170;
        dialog.Controls.AddRange([label, input, save, cancel]);
        // Enter triggers SAVE and Esc triggers CANCEL.
        dialog.AcceptButton = save;
        dialog.CancelButton = cancel;
        // Returns the text exactly as typed, or null for any close that is not OK.
        return dialog.ShowDialog(this) == DialogResult.OK ? input.Text : null;
    }

    /// <summary>
    /// Shows a modal help box with a title, body text and a close button.
    /// </summary>
    private void ShowHelpDialog(string title, string body)
    {
        using var dialog = new Form
        {
            Text = title,
            ClientSize = new Size(620, 330),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            BackColor = Theme.Background,
            ForeColor = Theme.Text,
            Font = Theme.BodyFont,
            Icon = AppBranding.Icon,
            Padding = new Padding(22)
        };
        Theme.PaintBrandBackground(dialog);
        var heading = Theme.MakeLabel(title, Theme.TitleFont, Theme.Accent);
        heading.Dock = DockStyle.Top;
        heading.Height = 46;
        var text = new Label
        {
            Text = body,
            Dock = DockStyle.Fill,
            ForeColor = Theme.Text,
            BackColor = Color.Transparent,
            Font = Theme.BodyFont,
            Padding = new Padding(0, 12, 0, 12)
        };
        var close = Theme.MakeAccentButton("GOT IT", (_, _) => dialog.Close());
        close.Dock = DockStyle.Bottom;
        // Docked controls are laid out from the last added to the first. The heading takes the top
        // and the button the bottom before the Fill label takes the remaining space.
        dialog.Controls.Add(text);
        dialog.Controls.Add(close);
        dialog.Controls.Add(heading);
        dialog.ShowDialog(this);
    }


    /// <summary>
    /// Builds one game's tab: optional hero artwork, an action bar, and a read-only text box that
    /// shows scan output.
    /// </summary>
    private TabPage BuildGameDiagnosticPage(
        GameProfile profile)
    {
        var page = NewPage(profile.Name);
        Panel? hero = null;
        // The hero panel is built only when the library knows this game by name.
        var library = _gameLibrary.Find(profile.Name);
        if (library is not null)
        {
            var heroArt = LoadGameArtwork(library, hero: true);
            hero = new DoubleBufferedPanel { Dock = DockStyle.Top, Height = 164, BackColor = Theme.Background, Margin = Padding.Empty };
            // The cover is drawn to fit the client rectangle, so a resize must trigger a repaint.
            hero.Resize += (_, _) => hero.Invalidate();
            hero.Paint += (_, e) =>
            {
                ArtRenderer.DrawCover(e.Graphics, heroArt, hero.ClientRectangle);
                // A gradient angle of 0 runs left to right. Alpha 210 on the left fades to 30 on
                // the right, darkening the side behind the title text.
                using var shade = new System.Drawing.Drawing2D.LinearGradientBrush(hero.ClientRectangle, Color.FromArgb(210, Theme.Background), Color.FromArgb(30, Theme.Background), 0f);
                e.Graphics.FillRectangle(shade, 0, 0, hero.Width, hero.Height);
            };
            var heroTitle = Theme.MakeLabel(library.GameName.ToUpperInvariant(), Theme.TitleFont, Theme.Text);
            heroTitle.Dock = DockStyle.Bottom;
            heroTitle.Height = 42;
            heroTitle.Padding = new Padding(22, 4, 22, 6);
            // The artwork source is shown only when ArtworkNotice is non-empty. Otherwise the
            // placeholder credit is shown.
            var credit = Theme.MakeLabel(library.ArtworkNotice.Length > 0 ? library.ArtworkSource + "  //  local display" : "EXECUTABLE ICON PLACEHOLDER  //  local display", Theme.HeaderFont, Theme.Accent);
            credit.Dock = DockStyle.Bottom;
            credit.Height = 30;
            credit.Padding = new Padding(22, 0, 22, 6);
            // Both labels dock to the bottom and the title is added last, so the title sits lowest
            // with the credit just above it.
            hero.Controls.Add(credit);
            hero.Controls.Add(heroTitle);
            // The paint handler keeps using heroArt, so the image is disposed only when the panel
            // is disposed.
            hero.Disposed += (_, _) => heroArt.Dispose();
        }

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 62,
            Padding = new Padding(14, 10, 14, 10),
            BackColor = Theme.Background,
            WrapContents = false
        };

        var detail = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            BackColor = Theme.Surface,
            ForeColor = Theme.Text,
            Font = Theme.MonoFont,
            BorderStyle = BorderStyle.None,
            Text = "Preparing local game diagnosis..."
        };

        // tryFix is declared before scan so that scan's handler captures the variable. It has been
        // assigned by the time any click occurs.
        Button? tryFix = null;
        var scan = Theme.MakeButton(
            "RESCAN KNOWN PROBLEMS",
            (_, _) => ScanGame(profile, detail, tryFix));
        tryFix = Theme.MakeAccentButton(
            "TRY SAFE FIXES",
            (_, _) => TryFixGameProblems(profile, detail));
        // The button starts disabled. Each scan call receives this button reference.
        tryFix.Enabled = false;
        var officialHelp = Theme.MakeButton(
            "OPEN OFFICIAL SUPPORT",
            (_, _) => OpenExternalTarget(profile.OfficialHelpUrl));

        actions.Controls.AddRange(
            [scan, tryFix, officialHelp]);

        // The detail box is added first as the Fill control. The hero is added last, so it docks
        // at the very top with the action bar below it.
        page.Controls.Add(detail);
        page.Controls.Add(actions);
        if (hero is not null) page.Controls.Add(hero);

        // A scan runs every time the tab is entered, not only the first time.
        page.Enter += (_, _) =>
            ScanGame(profile, detail, tryFix);

        return page;
    }
}
