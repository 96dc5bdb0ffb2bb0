/*
 * Start of the setup program. DorneVik starts it with --repair; the uninstall dialog starts a temp
 * copy of it with --cleanup <setup pid> <install folder> <keep data>; with no switch it opens the
 * uninstall dialog.
 */
using System.Diagnostics;

namespace DorneVik.Setup;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        if (args is ["--cleanup", var setupProcessId, var installDirectory, var keepData])
        {
            Cleanup(int.Parse(setupProcessId), installDirectory, bool.Parse(keepData));
            return;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(args is ["--repair", ..] ? new RepairForm() : new UninstallForm());
    }

    /// <summary>
    /// Waits until the setup process that handed off has exited, so none of its files are held,
    /// then removes the install folder, and the data folder unless the user kept it.
    /// </summary>
    private static void Cleanup(int setupProcessId, string installDirectory, bool keepData)
    {
        try
        {
            // Polled, because Mono's WaitForExit returns at once for a process it did not start.
            using var setup = Process.GetProcessById(setupProcessId);
            while (!setup.HasExited) Thread.Sleep(250);
        }
        catch (ArgumentException) { }   // it has already exited
        ResilientFileOps.DeleteDirectory(installDirectory);
        if (!keepData)
            ResilientFileOps.DeleteDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorneVik"));
    }
}
