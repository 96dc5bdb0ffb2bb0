/*
 * Builds two Windows Forms windows: a read-only hardware comparison dialog and the subscription
 * activation window. The comparison dialog turns each component row of a ranking into a card with
 * a score label, measured text, reference text and a small painted score bar, and keeps card
 * widths in step with the scrolling list. The activation window lays out a header, a key entry
 * form and a plan card, and reflows them as the window is resized. When first shown it authorizes
 * any stored license. Otherwise it waits for a key, and it closes with an OK result and a Grant
 * only when the license service reports the key authorized.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;
using DorneVik.Licensing;
using DorneVik.Services;

namespace DorneVik.UI;

/// <summary>
/// Modal summary of a ranking. Components are listed top to bottom, and each card uses the same
/// color thresholds as its score bar.
/// </summary>
internal sealed class HardwareComparisonDialog : Form
{
    public HardwareComparisonDialog(HardwareCompetitiveRanking ranking)
    {
        Text = "Competitive hardware comparison"; Icon = AppBranding.Icon; StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable; MaximizeBox = false; MinimizeBox = false; ClientSize = new Size(820, 620);
        MinimumSize = new Size(680, 480); BackColor = Theme.Background; ForeColor = Theme.Text; Font = Theme.BodyFont; Padding = new Padding(24);
        Theme.PaintBrandBackground(this);
        var title = Theme.MakeLabel("YOUR SYSTEM VS ELITE COMPETITIVE REFERENCE", Theme.TitleFont, Theme.Accent);
        title.Dock = DockStyle.Top; title.Height = 42;
        var intro = Theme.MakeLabel($"{ranking.OverallScore}/10 OVERALL  //  Scores are computed " +
                                    $"locally from measured hardware. The elite reference is a transparent target profile for CPU, GPU/VRAM, memory, storage, display and network—not a live or fabricated player dataset.", Theme.BodyFont, Theme.Text);
        intro.Dock = DockStyle.Top; intro.Height = 72; intro.AutoSize = false;
        var list = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Theme.Background, Padding = new Padding(0, 8, 0, 8) };
        foreach (var row in ranking.Components)
        {
            var card = Theme.MakeCard();
            // The list's client width here is read before the form has been laid out, so this
            // width is only a first guess; the SizeChanged handler below applies the real width.
            // The 280 floor stops cards from collapsing in a very narrow list.
            card.Size = new Size(Math.Max(280, list.ClientSize.Width - 20 - SystemInformation.VerticalScrollBarWidth), 92); card.Margin = new Padding(0, 0, 0, 10);
            // Scores of 8 and above use Good, 6 and 7 use Accent, and anything lower uses Warn.
            // ComparisonScoreBar uses the same thresholds, so the label and the bar always agree.
            var name = Theme.MakeLabel($"{row.Component.ToUpperInvariant()}  //  {row.Score}/10", Theme.HeaderFont, row.Score >= 8 ? Theme.Good : row.Score >= 6 ? Theme.Accent : Theme.Warn);
            name.Location = new Point(16, 12);
            var measured = Theme.MakeLabel(row.Measured, Theme.BodyFont, Theme.Text);
            measured.AutoSize = false; measured.Size = new Size(card.Width - 32, 22); measured.Location = new Point(16, 36);
            var elite = Theme.MakeLabel(row.EliteReference, Theme.BodyFont, Theme.TextDim);
            elite.AutoSize = false; elite.Size = new Size(card.Width - 32, 26); elite.Location = new Point(16, 60);
            // The bar is placed against the card's right edge and anchored right, so it stays
            // there when the card is widened later.
            var score = new ComparisonScoreBar(row.Score) { Location = new Point(card.Width - 188, 12), Size = new Size(170, 12), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            measured.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            elite.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            card.Controls.AddRange(new Control[] { name, measured, elite, score });
            list.Controls.Add(card);
        }
        // Resizes every card to the list's current width, less 20 and the scrollbar width. For
        // example, a client width of 700 with a 17-pixel scrollbar gives 700 - 20 - 17 = 663.
        // Left/right-anchored labels then stretch with their card.
        list.SizeChanged += (_, _) =>
        {
            var width = Math.Max(280, list.ClientSize.Width - 20 - SystemInformation.VerticalScrollBarWidth);
            foreach (var card in list.Controls.OfType<Panel>()) card.Width = width;
        };
        var done = Theme.MakeAccentButton("DONE", (_, _) => Close());
        done.Dock = DockStyle.Bottom;
        // The Fill-docked list is added first, so the title, intro and DONE button (added later)
        // are docked before it, and the list takes only the space left between them. CancelButton
        // lets Esc press DONE, which closes the dialog.
        Controls.Add(list); Controls.Add(done); Controls.Add(intro); Controls.Add(title); CancelButton = done;
    }

    /// <summary>
    /// Horizontal bar that draws a grey track and a colored fill proportional to the score, split
    /// into tenths by tick marks.
    /// </summary>
    private sealed class ComparisonScoreBar : Control
    {
        private readonly int _score;

        public ComparisonScoreBar(int score) => _score = score;

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using var track = new SolidBrush(Color.FromArgb(55, Theme.TextDim));
            e.Graphics.FillRectangle(track, new Rectangle(0, 2, Width, 8));
            using var fill = new SolidBrush(_score >= 8 ? Theme.Good : _score >= 6 ? Theme.Accent : Theme.Warn);
            // The score is clamped to 1..10 and multiplied before dividing, so integer math keeps
            // precision. For a 170-pixel bar with score 7, the fill is 170 * 7 / 10 = 119 pixels.
            // A score of 0 is drawn as 1, giving 17 pixels. The 2-pixel minimum matters only for
            // very narrow bars.
            e.Graphics.FillRectangle(fill, new Rectangle(0, 2, Math.Max(2, Width * Math.Clamp(_score, 1, 10) / 10), 8));
            // Nine semi-transparent ticks in the background color are drawn over the track at i *
            // Width / 10. At width 170 they fall at 17, 34, ... 153, marking each score step.
            for (var i = 1; i < 10; i++)
            {
                using var tick = new SolidBrush(Color.FromArgb(110, Theme.Background));
                e.Graphics.FillRectangle(tick, i * Width / 10, 2, 2, 8);
            }
        }
    }
}

/// <summary>
/// Activation window. The caller reads Grant and Tier after it closes with DialogResult.OK. Setting
/// DialogResult from the handlers below is what ends a modal showing.
/// </summary>
public sealed class LicenseForm : Form
{
    private readonly LicenseService _licenses;
    private readonly TextBox _key = new();
    private readonly Label _status = new();
    /// <summary>
    /// This field is replaced in BuildUi by the themed button. The Enter key handler reads the
    /// field at key-press time, so it reaches the replacement.
    /// </summary>
    private Button _activate = new();
    private Button _cancel = default!;
    private readonly LinkLabel _account = new();

    /// <summary>
    /// Set only when the service reports the key authorized, just before the OK result is set. It
    /// stays null after EXIT or after a failed check.
    /// </summary>
    public LicenseGrant? Grant { get; private set; }
    public LicenseTier Tier => LicenseTierExtensions.Parse(Grant?.Tier);

    public LicenseForm(LicenseService licenses)
    {
        Icon = AppBranding.Icon;
        _licenses = licenses;
        Text = "DorneVik - Subscription";
        BackColor = Theme.Background; ForeColor = Theme.Text; Font = Theme.BodyFont;
        ClientSize = new Size(900, 540); StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.Sizable; MaximizeBox = false;
        MinimumSize = new Size(680, 360); AutoScroll = false;
        Theme.PaintBrandBackground(this);

        BuildUi();
        // Shown fires once, after the window is visible. The stored-license check can therefore
        // show its busy status and any failure message in the window before the user acts.
        Shown += async (_, _) => await CheckStoredLicense();
    }

    /// <summary>
    /// Builds a two-row root: a fixed-height branded header over a workspace. The workspace holds
    /// the key form on the left (62%) and the plan card on the right (38%). The local
    /// AdaptLicenseLayout function then adjusts these proportions to the window size.
    /// </summary>
    private void BuildUi()
    {
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = Padding.Empty,
            BackColor = Theme.Background
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 140f));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        var header = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.Secondary,
            Padding = Padding.Empty
        };

        var logo = new PictureBox
        {
            Image = AppBranding.Icon.ToBitmap(),
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(64, 64),
            Location = new Point(32, 38)
        };

        var welcomeTitle = Theme.MakeLabel("Activate your performance workspace", Theme.HeroFont, Theme.Text);
        welcomeTitle.Location = new Point(124, 29);

        var welcomeCopy = Theme.MakeLabel(
            "One device. One chosen game. Every improvement measured before it is kept.",
            Theme.BodyFont,
            Theme.TextDim);
        welcomeCopy.Location = new Point(124, 84);
        welcomeCopy.MaximumSize = new Size(660, 0);

        header.Controls.AddRange(new Control[] { logo, welcomeTitle, welcomeCopy });

        var formPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.Surface,
            Padding = Padding.Empty,
            AutoScroll = true
        };

        // Auto-sized and docked to the top inside a scrolling panel, so the form keeps its natural
        // height and scrolls instead of squeezing when the window is short.
        var form = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount = 6,
            BackColor = Theme.Surface,
            Padding = new Padding(28, 24, 28, 20),
            Margin = Padding.Empty
        };
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // Row heights in order: title (auto), description (72), key box (46), status line (56),
        // buttons (auto), account link (auto). These must match the row indexes used in the
        // Controls.Add calls below.
        form.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 72f));
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 46f));
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 56f));
        form.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        form.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var label = Theme.MakeLabel("Activate DorneVik", Theme.HeroFont, Theme.Text);
        label.Dock = DockStyle.Fill;
        label.Margin = new Padding(0, 0, 0, 6);

        var description = Theme.MakeLabel(
            "Enter your DorneVik license key from your account or email. Authorization is checked online on every launch\n" +
            "and cryptographically binds the license to this one Windows device. Each license includes one chosen game;\n" +
            "additional game licenses are available from your account.",
            Theme.BodyFont,
            Theme.TextDim);
        description.AutoSize = false;
        description.Dock = DockStyle.Fill;
        description.Margin = Padding.Empty;

        _key.Dock = DockStyle.Top;
        _key.Height = 36;
        _key.Margin = new Padding(0, 4, 0, 6);
        _key.BackColor = Theme.Surface;
        _key.ForeColor = Theme.Text;
        _key.BorderStyle = BorderStyle.FixedSingle;
        _key.CharacterCasing = CharacterCasing.Upper;
        _key.PlaceholderText = "MGF-XXXXXXXX-XXXXXXXX-XXXXXXXX-XXXXXXXX";
        // Pre-filled from the stored license when there is one. A non-empty box is what makes
        // CheckStoredLicense run when the window is first shown.
        _key.Text = _licenses.StoredLicense?.LicenseKey ?? "";
        _key.KeyDown += (_, e) =>
        {
            // Enter submits the key. While a check runs, SetBusy disables this box, so Enter
            // cannot start a second activation.
            if (e.KeyCode == Keys.Enter) _activate.PerformClick();
        };

        _status.AutoSize = false;
        _status.Dock = DockStyle.Fill;
        _status.Margin = new Padding(0, 4, 0, 4);
        _status.ForeColor = Theme.TextDim;

        _activate = Theme.MakeAccentButton("ACTIVATE & VERIFY SUBSCRIPTION", async (_, _) => await ActivateLicense());
        _activate.Margin = new Padding(0, 4, 8, 4);
        _activate.Width = 294;

        _cancel = Theme.MakeButton("EXIT", (_, _) => DialogResult = DialogResult.Cancel);
        _cancel.Size = new Size(90, 38);
        _cancel.Margin = new Padding(0, 4, 0, 4);

        var buttonRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowOnly,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            BackColor = Theme.Surface
        };
        buttonRow.Controls.AddRange(new Control[] { _activate, _cancel });

        var footerRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowOnly,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Margin = new Padding(0, 6, 0, 0),
            Padding = Padding.Empty,
            BackColor = Theme.Surface
        };

        _account.Text = "Manage subscription / get a license";
        _account.LinkColor = Theme.Accent;
        _account.ActiveLinkColor = Theme.Violet;
        _account.AutoSize = true;
        _account.Margin = new Padding(0, 12, 0, 2);
        // Opens the account page through the Windows shell. A null process means an already
        // running browser took the request; every way of not opening ends in the same warning
        // box, which includes the exception message.
        _account.Click += (_, _) =>
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo("https://vendor.example/account")
                { UseShellExecute = true };

                using var process = System.Diagnostics.Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    "Could not open vendor.example.\n\n" + ex.Message,
                    "Open failed",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        };

        footerRow.Controls.Add(_account);

        form.Controls.Add(label, 0, 0);
        form.Controls.Add(description, 0, 1);
        form.Controls.Add(_key, 0, 2);
        form.Controls.Add(_status, 0, 3);
        form.Controls.Add(buttonRow, 0, 4);
        form.Controls.Add(footerRow, 0, 5);

        formPanel.Controls.Add(form);

        var planPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.Background,
            Padding = new Padding(24)
        };

        var plan = Theme.MakeCard();
        plan.Dock = DockStyle.Fill;

        var planLabel = Theme.MakeLabel(
            "WHAT ACTIVATION UNLOCKS",
            Theme.HeaderFont,
            Theme.Accent);
        planLabel.Location = new Point(18, 18);

        var planDetail = Theme.MakeLabel(
            "•  Live FPS, CPU, GPU and network telemetry\n\n" +
            "•  Safe measured optimization workflow\n\n" +
            "•  Local capture, review and reporting\n\n" +
            "•  This one Windows device, verified online",
            Theme.BodyFont,
            Theme.Text);
        planDetail.Location = new Point(18, 58);
        planDetail.MaximumSize = new Size(220, 0);

        plan.Controls.AddRange(new Control[] { planLabel, planDetail });
        planPanel.Controls.Add(plan);

        var activationWorkspace = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Theme.Background
        };
        activationWorkspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62f));
        activationWorkspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38f));
        activationWorkspace.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        activationWorkspace.Controls.Add(formPanel, 0, 0);
        activationWorkspace.Controls.Add(planPanel, 1, 0);

        root.Controls.Add(header, 0, 0);
        root.Controls.Add(activationWorkspace, 0, 1);

        Controls.Add(root);

        // The layout is applied once now, so the first paint matches the starting 900x540 size.
        // After that it runs on every resize.
        Resize += (_, _) => AdaptLicenseLayout();
        AdaptLicenseLayout();

        // Three thresholds drive the layout. Below 500 high the header and logo shrink; below 400
        // high the tagline is also hidden; below 780 wide the plan card is hidden and the form
        // takes the full width. For example, at 900x450 the header is 116 high with a 52-pixel
        // logo and both columns shown. At 700x380 the header is 88, the tagline is hidden and the
        // columns are 100/0.
        void AdaptLicenseLayout()
        {
            var compactHeight = ClientSize.Height < 500;
            var veryCompactHeight = ClientSize.Height < 400;
            var singleColumn = ClientSize.Width < 780;

            root.RowStyles[0].Height = veryCompactHeight ? 88 : compactHeight ? 116 : 140;
            logo.Size = new Size(compactHeight ? 52 : 64, compactHeight ? 52 : 64);
            logo.Location = new Point(28, compactHeight ? 18 : 38);
            welcomeTitle.Location = new Point(compactHeight ? 104 : 124, compactHeight ? 14 : 29);
            welcomeCopy.Visible = !veryCompactHeight;
            welcomeCopy.Location = new Point(compactHeight ? 104 : 124, compactHeight ? 66 : 84);
            // Caps the label width at whatever space remains right of the label's left edge, less
            // a 24-pixel margin, so the text wraps inside the window. At width 900 with the label
            // at 124 this gives 900 - 124 - 24 = 752, and it never drops below 300.
            welcomeTitle.MaximumSize = new Size(Math.Max(300, ClientSize.Width - welcomeTitle.Left - 24), 0);
            welcomeCopy.MaximumSize = new Size(Math.Max(300, ClientSize.Width - welcomeCopy.Left - 24), 0);
            planPanel.Visible = !singleColumn;
            activationWorkspace.ColumnStyles[0].Width = singleColumn ? 100 : 62;
            activationWorkspace.ColumnStyles[1].Width = singleColumn ? 0 : 38;
            activationWorkspace.ColumnStyles[0].SizeType = SizeType.Percent;
            activationWorkspace.ColumnStyles[1].SizeType = SizeType.Percent;
        }
    }

    /// <summary>
    /// Runs only when the key box has text. It authorizes the stored license, not the box's text.
    /// On success the window closes with OK without user input. On failure the service's message is
    /// shown in the Bad color and the window stays open for manual activation.
    /// </summary>
    private async Task CheckStoredLicense()
    {
        if (string.IsNullOrWhiteSpace(_key.Text)) return;
        SetBusy(true, "Checking vendor.example...");
        var result = await _licenses.AuthorizeStoredAsync(CancellationToken.None);
        SetBusy(false);
        if (result.Authorized)
        {
            Grant = result.Grant;
            DialogResult = DialogResult.OK;
        }
        else { _status.Text = result.Message; _status.ForeColor = Theme.Bad; }
    }

    /// <summary>
    /// Sends whatever is in the key box to the service, including an empty or malformed key; the
    /// service's result decides everything. On success Grant is set and the window closes.
    /// Otherwise the returned message replaces the busy text.
    /// </summary>
    private async Task ActivateLicense()
    {
        SetBusy(true, "Binding this subscription to this Windows device...");
        var result = await _licenses.ActivateAsync(_key.Text, CancellationToken.None);
        SetBusy(false);
        if (result.Authorized)
        {
            Grant = result.Grant;
            DialogResult = DialogResult.OK;
            return;
        }

        _status.Text = result.Message;
        _status.ForeColor = Theme.Bad;
    }

    /// <summary>
    /// Toggles the wait cursor and disables the key box and activate button while a request is
    /// outstanding. A null message leaves the status text as it is. After SetBusy(false) the busy
    /// text therefore remains until the caller overwrites it or the window closes.
    /// </summary>
    private void SetBusy(bool busy, string? message = null)
    {
        UseWaitCursor = busy; _activate.Enabled = !busy; _key.Enabled = !busy;
        if (message != null) { _status.Text = message; _status.ForeColor = Theme.TextDim; }
    }
}
