/*
 * Builds the licensed-games tab and a separate game-picker window, and handles the menu actions
 * for benchmark comparison, review recording and offline analysis. Both the tab and the picker use
 * the same flow-layout card list, whose card widths follow the list width. Game scans run off the
 * UI thread, read hardware inventory and then scan the library, all under one 60-second timeout.
 * Results come back to the UI thread before any control is touched. Recording and comparison
 * toggles go through injected delegates and then restyle every button tagged for that feature
 * anywhere in the form tree.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;
using DorneVik.Models;
using DorneVik.Native;
using DorneVik.Services;

namespace DorneVik.UI;

public sealed partial class MainForm : Form
{
    public event Action<Licensing.LicenseGrant>? LicenseGrantChanged;

    /// <summary>
    /// Stores the grant before raising the event, so handlers that read _licenseGrant already see
    /// the new value.
    /// </summary>
    private void SetLicenseGrant(Licensing.LicenseGrant grant)
    {
        _licenseGrant = grant;
        LicenseGrantChanged?.Invoke(grant);
    }

    /// <summary>
    /// Hidden from designer serialization because the form's host sets this delegate at run time.
    /// When it is unset, the replacement prompt gets an empty list.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<IReadOnlyList<ReviewCaptureInfo>>? SavedReplays { get; set; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<ReviewCaptureInfo, (bool Success, string Message)>? ExportReplay { get; set; }

    /// <summary>
    /// Falls back to this form as the dialog owner. Returns the prompt's answer, which gates
    /// whether a new recording may begin.
    /// </summary>
    internal bool ConfirmReplaceCurrentReplay(IWin32Window? owner = null)
    {
        return ReplayReplacementPrompt.Confirm(owner ?? this, SavedReplays?.Invoke() ?? Array.Empty<ReviewCaptureInfo>(), ExportReplay);
    }

    private TabPage BuildSimpleGamesTab()
    {
        var page = NewPage("Games");
        // WinForms docks the last-added control first, and the header is added last. So it sits at
        // the top, the telemetry panel goes under it, and the tab control fills what is left.
        var header = new Panel { Dock = DockStyle.Top, Height = 124, BackColor = Theme.Surface, Padding = new Padding(20) };
        var icon = new PictureBox
        {
            Image = AppBranding.Icon.ToBitmap(),
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(58, 58),
            Location = new Point(24, 26)
        };
        var title = Theme.MakeLabel("LICENSED GAMES", Theme.TitleFont, Theme.Text);
        title.Location = new Point(98, 22);
        _simpleSessionStatus = Theme.MakeLabel("Your selected game and any licensed add-ons appear here.", Theme.BodyFont, Theme.TextDim);
        _simpleSessionStatus.Location = new Point(98, 57);
        _simpleSessionStatus.AutoSize = false;
        _simpleSessionStatus.Size = new Size(520, 48);
        // The scan status label is hidden and given no position. ScanGamesForHome still writes its
        // text.
        _simpleScanStatus = Theme.MakeLabel("", Theme.SmallFont, Theme.TextDim);
        _simpleScanStatus.Visible = false;
        header.Controls.AddRange(new Control[] { icon, title, _simpleSessionStatus, _simpleScanStatus });
        header.Resize += (_, _) =>
        {
            // Keeps the status text clear of the 98-pixel icon column with some right margin, but
            // never narrower than 250. For example, an 800-pixel header gives 660.
            _simpleSessionStatus.Width = Math.Max(250, header.ClientSize.Width - 140);
        };

        _gamesTelemetryPanel = new LiveTelemetryPanel
        {
            Dock = DockStyle.Top,
            Height = 154,
            BackColor = Theme.Background
        };

        _simpleGamesList = BuildGameLibraryList();

        _licensedGamesTabs = new DarkTabControl
        {
            Dock = DockStyle.Fill,
            ItemSize = new Size(190, 38),
            Padding = new Point(14, 8)
        };
        var gameTab = new TabPage("YOUR GAME") { BackColor = Theme.Background };
        gameTab.Controls.Add(_simpleGamesList);
        _licensedGamesTabs.TabPages.Add(gameTab);

        // The latest session's suggestions beside the game tabs, which RefreshSimpleGameRows
        // rebuilds: RefreshSimpleSuggestions fills the title and text, and the card's button
        // opens the findings window.
        _simpleSuggestionsTitle = Theme.MakeLabel("MONITOR ONE COMPLETE GAME SESSION", Theme.HeaderFont, Theme.Accent);
        _simpleSuggestionsTitle.Dock = DockStyle.Top;
        _simpleSuggestionsTitle.Height = 34;
        _simpleSuggestionsText = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = Theme.Surface, ForeColor = Theme.Text, Font = Theme.SmallFont };
        (Panel suggestionCard, _gameSuggestionButton) = MakeSuggestionCard("SESSION SUGGESTIONS",
            "The recommendations from the latest complete session of your game.", "VIEW SUGGESTIONS", (_, _) => ShowLatestGameFindings());
        suggestionCard.Dock = DockStyle.Bottom;
        suggestionCard.Height = 190;
        var suggestions = Theme.MakeCard();
        suggestions.Dock = DockStyle.Right;
        suggestions.Width = 390;
        suggestions.Padding = new Padding(12);
        suggestions.Controls.AddRange(new Control[] { _simpleSuggestionsText, suggestionCard, _simpleSuggestionsTitle });

        page.Controls.Add(_licensedGamesTabs);
        page.Controls.Add(suggestions);
        page.Controls.Add(_gamesTelemetryPanel);
        page.Controls.Add(header);
        // Rebuilds the game rows each time the tab is entered, so a selection made in the picker
        // window shows up.
        page.Enter += (_, _) => RefreshSimpleGameRows();
        return page;
    }

    private static FlowLayoutPanel BuildGameLibraryList()
    {
        var list = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            AutoScroll = true,
            Padding = new Padding(18),
            BackColor = Theme.Background
        };
        Theme.PaintBrandBackground(list);
        // Every size change of the list re-fits all its card panels to the new width.
        list.SizeChanged += (_, _) => ResizeGameLibraryCards(list);
        return list;
    }

    /// <summary>
    /// Card width is the usable client width less padding, the vertical scrollbar and 2 pixels of
    /// slack, with a floor of 240. For example, a 1000-pixel client, 18-pixel padding on each side
    /// and a 17-pixel scrollbar give 1000 - 36 - 17 - 2 = 945.
    /// </summary>
    private static int GameLibraryCardWidth(FlowLayoutPanel list) =>
        Math.Max(240, list.ClientSize.Width - list.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 2);

    /// <summary>
    /// Same formula as GameLibraryCardWidth but with 18 pixels of slack and a floor of 320. It sets
    /// only the first width of a picker card; later resizes use GameLibraryCardWidth.
    /// </summary>
    private static int SelectionCardWidth(FlowLayoutPanel list) =>
        Math.Max(320, list.ClientSize.Width - list.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 18);

    /// <summary>
    /// A cover counts only if the path is set and the file exists now, so a deleted image falls
    /// back to the initials badge.
    /// </summary>
    private static bool HasCoverArtwork(InstalledGameProfile game) =>
        !string.IsNullOrWhiteSpace(game.ArtworkPath) && File.Exists(game.ArtworkPath);

    private static void ResizeGameLibraryCards(FlowLayoutPanel list)
    {
        // SizeChanged can fire while the list is being torn down, and setting child widths then
        // would touch disposed controls.
        if (list.IsDisposed || list.Disposing)
        {
            return;
        }
        list.SuspendLayout();
        // Only Panel children are treated as cards; any other control in the list keeps its size.
        foreach (var row in list.Controls.OfType<Panel>())
        {
            row.Width = GameLibraryCardWidth(list) - row.Margin.Horizontal;
            row.Invalidate();
        }
        list.ResumeLayout(true);
    }

    private void ShowSimpleHomeMore()
    {
        var menu = Theme.MakeMenu();
        // The label shows the state at the moment the menu opens. The toggle handler reads the
        // state again when clicked.
        menu.Items.Add(_fleetComparisonEnabled() ? "Global comparison: on" : "Global comparison: off", null, (_, _) => ToggleFleetComparison());
        menu.Items.Add("Save overlay layout", null, (_, _) => SaveCurrentLayout());
        menu.Items.Add("Open saved recordings", null, (_, _) => SelectMainPage("Review"));
        menu.Items.Add("System details", null, (_, _) => ShowSystemDetails(false));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Settings, updates & account", null, (_, _) =>
        {
            // The using disposes the dialog and its freshly built settings tab once the modal
            // dialog returns.
            using var page = CreatePageDialog("Settings, updates & account", BuildSimpleSettingsTab());
            page.ShowDialog(this);
        });
        menu.Show(Cursor.Position);
    }

    private void OpenSelectedCategory(string text)
    {
        // Top-level page titles win, compared without regard to case. Only if none matches is
        // every TabControl in the form searched, depth first, and the first page with that text is
        // selected. An unknown name does nothing.
        if (_mainPages.Keys.Any(title => title.Equals(text, StringComparison.OrdinalIgnoreCase)))
        {
            SelectMainPage(text);
            return;
        }
        foreach (var tabs in Controls.OfType<Control>().SelectMany(FindControls).OfType<TabControl>())
        {
            foreach (TabPage page in tabs.TabPages)
            {
                if (page.Text.Equals(text, StringComparison.OrdinalIgnoreCase))
                {
                    tabs.SelectedTab = page;
                    return;
                }
            }
        }
    }

    private void ToggleFleetComparison()
    {
        var enable = !_fleetComparisonEnabled();
        // Consent is asked only when turning comparison on; turning it off needs no confirmation.
        if (enable)
        {
            var choice = MessageBox.Show(this,
                "Enable anonymous global benchmark comparison?\n\nDorneVik will send only game, resolution, hardware models, driver versions, component summary metrics and benchmark results. It never sends your name, account, license, serial number, file paths, process list, IP association or raw gameplay data.\n\nYou can turn this off at any time from the same button.",
                "Anonymous fleet comparison", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (choice != DialogResult.Yes)
            {
                return;
            }
        }
        // If the preference cannot be saved, the method returns early and leaves button styling
        // untouched, so buttons keep showing the old state.
        if (!_setFleetComparisonEnabled(enable))
        {
            MessageBox.Show(this, "The global comparison preference could not be saved. Check the app action log.", "Preference failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Every button tagged "fleet-button" anywhere in the control tree is restyled, so all
        // copies of the toggle stay consistent.
        foreach (var button in Controls.OfType<Control>().SelectMany(FindControls).OfType<Button>().Where(button => button.Tag is string tag && tag == "fleet-button"))
        {
            RefreshFleetButton(button);
        }
    }

    private async Task ToggleReviewRecording()
    {
        await Task.CompletedTask;
        // The current state comes from the injected delegate, not from the button, so a stale
        // button label cannot invert the action.
        var enable = !_reviewRecording();
        if (enable)
        {
            var selected = _currentGame();
            // The license check runs only when a game is selected. A null game passes through here
            // and is stopped by the active-game check below.
            if (selected is not null && !IsDetectedGameEntitled(selected))
            {
                MessageBox.Show(this, "Only the licensed main game and purchased add-on games can be recorded, analyzed, benchmarked, or receive suggestions.", "Game license required", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
        }
        if (enable && _currentGame() is null)
        {
            MessageBox.Show(this, "Start the selected game first. Review capture records only a live, verified game session so the visual evidence cannot be detached from unrelated activity.",
                "Active game required", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Before recording, the user must confirm replacing the existing replay, possibly
        // exporting it first. Declining cancels the start.
        if (enable && !ConfirmReplaceCurrentReplay())
        {
            return;
        }
        if (enable)
        {
            var choice = MessageBox.Show(this,
                "Start local display recording?\n\n" +
                "DorneVik will save the display your game is on as local JPEG frames for offline post-match review in:\n" +
                $"{CaptureFolderForDisplay()}\n\n" +
                "After choosing Yes, click into the game window. Frames are captured only while the game has focus (menus, chat and other windows are skipped).\n\n" +
                $"A 10-minute estimate can exceed 1 GB; only {GetAvailableCaptureSpace()} remains on the capture drive.\n\n" +
                "Nothing is uploaded. Close private windows and do not record content you are not authorized to capture.",
                "Record review", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (choice != DialogResult.Yes)
            {
                return;
            }
        }
        // If the start or stop call fails, the delegate's own error text is shown when it has one,
        // and buttons are not restyled.
        if (!_setReviewRecording(enable))
        {
            MessageBox.Show(this, _reviewRecordingError() ?? "The review recording could not be started or stopped.", "Review recording", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        foreach (var button in Controls.OfType<Control>().SelectMany(FindControls).OfType<Button>().Where(button => button.Tag is string tag && tag == "recording-button"))
        {
            RefreshRecordingButton(button);
        }
        // Only after stopping is there a new capture, so the workflow captures and the final
        // report are refreshed then.
        if (!enable)
        {
            RefreshWorkflowCaptures();
            RefreshFinalReport();
        }
    }

    private async Task AnalyzeLatestReviewAsync()
    {
        if (MessageBox.Show(this,
                "Analyze the latest local review capture? The system will use controller input, visual motion/pose, configured expectations, and any supplied MW4 encounter file. Raw video is not uploaded.",
                "Analyze review", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
        {
            return;
        }
        // The dialog is shown modeless so this form's async continuation can keep running. Its
        // token lets the user cancel the analysis.
        using var progressDialog = new AnalysisProgressDialog();
        progressDialog.Show(this);
        // Progress<T> captures the UI synchronization context here, so UpdateProgress calls from
        // the analysis are posted back to the UI thread.
        var progress = new Progress<ReviewAnalysisProgress>(progressDialog.UpdateProgress);
        UseWaitCursor = true;
        try
        {
            var result = await _analyzeReview(progress, progressDialog.CancellationToken);
            MessageBox.Show(this, result.Message, result.Success ? "Review analyzed" : "Analysis unavailable",
                MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        catch (OperationCanceledException)
        {
            // A cancelled analysis is only logged, with no message box. Any other exception leaves
            // this method after the finally block runs.
            _actionLog.Record("review-analysis", "cancelled", "User stopped local analysis.");
        }
        finally
        {
            UseWaitCursor = false;
            // The user may have closed the dialog already. Close is called only if it still
            // exists; the using then disposes it.
            if (!progressDialog.IsDisposed)
            {
                progressDialog.Close();
            }
        }
    }

    private void RefreshFleetButton(Button button)
    {
        var enabled = _fleetComparisonEnabled();
        button.Text = enabled ? "GLOBAL COMPARISON ON" : "JOIN GLOBAL BENCHMARKS";
        button.BackColor = enabled ? Theme.Good : Theme.Surface;
        button.ForeColor = enabled ? Theme.Background : Theme.TextDim;
    }

    private void RefreshRecordingButton(Button button)
    {
        var recording = _reviewRecording();
        var status = recording ? _reviewRecordingStatus() : "START RECORDING";
        button.Text = recording ? $"STOP + SAVE  //  {status}" : "START RECORDING";
        // A status that begins with "RECORDING  //" turns the button red. Any other status while
        // recording shows the warning color.
        var problem = recording && status.StartsWith("RECORDING  //", StringComparison.Ordinal);
        button.BackColor = recording ? (problem ? Theme.Bad : Theme.Warn) : Theme.Surface;
        button.ForeColor = recording ? Color.White : Theme.TextDim;
        button.AccessibleName = recording ? "Stop and save the active game recording" : "Start recording the active game";
        button.AccessibleDescription = recording
            ? "Saves video, audio, controller input and the capture manifest."
            : "Requires a live selected game and records the display the game is on.";
    }

    private static string CaptureFolderForDisplay()
    {
        try
        {
            // Shows the primary capture directory under local application data. If that path
            // raises an IO or access error, the current root is used, or else the documents
            // directory.
            return ReviewCaptureStore.PrimaryDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorneVik"));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return ReviewCaptureStore.CurrentRoot ?? ReviewCaptureStore.DocumentsDirectory();
        }
    }

    private static string GetAvailableCaptureSpace()
    {
        try
        {
            // If the root is null, DriveInfo throws ArgumentNullException. That is an
            // ArgumentException, so it falls into the fallback text below.
            var root = Path.GetPathRoot(CaptureFolderForDisplay());
            var drive = new DriveInfo(root!);
            // Bytes are divided by 1024 three times. For example, 5,368,709,120 free bytes show as
            // "5.0 GB".
            var gb = drive.AvailableFreeSpace / 1024d / 1024d / 1024d;
            return $"{gb:0.0} GB";
        }
        catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is UnauthorizedAccessException)
        {
            return "an unknown amount of free space";
        }
    }

    /// <summary>
    /// Yields the parent first and then every descendant in depth-first pre-order, using lazy
    /// recursion. Callers therefore see the form itself as well as nested controls.
    /// </summary>
    private static IEnumerable<Control> FindControls(Control parent)
    {
        yield return parent;
        foreach (var child in parent.Controls.OfType<Control>())
        {
            foreach (var descendant in FindControls(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// The game counts as actively running only if it is selected, its process owns the foreground
    /// window, and the current frame rate is at least 1. A minimized or stalled game fails the last
    /// check.
    /// </summary>
    private bool IsGameActivelyRunning()
    {
        var game = _currentGame();
        if (game is null)
        {
            return false;
        }

        var foreground = NativeMethods.GetForegroundWindow();
        if (foreground == IntPtr.Zero)
        {
            return false;
        }

        // The native call writes an unsigned id, which is cast to int to compare with the
        // profile's process id.
        NativeMethods.GetWindowThreadProcessId(foreground, out var foregroundPid);
        if ((int)foregroundPid != game.ProcessId)
        {
            return false;
        }

        return _fpsStats().CurrentFps >= 1.0;
    }

    private static string TierLabel(Licensing.LicenseTier tier)
    {
        // Any tier other than Pro or Elite, including values added later, is labelled "Free".
        return tier switch
        {
            Licensing.LicenseTier.Pro => "Pro",
            Licensing.LicenseTier.Elite => "Elite",
            _ => "Free"
        };
    }

    private void OpenGameSelectionPage()
    {
        // Only games confirmed by the latest scan are offered, sorted by name. This list also
        // decides the hero text and which card is marked "METADATA CURRENT".
        var games = _gameLibrary.Games.Where(game => game.VerifiedThisScan).OrderBy(game => game.GameName).ToList();
        var page = new Form
        {
            Text = "Choose a game for this license",
            ClientSize = new Size(980, 720),
            MinimumSize = new Size(760, 520),
            StartPosition = FormStartPosition.CenterParent,
            BackColor = Theme.Background,
            ForeColor = Theme.Text,
            Font = Theme.BodyFont,
            Icon = AppBranding.Icon
        };
        Theme.ApplyWindowChrome(page);
        var hero = new Panel { Dock = DockStyle.Top, Height = 136, BackColor = Theme.Surface, Padding = new Padding(26) };
        var title = Theme.MakeLabel("CHOOSE YOUR LICENSED GAME", Theme.TitleFont, Theme.Text);
        title.Location = new Point(26, 22);
        var copy = Theme.MakeLabel(games.Count == 0
            ? "Scan this PC to find installed games. Then select the one to use with your device license."
            : "Select the installed game you want to use. Once chosen, only licensed games appear in the Games tab.", Theme.BodyFont, Theme.TextDim);
        copy.Location = new Point(26, 62);
        copy.AutoSize = false;
        copy.Size = new Size(650, 52);
        // The button starts with an empty click handler. The real scan handler is attached after
        // the list is rendered.
        var scan = Theme.MakeAccentButton(games.Count == 0 ? "SCAN FOR GAMES" : "RESCAN GAMES", (_, _) => { });
        scan.Size = new Size(190, 44);
        scan.Location = new Point(760, 46);
        scan.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        hero.Controls.AddRange(new Control[] { title, copy, scan });
        // Keeps the scan button 26 pixels from the right edge, but never left of the 26-pixel
        // margin.
        hero.Resize += (_, _) => scan.Left = Math.Max(26, hero.ClientSize.Width - scan.Width - 26);

        var list = BuildGameLibraryList();
        list.Dock = DockStyle.Fill;
        var status = Theme.MakeLabel(games.Count == 0
            ? "No scan results yet." : $"{games.Count} installed game(s) ready to choose.", Theme.HeaderFont, Theme.TextDim);
        status.Dock = DockStyle.Bottom;
        status.Height = 38;
        status.Padding = new Padding(24, 10, 24, 8);
        page.Controls.Add(list);
        page.Controls.Add(status);
        page.Controls.Add(hero);

        // Replaces all cards at once while layout is suspended, so a rescan rebuilds the whole
        // list from the new source.
        void RenderChoices(IReadOnlyList<InstalledGameProfile> source)
        {
            list.SuspendLayout();
            var oldCards = list.Controls.OfType<Control>().ToList();
            list.Controls.Clear();
            foreach (var oldCard in oldCards)
            {
                oldCard.Dispose();
            }
            foreach (var game in source)
            {
                var row = new Panel
                {
                    Size = new Size(SelectionCardWidth(list), 124),
                    BackColor = Theme.SurfaceAlt,
                    Margin = new Padding(0, 8, 0, 12),
                    Cursor = Cursors.Hand
                };
                var icon = Theme.MakeAccentBadge(Theme.GameInitials(game.GameName), 58);
                icon.Location = new Point(22, 24);
                // With cover art, the badge background is fully transparent (alpha 0) so the
                // cropped image shows. Without it, the badge uses the border color behind the
                // initials.
                icon.BackColor = HasCoverArtwork(game) ? Color.FromArgb(0, 0, 3, 8) : Theme.Border;
                var name = Theme.MakeLabel(game.GameName, Theme.HeaderFont, Theme.Text);
                name.AutoSize = false;
                name.SetBounds(96, 20, Math.Max(220, GameLibraryCardWidth(list) - 272), 34);
                name.AutoEllipsis = false;
                var subtitle = Theme.MakeLabel($"{game.Launcher} | {Theme.HumanWorkload(game.Genre)} | last played {(game.LastPlayedUtc is { } played ? played.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "not recorded")}", Theme.BodyFont, Theme.TextDim);
                subtitle.AutoSize = false;
                subtitle.AutoEllipsis = false;
                subtitle.Location = new Point(96, 56);
                subtitle.Size = new Size(Math.Max(220, GameLibraryCardWidth(list) - 272), 24);
                // Whole hours since the last metadata scan, truncated, so 90 minutes shows 1.
                // Max(0, …) shows 0 when the scan time lies in the future.
                var detail = Theme.MakeLabel($"{Math.Max(0, (int)((DateTimeOffset.UtcNow - game.LastScannedUtc).TotalHours))} hours since exact metadata refresh", Theme.SmallFont, Theme.TextDim);
                detail.AutoSize = false;
                detail.AutoEllipsis = false;
                detail.Location = new Point(96, 84);
                detail.Size = new Size(Math.Max(220, GameLibraryCardWidth(list) - 272), 24);
                // Only the first game in the original sorted list, and only if it has an
                // executable file version, is labelled "METADATA CURRENT". Every other card says
                // "REFRESH ON OPEN".
                var choose = Theme.MakeAccentButton(game == games.FirstOrDefault() && !string.IsNullOrWhiteSpace(game.ExecutableFileVersion) ? "SELECT THIS GAME  //  METADATA CURRENT" : "SELECT THIS GAME  //  REFRESH ON OPEN", (_, _) =>
                {
                    // The selection key is the Steam app id when present, otherwise the executable
                    // path. A rescan follows so the home tab reflects the new choice.
                    _gameLibrary.MarkSelected(game.SteamAppId ?? game.ExecutablePath);
                    ScanGamesForHome();
                    page.Close();
                    RefreshSimpleGameRows();
                    SelectMainPage("Games");
                });
                choose.Size = new Size(252, 40);
                choose.Location = new Point(Math.Max(420, GameLibraryCardWidth(list) - 270), 42);
                choose.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                row.Controls.AddRange(new Control[] { icon, name, subtitle, detail, choose });
                if (HasCoverArtwork(game))
                {
                    // The source image is disposed after cropping. The cropped bitmap stays alive
                    // because both the Image property and the Paint handler use it.
                    using var src = AppBranding.LoadImageUnlocked(game.ArtworkPath!);
                    var bmp = Theme.CropToFill(src, icon.Width, icon.Height);
                    Theme.ApplyRoundedCorners(icon, 12);
                    icon.Image = bmp;
                    icon.Paint += (_, e) => { e.Graphics.DrawImage(bmp, 0, 0, icon.Width, icon.Height); };
                    icon.Disposed += (_, _) => bmp.Dispose();
                }
                // Clicking anywhere on the card does the same as the select button.
                row.Click += (_, _) =>
                {
                    _gameLibrary.MarkSelected(game.SteamAppId ?? game.ExecutablePath);
                    ScanGamesForHome();
                    page.Close();
                    RefreshSimpleGameRows();
                    SelectMainPage("Games");
                };
                row.MouseEnter += (_, _) => row.BackColor = Color.FromArgb(26, 39, 61);
                row.MouseLeave += (_, _) => row.BackColor = Theme.SurfaceAlt;
                row.Paint += (_, e) => Theme.PaintRowBorder(row, e.Graphics);
                // Each card gets its own resize handler, removed when the card is disposed (on
                // rescan or when the window closes) so the list holds no handlers for old cards.
                EventHandler resize = (_, _) => row.Width = GameLibraryCardWidth(list) - row.Margin.Horizontal;
                list.SizeChanged += resize;
                row.Disposed += (_, _) => list.SizeChanged -= resize;
                list.Controls.Add(row);
            }
            list.ResumeLayout(true);
        }

        RenderChoices(games);
        list.SizeChanged += (_, _) => ResizeGameLibraryCards(list);
        scan.Click += async (_, _) =>
        {
            scan.Enabled = false;
            status.Text = "Scanning Steam, Epic, Riot, Windows installs and running games...";
            try
            {
                // One 60-second token covers both the hardware read and the library scan.
                // Cancellation from either one surfaces as the timeout message.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                var hardware = await Task.Run(() => _inventoryService.Read(forceRefresh: true, cancellationToken: timeout.Token));
                // Both scan steps run on the thread pool. After each await, execution resumes on
                // the UI thread, so the labels and list below can be updated directly.
                var library = await Task.Run(() => _gameLibrary.ScanAndSave(hardware, _currentGame(), timeout.Token));
                var found = library.Games.Count(game => game.VerifiedThisScan);
                RefreshSimpleGameRows();
                RenderChoices(library.Games.Where(game => game.VerifiedThisScan).OrderBy(game => game.GameName).ToList());
                status.Text = found > 0 ? $"Found {found} installed games." : "No games were found. Open the game first, then rescan.";
            }
            catch (OperationCanceledException)
            {
                status.Text = "The scan timed out. Check slow or disconnected library drives and try again.";
            }
            catch (Exception ex)
            {
                status.Text = "The scan could not finish: " + ex.GetBaseException().Message;
            }
            finally
            {
                // The button is turned back on in every outcome, including timeout and failure.
                scan.Enabled = true;
            }
        };
        // The picker opens modeless, so the main window stays usable while it is open.
        page.Show(this);
    }

    private void ScanGamesForHome()
    {
        // StartOperation acts as a named guard, so two library scans never overlap. A second
        // request only updates the status text.
        if (!StartOperation("game-library"))
        {
            _simpleScanStatus.Text = "A game scan is already running.";
            return;
        }
        _simpleScanStatus.Text = "Scanning Steam, Epic, Riot, Windows installs and running games...";
        Task.Run(() =>
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            try
            {
                // This whole scan runs on a worker thread, including the _currentGame delegate
                // call, under the same 60-second token.
                var library = _gameLibrary.ScanAndSave(_inventoryService.Read(true, timeout.Token), _currentGame(), timeout.Token);
                // All label and row updates are marshalled with BeginInvoke, because worker
                // threads must not touch WinForms controls.
                BeginInvoke(new Action(() =>
                {
                    RefreshSimpleGameRows();
                    var found = library.Games.Count(game => game.VerifiedThisScan);
                    _simpleScanStatus.Text = found > 0
                        ? $"Found {found} installed games. Most played are shown first."
                        : "No games were found. Start a launcher or launch one installed game, then scan again.";
                }));
            }
            catch (OperationCanceledException)
            {
                BeginInvoke(new Action(() =>
                {
                    _simpleScanStatus.Text = "The game scan timed out. Check slow or disconnected library drives and try again.";
                }));
            }
            catch (Exception ex)
            {
                BeginInvoke(new Action(() =>
                {
                    _simpleScanStatus.Text = "The game scan could not finish: " + ex.GetBaseException().Message;
                }));
            }
            finally
            {
                // FinishOperation runs on the worker thread after success, timeout or error. It
                // always records "completed" and releases the "game-library" guard for the next
                // scan.
                FinishOperation("game-library", "completed", null);
            }
        });
    }
}
