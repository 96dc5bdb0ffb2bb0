/*
 * Replaces an installed program's executable with a verified recovery copy, and supplies the
 * lock-tolerant file helpers and the local action log that setup pages use. RepairForm checks both
 * copies when it is built. On click it stops the running program, copies the recovery file to a
 * staging name beside the active file, verifies the staged bytes, moves them over the active file
 * and verifies again. ResilientFileOps repeats only lock or access errors, with a bounded backoff.
 * SetupActionLog appends one JSON line per event under a lock, so every step and retry leaves a
 * record.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DorneVik.Setup;

/// <summary>
/// Repair writes only a staging file and DorneVik.exe in the application base directory; nothing
/// else there is changed.
/// </summary>
public sealed class RepairForm : Form
{
    private readonly Label _status = new();
    private readonly Button _repair = new();
    private readonly ProgressBar _progress = new();

    public RepairForm()
    {
        Text = "Repair DorneVik";
        Icon = SetupTheme.Icon;
        BackColor = SetupTheme.Background;
        ForeColor = SetupTheme.Text;
        Font = new Font("Segoe UI", 10F);
        ClientSize = new Size(860, 440);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimumSize = new Size(680, 400);
        MaximizeBox = false;
        // Two columns split 34/66, with branding on the left and the health card on the right; a
        // single row fills the height.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(0), BackColor = SetupTheme.Background };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 66));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var header = new Panel { Dock = DockStyle.Fill, BackColor = SetupTheme.Header };
        var branding = new Label { Text = "Verify & repair", Font = new Font("Segoe UI", 20F, FontStyle.Bold), ForeColor = SetupTheme.Accent, AutoSize = true, Location = new Point(28, 34) };
        var copy = new Label { Text = "Repair verifies the active executable and replaces it from a signed recovery copy.\n\nProfiles, library, reports, licenses, feedback, settings and action history stay untouched.", Location = new Point(28, 90), Size = new Size(230, 210), ForeColor = SetupTheme.Dim };
        header.Controls.AddRange(new Control[] { branding, copy });
        var body = SetupTheme.MakeCard(); body.Dock = DockStyle.Fill; body.Margin = new Padding(24);
        var heading = new Label { Text = "Installation health", Font = new Font("Segoe UI", 11F, FontStyle.Bold), ForeColor = SetupTheme.Text, Location = new Point(20, 18), AutoSize = true };
        _status.Location = new Point(20, 52); _status.Size = new Size(470, 112); _status.ForeColor = SetupTheme.Dim; // resizes with the card
        _repair.Text = "VERIFY & REPAIR"; _repair.Location = new Point(20, 190); _repair.Size = new Size(200, 40); SetupTheme.StyleButton(_repair, true);
        // Repair catches its own exceptions, so this async handler does not let an error escape
        // onto the UI thread.
        _repair.Click += async (_, _) => await Repair();
        var cancel = new Button { Text = "CANCEL", Location = new Point(232, 190), Size = new Size(110, 40) }; SetupTheme.StyleButton(cancel, false); cancel.Click += (_, _) => Close();
        _progress.Location = new Point(20, 248); _progress.Size = new Size(470, 6); _progress.Style = ProgressBarStyle.Marquee; _progress.Visible = false;
        body.Controls.AddRange(new Control[] { heading, _status, _repair, cancel, _progress });
        var right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0), BackColor = SetupTheme.Background };
        right.Controls.Add(body);
        layout.Controls.Add(header, 0, 0);
        layout.Controls.Add(right, 1, 0);
        Controls.Add(layout);
        // Fixed-position controls do not stretch on their own, so their widths are recomputed with
        // lower bounds. A card 500 pixels wide gives 460 for the status and progress bar, while a
        // 300-pixel card is held at 280.
        Resize += (_, _) =>
        {
            copy.Width = Math.Max(160, header.ClientSize.Width - 56);   // side text follows the window width
            int inner = Math.Max(280, body.ClientSize.Width - 40);
            _status.Width = inner;
            _progress.Width = inner;
        };
        // Runs last because it writes into _status and _repair, which must already be set up.
        RunCheck();
    }

    /// <summary>
    /// Only the recovery result decides whether repair is offered: an invalid active file with a
    /// valid recovery copy is the case repair handles, while an unusable recovery copy leaves
    /// nothing to restore from.
    /// </summary>
    private void RunCheck()
    {
        var active = PrerequisiteChecker.ValidateFileIntegrity(Path.Combine(AppContext.BaseDirectory, "DorneVik.exe"));
        var recovery = PrerequisiteChecker.ValidateRecoveryIntegrity();
        _status.Text = $"Active app: {(active.Valid ? "VALID" : "INVALID")} - {active.Message}\n" +
            $"Recovery copy: {(recovery.Valid ? "VALID" : "UNAVAILABLE")} - {recovery.Message}";
        _repair.Enabled = recovery.Valid;
    }

    /// <summary>
    /// The program is stopped before anything is written. The recovery copy is checked again in
    /// case it changed since RunCheck, and the active file is replaced only by a staged copy that
    /// has itself passed verification.
    /// </summary>
    private async Task Repair()
    {
        SetupActionLog.Record("repair-installation", "started");
        _repair.Enabled = false;
        _progress.Visible = true;
        // Declared outside try so finally can remove a staging file left by a failed step.
        string? temp = null;
        try
        {
            _status.Text = "Closing the active DorneVik process before repair...";
            // Stop runs off the UI thread; its progress text is marshalled back with BeginInvoke
            // because controls may only be changed on the thread that created them.
            await Task.Run(() => InstalledApplicationController.Stop(AppContext.BaseDirectory, status => BeginInvoke(() => _status.Text = status)));
            var recovery = PrerequisiteChecker.ValidateRecoveryIntegrity();
            if (!recovery.Valid)
                throw new InvalidOperationException(recovery.Message);
            var source = PrerequisiteChecker.RecoveryExecutable();
            string active = Path.Combine(AppContext.BaseDirectory, "DorneVik.exe");
            // The staging file sits in the same folder as the active file, so the later move is a
            // rename within one folder; Ticks keeps its name apart from any earlier leftover.
            temp = active + ".repair-" + DateTime.Now.Ticks;

            _status.Text = "Checkpoint 1/2: verifying the trusted recovery payload.";
            await Task.Run(() =>
            {
                // Verifying the staged copy, not the source, catches bytes that changed during the
                // copy before they reach the active path.
                File.Copy(source, temp, true);
                var verified = PrerequisiteChecker.ValidateFileIntegrity(temp);
                if (!verified.Valid) throw new InvalidOperationException(verified.Message);
            });
            _status.Text = "Checkpoint 2/2: replacing the active executable atomically.";
            string staged = temp;
            await Task.Run(() =>
            {
                ResilientFileOps.StopProcessesUnder(AppContext.BaseDirectory);   // frees a wedged/stuck copy still holding the exe
                // The move overwrites the active file in one step. Lock errors are retried seven
                // times, up to 12.25 seconds of waiting, before the failure reaches the catch
                // below.
                ResilientFileOps.Retry("Replacing DorneVik.exe", () => File.Move(staged, active, true));
            });
            // Confirms what now sits at the active path, not only what was staged.
            var repaired = PrerequisiteChecker.ValidateFileIntegrity(active);
            if (!repaired.Valid)
                throw new InvalidOperationException(repaired.Message);
            _status.Text = "Completed: the DorneVik executable was repaired. User data was not changed.";
            SetupActionLog.Record("repair-installation", "completed", "Active executable restored from verified recovery copy.");
            MessageBox.Show(this, "DorneVik was repaired successfully. Your profiles, reports, licenses, logs and settings were preserved.", "Repair complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        }
        catch (Exception issue)
        {
            // Every failure is shown in the status line, logged with its message and reported in a
            // dialog; the form stays open for another try.
            _status.Text = "FAILED: " + issue.Message;
            SetupActionLog.Record("repair-installation", "failed", issue.Message);
            MessageBox.Show(this, issue.Message, "Repair failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // After a successful move the staging file is gone, so this only removes one left by a
            // failure. A cleanup error is logged rather than thrown so it cannot hide the outcome.
            try { if (temp != null && File.Exists(temp)) File.Delete(temp); }
            catch (Exception cleanupIssue) { SetupActionLog.Record("repair-installation", "cleanup-failed", cleanupIssue.Message); }
            _progress.Visible = false;
            _repair.Enabled = true;
        }
    }
}

/// <summary>
/// Makes installation resilient to Windows file locking: retries a write that hits a lock
/// with backoff while checkpointing progress and user-action events, but never silently
/// ignores it. Exhausted retries let the original error propagate.
/// </summary>
internal static class ResilientFileOps
{
    private const int MoveFileDelayUntilReboot = 4;

    /// <summary>
    /// Seven waits allow eight attempts, the first one immediate; the longest total wait is
    /// 0.25+0.5+1+1.5+2+3+4 = 12.25 seconds.
    /// </summary>
    private static readonly TimeSpan[] Backoff =
    [
        TimeSpan.FromMilliseconds(250), TimeSpan.FromMilliseconds(500), TimeSpan.FromSeconds(1),
        TimeSpan.FromMilliseconds(1500), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(4)
    ];

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileEx(string existingFileName, string? newFileName, int flags);

    /// <summary>
    /// Missing files and folders are excluded even though they derive from IOException, because
    /// waiting cannot make them appear. Since "and" binds tighter than "or",
    /// UnauthorizedAccessException always qualifies.
    /// </summary>
    public static bool IsLockOrAccessError(Exception ex) => ex is UnauthorizedAccessException or IOException
        and not FileNotFoundException and not DirectoryNotFoundException;

    /// <summary>
    /// Once attempt reaches Backoff.Length the filter stops matching, so the eighth failure
    /// propagates with its original exception; non-lock errors propagate at once. Thread.Sleep
    /// blocks the caller, so this belongs off the UI thread.
    /// </summary>
    public static void Retry(string description, Action action, Action<string>? checkpoint = null, Action? beforeRetry = null)
    {
        for (int attempt = 0; ; attempt++)
        {
            try { action(); return; }
            catch (Exception ex) when (IsLockOrAccessError(ex) && attempt < Backoff.Length)
            {
                // Numbers the coming attempt: after the first failure (attempt 0) the text reads
                // attempt 2/8.
                checkpoint?.Invoke($"{description} is waiting for Windows to release a file " +
                    $"(attempt {attempt + 2}/{Backoff.Length + 1})...");
                SetupActionLog.Record("install-retry", description, ex.Message);
                // The caller's hook runs between attempts; its own failure is logged and ignored
                // so it cannot end the loop.
                try { beforeRetry?.Invoke(); } catch (Exception helperIssue) { SetupActionLog.Record("install-retry", "pre-retry-failed", helperIssue.Message); }
                Thread.Sleep(Backoff[attempt]);
            }
        }
    }

    /// <summary>
    /// Clears read-only on every entry below the directory, not on the directory itself, so later
    /// deletes and moves are not refused. Entries that cannot be changed are skipped, and the
    /// operation that follows fails and is retried.
    /// </summary>
    public static void ClearReadOnly(string directory)
    {
        if (!Directory.Exists(directory)) return;
        foreach (string entry in Directory.EnumerateFileSystemEntries(directory, "*", SearchOption.AllDirectories))
        {
            try
            {
                var attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(entry, attributes & ~FileAttributes.ReadOnly);
            }
            catch (Exception ex) when (IsLockOrAccessError(ex)) { }   // best effort; the retry loop reports it
        }
    }

    public static void DeleteDirectory(string directory, Action<string>? checkpoint = null)
    {
        if (!Directory.Exists(directory)) return;
        Retry("Removing " + Path.GetFileName(directory), () =>
        {
            ClearReadOnly(directory);
            // An earlier attempt may have removed the tree and then thrown, so existence is
            // checked again inside each attempt.
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }, checkpoint);
    }

    /// <summary>
    /// Read-only flags are cleared inside every attempt, so entries released between attempts are
    /// handled too; beforeRetry lets the caller run its own step between attempts.
    /// </summary>
    public static void MoveDirectory(string source, string destination, Action<string>? checkpoint = null, Action? beforeRetry = null) =>
        Retry("Moving " + Path.GetFileName(source), () =>
        {
            ClearReadOnly(source);
            Directory.Move(source, destination);
        }, checkpoint, beforeRetry);

    /// <summary>
    /// Recurses depth-first and gives each file its own retry budget. Files already in the
    /// destination but absent from the source are kept.
    /// </summary>
    public static void CopyDirectory(string source, string destination, Action<string>? checkpoint = null)
    {
        Directory.CreateDirectory(destination);
        foreach (string file in Directory.EnumerateFiles(source))
        {
            string target = Path.Combine(destination, Path.GetFileName(file));
            Retry("Copying " + Path.GetFileName(file), () => File.Copy(file, target, true), checkpoint);
        }
        foreach (string child in Directory.EnumerateDirectories(source))
            CopyDirectory(child, Path.Combine(destination, Path.GetFileName(child)), checkpoint);
    }

    /// <summary>
    /// Copies a new payload over an existing tree without clearing it first (so a locked
    /// file never deletes live data): each file is updated in place when writable; when a
    /// running process holds it, it is relocated aside first and removed at the next
    /// restart, with a checkpoint explaining why.
    /// </summary>
    public static void OverlayDirectory(string source, string destination, Action<string>? checkpoint = null)
    {
        Directory.CreateDirectory(destination);
        foreach (string file in Directory.EnumerateFiles(source))
        {
            string target = Path.Combine(destination, Path.GetFileName(file));
            try
            {
                Retry("Updating " + Path.GetFileName(file), () =>
                {
                    // Normal clears read-only and the other attributes so the overwrite is not
                    // refused.
                    if (File.Exists(target)) File.SetAttributes(target, FileAttributes.Normal);
                    File.Copy(file, target, true);
                }, checkpoint);
            }
            catch (Exception issue) when (IsLockOrAccessError(issue))
            {
                // Retry has already used up its backoff here. The locked file is renamed aside
                // under a unique Ticks suffix and the new copy takes its name. If the rename or
                // the copy fails, the exception escapes and later files are not processed.
                string relocated = target + ".old-" + DateTime.Now.Ticks;
                File.Move(target, relocated);
                ScheduleDeleteOnReboot(relocated);
                File.Copy(file, target, true);
                checkpoint?.Invoke(Path.GetFileName(file) + " was in use; the old copy is removed after restart.");
            }
        }
        foreach (string child in Directory.EnumerateDirectories(source))
            OverlayDirectory(child, Path.Combine(destination, Path.GetFileName(child)), checkpoint);
    }

    /// <summary>Terminates processes running a program inside the instance.</summary>
    public static int StopProcessesUnder(string directory, Action<string>? checkpoint = null)
    {
        // The trailing separator stops a sibling such as C:\Games\Tool2 from matching the root
        // C:\Games\Tool; case is ignored, as in Windows paths.
        string root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        int selfId = Environment.ProcessId;
        int killed = 0;
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    if (process.Id == selfId) continue;
                    // Reading another process's MainModule can throw Win32Exception, and a process
                    // that exits in the meantime throws InvalidOperationException. Both are
                    // swallowed below, so one such process does not stop the sweep.
                    string? path = process.MainModule?.FileName;
                    if (path is null || !Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                    checkpoint?.Invoke("Closing " + process.ProcessName + " so its files can be updated...");
                    process.Kill();
                    // Waits at most five seconds; the process is counted whether or not it has
                    // exited by then.
                    process.WaitForExit(5000);
                    killed++;
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { }
            }
        }
        return killed;
    }

    /// <summary>
    /// MoveFileEx with no new name and the delay-until-reboot flag asks Windows to delete the file
    /// at the next restart; its result is not checked.
    /// </summary>
    private static void ScheduleDeleteOnReboot(string path)
    {
        if (OperatingSystem.IsWindows())
            MoveFileEx(path, null, MoveFileDelayUntilReboot);
    }
}

/// <summary>
/// Durable log of the user's own installer/repair actions:
/// what each page did, when, and with what outcome. Local only, never sent anywhere.
/// </summary>
public static class SetupActionLog
{
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorneVik", "user-actions.jsonl");

    private static readonly object Sync = new();

    public static void Record(string action, string phase, string? details = null)
    {
        try
        {
            // Created on every call, so logging still works if the folder was removed between
            // events.
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            // Details are cut to 2000 characters; the anonymous type's property names become the
            // JSON keys.
            var entry = new { timestamp = DateTimeOffset.Now, action, phase, details = details is null ? null : details[..Math.Min(details.Length, 2000)] };
            // The lock serializes the size check, rotation and append among threads of this
            // process only.
            lock (Sync)
            {
                // At 5,000,000 bytes the file is renamed to
                // user-actions.jsonl.yyyyMMdd-HHmmss.jsonl, and this entry starts a new file.
                if (File.Exists(LogPath) && new FileInfo(LogPath).Length >= 5_000_000)
                    File.Move(LogPath, LogPath + $".{DateTime.Now:yyyyMMdd-HHmmss}.jsonl");
                File.AppendAllText(LogPath, System.Text.Json.JsonSerializer.Serialize(entry) + Environment.NewLine);
            }
        }
        catch { }   // a logging failure must never disturb the user's action
    }
}
