/*
 * Creates a Windows System Restore point before DorneVik changes system settings, through
 * PowerShell's Checkpoint-Computer (System Protection must be on for the system drive, and the
 * app must run elevated). The result is (created, message); message is shown to the user either
 * way.
 */
using System.ComponentModel;

namespace DorneVik.Optimizations;

public sealed class BackupService
{
    public (bool created, string message) CreateRestorePoint()
    {
        var description = $"DorneVik {DateTime.Now:yyyy-MM-dd HH:mm}";
        try
        {
            var (exitCode, output) = CommandRunner.Run("powershell.exe",
                $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"Checkpoint-Computer -Description '{description}' -RestorePointType MODIFY_SETTINGS -ErrorAction Stop\"",
                180_000);
            return exitCode == 0
                ? (true, $"Windows restore point \"{description}\" was created.")
                : (false, "Windows could not create a restore point, so nothing was changed. Turn on System Protection for the system drive and run DorneVik as administrator." +
                          (output.Trim().Length > 0 ? Environment.NewLine + Environment.NewLine + output.Trim() : ""));
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or InvalidOperationException or TimeoutException)
        {
            return (false, "Windows could not create a restore point, so nothing was changed: " + ex.Message);
        }
    }
}
