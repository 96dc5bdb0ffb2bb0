/*
 * The program's start. A second launch hands over to the running instance and ends. Otherwise the
 * licence window checks the subscription with the licence server, and only the grant it returns
 * starts the tray host; EXIT, closing the window or a refusal end the program.
 */
using DorneVik.Licensing;
using DorneVik.Services;
using DorneVik.UI;

namespace DorneVik.App;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ReleaseSecurityGuard.VerifyOrThrow();
        if (TrayApplicationContext.TryShowExistingDashboard())
            return;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        DarkChrome.InstallGlobal();
        string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorneVik");
        LicenseGrant? grant;
        using (var license = new LicenseForm(new LicenseService(dataDir)))
            grant = license.ShowDialog() == DialogResult.OK ? license.Grant : null;
        if (grant is null)
            return;
        Application.Run(new TrayApplicationContext(grant, dataDir));
    }
}
