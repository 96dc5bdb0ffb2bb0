/*
 * Tests the setup program's repair, uninstall cleanup and action log. Repair runs in a separate
 * app domain whose ApplicationBase is a temporary install folder, so RepairForm treats that folder
 * as its own. RepairRun clicks the repair button, closes any dialog it raises and returns the
 * button state, status text and dialog title. The cleanup test starts a copy of the setup assembly
 * as its own process and gives it a short-lived process to wait for.
 */
using System.Diagnostics;
using System.Text.Json;
using DorneVik.Setup;

namespace DorneVik.Tests;

public class SetupTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "setup-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The test output folder, where ValidApp finds a built app and from which Tests.dll is loaded
    /// into the repair domain.
    /// </summary>
    private static readonly string Bin = AppContext.BaseDirectory;

    public void Dispose()
    {
        // The action log test never creates _root, so a missing folder is ignored.
        try { Directory.Delete(_root, true); } catch (DirectoryNotFoundException) { }
    }

    /// <summary>An install folder with a damaged DorneVik.exe and the given recovery copy.</summary>
    private string Install(byte[] recovery)
    {
        string install = Path.Combine(_root, "install");
        Directory.CreateDirectory(Path.Combine(install, "recovery"));
        // 4096 zero bytes form the damaged executable that repair must replace.
        File.WriteAllBytes(Path.Combine(install, "DorneVik.exe"), new byte[4096]);
        File.WriteAllBytes(Path.Combine(install, "recovery", "DorneVik.exe"), recovery);
        return install;
    }

    /// <summary>
    /// Takes DorneVik.exe if it exists, else DorneVik.dll; First throws if neither is in the output
    /// folder.
    /// </summary>
    private static byte[] ValidApp() =>
        File.ReadAllBytes(new[] { "DorneVik.exe", "DorneVik.dll" }.Select(name => Path.Combine(Bin, name)).First(File.Exists));

    /// <summary>Runs RepairForm in an app domain whose base directory is the install, as the setup program sees it.</summary>
    private static string[] RunRepair(string install, bool click)
    {
        var domain = AppDomain.CreateDomain("repair", null, new AppDomainSetup { ApplicationBase = install });
        // RepairRun derives from MarshalByRefObject, so this is a proxy: Run executes inside the
        // new domain and only its string array comes back.
        var run = (RepairRun)domain.CreateInstanceFromAndUnwrap(Path.Combine(Bin, "Tests.dll"), typeof(RepairRun).FullName);
        return run.Run(click);
    }

    [Fact]
    public void Repair_replaces_a_damaged_exe_from_a_valid_recovery_copy()
    {
        byte[] app = ValidApp();
        string install = Install(app);

        string[] outcome = RunRepair(install, click: true);

        // The outcome holds, in order, whether repair was offered, the status label text and the
        // dialog title.
        Assert.Equal("True", outcome[0]);
        Assert.Equal("Repair complete", outcome[2]);
        Assert.StartsWith("Completed", outcome[1]);
        Assert.Equal(app, File.ReadAllBytes(Path.Combine(install, "DorneVik.exe")));
        // Only the executable and the recovery folder remain, so repair leaves no extra file at
        // the top of the install.
        Assert.Equal(new[] { "DorneVik.exe", "recovery" }, Directory.GetFileSystemEntries(install).Select(Path.GetFileName).OrderBy(n => n));
    }

    [Fact]
    public void Repair_is_refused_when_the_recovery_copy_is_damaged()
    {
        // Cut to 2000 bytes, the recovery copy fails its check, the button stays disabled, and
        // nothing is clicked.
        string install = Install(ValidApp().Take(2000).ToArray());

        string[] outcome = RunRepair(install, click: true);

        Assert.Equal("False", outcome[0]);
        Assert.Contains("Recovery copy: UNAVAILABLE", outcome[1]);
        Assert.Equal(new byte[4096], File.ReadAllBytes(Path.Combine(install, "DorneVik.exe")));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Cleanup_hand_off_waits_for_setup_then_removes_install_and_data_as_asked(bool keepData)
    {
        string install = Path.Combine(_root, "install"), data = Path.Combine(_root, "data", "DorneVik");
        Directory.CreateDirectory(Path.Combine(install, "recovery"));
        File.WriteAllText(Path.Combine(install, "recovery", "DorneVik.exe"), "app");
        // Read-only makes the cleanup cope with a file it cannot delete without clearing that
        // attribute first.
        File.SetAttributes(Path.Combine(install, "recovery", "DorneVik.exe"), FileAttributes.ReadOnly);
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "profile.json"), "{}");
        // The uninstall dialog copies the setup assembly alone to a temp name and starts it there.
        string helper = Path.Combine(_root, "DorneVik-uninstall-test.exe");
        File.Copy(typeof(UninstallForm).Assembly.Location, helper);
        // The sleep process plays the setup program; cleanup receives its id and must not finish
        // before it exits, which HasExited checks below.
        using var setup = Process.Start("sleep", "2")!;
        var start = new ProcessStartInfo { FileName = helper, UseShellExecute = false, ArgumentList = { "--cleanup", setup.Id.ToString(), install, keepData.ToString() } };
        // On Unix .NET resolves local application data from XDG_DATA_HOME, so the data folder
        // becomes _root/data/DorneVik.
        start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(_root, "data");

        using var cleanup = Process.Start(start)!;

        // Gives the cleanup up to 60 seconds, well past the 2-second wait on setup.
        Assert.True(cleanup.WaitForExit(60000));
        Assert.Equal(0, cleanup.ExitCode);
        Assert.True(setup.HasExited);
        Assert.False(Directory.Exists(install));
        // With keepData true profile.json survives; with false it is removed with the install.
        Assert.Equal(keepData, File.Exists(Path.Combine(data, "profile.json")));
    }

    [Fact]
    public void Action_log_appends_json_lines_and_rotates_at_five_megabytes()
    {
        // This is the real local application data folder, not _root, so Dispose does not clean it.
        string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorneVik", "user-actions.jsonl");
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        // An exactly 5,000,000-byte log sits at the rotation size before the first record.
        using (var full = File.Create(log)) full.SetLength(5_000_000);

        // 3000 characters of details; the entry read back below holds only 2000.
        SetupActionLog.Record("repair-installation", "failed", new string('x', 3000));
        SetupActionLog.Record("uninstall", "started");

        // The rotated file keeps all 5,000,000 bytes under a user-actions.jsonl.*.jsonl name.
        Assert.Contains(Directory.GetFiles(Path.GetDirectoryName(log)!, "user-actions.jsonl.*.jsonl"), file => new FileInfo(file).Length == 5_000_000);
        var entries = File.ReadAllLines(log).Select(line => JsonDocument.Parse(line).RootElement).ToArray();
        // Both records land in the new log started after rotation.
        Assert.Equal(2, entries.Length);
        Assert.Equal("repair-installation", entries[0].GetProperty("action").GetString());
        Assert.Equal(2000, entries[0].GetProperty("details").GetString()!.Length);
        Assert.Equal("started", entries[1].GetProperty("phase").GetString());
    }
}

/// <summary>Builds RepairForm, clicks VERIFY &amp; REPAIR when offered and closes the dialog it shows.</summary>
public sealed class RepairRun : MarshalByRefObject
{
    /// <summary>
    /// Walks depth-first, yielding each child before its own children, so controls nested in panels
    /// are found.
    /// </summary>
    private static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

    public string[] Run(bool click)
    {
        using var form = new RepairForm();
        // Single throws if the button text changes or appears twice.
        var repair = All(form).OfType<Button>().Single(button => button.Text == "VERIFY & REPAIR");
        var status = All(form).OfType<Label>().Single(label => label.Text.StartsWith("Active app:"));
        bool offered = repair.Enabled;
        // Stays empty when nothing is clicked or no dialog appears.
        string dialog = "";
        if (click && offered)
        {
            // This timer ticks on the UI thread every 100 ms while Application.Run pumps messages.
            using var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (_, _) =>
            {
                // ToList snapshots OpenForms because closing forms changes it. Any other form is
                // recorded and closed; the main form closes only after a dialog was seen and the
                // button is enabled again, which ends Application.Run.
                foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
                    if (open != form) { dialog = open.Text; open.Close(); }
                    else if (dialog.Length > 0 && repair.Enabled) open.Close();
            };
            // Clicking only after Shown means the loop is running, so the timer can close a modal
            // dialog the click opens.
            form.Shown += (_, _) => { timer.Start(); repair.PerformClick(); };
            Application.Run(form);
        }
        return [offered.ToString(), status.Text, dialog];
    }
}
