/*
 * The clean & registry window opened from the Optimize page. The left half scans the temp, cache
 * and crash-report targets of SystemCleanupService and cleans the ticked ones; the right half lists
 * what RegistryHealthService finds and fixes the ticked issues after its backup ledger is written.
 * Scans and cleans run off the UI thread; the status line reports each result.
 */
using DorneVik.Services;

namespace DorneVik.UI;

internal sealed class CleanupAndRegistryDialog : Form
{
    private readonly SystemCleanupService _cleanup;
    private readonly RegistryHealthService _registry;
    private readonly CheckedListBox _targets = new() { Name = "cleanupTargets", Dock = DockStyle.Fill, CheckOnClick = true };
    private readonly CheckedListBox _issues = new() { Name = "registryIssues", Dock = DockStyle.Fill, CheckOnClick = true };
    private readonly Label _status;

    public CleanupAndRegistryDialog(string dataDirectory) : this(dataDirectory, new SystemCleanupService()) { }

    internal CleanupAndRegistryDialog(string dataDirectory, SystemCleanupService cleanup)
    {
        _cleanup = cleanup;
        _registry = new RegistryHealthService(dataDirectory);
        Text = "Clean & registry";
        Icon = AppBranding.Icon;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(980, 560);
        MinimumSize = new Size(760, 420);
        Theme.ApplyWindowChrome(this);
        foreach (var list in new[] { _targets, _issues })
        {
            list.BackColor = Theme.Surface;
            list.ForeColor = Theme.Text;
            list.BorderStyle = BorderStyle.None;
            list.IntegralHeight = false;
        }

        _status = Theme.MakeLabel("Scan to see what can be reclaimed and which registry entries are broken.", Theme.BodyFont, Theme.TextDim);
        _status.Name = "status";
        _status.Dock = DockStyle.Bottom;
        _status.AutoSize = false;
        _status.Height = 34;
        _status.Padding = new Padding(14, 8, 14, 0);
        var halves = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(10) };
        halves.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        halves.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        halves.Controls.Add(Section("TEMP AND CACHE CLEANUP", _targets, ("SCAN", "scanCleanup", ScanCleanupAsync), ("CLEAN SELECTED", "clean", CleanAsync)), 0, 0);
        halves.Controls.Add(Section("REGISTRY HEALTH", _issues, ("SCAN REGISTRY", "scanRegistry", ScanRegistryAsync), ("FIX SELECTED", "fixRegistry", FixAsync)), 1, 0);
        Controls.Add(halves);
        Controls.Add(_status);
    }

    private static Control Section(string title, Control list, params (string Text, string Name, Func<Task> Action)[] buttons)
    {
        var card = Theme.MakeCard();
        card.Dock = DockStyle.Fill;
        card.Padding = new Padding(14, 44, 14, 58);
        card.Margin = new Padding(6);
        var heading = Theme.MakeLabel(title, Theme.HeaderFont, Theme.Accent);
        heading.Location = new Point(14, 14);
        var row = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, BackColor = Color.Transparent, Padding = new Padding(0, 8, 0, 0) };
        foreach (var (text, name, action) in buttons)
        {
            var button = Theme.MakeButton(text, async (_, _) => await action());
            button.Name = name;
            row.Controls.Add(button);
        }
        card.Controls.Add(list);
        card.Controls.Add(row);
        card.Controls.Add(heading);
        return card;
    }

    private async Task ScanCleanupAsync()
    {
        _status.Text = "Scanning temp and cache folders...";
        var report = await Task.Run(_cleanup.Scan);
        _targets.Items.Clear();
        foreach (var target in report.Targets) _targets.Items.Add(new TargetItem(target), target.FileCount > 0);
        _status.Text = $"{report.TotalFiles} files, {report.TotalReclaimableMb:0.0} MB can be reclaimed.";
    }

    private async Task CleanAsync()
    {
        var selected = _targets.CheckedItems.Cast<TargetItem>().Select(item => item.Target).ToList();
        if (selected.Count == 0)
        {
            _status.Text = "Tick at least one cleanup target first.";
            return;
        }
        _status.Text = "Cleaning...";
        var result = await Task.Run(() => _cleanup.Clean(selected));
        await ScanCleanupAsync().ConfigureAwait(true);
        _status.Text = $"Deleted {result.FilesDeleted} files ({result.MbFreed:0.0} MB); {result.SkippedLockedFiles} in use were skipped." +
            (result.Errors.Count > 0 ? " " + string.Join(" ", result.Errors) : "");
    }

    private async Task ScanRegistryAsync()
    {
        _status.Text = "Scanning the registry...";
        var issues = await Task.Run(_registry.Scan);
        _issues.Items.Clear();
        foreach (var issue in issues) _issues.Items.Add(new IssueItem(issue), true);
        _status.Text = issues.Count == 0 ? "No broken registry entries were found." : $"{issues.Count} registry issues found.";
    }

    private async Task FixAsync()
    {
        var selected = _issues.CheckedItems.Cast<IssueItem>().Select(item => item.Issue).ToList();
        if (selected.Count == 0)
        {
            _status.Text = "Tick at least one registry issue first.";
            return;
        }
        var (fixedCount, errors) = await Task.Run(() => _registry.FixAll(selected));
        await ScanRegistryAsync().ConfigureAwait(true);
        _status.Text = $"Fixed {fixedCount} registry issues; a backup ledger was saved first." + (errors.Count > 0 ? " " + string.Join(" ", errors) : "");
    }

    private sealed record TargetItem(CleanupTarget Target)
    {
        public override string ToString() => Target.IsCommand
            ? $"{Target.Name}  //  {Target.Description}"
            : $"{Target.Name}  //  {Target.FileCount} files, {Target.ReclaimableMb:0.0} MB";
    }

    private sealed record IssueItem(RegistryIssue Issue)
    {
        public override string ToString() => $"[{Issue.Severity}] {Issue.Category}: {Issue.Description}";
    }
}
