/*
 * Plays back a recorded session's still frames, optionally with game audio, and overlays coaching
 * drawn from JSON and CSV analysis files in the capture folder. The constructor loads every data
 * source once into read-only lists, builds the layout, and starts a WinForms timer. Each tick,
 * seek or scroll sets _frameIndex and calls ShowFrame. ShowFrame swaps the images and calls
 * UpdateMomentExplanation and UpdateSuggestedReplay, which refresh the coaching text and the ghost
 * and pose state that the Paint handlers draw. Audio runs on its own clock and is re-aimed at the
 * current frame's time on seek, resume or loop.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Concurrent;
using System.Linq;
using System.IO;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;
using DorneVik.Services;

namespace DorneVik.UI;

/// <summary>
/// Owns all playback state on the UI thread: the frame index, the playing flag, the current ghost
/// and pose data, and the audio objects, which are disposed when the form closes.
/// </summary>
public sealed class ReviewReportViewer : Form
{
    /// <summary>
    /// Parallel to _frameElapsedMs: entry i is the image path for the frame whose gameplay time is
    /// _frameElapsedMs[i]. Both arrays come from one LoadCaptureFrames call, so they have the same
    /// length.
    /// </summary>
    private readonly string[] _frames;
    /// <summary>
    /// Ascending gameplay times in milliseconds. FrameIndexAt binary-searches this array, so the
    /// ordering set in LoadCaptureFrames must be kept.
    /// </summary>
    private readonly double[] _frameElapsedMs;
    private readonly Panel _coachPanel;
    private readonly Button _suggestionsToggle;
    private readonly string _preferencePath;
    /// <summary>
    /// Sorted by StartMs after loading. The event list, the timeline rail and the per-frame lookups
    /// in UpdateMomentExplanation all read it in that order.
    /// </summary>
    private readonly List<TimelineExplanation> _timelineEvents;
    /// <summary>
    /// Read-only after construction; UpdateSuggestedReplay picks the first track whose
    /// StartsMs..EndsMs span holds the current time.
    /// </summary>
    private readonly List<GhostTrack> _ghostTracks;
    /// <summary>
    /// Ordered by TimestampMs, which the TakeWhile lookup in UpdateSuggestedReplay relies on.
    /// </summary>
    private readonly List<PoseSnapshot> _poseSnapshots;
    /// <summary>
    /// Failure moments with their best matching successful alternative; ShowAnalogueAtTime searches
    /// these by time window.
    /// </summary>
    private readonly List<AnalogueMarker> _analogueMarkers;
    /// <summary>
    /// Current draw state, written by UpdateSuggestedReplay and read by the Paint handlers
    /// DrawGhost and DrawPoseOverlay; null means nothing is drawn.
    /// </summary>
    private GhostFrame? _ghostFrame;
    private PoseSnapshot? _poseSnapshot;
    /// <summary>
    /// When set, it decides the initial suggestions visibility and the saved preference file is not
    /// read.
    /// </summary>
    private readonly bool? _suggestionsOverride;
    private readonly Func<string, Task<CoachQueryResult>>? _askCoach;
    /// <summary>
    /// Captured before the constructor raises priority so that FormClosed can put it back.
    /// </summary>
    private readonly ProcessPriorityClass _previousPriority;
    /// <summary>
    /// Assigned partway through the constructor, after the Paint handlers are attached, which is
    /// why the readers use ?. on it.
    /// </summary>
    private ComboBox _viewMode = null!;
    private ListBox _eventList = null!;
    private NAudio.Wave.WaveOutEvent? _audioOutput;
    private NAudio.Wave.WaveFileReader? _audioReader;
    /// <summary>
    /// True when game-audio.wav exists even if opening it failed. Code that touches audio also
    /// checks _audioReader or _audioOutput for null.
    /// </summary>
    private readonly bool _hasAudio;
    /// <summary>
    /// These indices match the order of the three strings added to _viewMode's items.
    /// </summary>
    private const int OriginalView = 0;
    private const int SplitView = 1;
    private const int OverlayView = 2;
    private readonly PictureBox _video = new(), _suggestedVideo = new();
    private readonly Label _youLane = new(), _suggestedLane = new();
    private readonly DarkSlider _timeline = new();
    private readonly Label _time = new(), _moment = new(), _videoCoaching = new();
    /// <summary>
    /// The 100 ms interval is only the starting value; ScheduleNextFrame resets it on every frame
    /// from the recorded time gaps.
    /// </summary>
    private readonly System.Windows.Forms.Timer _playback = new() { Interval = 100 };
    private readonly Button _playPause;
    private int _frameIndex;
    /// <summary>
    /// Starts true so that playback begins at once; the constructor sets it false when there are no
    /// frames.
    /// </summary>
    private bool _playing = true;
    private readonly Label _tipPopup = new();
    /// <summary>
    /// One-shot hide timer for _tipPopup. The Tick handler stops it, and each new tip restarts the
    /// full 4.5 s.
    /// </summary>
    private readonly System.Windows.Forms.Timer _tipTimer = new() { Interval = 4500 };
    /// <summary>
    /// Remembers the last tip text so ShowLearningTip does not re-pop the same tip on every frame
    /// inside one event window.
    /// </summary>
    private string _lastTip = "";
    /// <summary>
    /// Up to three action labels near the current time, drawn under the SUGGESTED REPLAY heading.
    /// </summary>
    private IReadOnlyList<string> _ghostActions = Array.Empty<string>();

    /// <summary>
    /// Builds the whole window from a capture folder. reportPath is the editable report text,
    /// saveReport backs the menu's save entry, trainMe closes the viewer and runs an analysis, and
    /// askCoach enables the question dialog.
    /// </summary>
    public ReviewReportViewer(
        string captureDirectory,
        string reportPath,
        Action saveReport,
        bool? suggestionsOverride = null,
        Func<Task>? trainMe = null,
        Func<string, Task<CoachQueryResult>>? askCoach = null)
    {
        _suggestionsOverride = suggestionsOverride;
        _askCoach = askCoach;
        (_frames, _frameElapsedMs) = LoadCaptureFrames(captureDirectory);
        _timelineEvents = LoadTimeline(captureDirectory);
        _ghostTracks = LoadGhostTracks(captureDirectory);
        _poseSnapshots = LoadPoseSnapshots(captureDirectory);
        _analogueMarkers = LoadAnalogueMarkers(captureDirectory);
        Text = "DorneVik // Review Coaching";
        Icon = AppBranding.Icon;
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Theme.BodyFont;
        FormBorderStyle = FormBorderStyle.Sizable;
        WindowState = FormWindowState.Normal;
        TopMost = false;
        ClientSize = new(1420, 820);
        MinimumSize = new(640, 480);
        StartPosition = FormStartPosition.CenterScreen;
        DoubleBuffered = true;
        KeyPreview = true;
        Theme.PaintBrandBackground(this);

        _video.Dock = DockStyle.None;
        _video.SizeMode = PictureBoxSizeMode.Zoom;
        _video.BackColor = Color.Black;
        _suggestedVideo.Dock = DockStyle.None;
        _suggestedVideo.SizeMode = PictureBoxSizeMode.Zoom;
        _suggestedVideo.BackColor = Color.Black;
        _suggestedVideo.Paint += DrawSuggestedReplay;
        _video.Paint += DrawOverlayReplay;
        Controls.Add(_video);
        Controls.Add(_suggestedVideo);
        _youLane.Text = "YOU  //  RECORDED";
        _youLane.AutoSize = true;
        _youLane.BackColor = Color.FromArgb(220, 10, 18, 32);
        _youLane.ForeColor = Theme.Accent;
        _youLane.Font = Theme.HeaderFont;
        _suggestedLane.Text = "SUGGESTED  //  MATCHED SUCCESSFUL RUN";
        _suggestedLane.AutoSize = true;
        _suggestedLane.BackColor = Color.FromArgb(220, 4, 26, 28);
        _suggestedLane.ForeColor = Color.FromArgb(85, 255, 196);
        _suggestedLane.Font = Theme.HeaderFont;
        Controls.Add(_youLane);
        Controls.Add(_suggestedLane);
        _videoCoaching.AutoSize = false;
        _videoCoaching.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        _videoCoaching.BackColor = Color.FromArgb(228, 7, 11, 23);
        _videoCoaching.ForeColor = Theme.Text;
        _videoCoaching.Font = new Font(Theme.TitleFont.FontFamily, 13, FontStyle.Bold);
        _videoCoaching.Padding = new Padding(20, 12, 20, 12);
        _videoCoaching.AutoEllipsis = true;
        _videoCoaching.Visible = false;
        Controls.Add(_videoCoaching); _videoCoaching.BringToFront();
        _tipPopup.AutoSize = false;
        _tipPopup.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        _tipPopup.BackColor = Color.FromArgb(238, 18, 31, 48);
        _tipPopup.ForeColor = Theme.Accent;
        _tipPopup.Font = Theme.HeaderFont;
        _tipPopup.Padding = new Padding(16, 10, 16, 10);
        _tipPopup.Visible = false;
        Controls.Add(_tipPopup); _tipPopup.BringToFront();
        // The preference file sits two levels above the capture folder, so it is shared by every
        // capture there. For example, C:\rec\sessions\s1 gives
        // C:\rec\review-suggestions-enabled.txt, falling back to captureDirectory when a parent is
        // missing.
        _preferencePath = Path.Combine(Directory.GetParent(Path.GetDirectoryName(captureDirectory) ?? captureDirectory)?.FullName ?? captureDirectory, "review-suggestions-enabled.txt");

        // The right-hand sidebar. Its Visible flag is the single switch that all suggestion
        // overlays, tips and ghost drawing check.
        var coachPanel = new Panel { Dock = DockStyle.Right, Width = 500, Padding = new Padding(18), BackColor = Color.FromArgb(238, 9, 14, 29) };
        _coachPanel = coachPanel;
        var title = Theme.MakeLabel("REVIEW COACH // WHAT HAPPENED + WHAT TO TRY", Theme.TitleFont, Theme.Accent);
        title.Dock = DockStyle.Top; title.Height = 55;
        var intro = Theme.MakeLabel($"CAPTURED  //  {_frames.Length:N0} display frames at about 10 FPS; " + $"{GetIntroSummary(captureDirectory)}  //  " + $"{GetSkillSummary(captureDirectory)}", Theme.BodyFont, Theme.TextDim);
        intro.Dock = DockStyle.Top; intro.Height = 40;
        _moment.Dock = DockStyle.Top;
        _moment.Height = 112;
        _moment.Padding = new Padding(0, 6, 0, 8);
        _moment.ForeColor = Theme.Text;
        _moment.BackColor = Color.FromArgb(30, 38, 58);

        // Editable on purpose: the save button writes this box's current text back to reportPath.
        // A missing file shows a fixed message instead.
        var report = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = false, BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(18, 24, 39), ForeColor = Theme.Text, Font = Theme.MonoFont, Text = File.Exists(reportPath) ? File.ReadAllText(reportPath) : "The review report is unavailable.", DetectUrls = true };
        var evidenceChart = new ReviewEvidenceChart(captureDirectory) { Dock = DockStyle.Top, Height = 240 };
        _eventList = new ListBox { Dock = DockStyle.Top, Height = 190, BackColor = Theme.Surface, ForeColor = Theme.Text, Font = Theme.BodyFont, BorderStyle = BorderStyle.None, IntegralHeight = false };
        foreach (var item in _timelineEvents) _eventList.Items.Add(new TimelineEventListItem(item));
        // The placeholder is a plain string, so the DoubleClick handler's type test ignores it.
        if (_eventList.Items.Count == 0) _eventList.Items.Add("No analyzed events yet.");
        // Seeking from the list goes through SeekToMilliseconds, which also pauses playback so the
        // user can read the selected moment.
        _eventList.DoubleClick += (_, _) =>
        {
            if (_eventList.SelectedItem is TimelineEventListItem item)
                SeekToMilliseconds(item.Event.StartMs);
        };
        // The Fill report is added first and the title last. WinForms then stacks the Top-docked
        // controls title, intro, moment, events and chart from the top down, and the report takes
        // the remaining space.
        _coachPanel.Controls.Add(report);
        _coachPanel.Controls.Add(evidenceChart);
        _coachPanel.Controls.Add(_eventList);
        _coachPanel.Controls.Add(_moment);
        _coachPanel.Controls.Add(intro);
        _coachPanel.Controls.Add(title);
        Controls.Add(_coachPanel); _coachPanel.BringToFront();
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 94, Padding = new Padding(12), BackColor = Color.FromArgb(242, 5, 10, 22) };
        var top = new Panel { Dock = DockStyle.Top, Height = 54, Padding = new Padding(12, 8, 12, 8), BackColor = Theme.SurfaceRaised };
        _viewMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Left, Width = 190, BackColor = Theme.Surface, ForeColor = Theme.Text, FlatStyle = FlatStyle.Flat };
        _viewMode.Items.AddRange(new object[] { "Original recording", "You + suggested", "Stick figure overlay" });
        // Opens in the stick-figure overlay mode. Changing the mode only re-lays out the picture
        // boxes, because painting reads SelectedIndex directly.
        _viewMode.SelectedIndex = OverlayView;
        _viewMode.SelectedIndexChanged += (_, _) => PositionVideoLanes();
        // Closes this viewer before awaiting trainMe, so the analysis runs after the review window
        // is gone. A null trainMe makes the button do nothing.
        var trainMeButton = Theme.MakeAccentButton("ANALYZE RECORDING", async (_, _) =>
        {
            if (trainMe is null) return;
            Close();
            await trainMe();
        });
        trainMeButton.Dock = DockStyle.Right; trainMeButton.Width = 190;
        var clip = Theme.MakeButton("CLIP 1-3 MIN", (_, _) => OpenClipReview());
        // Clip review needs at least two frames; OpenClipReview checks the same thing again.
        clip.Dock = DockStyle.Right; clip.Width = 135; clip.Enabled = _frames.Length > 1;
        // Writes the edited report text, creating the parent folder first. Only IO and permission
        // failures are caught and shown as a warning.
        var save = Theme.MakeActionButton("Save report changes", "S", (_, _) => {
            try {
                if (string.IsNullOrWhiteSpace(reportPath)) {
                    _ = MessageBox.Show(this, "Analyze this capture first so a report file exists.", "Report unavailable", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                var parent = Path.GetDirectoryName(reportPath);
                if (!string.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);
                AtomicFile.WriteAllText(reportPath, report.Text);
                _ = MessageBox.Show(this, "Report changes were saved back to the recording folder.", "Report saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                _ = MessageBox.Show(this, "The report could not be written back to the drive.\n\n" + ex.GetBaseException().Message, "Save failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }); save.Dock = DockStyle.Right; save.Width = 182; save.Enabled = !string.IsNullOrWhiteSpace(reportPath);
        // The heading shows only the capture folder's own name, not the full path.
        var heading = Theme.MakeLabel(Path.GetFileName(captureDirectory) + "  //  local recording", Theme.HeaderFont, Theme.Text);
        heading.Dock = DockStyle.Fill; heading.TextAlign = ContentAlignment.MiddleLeft;
        top.Controls.Add(heading); top.Controls.Add(_viewMode); top.Controls.Add(trainMeButton); top.Controls.Add(save); top.Controls.Add(clip);
        Controls.Add(top);
        _playPause = Theme.MakeButton("PAUSE", (_, _) => TogglePlayback()); _playPause.Width = 100; _playPause.Dock = DockStyle.Left;
        // The menu is built fresh on each click so its entries match the current askCoach, trainMe
        // and replay.mp4 state.
        var more = Theme.MakeButton("•••", (_, _) => ShowMoreMenu(saveReport, captureDirectory, trainMe)); more.Width = 58; more.Dock = DockStyle.Right;
        var helpButton = Theme.MakeHelpButton("Review viewer help and keyboard shortcuts", (_, _) =>
            _ = MessageBox.Show(this, "Space: play/pause\nLeft/Right: seek\nS: show/hide suggestions\nEsc: close\n\n" +
            "YOU shows the actual recording. SUGGESTED shows a synchronized matched replay when evidence is strong enough. " +
            "A missing suggestion means the system abstained rather than guessed.", "Review help",
            MessageBoxButtons.OK, MessageBoxIcon.Information));
        helpButton.Dock = DockStyle.Right;
        _suggestionsToggle = Theme.MakeButton("SUGGESTIONS ON", (_, _) => ToggleSuggestions());
        _suggestionsToggle.Width = 145; _suggestionsToggle.Dock = DockStyle.Right;
        _time.Dock = DockStyle.Right; _time.Width = 180; _time.TextAlign = ContentAlignment.MiddleRight; _time.ForeColor = Theme.TextDim;
        _timeline.Dock = DockStyle.Fill;
        // The maximum is kept at least 1 so the slider has a valid range even with zero or one
        // frame.
        _timeline.Maximum = Math.Max(1, _frames.Length - 1); _timeline.Value = 0;
        // Roughly ten ticks across the recording; for example, 250 frames gives a tick every 25
        // frames.
        _timeline.TickFrequency = Math.Max(1, _frames.Length / 10);
        // Scrolling moves the frame but leaves the play state alone; audio is moved to the new
        // frame's time.
        _timeline.Scroll += (_, _) => { _frameIndex = _timeline.Value; ShowFrame(_frameIndex); SyncAudioPosition(); };
        // The rail's length is the last frame time. With no frames it falls back to Max(100, count
        // × 100), which is 100 ms.
        var timelineRail = new ReviewTimelineRail(_timelineEvents.Select(item => (item.StartMs, item.Text)), _frameElapsedMs.LastOrDefault(Math.Max(100, _frames.Length * 100.0))) { Dock = DockStyle.Top };
        timelineRail.SeekRequested += timeMs =>
        {
            // Unlike the event-list seek, a rail click keeps the current play or pause state.
            _frameIndex = Math.Clamp(FrameIndexAt(timeMs), 0, Math.Max(0, _frames.Length - 1));
            _timeline.Value = _frameIndex;
            ShowFrame(_frameIndex);
            SyncAudioPosition();
        };
        footer.Controls.Add(_timeline); footer.Controls.Add(_time); footer.Controls.Add(more); footer.Controls.Add(helpButton); footer.Controls.Add(_suggestionsToggle); footer.Controls.Add(_playPause); footer.Controls.Add(timelineRail);
        Controls.Add(footer); footer.BringToFront();
        _playback.Tick += (_, _) => AdvanceFrame();
        // Raises process priority for smoother playback. Failures to read or set it are ignored,
        // and FormClosed restores the saved value.
        _previousPriority = Process.GetCurrentProcess().PriorityClass;
        try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.AboveNormal; } catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
        KeyDown += HandleKeyboard;
        // Stops both timers before disposing the audio and the last displayed images, so no Tick
        // can run against disposed objects.
        FormClosed += (_, _) => {
            _playback.Stop(); _playback.Dispose();
            _tipTimer.Stop();
            _tipTimer.Dispose();
            _audioOutput?.Dispose();
            _audioReader?.Dispose();
            _video.Image?.Dispose();
            _suggestedVideo.Image?.Dispose();
            try { Process.GetCurrentProcess().PriorityClass = _previousPriority; } catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
        };
        // Shows the first frame before the timer starts so the window never opens blank when
        // frames exist.
        ShowFrame(0);
        // ScheduleNextFrame sets the first interval from the gap between frames 0 and 1 before the
        // timer starts.
        if (_frames.Length > 0) { ScheduleNextFrame(); _playback.Start(); } else { _playing = false; _playPause.Text = "NO VIDEO"; _playPause.Enabled = false; }

        // An explicit override wins; otherwise the stored preference is used, which defaults to
        // visible.
        _coachPanel.Visible = _suggestionsOverride ?? LoadSuggestionsPreference();
        RefreshSuggestionButton();
        // Visible reads false until the window is shown, so the toggle and the lanes beside the
        // sidebar are set again once it is.
        Shown += (_, _) => { RefreshSuggestionButton(); PositionVideoCoaching(); PositionVideoLanes(); };
        Resize += (_, _) =>
        {
            // The sidebar takes 36% of the width, held between 300 and 500. At 1420 px that is
            // 511, clamped to 500; at 800 px it is 288, raised to 300.
            _coachPanel.Width = Math.Clamp((int)(ClientSize.Width * .36), 300, 500);
            PositionVideoCoaching();
            PositionTipPopup();
            PositionVideoLanes();
        };
        PositionVideoCoaching();
        PositionVideoLanes();
        PositionTipPopup();
        _tipTimer.Tick += (_, _) => { _tipTimer.Stop(); _tipPopup.Visible = false; };

        // Audio is optional and opened last. The frame timer is already running, so audio starts
        // at the current frame's time.
        var gameAudioPath = Path.Combine(captureDirectory, "game-audio.wav");
        _hasAudio = File.Exists(gameAudioPath);
        if (_hasAudio) {
            try {
                _audioReader = new NAudio.Wave.WaveFileReader(gameAudioPath);
                // Small buffers (4 sharing 100 ms) keep the delay between Play or Pause and what is heard
                // short.
                _audioOutput = new NAudio.Wave.WaveOutEvent { DesiredLatency = 100, NumberOfBuffers = 4 };
                _audioOutput.Init(_audioReader);
            } catch (Exception ex) when (ex is IOException or NAudio.MmException or UnauthorizedAccessException or FormatException or
                DllNotFoundException or EntryPointNotFoundException or InvalidOperationException) {
                _audioOutput?.Dispose();
                _audioReader?.Dispose();
                _audioOutput = null;
                _audioReader = null;
            }
        }
        if (_playing && _frames.Length > 0 && _audioOutput is not null) {
            SyncAudioPosition();
            _audioOutput.Play();
        }
        // This replaces the frame counter that ShowFrame(0) wrote; the next frame shown restores
        // the counter.
        _time.Text = _hasAudio ? "VIDEO + GAME AUDIO" : "VIDEO CAPTURE  //  NO AUDIO";
    }

    /// <summary>
    /// Sizes the window to the owner's client area minus small margins, capped by the screen's
    /// working area, then centres it over the owner.
    /// </summary>
    public void FitToOwner(Form owner)
    {
        var area = Screen.FromControl(owner).WorkingArea;
        const int horizontalMargin = 48;
        const int verticalReserve = 88;
        // Example: owner client 1200×800 on a 1920×1040 working area gives width min(1872,
        // max(640, 1164)) = 1164 and height min(952, max(480, 776)) = 776.
        var width = Math.Min(area.Width - horizontalMargin, Math.Max(MinimumSize.Width, owner.ClientSize.Width - 36));
        var height = Math.Min(area.Height - verticalReserve, Math.Max(MinimumSize.Height, owner.ClientSize.Height - 24));
        ClientSize = new(Math.Max(600, width), Math.Max(440, height));
        StartPosition = FormStartPosition.Manual;
        // Centres over the owner, then clamps so the window stays inside the working area. Max()
        // keeps the clamp range valid when the window is larger than the area.
        Location = new(Math.Clamp(owner.Left + (owner.Width - Width) / 2, area.Left, Math.Max(area.Left, area.Right - Width)), Math.Clamp(owner.Top + (owner.Height - Height) / 2, area.Top, Math.Max(area.Top, area.Bottom - Height)));
        // Uses the same 36% rule as the Resize handler, because setting ClientSize here may happen
        // before that handler's width is right.
        _coachPanel.Width = Math.Clamp((int)(ClientSize.Width * .36), 300, 500);
    }

    /// <summary>
    /// Asks for a time range and opens a separate clip window with the same frame arrays and the
    /// timeline events that overlap that range.
    /// </summary>
    private void OpenClipReview()
    {
        if (_frames.Length < 2 || _frameElapsedMs.Length < 2) return;
        // The duration is at least count × 100 ms, so a recording with bunched timestamps still
        // offers a usable range.
        var durationMs = Math.Max(_frameElapsedMs[^1], _frameElapsedMs.Length * 100.0);
        var currentMs = _frameIndex < _frameElapsedMs.Length ? _frameElapsedMs[_frameIndex] : 0;
        using var picker = new ClipRangeDialog(durationMs, currentMs);
        if (picker.ShowDialog(this) != DialogResult.OK) return;
        // An event is kept when its span overlaps the picked range at all, not only when it lies
        // fully inside it.
        var evidence = _timelineEvents
            .Where(item => item.EndMs >= picker.StartMs && item.StartMs <= picker.EndMs)
            .Select(item => new ClipReviewEvidence(item.StartMs, item.EndMs, item.Text)).ToList();
        var clip = new ClipReviewWindow(_frames, _frameElapsedMs, picker.StartMs, picker.EndMs, evidence);
        clip.FitToOwner(this);
        clip.Show(this);
    }

    /// <summary>
    /// Builds the overflow menu. The ask-coach, TRAIN ME and HD replay entries appear only when
    /// their delegate or file is available.
    /// </summary>
    private void ShowMoreMenu(Action saveReport, string captureDirectory, Func<Task>? trainMe)
    {
        var menu = Theme.MakeMenu();
        if (_askCoach is not null) {
            menu.Items.Add("Ask coach about this recording...", null, async (_, _) => await ShowCoachQuestionAsync());
        }

        menu.Items.Add("How to use this review", null, (_, _) => _ = MessageBox.Show(
            this,
            "Pause at a marked moment, compare YOU with SUGGESTED, read the timed evidence, then use TRAIN ME to build a drill. Suggestions can be toggled off at any time.",
            "Review help",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information));
        if (trainMe is not null) menu.Items.Add("TRAIN ME", null, async (_, _) => { Close(); await trainMe(); });
        menu.Items.Add("Save report", null, (_, _) => saveReport());
        var hdReplay = Path.Combine(captureDirectory, "replay.mp4");
        // replay.mp4 is offered only when capture.json's VideoFile names it, so an unnamed file in
        // the folder is not shown.
        if (HasFinishedVideo(captureDirectory, hdReplay))
            menu.Items.Add("Watch HD replay", null, (_, _) => OpenCaptureFolder(hdReplay));
        menu.Items.Add("Open capture folder", null, (_, _) => OpenCaptureFolder(captureDirectory));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Close review", null, (_, _) => Close());

        // Finds the bottom-docked footer panel built in the constructor and opens the menu near
        // its top-right corner.
        var footer = Controls.OfType<Panel>().First(panel => panel.Dock == DockStyle.Bottom);
        menu.Show(footer, footer.ClientSize.Width - 8, 8);
    }

    /// <summary>
    /// Modal question dialog. Each ASK click awaits the askCoach delegate and writes the answer,
    /// the source list when there is one, and the boundary text into a read-only box.
    /// </summary>
    private async Task ShowCoachQuestionAsync()
    {
        if (_askCoach is null) return;
        using var prompt = new Form {
            Text = "Ask DorneVik Coach", ClientSize = new(700, 430), StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
            BackColor = Theme.Background, ForeColor = Theme.Text, Font = Theme.BodyFont, Icon = AppBranding.Icon
        };
        var intro = Theme.MakeLabel("Ask about deaths, routes, builds, inputs, reaction, audio or evidence. " +
            "Answers use only this reviewed capture and its matched evidence.", Theme.BodyFont, Theme.TextDim);
        intro.Dock = DockStyle.Top; intro.Height = 56;
        var question = new TextBox { Dock = DockStyle.Top, Height = 70, Multiline = true, BackColor = Theme.Surface,
            ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle,
            Text = "Why did I die, and what should I do next life?" };
        var response = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            BackColor = Color.FromArgb(18, 24, 39), ForeColor = Theme.Text, BorderStyle = BorderStyle.None, Font = Theme.BodyFont };
        var ask = Theme.MakeAccentButton("ASK COACH", async (_, _) => {
            // Blank questions are ignored. The text is trimmed before it is sent.
            if (string.IsNullOrWhiteSpace(question.Text)) return;
            response.Text = "Analyzing this capture...";
            var result = await _askCoach(question.Text.Trim());
            response.Text = result.Answer + (result.Sources.Count > 0 ? Environment.NewLine + Environment.NewLine + "Evidence: " + string.Join(", ", result.Sources) : "") + Environment.NewLine + Environment.NewLine + result.Boundary;
        }); ask.Dock = DockStyle.Bottom;
        prompt.Controls.Add(response); prompt.Controls.Add(ask); prompt.Controls.Add(question); prompt.Controls.Add(intro);
        // ShowDialog blocks until the dialog closes, and then the using declaration disposes it.
        prompt.ShowDialog(this);
    }

    /// <summary>
    /// True only when the video file exists and capture.json's VideoFile names the same file name,
    /// compared without case. Any read or parse failure counts as false.
    /// </summary>
    private static bool HasFinishedVideo(string captureDirectory, string video)
    {
        if (!File.Exists(video)) return false;
        try {
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(captureDirectory, "capture.json")));
            return document.RootElement.TryGetProperty("VideoFile", out var file)
                && file.ValueKind == JsonValueKind.String
                && string.Equals(file.GetString(), Path.GetFileName(video), StringComparison.OrdinalIgnoreCase);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) {
            return false;
        }
    }

    /// <summary>
    /// Hands the path to the shell, which opens a folder in the file browser or a file with its
    /// default app. Launch failures are swallowed.
    /// </summary>
    private static void OpenCaptureFolder(string path)
    {
        try { Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true }); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
    }

    /// <summary>
    /// KeyPreview is on, so these shortcuts work whichever child control has focus, except that a
    /// focused text box (the editable report) keeps Space, Left, Right and S for typing. Handled
    /// keys suppress the key press so child controls do not also react.
    /// </summary>
    private void HandleKeyboard(object? sender, KeyEventArgs e)
    {
        if (ActiveControl is TextBoxBase && e.KeyCode is Keys.Space or Keys.Left or Keys.Right or Keys.S) return;
        if (e.KeyCode == Keys.Space) { TogglePlayback(); e.SuppressKeyPress = true; }
        else if (e.KeyCode == Keys.Left && _frames.Length > 0) { SeekBy(-10); e.SuppressKeyPress = true; }
        else if (e.KeyCode == Keys.Right && _frames.Length > 0) { SeekBy(10); e.SuppressKeyPress = true; }
        else if (e.KeyCode == Keys.S) { ToggleSuggestions(); e.SuppressKeyPress = true; }
        else if (e.KeyCode == Keys.Escape) Close();
    }

    /// <summary>
    /// Steps a number of frames, not a span of time. At the usual ~10 FPS, 10 frames is about one
    /// second. The play state is unchanged.
    /// </summary>
    private void SeekBy(int frames)
    {
        _frameIndex = Math.Clamp(_frameIndex + frames, 0, Math.Max(0, _frames.Length - 1));
        _timeline.Value = _frameIndex;
        ShowFrame(_frameIndex);
        SyncAudioPosition();
    }

    /// <summary>
    /// Flips the sidebar and everything tied to it, hides any open tip when turning off, and saves
    /// the new state. Write failures leave only the in-memory state changed.
    /// </summary>
    private void ToggleSuggestions() 
    {
        _coachPanel.Visible = !_coachPanel.Visible;
        PositionVideoLanes();
        _videoCoaching.Visible = _coachPanel.Visible && !string.IsNullOrWhiteSpace(_videoCoaching.Text);
        if (!_coachPanel.Visible)
        {
            _tipPopup.Visible = false;
            _tipTimer.Stop();
        }
        try { File.WriteAllText(_preferencePath, _coachPanel.Visible ? "true" : "false"); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        RefreshSuggestionButton();
    }

    /// <summary>
    /// Suggestions stay on unless the file holds a parsable false. A missing file, unparsable text
    /// or a read error all give true; for example, "false" gives false but "no" gives true.
    /// </summary>
    private bool LoadSuggestionsPreference()
    {
        try { return !File.Exists(_preferencePath) || !bool.TryParse(File.ReadAllText(_preferencePath), out var enabled) || enabled; }
        catch (IOException) { return true; } catch (UnauthorizedAccessException) { return true; }
    }

    private void RefreshSuggestionButton()
    {
        _suggestionsToggle.Text = _coachPanel.Visible ? "SUGGESTIONS ON" : "SUGGESTIONS OFF";
        _suggestionsToggle.BackColor = _coachPanel.Visible ? Theme.Good : Theme.Surface;
        _suggestionsToggle.ForeColor = _coachPanel.Visible ? Theme.Background : Theme.TextDim;
    }

    /// <summary>
    /// Resuming re-aims audio at the current frame before Play, because the frames may have been
    /// moved while paused.
    /// </summary>
    private void TogglePlayback()
    {
        if (_frames.Length == 0) return;
        _playing = !_playing;
        if (_playing)
        {
            _playback.Start();
            SyncAudioPosition();
            _audioOutput?.Play();
        }
        else
        {
            _playback.Stop();
            _audioOutput?.Pause();
        }
        _playPause.Text = _playing ? "PAUSE" : "PLAY";
    }

    /// <summary>
    /// Steps one frame and wraps from the last frame to the first for looped playback.
    /// </summary>
    private void AdvanceFrame()
    {
        if (!_playing || _frames.Length == 0) return;
        // Wrapping is noted before the index changes, because audio must jump back to the start
        // only on the loop.
        var wrapped = _frameIndex >= _frames.Length - 1;
        if (_frameIndex >= _frames.Length - 1) _frameIndex = 0; else _frameIndex += 1;
        // Called after the index moves, so the new interval is the gap from this frame to the next
        // one.
        ScheduleNextFrame();
        _timeline.Value = _frameIndex;
        ShowFrame(_frameIndex);
        // Between wraps audio is not re-synced; it plays on its own clock from the last sync
        // point.
        if (wrapped) SyncAudioPosition();
    }

    /// <summary>
    /// Loads the frame image into both picture boxes, updates the counter, then refreshes the
    /// coaching text and ghost state for that time. Out-of-range indices do nothing.
    /// </summary>
    private void ShowFrame(int index)
    {
        if (_frames.Length == 0 || index < 0 || index >= _frames.Length) return;
        // Without a recorded time the frame is placed at index × 100 ms.
        var elapsedMs = index < _frameElapsedMs.Length ? _frameElapsedMs[index] : index * 100.0;
        try
        {
            // Each picture box gets its own copy, because each one disposes the image it held when
            // it is replaced.
            var replayImage = Image.FromFile(_frames[index]);
            var overlayImage = (Image)replayImage.Clone();
            var previousVideo = _video.Image;
            var previousSuggestedVideo = _suggestedVideo.Image;
            // The new images are assigned before the old ones are disposed, so a picture box never
            // paints a disposed image.
            _video.Image = replayImage;
            _suggestedVideo.Image = overlayImage;
            previousVideo?.Dispose();
            previousSuggestedVideo?.Dispose();
            _time.Text = $"{(index + 1):N0} / {_frames.Length:N0}  //  {elapsedMs / 1000.0:0.0}s";
        }
        catch (Exception ex) when (ex is IOException or OutOfMemoryException)
        {
            _playing = false;
            _playback.Stop();
            _audioOutput?.Pause();
            _playPause.Text = "FRAME ERROR";
        }
        UpdateMomentExplanation(elapsedMs);
        UpdateSuggestedReplay(elapsedMs);
    }

    /// <summary>
    /// Sets the timer to the real gap to the next frame, clamped to 15–1000 ms. For example,
    /// 1000→1067 ms gives 67, a 2 ms gap gives 15, and a 5 s gap gives 1000. The last frame uses
    /// 100 ms.
    /// </summary>
    private void ScheduleNextFrame()
    {
        if (_frameIndex >= _frameElapsedMs.Length - 1)
        {
            _playback.Interval = 100;
            return;
        }
        _playback.Interval = Math.Clamp((int)Math.Round(_frameElapsedMs[_frameIndex + 1] - _frameElapsedMs[_frameIndex]), 15, 1000);
    }

    /// <summary>
    /// Finds up to three events whose span, widened by 250 ms on each side, contains the time.
    /// Because the list is sorted, these are the earliest-starting matches.
    /// </summary>
    private void UpdateMomentExplanation(double elapsedMs)
    {
        var matches = _timelineEvents
            .Where(item => elapsedMs >= item.StartMs - 250 && elapsedMs <= item.EndMs + 250)
            .Take(3).ToList();

        var seconds = elapsedMs / 1000.0;
        _moment.Text = matches.Count == 0
            ? $"AT {seconds:0.0}s  //  No tagged coaching event in this frame.\n"
              + "Playback and the full report remain available for manual review."
            : $"AT {seconds:0.0}s  //  {matches.Count} matching evidence event(s)\n"
              + string.Join(Environment.NewLine, matches.Select(item => "• " + item.Text));

        if (matches.Count == 0)
        {
            _videoCoaching.Visible = false;
            return;
        }

        var first = matches[0];
        // The label comes from the first event's text prefix, such as WORKED or REVIEW from the
        // event-review lines built in LoadTimeline, and sets the banner colour.
        var label = first.Text.StartsWith("WORKED", StringComparison.OrdinalIgnoreCase) ? "WORKED" :
            first.Text.StartsWith("REVIEW", StringComparison.OrdinalIgnoreCase) ? "REVIEW THIS" : "COACHING";
        var tone = label == "WORKED" ? Theme.Good : label == "REVIEW THIS" ? Theme.Bad : Theme.Accent;
        _videoCoaching.ForeColor = tone;
        _videoCoaching.Text = $"{label}  //  {seconds:0.0}s\n{first.Text}";
        // The banner follows the sidebar's visibility, so hidden suggestions also hide it.
        _videoCoaching.Visible = _coachPanel.Visible;
        PositionVideoCoaching();
        // The analogue check runs after the tip, so a matching analogue marker replaces the tip
        // text in the same popup.
        ShowLearningTip(first.Text);
        ShowAnalogueAtTime(elapsedMs);
    }

    /// <summary>
    /// Picks the latest pose snapshot up to 80 ms ahead of the time, then the ghost frame and
    /// nearby actions from the first track covering that time. Both picture boxes are invalidated
    /// so the Paint handlers redraw.
    /// </summary>
    private void UpdateSuggestedReplay(double elapsedMs)
    {
        _poseSnapshot = _poseSnapshots.TakeWhile(item => item.TimestampMs <= elapsedMs + 80).LastOrDefault();
        var track = _ghostTracks.FirstOrDefault(item => elapsedMs >= item.StartsMs && elapsedMs <= item.EndsMs);
        if (track is null)
        {
            _ghostFrame = null;
            _ghostActions = Array.Empty<string>();
            _suggestedVideo.Invalidate();
            _video.Invalidate();
            return;
        }
        // TakeWhile assumes the track's frames are in time order as stored in the file; it returns
        // the last frame at or before the time, or null before the first one.
        _ghostFrame = track.Frames.TakeWhile(item => item.TimestampMs <= elapsedMs).LastOrDefault();
        // Actions from 700 ms before to 300 ms after the time, limited to three. For example, at
        // 5000 ms the window is 4300–5300.
        _ghostActions = track.Actions
            .Where(item => item.TimestampMs >= elapsedMs - 700 && item.TimestampMs <= elapsedMs + 300)
            .Select(item => item.Label)
            .Take(3)
            .ToArray();
        _suggestedVideo.Invalidate();
        _video.Invalidate();
    }

    /// <summary>
    /// In split view the ghost is drawn over the right-hand copy of the current frame.
    /// </summary>
    private void DrawSuggestedReplay(object? sender, PaintEventArgs e) =>
        DrawGhost(e.Graphics, _suggestedVideo.ClientSize, _suggestedVideo.Image);

    /// <summary>
    /// In overlay mode both the recorded poses and the ghost are drawn over the main recording; in
    /// other modes the main picture stays plain.
    /// </summary>
    private void DrawOverlayReplay(object? sender, PaintEventArgs e)
    {
        if (_viewMode?.SelectedIndex != OverlayView) return;
        DrawPoseOverlay(e.Graphics, _video.ClientSize, _video.Image);
        DrawGhost(e.Graphics, _video.ClientSize, _video.Image);
    }

    /// <summary>
    /// The replay image is passed only for its size, so the landmarks line up with the Zoom-scaled
    /// picture.
    /// </summary>
    private void DrawGhost(Graphics graphics, Size clientSize, Image? replayImage)
    {
        if (!_coachPanel.Visible || _ghostFrame is null || replayImage is null) return;
        DrawStickFigure(graphics, clientSize, replayImage, _ghostFrame, _ghostActions, "SUGGESTED REPLAY",
            Color.FromArgb(238, 85, 255, 196));
    }

    /// <summary>
    /// Draws every tracked person in the current snapshot in the accent colour, without per-figure
    /// labels, and then one fixed caption at the top-left.
    /// </summary>
    private void DrawPoseOverlay(Graphics graphics, Size clientSize, Image? replayImage)
    {
        if (!_coachPanel.Visible || _poseSnapshot is null || replayImage is null) return;
        foreach (var person in _poseSnapshot.Frames)
            DrawStickFigure(graphics, clientSize, replayImage, person, Array.Empty<string>(), "", Color.FromArgb(236, Theme.Accent), drawLabel: false);
        using var labelBrush = new SolidBrush(Color.FromArgb(220, Theme.Background));
        using var labelText = new SolidBrush(Theme.Accent);
        var label = new Rectangle(18, 18, 188, 36);
        graphics.FillRectangle(labelBrush, label);
        graphics.DrawString("POSE TRACK OVERLAY", Theme.HeaderFont, labelText, label.Left + 10, label.Top + 9);
    }

    /// <summary>
    /// Limb segments joined by name. Landmarks with other names are drawn only as joint dots, not
    /// linked.
    /// </summary>
    private static readonly (string A, string B)[] GhostConnections =
    {
        ("left_shoulder","right_shoulder"), ("left_shoulder","left_elbow"), ("left_elbow","left_wrist"),
        ("right_shoulder","right_elbow"), ("right_elbow","right_wrist"), ("left_shoulder","left_hip"),
        ("right_shoulder","right_hip"), ("left_hip","right_hip"), ("left_hip","left_knee"), ("left_knee","left_ankle"),
        ("right_hip","right_knee"), ("right_knee","right_ankle")
    };

    /// <summary>
    /// One timed coaching line. EndMs may equal StartMs for point events, and the lookup's ±250 ms
    /// margin still gives it a window.
    /// </summary>
    private sealed class TimelineExplanation
    {
        public double StartMs { get; init; }
        public double EndMs { get; init; }
        public string Text { get; init; } = "";
    }

    /// <summary>
    /// A suggested replay span with its pose frames and labelled inputs, all in gameplay
    /// milliseconds.
    /// </summary>
    private sealed class GhostTrack
    {
        public double StartsMs { get; init; }
        public double EndsMs { get; init; }
        public List<GhostFrame> Frames { get; init; } = new();
        public List<GhostAction> Actions { get; init; } = new();
    }
    /// <summary>
    /// One body pose. TrackId is set only by the CSV loader, where it tells people apart within a
    /// snapshot.
    /// </summary>
    private sealed class GhostFrame
    {
        public double TimestampMs { get; init; }
        public int TrackId { get; init; }
        public List<GhostLandmark> Landmarks { get; init; } = new();
    }
    /// <summary>
    /// All people seen at one timestamp, ordered by TrackId.
    /// </summary>
    private sealed class PoseSnapshot
    {
        public double TimestampMs { get; init; }
        public List<GhostFrame> Frames { get; init; } = new();
    }
    /// <summary>
    /// X and Y are fractions of the image width and height, as DrawStickFigure multiplies them by
    /// the drawn size. Visibility and Presence are compared to 0.35.
    /// </summary>
    private sealed class GhostLandmark
    {
        public string Name { get; init; } = "";
        public double X { get; init; }
        public double Y { get; init; }
        public double Visibility { get; init; }
        public double Presence { get; init; }
    }
    private sealed class GhostAction { public double TimestampMs { get; init; } public string Label { get; init; } = ""; }

    /// <summary>
    /// Maps normalised landmarks onto the letterboxed picture. Example: a 1600×900 image in an
    /// 800×600 box gives scale min(0.5, 0.667) = 0.5, a drawn size of 800×450 and offsetY 75, so
    /// landmark (0.5, 0.5) lands at (400, 300).
    /// </summary>
    private static void DrawStickFigure(
        Graphics graphics,
        Size clientSize,
        Image replayImage,
        GhostFrame frame,
        IReadOnlyList<string> actions,
        string heading,
        Color color,
        bool drawLabel = true)
    {
        // Match Zoom scaling so coordinates stay locked to the visible bodies.
        var scale = Math.Min((float)clientSize.Width / replayImage.Width, (float)clientSize.Height / replayImage.Height);
        var drawWidth = replayImage.Width * scale;
        var drawHeight = replayImage.Height * scale;
        var offsetX = (clientSize.Width - drawWidth) / 2f;
        var offsetY = (clientSize.Height - drawHeight) / 2f;

        // Landmarks below 0.35 visibility or presence are dropped. Names must be unique within a
        // frame, as ToDictionary requires.
        var points = frame.Landmarks
            .Where(item => item.Visibility >= 0.35 && item.Presence >= 0.35)
            .ToDictionary(
                item => item.Name,
                item => new PointF(offsetX + (float)item.X * drawWidth, offsetY + (float)item.Y * drawHeight));

        using var glow = new Pen(color, 5) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
        foreach (var (firstName, secondName) in GhostConnections)
        {
            // A limb is drawn only when both of its ends survived the filter.
            if (!points.TryGetValue(firstName, out var first) || !points.TryGetValue(secondName, out var second)) continue;
            graphics.DrawLine(glow, first, second);
        }
        using var jointBrush = new SolidBrush(color);
        foreach (var point in points.Values)
            graphics.FillEllipse(jointBrush, point.X - 6, point.Y - 6, 12, 12);

        if (!drawLabel) return;
        using var backdrop = new SolidBrush(Color.FromArgb(228, 4, 12, 25));
        // The caption box is at least 18 px from the edges, at most 520 px wide, and taller when
        // there are action labels to show.
        var label = new RectangleF(Math.Max(18, offsetX + 18), Math.Max(18, offsetY + 18), Math.Min(520, drawWidth - 36), actions.Count > 0 ? 112 : 70);
        graphics.FillRectangle(backdrop, label);
        graphics.DrawString(heading, Theme.HeaderFont, jointBrush, label.Left + 12, label.Top + 10);
        if (actions.Count > 0)
            graphics.DrawString("INPUT: " + string.Join("  •  ", actions), Theme.BodyFont, Brushes.White, new RectangleF(label.Left + 12, label.Top + 42, label.Width - 24, label.Height - 48));
    }

    /// <summary>
    /// Spans the video area left of the visible sidebar, at least 240 px wide, and sits 205 px
    /// above the window's bottom edge.
    /// </summary>
    private void PositionVideoCoaching()
    {
        if (_videoCoaching is null) return;
        var sidebarWidth = _coachPanel.Visible ? _coachPanel.Width : 0;
        var width = Math.Max(240, ClientSize.Width - sidebarWidth - 40);
        _videoCoaching.Width = width;
        _videoCoaching.Left = 20;
        _videoCoaching.Height = 126;
        _videoCoaching.Top = ClientSize.Height - 205;
        _videoCoaching.BringToFront();
    }

    /// <summary>
    /// Returns the last frame at or before the time. Example: with times [0, 100, 200], 150 ms
    /// gives ~found = 2, minus 1 is frame 1; times before the first frame give 0.
    /// </summary>
    private int FrameIndexAt(double elapsedMs)
    {
        if (_frameElapsedMs.Length == 0) return 0;
        var found = Array.BinarySearch(_frameElapsedMs, elapsedMs);
        return found >= 0 ? found : Math.Clamp(~found - 1, 0, _frameElapsedMs.Length - 1);
    }

    /// <summary>
    /// Prefers the ordered file list in capture.json and falls back to every .jpg in frames/. Both
    /// paths return equal-length arrays with ascending times.
    /// </summary>
    private static (string[] Files, double[] ElapsedMs) LoadCaptureFrames(string captureDirectory)
    {
        // capture.json contains the per-frame gameplay timestamps.
        // Without usable metadata the frames folder is used at a fixed 100 ms step.
        var metadataPath = Path.Combine(captureDirectory, "capture.json");
        try
        {
            if (File.Exists(metadataPath))
            {
                using var document = JsonDocument.Parse(File.ReadAllText(metadataPath));
                // Property names are accepted in camelCase or PascalCase, and the elapsed time may
                // use either the gameplayElapsedMs or the elapsedMs name.
                if ((document.RootElement.TryGetProperty("frames", out var framesElement) ||
                     document.RootElement.TryGetProperty("Frames", out framesElement)) && framesElement.ValueKind == JsonValueKind.Array)
                {
                    var indexed = framesElement.EnumerateArray()
                        .Select(frame =>
                        {
                            var relative = frame.TryGetProperty("file", out var file) || frame.TryGetProperty("File", out file)
                                ? file.GetString() ?? "" : "";
                            var elapsed = frame.TryGetProperty("gameplayElapsedMs", out var elapsedValue) || frame.TryGetProperty("GameplayElapsedMs", out elapsedValue) ||
                                          frame.TryGetProperty("elapsedMs", out elapsedValue) || frame.TryGetProperty("ElapsedMs", out elapsedValue)
                                ? elapsedValue.GetDouble() : 0;
                            // Forward slashes in stored paths are changed to the local separator
                            // before joining with the capture folder.
                            return (File: Path.Combine(captureDirectory, relative.Replace('/', Path.DirectorySeparatorChar)), Elapsed: elapsed);
                        })
                        .Where(frame => !string.IsNullOrWhiteSpace(frame.File) && File.Exists(frame.File))
                        .OrderBy(frame => frame.Elapsed)
                        .ToList();
                    // If no listed frame exists on disk, the folder scan below is used instead.
                    if (indexed.Count > 0) return (indexed.Select(frame => frame.File).ToArray(), indexed.Select(frame => frame.Elapsed).ToArray());
                }
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException) { }

        var frameDirectory = Path.Combine(captureDirectory, "frames");
        var files = Directory.Exists(frameDirectory)
            ? Directory.EnumerateFiles(frameDirectory, "*.jpg").OrderBy(path => path, StringComparer.Ordinal).ToArray()
            : Array.Empty<string>();

        return (files, Enumerable.Range(0, files.Length).Select(index => index * 100.0).ToArray());
    }
    /// <summary>
    /// In split view the recording and the replay share the width to the left of the sidebar. For
    /// example, 921 px gives 460 and 461. Other modes give the recording the whole area and hide
    /// the replay box.
    /// </summary>
    private void PositionVideoLanes()
    {
        var sidebarWidth = _coachPanel.Visible ? _coachPanel.Width : 0;
        var area = Math.Max(1, ClientSize.Width - sidebarWidth);
        // These match the heights of the top bar (54) and the footer (94) built in the
        // constructor.
        const int topY = 54, footerY = 94;
        var height = Math.Max(1, ClientSize.Height - topY - footerY);
        if (_viewMode?.SelectedIndex == SplitView) {
            _video.SetBounds(0, topY, area / 2, height);
            _suggestedVideo.SetBounds(area / 2, topY, area - (area / 2), height);
            _suggestedVideo.Visible = true;
        } else {
            _video.SetBounds(0, topY, area, height);
            _suggestedVideo.Visible = false;
        }
        _youLane.Left = 16; _youLane.Top = topY + 16;
        _suggestedLane.Left = _suggestedVideo.Left + 16; _suggestedLane.Top = topY + 16;
        _suggestedLane.Visible = _suggestedVideo.Visible;
        _youLane.BringToFront(); _suggestedLane.BringToFront(); _video.Invalidate(); _suggestedVideo.Invalidate();
    }

    /// <summary>
    /// Jumps to a time and leaves playback paused on that frame, with audio paused and re-aimed, so
    /// the chosen moment can be studied.
    /// </summary>
    private void SeekToMilliseconds(double elapsedMs)
    {
        if (_frameElapsedMs.Length == 0) return;
        _playing = false;
        _playback.Stop();
        _audioOutput?.Pause();
        _frameIndex = Math.Clamp(FrameIndexAt(elapsedMs), 0, Math.Max(0, _frames.Length - 1));
        _timeline.Value = _frameIndex;
        ShowFrame(_frameIndex);
        SyncAudioPosition();
        _playPause.Text = "PLAY";
    }

    /// <summary>
    /// Moves the audio reader to the current frame's time, clamped to the file length. Position
    /// errors are ignored, leaving audio where it was.
    /// </summary>
    private void SyncAudioPosition()
    {
        if (_audioReader is null || !_hasAudio || _frameIndex >= _frameElapsedMs.Length) return;
        var seconds = _frameElapsedMs[_frameIndex] / 1000.0;
        try { _audioReader.CurrentTime = TimeSpan.FromSeconds(Math.Clamp(seconds, 0, _audioReader.TotalTime.TotalSeconds)); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { }
    }

    /// <summary>
    /// Width is between 360 and 520 px based on the sidebar width, which is read even when the
    /// sidebar is hidden.
    /// </summary>
    private void PositionTipPopup()
    {
        _tipPopup.Left = 24;
        _tipPopup.Top = 28;
        _tipPopup.Width = Math.Min(520, Math.Max(360, ClientSize.Width - (_coachPanel.Width + 64)));
        _tipPopup.Height = 82;
        _tipPopup.BringToFront();
    }

    /// <summary>
    /// Shows a fixed hint chosen by whether the event text starts with WORKED, only when
    /// suggestions are on and the text differs from the last tip. Restarting the timer gives it a
    /// full 4.5 s.
    /// </summary>
    private void ShowLearningTip(string tip)
    {
        if (!_coachPanel.Visible || string.Equals(tip, _lastTip, StringComparison.Ordinal)) return;
        _lastTip = tip;
        _tipPopup.Text = "QUICK TIP  //  " + (!tip.StartsWith("WORKED", StringComparison.OrdinalIgnoreCase)
            ? "Pause here, compare the ghost replay, then rehearse one correction."
            : "This action matches a verified successful context. Replay the same route and timing.");
        PositionTipPopup();
        _tipPopup.Visible = true;
        _tipTimer.Stop();
        _tipTimer.Start();
    }

    /// <summary>
    /// Reads each known analysis file that exists and turns every recognised array into timed text
    /// lines. A parse or IO error skips the rest of that file, but lines already added are kept.
    /// </summary>
    private static List<TimelineExplanation> LoadTimeline(string captureDirectory)
    {
        var items = new List<TimelineExplanation>();
        var paths = new[] {
            Path.Combine(captureDirectory, "analysis", "visual-review", "pose-analysis.json"),
            Path.Combine(captureDirectory, "analysis", "visual-review", "analysis.json"),
            Path.Combine(captureDirectory, "analysis", "mw4-ml-review", "ml-coach-report.json"),
            Path.Combine(captureDirectory, "analysis", "visible-events.json"),
            Path.Combine(captureDirectory, "analysis", "audio-events-labeled.json"),
            Path.Combine(captureDirectory, "analysis", "audio-events.json"),
            Path.Combine(captureDirectory, "analysis", "world-path.json")
        };
        foreach (var path in paths)
        {
            if (!File.Exists(path)) continue;
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(path));
                // Coaching findings become RESULT: expected — coaching, with the result text
                // upper-cased.
                if (document.RootElement.TryGetProperty("coaching_findings", out var findings) && findings.ValueKind == JsonValueKind.Array)
                    foreach (var item in findings.EnumerateArray())
                    {
                        var start = Number(item, "window_start_ms");
                        var end = Number(item, "window_end_ms");
                        var expected = String(item, "expected_action");
                        var result = String(item, "result");
                        var coaching = String(item, "coaching");
                        items.Add(new() { StartMs = start, EndMs = end, Text = $"{result.ToUpperInvariant()}: {expected} — {coaching}" });
                    }
                // Input-to-response pairs. Without a response time the span is the input plus 250
                // ms, and without a delay the text says no response was seen.
                if (document.RootElement.TryGetProperty("input_visual_correlations", out var correlations)
                    && correlations.ValueKind == JsonValueKind.Array)
                    foreach (var item in correlations.EnumerateArray())
                    {
                        var input = Number(item, "input_timestamp_ms");
                        var response = NullableNumber(item, "response_timestamp_ms");
                        var inputName = String(item, "input_action");
                        var change = String(item, "visible_response");
                        var delay = NullableNumber(item, "response_delay_ms");
                        items.Add(new() { StartMs = input, EndMs = response ?? input + 250,
                            Text = delay is null
                                ? $"{inputName} — no visible response in the review window."
                                : $"{inputName} → {change} after {delay.Value:0} ms." });
                    }
                // Event reviews give the WORKED or REVIEW prefixes that UpdateMomentExplanation
                // and ShowLearningTip test for. At most two next steps and two failures are added.
                if (document.RootElement.TryGetProperty("event_reviews", out var reviews)
                    && reviews.ValueKind == JsonValueKind.Array)
                    foreach (var item in reviews.EnumerateArray())
                    {
                        var start = Number(item, "timestamp_ms");
                        var end = Number(item, "end_ms");
                        var outcome = String(item, "outcome");
                        var weapon = String(item, "weapon");
                        var route = String(item, "route");
                        var next = item.TryGetProperty("next_step", out var steps) && steps.ValueKind == JsonValueKind.Array
                            ? steps.EnumerateArray().Take(2).Select(value => value.GetString() ?? "").ToArray()
                            : Array.Empty<string>();
                        var failed = item.TryGetProperty("what_failed", out var failures) && failures.ValueKind == JsonValueKind.Array
                            ? failures.EnumerateArray().Select(value => value.GetString() ?? "").ToArray()
                            : Array.Empty<string>();
                        // Only an outcome of "won" (any case) counts as WORKED; every other
                        // outcome is REVIEW.
                        var text = outcome.Equals("won", StringComparison.OrdinalIgnoreCase)
                            ? $"WORKED: {weapon} on {route}."
                            : $"REVIEW: {weapon} on {route}. {string.Join(" ", failed.Take(2))}";
                        if (next.Length > 0) text += " Next: " + string.Join(" ", next);
                        items.Add(new() { StartMs = start, EndMs = Math.Max(start, end), Text = text });
                    }
                // The events array is read here only from visible-events.json, because the audio
                // files also use an events array, handled below.
                if (document.RootElement.TryGetProperty("events", out var events) && events.ValueKind == JsonValueKind.Array && path.EndsWith("visible-events.json", StringComparison.OrdinalIgnoreCase))
                    foreach (var item in events.EnumerateArray())
                    {
                        var start = Number(item, "timestamp_ms");
                        var end = Number(item, "end_ms");
                        var type = String(item, "event_type");
                        var label = String(item, "label");
                        var zone = String(item, "zone");
                        var verified = item.TryGetProperty("verified", out var value) && value.GetBoolean();
                        items.Add(new() { StartMs = start, EndMs = end, Text = verified
                            ? $"PING/SITUATION: {type} — {label} in {zone}."
                            : $"UNVERIFIED VISIBLE SIGNAL: {type} — {label}; manual review required." });
                    }
                if (document.RootElement.TryGetProperty("observations", out var observations) && observations.ValueKind == JsonValueKind.Array)
                    foreach (var item in observations.EnumerateArray())
                    {
                        var start = Number(item, "timestamp_ms");
                        var end = Number(item, "end_ms");
                        var kind = String(item, "kind");
                        var label = String(item, "label");
                        var evidence = String(item, "evidence");
                        items.Add(new() { StartMs = start, EndMs = Math.Max(start, end), Text = $"{kind}: {label} — {evidence}" });
                    }
                // A death gets a window from 250 ms before it (not below 0) to 1 s after.
                if (document.RootElement.TryGetProperty("deaths", out var deaths) && deaths.ValueKind == JsonValueKind.Array)
                    foreach (var item in deaths.EnumerateArray())
                    {
                        var start = Number(item, "timestamp_ms");
                        var zone = String(item, "last_visible_zone");
                        items.Add(new() { StartMs = Math.Max(0, start - 250), EndMs = start + 1000,
                            Text = $"DEATH in {zone}. Rewind 10s and rehearse the next-life route, exposure and input timing." });
                    }
                // Audio cues last at least 150 ms, so very short sounds still match nearby frames.
                if (path.Contains("audio-events", StringComparison.OrdinalIgnoreCase) && document.RootElement.TryGetProperty("events", out var sounds) && sounds.ValueKind == JsonValueKind.Array)
                    foreach (var item in sounds.EnumerateArray())
                    {
                        var start = Number(item, "timestamp_ms");
                        var duration = Number(item, "duration_ms");
                        var kind = String(item, "kind");
                        var direction = String(item, "direction");
                        var verified = item.TryGetProperty("verified", out var value) && value.GetBoolean();
                        items.Add(new() { StartMs = start, EndMs = start + Math.Max(150, duration),
                            Text = verified
                                ? $"AUDIO: {kind} from {direction}."
                                : $"AUDIO CUE: unclassified transient from {direction}; review for footsteps/gunfire/equipment." });
                    }
                // Position samples make one line per zone change among visible samples, compared
                // without case. For example, zones A, A, B, A give lines at the first A, B and the
                // second A.
                if (document.RootElement.TryGetProperty("samples", out var samples) && samples.ValueKind == JsonValueKind.Array)
                {
                    var previous = "";
                    foreach (var item in samples.EnumerateArray())
                    {
                        if (!(item.TryGetProperty("visible", out var visible) && visible.ValueKind == JsonValueKind.True)) continue;
                        var time = Number(item, "timestamp_ms");
                        var zone = String(item, "zone");
                        if (zone.Equals(previous, StringComparison.OrdinalIgnoreCase)) continue;
                        previous = zone;
                        var confidence = Number(item, "confidence");
                        // The confidence is shown as a percent, so 0.8 prints as 80%.
                        items.Add(new() { StartMs = time - 250, EndMs = time + 750, Text = $"PING: entered {zone} at visible position " + $"confidence {confidence:0%}." });
                    }
                }
            }
            catch (JsonException) { } catch (IOException) { }
        }
        // OrderBy is stable, so lines with equal start times keep the file order above.
        return items.OrderBy(item => item.StartMs).ToList();
    }

    /// <summary>
    /// Needs every listed property on each track, frame, landmark and action. JSON or IO errors
    /// give an empty list, which means no ghost is shown.
    /// </summary>
    private static List<GhostTrack> LoadGhostTracks(string captureDirectory)
    {
        var path = Path.Combine(captureDirectory, "analysis", "coach-replay.json");
        if (!File.Exists(path)) return new();
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var tracks = new List<GhostTrack>();
            foreach (var track in document.RootElement.GetProperty("tracks").EnumerateArray())
            {
                var frames = new List<GhostFrame>();
                foreach (var frame in track.GetProperty("frames").EnumerateArray())
                {
                    var landmarks = new List<GhostLandmark>();
                    foreach (var landmark in frame.GetProperty("landmarks").EnumerateArray())
                        landmarks.Add(new GhostLandmark {
                            Name = landmark.GetProperty("name").GetString() ?? "",
                            X = landmark.GetProperty("x").GetDouble(), Y = landmark.GetProperty("y").GetDouble(),
                            Visibility = landmark.GetProperty("visibility").GetDouble(), Presence = landmark.GetProperty("presence").GetDouble() });
                    frames.Add(new GhostFrame { TimestampMs = frame.GetProperty("timestamp_ms").GetDouble(), Landmarks = landmarks });
                }
                var actions = new List<GhostAction>();
                foreach (var action in track.GetProperty("actions").EnumerateArray())
                    actions.Add(new GhostAction { TimestampMs = action.GetProperty("timestamp_ms").GetDouble(), Label = action.GetProperty("label").GetString() ?? "" });
                tracks.Add(new GhostTrack { StartsMs = track.GetProperty("starts_ms").GetDouble(), EndsMs = track.GetProperty("ends_ms").GetDouble(), Frames = frames, Actions = actions });
            }
            return tracks;
        }
        catch (Exception ex) when (ex is JsonException or IOException or KeyNotFoundException) { return new(); }
    }

    /// <summary>
    /// Rows are frame, timestamp, track, name, x, y, a skipped column, visibility, presence; the
    /// header is skipped. Rows with the same frame and track build one person. People are then
    /// grouped into snapshots by timestamp and ordered by TrackId.
    /// </summary>
    private static List<PoseSnapshot> LoadPoseSnapshots(string captureDirectory)
    {
        var path = Path.Combine(captureDirectory, "analysis", "visual-review", "pose-timeline.csv");
        if (!File.Exists(path)) return new();
        try {
            var grouped = new Dictionary<(int Frame, int Track), GhostFrame>();
            foreach (var row in File.ReadLines(path).Skip(1)) {
                if (string.IsNullOrWhiteSpace(row)) continue;
                var parts = row.Split(',');
                // Rows with fewer than nine fields or an unparsable frame, track or timestamp are
                // skipped entirely.
                if (parts.Length < 9 || !int.TryParse(parts[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var frame) || !int.TryParse(parts[2], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var track) ||
                    !double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var timestamp)) continue;
                var key = (frame, track);
                // The first row for a frame and track sets that person's timestamp; later rows
                // only add landmarks.
                if (!grouped.TryGetValue(key, out var person)) {
                    person = new GhostFrame { TimestampMs = timestamp, TrackId = track };
                    grouped[key] = person;
                }
                // A row with bad coordinate or confidence numbers drops only that landmark, not
                // the person.
                if (double.TryParse(parts[4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x) &&
                    double.TryParse(parts[5], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var y) &&
                    double.TryParse(parts[7], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var visibility) &&
                    double.TryParse(parts[8], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var presence))
                    person.Landmarks.Add(new GhostLandmark { Name = parts[3].Trim(), X = x, Y = y, Visibility = visibility, Presence = presence });
            }
            return grouped.Values.GroupBy(item => item.TimestampMs).Select(group => new PoseSnapshot {
                TimestampMs = group.Key, Frames = group.OrderBy(item => item.TrackId).ToList()
            }).OrderBy(item => item.TimestampMs).ToList();
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException) { return new(); }
    }

    /// <summary>
    /// One failure moment: how many successful runs matched, their mean similarity, and the route,
    /// zone and weapon of the closest one.
    /// </summary>
    private sealed class AnalogueMarker
    {
        public double TimestampMs { get; init; }
        public int Support { get; init; }
        public double Similarity { get; init; }
        public string Route { get; init; } = "";
        public string Zone { get; init; } = "";
        public string Weapon { get; init; } = "";
        public string DecisionBasis { get; init; } = "";
        public string TopSignal { get; init; } = "";
    }

    /// <summary>
    /// Shows a marker whose time is within 500 ms before to 1500 ms after the current time. It
    /// takes the first such marker in file order and uses the same popup and timer as the tips.
    /// </summary>
    private void ShowAnalogueAtTime(double elapsedMs)
    {
        if (!_coachPanel.Visible) return;
        var marker = _analogueMarkers.FirstOrDefault(item => elapsedMs >= item.TimestampMs - 500 && elapsedMs <= item.TimestampMs + 1500);
        if (marker is null) return;
        _tipPopup.Text = $"BETTER EXAMPLE FOUND  //  {marker.Support} successful runs " +
                         $"look {marker.Similarity:0%} like this moment. " +
                         $"Try the {marker.Route} route in {marker.Zone} " +
                         $"with {marker.Weapon}. " +
                         (marker.TopSignal.Length > 0 ? $"Main reason it matched: {marker.TopSignal}." : "");
        _tipPopup.Visible = true;
        _tipTimer.Stop();
        _tipTimer.Start();
    }

    /// <summary>
    /// For each failure the candidate with the highest similarity supplies the route, zone and
    /// weapon. A failure with no candidates gives Undefined from FirstOrDefault and is skipped.
    /// </summary>
    private static List<AnalogueMarker> LoadAnalogueMarkers(string captureDirectory)
    {
        var path = Path.Combine(captureDirectory, "analysis", "spatial-action-graph.json");
        if (!File.Exists(path)) return new();
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var markers = new List<AnalogueMarker>();
            foreach (var failure in document.RootElement.GetProperty("counterfactuals").EnumerateArray())
            {
                var candidates = failure.GetProperty("counterfactuals");
                var best = candidates.EnumerateArray().OrderByDescending(candidate =>
                    candidate.GetProperty("similarity").GetDouble()).FirstOrDefault();
                if (best.ValueKind == JsonValueKind.Undefined) continue;
                markers.Add(new AnalogueMarker {
                    TimestampMs = failure.GetProperty("failed_timestamp_ms").GetDouble(),
                    Support = failure.GetProperty("support").GetInt32(),
                    Similarity = failure.GetProperty("mean_similarity").GetDouble(),
                    Route = best.GetProperty("route").GetString() ?? "",
                    Zone = best.GetProperty("zone").GetString() ?? "",
                    Weapon = best.GetProperty("weapon").GetString() ?? "",
                    DecisionBasis = failure.TryGetProperty("decision_basis", out var basis)
                        ? basis.GetString() ?? "" : "",
                    TopSignal = failure.TryGetProperty("modality_attribution", out var modes) &&
                                modes.ValueKind == JsonValueKind.Array && modes.GetArrayLength() > 0
                        ? modes[0].GetProperty("modality").GetString() ?? "" : ""
                });
            }
            return markers;
        }
        catch (Exception ex) when (ex is JsonException or IOException or KeyNotFoundException) { return new(); }
    }
    /// <summary>
    /// Builds the map and mode text for the sidebar intro from the detection file, using the first
    /// detected mode. Confidence is a percent, so 0.87 shows as 87%.
    /// </summary>
    private static string GetIntroSummary(string captureDirectory)
    {
        var path = Path.Combine(captureDirectory, "analysis", "mw4-intro-detection.json");
        if (!File.Exists(path)) return "map/mode not detected.";
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            var map = root.TryGetProperty("detected_map_name", out var mapName) ? mapName.GetString() ?? "unknown map" : "unknown map";
            var mode = root.TryGetProperty("detected_modes", out var modes) && modes.ValueKind == JsonValueKind.Array && modes.GetArrayLength() > 0
                ? modes[0].GetString() ?? "unknown mode" : "unknown mode";
            var confidence = root.TryGetProperty("confidence", out var value) ? value.GetDouble() : 0;
            return $"{map} / {mode} auto-detected at {confidence:0%}; " +
                   "layout suggestions still require valid zone calibration.";
        }
        catch (Exception ex) when (ex is JsonException or IOException) { return "map/mode intro metadata unavailable."; }
    }

    /// <summary>
    /// Builds the skill-level text for the sidebar intro. Both properties are required, and JSON or
    /// IO errors give a fixed fallback.
    /// </summary>
    private static string GetSkillSummary(string captureDirectory)
    {
        var path = Path.Combine(captureDirectory, "analysis", "skill-assessment.json");
        if (!File.Exists(path)) return "development level: not rated yet";
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var tier = document.RootElement.GetProperty("development_tier").GetString() ?? "Unranked";
            var samples = document.RootElement.GetProperty("samples").GetInt32();
            return $"{tier} development level ({samples} reviewed encounters)";
        }
        catch (Exception ex) when (ex is JsonException or IOException or KeyNotFoundException) { return "development level unavailable"; }
    }

    /// <summary>
    /// Missing or non-string properties give "" so the text templates never see null.
    /// </summary>
    private static string String(JsonElement item, string property) =>
        item.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    /// <summary>
    /// Missing or non-number properties read as 0. NullableNumber keeps the difference where a
    /// missing value must stay distinct.
    /// </summary>
    private static double Number(JsonElement item, string property) => NullableNumber(item, property) ?? 0;
    private static double? NullableNumber(JsonElement item, string property) =>
        item.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : null;

    /// <summary>
    /// The ListBox displays ToString. For example, an event at 5300 ms shows as 05.3s followed by
    /// its text.
    /// </summary>
    private sealed class TimelineEventListItem(TimelineExplanation item)
    {
        public TimelineExplanation Event { get; } = item;

        public override string ToString() => $"{Event.StartMs / 1000.0:00.0}s  //  {Event.Text}";
    }
}
