/*
 * Rebuilds the library tab strip from the scanned games. Only games verified in the latest scan
 * are kept, and only if they are the monitored game or are covered by a license grant; each
 * becomes one tab holding one card. RefreshSimpleGameRows clears _simpleGameRows and the tab
 * pages, and AddSimpleGameRow then refills both, so the two always describe the same set of cards.
 * Each card gets an artwork image from LoadGameArtwork, either a copy of stored art or a drawn
 * placeholder, and the card disposes that image. RefreshSimpleGameStates runs last so the fresh
 * row records get their state.
 */
using DorneVik.Licensing;
using DorneVik.Models;
using DorneVik.Services;

namespace DorneVik.UI;

public sealed partial class MainForm
{
    private void RefreshSimpleGameRows()
    {
        // Nothing is rebuilt once the current list panel has been disposed, nor while a rebuild
        // runs: clearing the tabs moves focus, and the page's Enter calls back in here.
        if (_simpleGamesList.IsDisposed || _simpleGameRowsRebuilding)
            return;

        // Most-played first; ties go to the most recent play, with never-played games treated as
        // DateTime.MinValue so they sort after played ones, then name ascending.
        var games = _gameLibrary.Games
            .Where(game => game.VerifiedThisScan)
            .OrderByDescending(game => game.PlayCount)
            .ThenByDescending(game => game.LastPlayedAt ?? DateTime.MinValue)
            .ThenBy(game => game.GameName)
            .ToList();
        // Looks up the monitoring target by case-insensitive name in the whole library, not just
        // verified games; yields null when there is no target or no match.
        string? monitoredEntitlement = _monitoringTargetGame is null
            ? null
            : _gameLibrary.Games.FirstOrDefault(game =>
                string.Equals(game.GameName, _monitoringTargetGame, StringComparison.OrdinalIgnoreCase))
                is { } monitoredGame
                ? GameEntitlementIdentity.For(monitoredGame)
                : null;
        // An explicitly selected game id wins; the monitored game's identity is used only when
        // SelectedGameId is null.
        string? selectedEntitlement = _licenseGrant.SelectedGameId ?? monitoredEntitlement;
        // Entitled ids plus the selected id, with null and blank entries dropped; the ordinal set
        // removes exact duplicates only.
        var entitledIds = _licenseGrant.EntitledGameIds
            .Append(selectedEntitlement)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id!)
            .ToHashSet(StringComparer.Ordinal);
        // Because && binds tighter than ||, a game shows if it is the monitoring target by name or
        // if any entitled id covers its identity. DistinctBy keeps the first, highest-ranked game
        // per normalized name.
        var displayableGames = games.Where(game =>
            _monitoringTargetGame is not null &&
            string.Equals(game.GameName, _monitoringTargetGame, StringComparison.OrdinalIgnoreCase) ||
            entitledIds.Any(id => GameEntitlementIdentity.Covers(id, GameEntitlementIdentity.For(game)))
        ).DistinctBy(game => UserGameLibraryService.NormalizeGameKey(game.GameName)).ToList();
        // Walks backwards so RemoveAt never shifts an index still to be checked; a game is dropped
        // when an earlier, higher-ranked one is the same game. With [A, B, A2] where A2 matches A,
        // index 2 is removed and B stays.
        for (int newer = displayableGames.Count - 1; newer > 0; newer--)
        {
            string id = GameEntitlementIdentity.For(displayableGames[newer]);
            if (displayableGames.Take(newer).Any(earlier =>
                GameEntitlementIdentity.IsSameGame(id, GameEntitlementIdentity.For(earlier))))
                displayableGames.RemoveAt(newer);
        }
        _licensedGamesTabs.SuspendLayout();
        _simpleGameRows.Clear();
        // The selected tab's title is captured before the pages are cleared so the selection can
        // be restored by name.
        string activeGame = _licensedGamesTabs.SelectedTab?.Text ?? "";
        _simpleGameRowsRebuilding = true;
        _licensedGamesTabs.TabPages.Clear();
        // With nothing to show, one tab holds an explanatory card without a scan button.
        if (displayableGames.Count == 0)
        {
            var emptyTab = new TabPage("YOUR GAME") { BackColor = Theme.Background };
            // The new panel becomes _simpleGamesList, the field the disposal guard at the top
            // checks.
            _simpleGamesList = BuildGameLibraryList();
            AddEmptyGameLibraryCard(_simpleGamesList, "CHOOSE YOUR GAME",
                "Use Choose a Game on Overview to scan this PC and assign the game included with your license.", false);
            emptyTab.Controls.Add(_simpleGamesList);
            _licensedGamesTabs.TabPages.Add(emptyTab);
        }
        else
        {
            foreach (var game in displayableGames)
            {
                var gameTab = new TabPage(game.GameName) { BackColor = Theme.Background };
                var gameList = BuildGameLibraryList();
                AddSimpleGameRow(game, gameList);
                gameTab.Controls.Add(gameList);
                // Each time this tab is entered, the cards in its own list are resized.
                gameTab.Enter += (_, _) => ResizeGameLibraryCards(gameList);
                _licensedGamesTabs.TabPages.Add(gameTab);
            }

            // Restores the previously selected title (case-insensitive); failing that, selects the
            // monitored game's tab; otherwise the control's own selection stands.
            TabPage? stillPresentTab = _licensedGamesTabs.TabPages.Cast<TabPage>().FirstOrDefault(page =>
                page.Text.Equals(activeGame, StringComparison.OrdinalIgnoreCase));
            if (stillPresentTab is not null)
                _licensedGamesTabs.SelectedTab = stillPresentTab;
            else if (_monitoringTargetGame is not null)
                _licensedGamesTabs.SelectedTab = _licensedGamesTabs.TabPages.Cast<TabPage>().FirstOrDefault(page =>
                    page.Text.Equals(_monitoringTargetGame, StringComparison.OrdinalIgnoreCase));
        }
        _simpleGameRowsRebuilding = false;

        // A single tab shrinks the headers to 1×1 with no padding and sets HideTabs; two or more
        // get 190×38 headers.
        bool hasMultipleGameTabs = displayableGames.Count > 1;
        _licensedGamesTabs.ItemSize = hasMultipleGameTabs ? new System.Drawing.Size(190, 38) : new System.Drawing.Size(1, 1);
        _licensedGamesTabs.Padding = hasMultipleGameTabs ? new System.Drawing.Point(14, 8) : System.Drawing.Point.Empty;
        _licensedGamesTabs.HideTabs = !hasMultipleGameTabs;
        _licensedGamesTabs.ResumeLayout(true);

        RefreshSimpleGameStates();
    }

    /// <summary>
    /// The card fills the list width minus 46 px and the vertical scrollbar width, never under 240
    /// px; a client width of 800 with a 17 px scrollbar gives 737.
    /// </summary>
    private void AddEmptyGameLibraryCard(FlowLayoutPanel list, string title, string detailText, bool showScan)
    {
        var card = Theme.MakeCard();
        card.Width = Math.Max(240, list.ClientSize.Width - 46 - SystemInformation.VerticalScrollBarWidth);
        card.Height = 190;

        var badge = Theme.MakeLabel("01", new System.Drawing.Font(Theme.BigValueFont, System.Drawing.FontStyle.Bold), Theme.Accent);
        badge.Location = new System.Drawing.Point(22, 22);
        var titleLabel = Theme.MakeLabel(title, Theme.TitleFont, Theme.Text);
        titleLabel.Location = new System.Drawing.Point(90, 28);
        var detail = Theme.MakeLabel(detailText, Theme.BodyFont, Theme.TextDim);
        detail.Location = new System.Drawing.Point(90, 72);
        // The detail text wraps within the card width less 110 px (at least 160) and is cut at 70
        // px tall.
        detail.MaximumSize = new System.Drawing.Size(Math.Max(160, card.Width - 110), 70);
        if (showScan)
        {
            var scan = Theme.MakeAccentButton("SCAN MY PC", (_, _) => ScanGamesForHome());
            scan.Location = new System.Drawing.Point(90, 135);
            card.Controls.Add(scan);
        }

        card.Controls.AddRange(new Control[] { badge, titleLabel, detail });
        list.Controls.Add(card);
    }

    private void AddSimpleGameRow(InstalledGameProfile game, FlowLayoutPanel targetList)
    {
        var row = Theme.MakeCard();
        row.Width = GameLibraryCardWidth(targetList);
        // Games with sub-games get 28 px more height for the extra sub-game line.
        row.Height = game.SubGames.Count > 0 ? 282 : 254;
        row.Margin = new Padding(0, 0, 12, 12);
        // Artwork keeps a 2:3 portrait shape: height 254 gives 222×148 and contentLeft 184; height
        // 282 gives 250×166 and contentLeft 202.
        int artworkHeight = row.Height - 32;
        int artworkWidth = artworkHeight * 2 / 3;
        int contentLeft = 16 + artworkWidth + 20;
        var artwork = new GameArtView
        {
            Location = new System.Drawing.Point(16, 16),
            Size = new System.Drawing.Size(artworkWidth, artworkHeight),
            Image = LoadGameArtwork(game),
            Title = HasCoverArtwork(game) ? "" : game.GameName,
            Subtitle = HasCoverArtwork(game) ? null : game.Launcher
        };
        // The image from LoadGameArtwork is a new bitmap owned by this card, so it is disposed
        // with the row.
        row.Disposed += (_, _) => artwork.Image?.Dispose();
        // Entitlement is read once here and fixes the name colour and suffix, the action caption,
        // and whether the recording button and progress panel are visible.
        bool entitled = IsGameEntitled(GameEntitlementIdentity.For(game));
        var name = Theme.MakeLabel(entitled ? game.GameName + "  [LICENSED]" : game.GameName,
            Theme.TitleFont, entitled ? Theme.Good : Theme.Text);
        name.Location = new System.Drawing.Point(contentLeft, 17);
        name.AutoSize = false;
        name.AutoEllipsis = true;
        // The "g" format prints the general short date and short time.
        string sessionText = game.LastPlayedAt is null
            ? "  /  not monitored yet"
            : $"  /  last played {game.LastPlayedAt:g}";
        // Singular only for exactly one play: "1 session", "0 sessions".
        string meta = $"{game.Launcher}  /  {game.PlayCount} session" + (game.PlayCount == 1 ? "" : "s") + sessionText;
        var metadata = Theme.MakeLabel(meta, Theme.BodyFont, Theme.TextDim);
        metadata.Location = new System.Drawing.Point(contentLeft, 57);
        metadata.AutoSize = false;
        metadata.AutoEllipsis = true;

        // Process name always comes first; version and install folder are appended only when
        // present.
        string detected = game.ProcessName +
            (string.IsNullOrWhiteSpace(game.Version) ? "" : "  /  v" + game.Version) +
            (string.IsNullOrWhiteSpace(game.ExecutablePath) ? "" : "  /  " + Path.GetDirectoryName(game.ExecutablePath));
        var identity = Theme.MakeLabel(detected, Theme.SmallFont, Theme.TextDim);
        identity.Location = new System.Drawing.Point(contentLeft, 82);
        identity.AutoSize = false;
        identity.AutoEllipsis = true;

        // Sub-games are separated by five spaces, and those not verified in this scan are marked
        // "(available)"; the text is empty when there are none.
        var subgameLabel = Theme.MakeLabel(game.SubGames.Count == 0
                ? "" : string.Join("     ", game.SubGames.Select(subgame => "• " + subgame.Name +
                    (subgame.VerifiedThisScan ? "" : "  (available)"))),
            Theme.BodyFont, Theme.Accent);
        subgameLabel.Location = new System.Drawing.Point(contentLeft, 108);
        subgameLabel.AutoSize = false;
        // This width is only the starting value; SizeChanged later sets it to the text width.
        subgameLabel.Size = new System.Drawing.Size(row.Width - 36, 24);
        subgameLabel.AutoEllipsis = true;
        var note = Theme.MakeLabel("", Theme.HeaderFont, Theme.Accent);
        // Buttons and note move down 28 px when the sub-game line is present, matching the taller
        // card.
        int actionsTop = game.SubGames.Count > 0 ? 164 : 136;
        note.Location = new System.Drawing.Point(contentLeft, game.SubGames.Count > 0 ? 138 : 110);
        note.AutoSize = false;
        note.AutoEllipsis = true;
        note.Height = 22;

        // The progress strip sits 54 px above the card's bottom edge, with the same left edge as
        // the text.
        var progress = new OptimizationProgressPanel(game)
        {
            Location = new System.Drawing.Point(contentLeft, row.Height - 54),
            Size = new System.Drawing.Size(row.Width - contentLeft - 18, 36)
        };

        // All three captions run StartMonitoringGame: licensed games benchmark, no chosen game
        // offers to choose one, otherwise a license is offered.
        string actionText = entitled
            ? "RUN BENCHMARK"
            : _licenseGrant.SelectedGameId is null
                ? "CHOOSE AS MAIN GAME"
                : "GET GAME LICENSE";
        var monitor = Theme.MakeAccentButton(actionText, async (_, _) => await StartMonitoringGame(game));
        monitor.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        monitor.Size = new System.Drawing.Size(190, 46);
        monitor.Location = new System.Drawing.Point(contentLeft, actionsTop);
        // Starts monitoring this game first if needed. The second check toggles recording only
        // when the target really became this game.
        var recording = Theme.MakeButton("", async (_, _) =>
        {
            if (!string.Equals(_monitoringTargetGame, game.GameName, StringComparison.OrdinalIgnoreCase))
                await StartMonitoringGame(game);
            if (string.Equals(_monitoringTargetGame, game.GameName, StringComparison.OrdinalIgnoreCase))
                await ToggleReviewRecording();
        });
        recording.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        recording.Size = new System.Drawing.Size(190, 46);
        recording.Location = new System.Drawing.Point(contentLeft + 198, actionsTop);
        recording.Tag = "recording-button";
        recording.Visible = entitled;
        // The button is created with empty text and passed to RefreshRecordingButton before being
        // shown.
        RefreshRecordingButton(recording);
        // Entitlement is checked again at click time, so this button follows the current grant
        // rather than the one the card was built with.
        var options = Theme.MakeButton("OPTIONS", (sender, _) =>
        {
            if (IsGameEntitled(GameEntitlementIdentity.For(game)))
                ShowGameOptions((Button)sender!, game);
            else
                ShowBuyGameLicense(game);
        });
        options.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        options.Size = new System.Drawing.Size(154, 46);
        options.Location = new System.Drawing.Point(contentLeft + 396, actionsTop);
        progress.Visible = entitled;
        row.Controls.AddRange(new Control[] { artwork, name, metadata, identity, subgameLabel, note, monitor, recording, options, progress });
        var state = new SimpleGameRow(game, row, monitor, note);
        // When the row is active, paints a faint green fill inset 5 px with 10 px corners and a 4
        // px green bar on the left edge.
        row.Paint += (_, e) =>
        {
            if (!state.Active)
                return;
            using var active = new System.Drawing.SolidBrush(Theme.Good);
            using var glow = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(24, Theme.Good));
            e.Graphics.FillPath(glow, Theme.RoundedPath(System.Drawing.Rectangle.Inflate(row.ClientRectangle, -5, -5), 10));
            e.Graphics.FillRectangle(active, 1, 18, 4, row.Height - 36);
        };
        // Re-lays out on every resize: buttons share the text width evenly, at least 112 px each,
        // and options takes what remains up to 18 px from the right. At client width 900 and
        // contentLeft 184, textWidth is 698 and three buttons are 226 px each.
        row.SizeChanged += (_, _) =>
        {
            const int gap = 10;
            artwork.Size = new System.Drawing.Size(artworkWidth, row.ClientSize.Height - 32);
            int textWidth = row.ClientSize.Width - contentLeft - 18;
            int buttonCount = entitled ? 3 : 2;
            int buttonWidth = Math.Max(112, (textWidth - gap * (buttonCount - 1)) / buttonCount);
            subgameLabel.Width = textWidth;
            name.Size = new System.Drawing.Size(textWidth, 28);
            metadata.Size = new System.Drawing.Size(textWidth, 22);
            identity.Size = new System.Drawing.Size(textWidth, 22);
            note.Size = new System.Drawing.Size(textWidth, 22);
            monitor.SetBounds(contentLeft, actionsTop, buttonWidth, 46);
            if (entitled)
            {
                recording.SetBounds(monitor.Right + gap, actionsTop, buttonWidth, 46);
                options.SetBounds(recording.Right + gap, actionsTop, row.ClientSize.Width - recording.Right - gap - 18, 46);
            }
            else
            {
                options.SetBounds(monitor.Right + gap, actionsTop, row.ClientSize.Width - monitor.Right - gap - 18, 46);
            }
            progress.Width = textWidth;
        };
        // Labels get their widths now because the buttons already have fixed bounds and
        // SizeChanged only runs on a later resize.
        int initialTextWidth = row.ClientSize.Width - contentLeft - 18;
        name.Size = new System.Drawing.Size(initialTextWidth, 28);
        metadata.Size = new System.Drawing.Size(initialTextWidth, 22);
        identity.Size = new System.Drawing.Size(initialTextWidth, 22);
        note.Size = new System.Drawing.Size(initialTextWidth, 22);
        // The row state is registered so RefreshSimpleGameStates can reach it.
        _simpleGameRows.Add(state);
        targetList.Controls.Add(row);
    }

    /// <summary>
    /// Always returns a new image the caller must dispose. hero selects the hero art path and a
    /// 1200×400 placeholder; otherwise 600×900.
    /// </summary>
    private static System.Drawing.Image LoadGameArtwork(InstalledGameProfile game, bool hero = false)
    {
        string? path = hero ? game.HeroArtworkPath : game.ArtworkPath;
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
        {
            try
            {
                // Copying into a new Bitmap lets the file-backed image be disposed at once, so
                // GDI+ releases its hold on the file.
                using var stored = System.Drawing.Image.FromFile(path);
                return new System.Drawing.Bitmap(stored);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                                          ArgumentException or OutOfMemoryException)
            {
            }
        }

        int width = hero ? 1200 : 600;
        int height = hero ? 400 : 900;
        var bitmap = new System.Drawing.Bitmap(width, height);
        using var graphics = System.Drawing.Graphics.FromImage(bitmap);
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // A diagonal gradient at 145 degrees runs from the raised surface colour to the
        // background.
        using var background = new System.Drawing.Drawing2D.LinearGradientBrush(
            new System.Drawing.Rectangle(0, 0, width, height), Theme.SurfaceRaised, Theme.Background, 145f);
        graphics.FillRectangle(background, 0, 0, width, height);
        using var glow = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(28, Theme.Accent));
        using var ornament = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(24, Theme.Violet));
        // Circles are sized by height and may spill past the edges; on 600×900 the glow is 585 px
        // wide at (168, -108).
        graphics.FillEllipse(glow, width * 0.28f, -height * 0.12f, height * 0.65f, height * 0.65f);
        graphics.FillEllipse(ornament, width * 0.55f, height * 0.52f, height * 0.7f, height * 0.7f);

        if (!string.IsNullOrWhiteSpace(game.ExecutablePath) && File.Exists(game.ExecutablePath))
        {
            try
            {
                // Any failure to extract the executable's icon leaves the placeholder without it.
                using var icon = System.Drawing.Icon.ExtractAssociatedIcon(game.ExecutablePath);
                if (icon is not null)
                {
                    using var art = icon.ToBitmap();
                    // The icon square is at most 140 px and at most a third of the height: 140 on
                    // covers, 133 on hero art.
                    graphics.DrawImage(art, new System.Drawing.Rectangle(36, 36, Math.Min(140, height / 3), Math.Min(140, height / 3)));
                }
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or
                                          System.ComponentModel.Win32Exception)
            {
            }
        }

        // Takes the first letter or digit of up to two words split on spaces and punctuation, so
        // "Star Quest: Two" gives "SQ"; words starting with a symbol are skipped.
        string initials = new string(game.GameName.Split(new[] { ' ', '-', ':', '_', '.' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(word => char.IsLetterOrDigit(word[0])).Take(2)
            .Select(word => char.ToUpperInvariant(word[0])).ToArray());
        if (initials.Length == 0)
            initials = "?";
        // Glyph size is 30% of the shorter side in pixels: 180 on covers, 120 on hero art.
        using var font = new System.Drawing.Font(Theme.TitleFont.FontFamily, Math.Min(width, height) * 0.30f,
            System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
        using var text = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(225, Theme.Text));
        using var format = new System.Drawing.StringFormat
        {
            Alignment = System.Drawing.StringAlignment.Center,
            LineAlignment = System.Drawing.StringAlignment.Center
        };
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        // Covers centre the initials in a band from 8% to 78% of the height; hero art centres them
        // in the whole canvas.
        graphics.DrawString(initials, font, text,
            new System.Drawing.RectangleF(0, hero ? 0 : height * 0.08f, width, height * (hero ? 1 : 0.7f)), format);
        // The pen is at least 4 px thick and scales with width: 5 px on covers, 10 on hero art.
        using var rule = new System.Drawing.Pen(System.Drawing.Color.FromArgb(165, Theme.Accent), Math.Max(4, width / 120f));
        // The rule spans the middle 30% of the width, at 66% of the height on covers (y 594) and
        // 78% on hero art (y 312).
        float ruleY = hero ? height * 0.78f : height * 0.66f;
        graphics.DrawLine(rule, width * 0.35f, ruleY, width * 0.65f, ruleY);
        return bitmap;
    }
}
