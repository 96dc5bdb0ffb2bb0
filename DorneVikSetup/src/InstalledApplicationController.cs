/*
 * Closes a running DorneVik before setup changes its files: it sets the shutdown event that the
 * app listens on, gives the app time to save its work and exit, then ends whatever still runs from
 * the install folder.
 */
using System.Diagnostics;

namespace DorneVik.Setup;

internal static class InstalledApplicationController
{
    public static void Stop(string installDirectory, Action<string> status)
    {
        try
        {
            using var shutdown = EventWaitHandle.OpenExisting(@"Local\DorneVikShutdownRequested");
            status("Asking DorneVik to save its work and close...");
            shutdown.Set();
            // Up to ten seconds for the app to finish its reports and exit.
            for (int wait = 0; wait < 40 && Process.GetProcessesByName("DorneVik").Length > 0; wait++)
                Thread.Sleep(250);
        }
        catch (Exception ex) when (ex is WaitHandleCannotBeOpenedException or UnauthorizedAccessException)
        {
            status("DorneVik is not running.");
        }
        int stopped = ResilientFileOps.StopProcessesUnder(installDirectory, status);
        if (stopped > 0)
            status($"Closed {stopped} program(s) that were still running from the install folder.");
    }
}
