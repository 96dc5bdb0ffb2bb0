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
        if (args.Length == 4 && args[0] == "--cleanup")
        {
            Cleanup(int.Parse(args[1]), args[2], bool.Parse(args[3]));
            return;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(args.Contains("--repair") ? new RepairForm() : new UninstallForm());
    }

    /// <summary>
    /// Waits until the setup process that handed off has exited, so none of its files are held,
    /// then removes the install folder, and the data folder unless the user kept it.
    /// </summary>
    private static void Cleanup(int setupProcessId, string installDirectory, bool keepData)
    {
        try
        {
            using var setup = Process.GetProcessById(setupProcessId);
            setup.WaitForExit();
        }
        catch (ArgumentException) { }   // it has already exited
        ResilientFileOps.DeleteDirectory(installDirectory);
        if (!keepData)
            ResilientFileOps.DeleteDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorneVik"));
    }
}
