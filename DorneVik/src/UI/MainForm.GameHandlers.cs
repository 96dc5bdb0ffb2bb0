/*
 * Holds the state and event handlers behind the game picker, the per-game cards and context menu,
 * overlay toggles, external links and saved layouts. Each helper is created with its public fields
 * set by an object initializer, and its methods are then attached as event handlers, so every
 * handler carries its own game, controls and owning form. A scan runs from ScanGames through the
 * form's inventory and library services into RenderGames, which builds one GameCard per verified
 * game. Choosing a card starts monitoring and closes the picker only if monitoring really switched
 * to that game, while most menu handlers just forward to MainForm with the bound game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DorneVik.Models;
using DorneVik.Optimizations;

namespace DorneVik.UI;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Pairs a display name with an optional known profile and an optional installed entry, and
    /// either of them may be null.
    /// </summary>
    private sealed record GameListEntry(string Name, GameProfile? Profile, InstalledGameProfile? Installed);

    /// <summary>
    /// The handlers below read these fields without null checks, so scan, hero, copy, list, page,
    /// app and status must all be assigned before any handler is attached.
    /// </summary>
    private sealed class GameSelectionPage
    {
        public System.Windows.Forms.Button scan;

        public System.Windows.Forms.Panel hero;

        public System.Windows.Forms.Label copy;

        public System.Windows.Forms.FlowLayoutPanel list;

        public System.Windows.Forms.Form page;

        public MainForm app;

        public System.Windows.Forms.Label status;

        public GameSelectionPage()
        {

        }

        /// <summary>
        /// Keeps the scan button 26 px in from the hero's right edge and lets the copy label fill
        /// the space up to 52 px before it, but never narrower than 200 px; for example, a hero 900
        /// px wide with a 180 px button gives scan.Left = 694 and a copy width of 642.
        /// </summary>
        internal void ArrangeHero(object? sender, System.EventArgs e)
        {
            scan.Left = hero.ClientSize.Width - scan.Width - 26;
            copy.Width = System.Math.Max(200, scan.Left - 52);
        }

        internal void RenderGames(IReadOnlyList<InstalledGameProfile> games)
        {
            // Clearing first means a repeated render replaces the cards instead of adding to them.
            list.Controls.Clear();
            foreach (var game in games)
            {
                // The card helper keeps the game and its button so that ChooseGame knows what was
                // picked and can re-enable the button if the choice fails.
                var entry = new GameCard { selection = this, game = game };
                var card = Theme.MakeCard();
                card.Width = MainForm.SelectionCardWidth(list);
                card.Height = 122;
                card.Margin = new System.Windows.Forms.Padding(8);
                entry.artwork = new GameArtView
                {
                    Image = MainForm.LoadGameArtwork(entry.game, false),
                    Size = new System.Drawing.Size(64, 96),
                    Location = new System.Drawing.Point(16, 13)
                };
                // Ties the loaded image to the card's lifetime, so the image is disposed when the
                // card is disposed.
                card.Disposed += entry.DisposeArtwork;
                var title = Theme.MakeLabel(entry.game.GameName, Theme.TitleFont, Theme.Text);
                title.Location = new System.Drawing.Point(98, 22);
                title.AutoSize = false;
                title.AutoEllipsis = true;
                // Leaves 98 px on the left for the artwork and 210 px on the right for the button,
                // with a minimum of 80 px; a 600 px card gives a 292 px title.
                title.Size = new System.Drawing.Size(System.Math.Max(80, card.Width - 98 - 210), 30);
                title.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                var details = Theme.MakeLabel(
                    entry.game.Launcher + "  //  " + entry.game.ProcessName,
                    Theme.BodyFont,
                    Theme.TextDim
                );
                details.Location = new System.Drawing.Point(98, 60);
                details.AutoSize = false;
                details.AutoEllipsis = true;
                details.Size = new System.Drawing.Size(System.Math.Max(80, card.Width - 98 - 210), 24);
                details.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                entry.choose = Theme.MakeAccentButton("USE THIS GAME", entry.ChooseGame);
                entry.choose.Size = new System.Drawing.Size(174, 42);
                // Puts the button 20 px in from the card's right edge, so a 600 px card gives Left
                // = 406, and the right anchor keeps it there when ResizeCards widens the card.
                entry.choose.Location = new System.Drawing.Point(card.Width - entry.choose.Width - 20, 36);
                entry.choose.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                card.Controls.AddRange(new System.Windows.Forms.Control[] { entry.artwork, title, details, entry.choose });
                list.Controls.Add(card);
            }
        }

        internal void ResizeCards(object? sender, System.EventArgs e)
        {
            // Only the card panels are resized here, because the anchored labels and button inside
            // them stretch or move on their own.
            foreach (var card in list.Controls.OfType<System.Windows.Forms.Panel>())
            {
                card.Width = MainForm.SelectionCardWidth(list);
            }
        }

        /// <summary>
        /// Runs as an async event handler, so the scan work happens on a pool thread and the code
        /// after the await runs back on the UI thread, where it updates the controls.
        /// </summary>
        internal async void ScanGames(object? sender, System.EventArgs e)
        {
            // Disabling the button stops a second scan from starting while this one is still
            // running.
            scan.Enabled = false;
            scan.Text = "SCANNING...";
            status.Text =
                "Scanning Steam, Epic, Riot, Windows installs and running games...";
            var oldCards = list.Controls.OfType<System.Windows.Forms.Control>().ToList();
            list.Controls.Clear();
            foreach (var oldCard in oldCards)
            {
                oldCard.Dispose();
            }
            try
            {
                // One 60-second token covers both the inventory read and the library scan, and
                // cancellation surfaces as an OperationCanceledException, which the filter below
                // catches.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                // The inventory read and the _currentGame call sit inside the lambda, so they also
                // run on the pool thread rather than on the UI thread.
                var library = await Task.Run(
                    () => app._gameLibrary.ScanAndSave(
                        app._inventoryService.Read(true, timeout.Token),
                        app._currentGame(),
                        timeout.Token
                    )
                );
                // Only games confirmed during this scan are shown, and they are sorted by name
                // with the default string comparer.
                var games = library.Games
                    .Where(game => game.VerifiedThisScan)
                    .OrderBy(game => game.GameName)
                    .ToList();
                RenderGames(games);
                status.Text = games.Count > 0
                    ? $"{games.Count} installed games found. Select one."
                    : "No installed games found. Launch a game, then scan again.";
            }
            catch (Exception ex) when (
                ex is OperationCanceledException or IOException or UnauthorizedAccessException
            )
            {
                // Only cancellation, IO and access errors are turned into a status message, and
                // any other exception is not caught here.
                status.Text =
                    "The scan could not finish: " + ex.GetBaseException().Message;
            }
            finally
            {
                // Runs whether the scan succeeded, timed out or failed, so the button always
                // becomes usable again.
                scan.Enabled = true;
                scan.Text = "RESCAN GAMES";
            }
        }
    }
    private sealed class GameCard
    {
        public DorneVik.Models.InstalledGameProfile game;

        public GameArtView artwork;

        public System.Windows.Forms.Button choose;

        public MainForm.GameSelectionPage selection;

        public GameCard()
        {

        }

        /// <summary>
        /// The null-conditional operator covers a card whose artwork view has no image.
        /// </summary>
        internal void DisposeArtwork(object? sender, System.EventArgs e)
        {
            artwork.Image?.Dispose();
        }

        /// <summary>
        /// Shows a wait cursor and disables the button while monitoring starts. Success is judged
        /// by comparing _monitoringTargetGame with this game's name, ignoring case, and a null
        /// target counts as failure.
        /// </summary>
        internal async void ChooseGame(object? sender, System.EventArgs e)
        {
            selection.page.UseWaitCursor = true;
            choose.Enabled = false;
            await selection.app.StartMonitoringGame(game);
            selection.page.UseWaitCursor = false;
            if (
                selection.app._monitoringTargetGame?.Equals(
                    game.GameName,
                    StringComparison.OrdinalIgnoreCase
                )
                ?? false
            )
            {
                // Setting DialogResult before Close lets the code that showed the page see OK.
                selection.page.DialogResult = DialogResult.OK;
                selection.page.Close();
                selection.app.SelectMainPage("Games");
            }
            else
            {
                // Re-enables the button so the player can try the same game again.
                choose.Enabled = true;
            }
        }
    }
    /// <summary>
    /// Binds one installed game to its context menu, and its handlers mostly pass that game on to
    /// MainForm.
    /// </summary>
    private sealed class GameMenu
    {
        public MainForm owner;

        public System.Windows.Forms.ContextMenuStrip menu;

        public DorneVik.Models.InstalledGameProfile game;

        public Func<GameProfile, bool> matchProfile;

        public GameMenu()
        {

        }

        /// <summary>
        /// The item's initial check state is read from the overlay settings when the menu is built.
        /// CheckOnClick flips Checked before Click fires, so Apply sees the new value, and the item
        /// is returned so the caller can configure it further.
        /// </summary>
        internal ToolStripMenuItem AddOverlayToggle(
            string text,
            Func<OverlaySettings, bool> read,
            Action<OverlaySettings, bool> write
        )
        {
            var toggle = new OverlayToggle { gameMenu = this, write = write };
            var settings = owner._overlaySettings.Current;
            toggle.item = new ToolStripMenuItem(text)
            {
                Checked = read(settings),
                CheckOnClick = true
            };
            toggle.item.Click += toggle.Apply;
            _ = menu.Items.Add(toggle.item);
            return toggle.item;
        }

        /// <summary>
        /// Both artwork handlers call ChooseGameArtwork for this game and differ only in the flag
        /// they pass.
        /// </summary>
        internal void ChooseArtwork(object? sender, System.EventArgs e)
        {
            owner.ChooseGameArtwork(game, false);
        }

        internal void ChooseArtworkFile(object? sender, System.EventArgs e)
        {
            owner.ChooseGameArtwork(game, true);
        }

        internal void ShowArtworkRights(object? sender, System.EventArgs e)
        {
            // The message depends on whether ArtworkSource is blank, so games with no recorded
            // source get the placeholder text.
            owner.ShowHelpDialog(
                "GAME ARTWORK RIGHTS",
                string.IsNullOrWhiteSpace(game.ArtworkSource)
                    ? "DorneVik generated this placeholder from the locally installed executable icon. No publisher artwork was downloaded."
                    : $"Source: {game.ArtworkSource}\n\n{game.ArtworkNotice}\n\nDorneVik does not scrape, bundle, or redistribute third-party game artwork. Add only images you own or are licensed to use, such as an official publisher press-kit asset."
            );
        }

        internal void ShowGameFixes(object? sender, System.EventArgs e)
        {
            // The matcher is created on first use and kept in matchProfile. The first profile
            // whose process names contain this game's process name, ignoring case, wins.
            var profile = owner._knowledge.Profiles.FirstOrDefault(
                matchProfile ??= new Func<GameProfile, bool>(MatchesProcess)
            );
            // A game without a matching profile can still be monitored, so the player is only told
            // about it rather than shown an error.
            if (profile is null)
            {
                MessageBox.Show(
                    owner,
                    "This game is available for monitoring, but it does not yet have a verified game-specific fix database.",
                    game.GameName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
                return;
            }
            // The dialog is disposed once its modal loop returns.
            using var form = owner.CreatePageDialog(
                profile.Name,
                owner.BuildGameDiagnosticPage(profile)
            );
            form.ShowDialog(owner);
        }

        /// <summary>
        /// Compares the game's process name with the profile's process names, ignoring case.
        /// </summary>
        internal bool MatchesProcess(GameProfile item)
        {
            return item.ProcessNames.Contains(game.ProcessName, StringComparer.OrdinalIgnoreCase);
        }

        internal bool MatchesProcessName(GameProfile item)
        {
            return item.ProcessNames.Contains(game.ProcessName, StringComparer.OrdinalIgnoreCase);
        }

        internal void RepairCod(object? sender, System.EventArgs e)
        {
            owner.RepairCodSettings(game);
        }

        internal void OpenReports(object? sender, System.EventArgs e)
        {
            owner.OpenExternalTarget(owner._reports.ReportsDirectory);
        }

        internal void CopyResults(object? sender, System.EventArgs e)
        {
            owner.CopyLatestGameResults(game);
        }

        internal void OpenReportsFolder(object? sender, System.EventArgs e)
        {
            owner.OpenExternalTarget(owner._reports.ReportsDirectory);
        }

        internal void SaveLayout(object? sender, System.EventArgs e)
        {
            owner.SaveCurrentLayout();
        }

        /// <summary>
        /// Moves the overlay back to the bottom-right corner and clears the custom-position flag,
        /// so the default corner is used when the settings are saved.
        /// </summary>
        internal void ResetOverlayPosition(object? sender, System.EventArgs e)
        {
            var defaults = owner._overlaySettings.Current;
            defaults.Position = OverlayPosition.BottomRight;
            defaults.HasCustomPosition = false;
            owner.SaveOverlaySettings(defaults);
        }

        internal void ExportData(object? sender, System.EventArgs e)
        {
            owner.ExportGameData(game);
        }

        internal void ImportData(object? sender, System.EventArgs e)
        {
            owner.ImportGameData(game);
        }

        internal void ClearData(object? sender, System.EventArgs e)
        {
            owner.ClearGameData(game);
        }

        internal void ExportBackup(object? sender, System.EventArgs e)
        {
            owner.ExportAppBackup();
        }

        internal void ImportBackup(object? sender, System.EventArgs e)
        {
            owner.ImportAppBackup();
        }

        internal void CreateRestorePoint(object? sender, System.EventArgs e)
        {
            // A new BackupService is created for each click, and a failed attempt is shown with a
            // warning icon instead of an information icon.
            var (succeeded, message) = new BackupService().CreateRestorePoint();
            MessageBox.Show(
                owner,
                message,
                "Backup",
                MessageBoxButtons.OK,
                succeeded ? MessageBoxIcon.Information : MessageBoxIcon.Warning
            );
        }

        internal void ExportLayouts(object? sender, System.EventArgs e)
        {
            owner.ExportLayouts();
        }

        internal void ImportLayouts(object? sender, System.EventArgs e)
        {
            owner.ImportLayouts();
        }
    }
    /// <summary>
    /// Links one menu item to the delegate that writes its value into the overlay settings.
    /// </summary>
    private sealed class OverlayToggle
    {
        public System.Action<DorneVik.Models.OverlaySettings, bool> write;

        public System.Windows.Forms.ToolStripMenuItem item;

        public MainForm.GameMenu gameMenu;

        public OverlayToggle()
        {

        }

        /// <summary>
        /// The settings are read again at click time rather than captured when the menu was built,
        /// so changes made since then are passed to SaveOverlaySettings along with this toggle's
        /// value.
        /// </summary>
        internal void Apply(object? sender, System.EventArgs e)
        {
            var updated = gameMenu.owner._overlaySettings.Current;
            write(updated, item.Checked);
            gameMenu.owner.SaveOverlaySettings(updated);
        }
    }
    private sealed class ExternalTarget
    {
        public string path;

        public MainForm.GameMenu gameMenu;

        public ExternalTarget()
        {

        }

        /// <summary>
        /// Opens the path stored in this helper through the form's shared opener.
        /// </summary>
        internal void Open(object? sender, System.EventArgs e)
        {
            gameMenu.owner.OpenExternalTarget(path);
        }
    }
    private sealed class SavedLayout
    {
        public string name;

        public MainForm.GameMenu gameMenu;

        public SavedLayout()
        {

        }

        /// <summary>
        /// Any failure to load the named layout is reported through ShowOverlaySaveError instead of
        /// escaping the click handler.
        /// </summary>
        internal void Load(object? sender, System.EventArgs e)
        {
            try
            {
                gameMenu.owner._overlaySettings.LoadLayout(name);
            }
            catch (Exception exception)
            {
                gameMenu.owner.ShowOverlaySaveError(exception);
            }
        }
    }
    private sealed partial class OperationDetails
    {
        /// <summary>
        /// Holds the owning form, a list and detail text box, an operation name and a refresh
        /// callback for an operation-details view.
        /// </summary>
        public MainForm owner;

        public System.Windows.Forms.ListBox list;

        public System.Windows.Forms.TextBox detail;

        public string operation;

        public System.Action refresh;

        public OperationDetails()
        {

        }
    }
}
