using System;
using System.Windows.Forms;

namespace DradaTo.Installer;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Worker mode is checked first. Without a path argument it falls back to the computed
        // install folder. --uninstall only relaunches a temp copy.
        if (args.Length > 0 && args[0].Equals("--uninstall-worker", StringComparison.OrdinalIgnoreCase))
        {
            InstallService.UninstallWorker(args.Length > 1 ? args[1] : InstallService.InstallPath);
            return;
        }
        if (args.Length > 0 && args[0].Equals("--uninstall", StringComparison.OrdinalIgnoreCase))
        {
            InstallService.LaunchUninstallWorker();
            return;
        }
        ApplicationConfiguration.Initialize();
        Application.Run(new InstallerForm());
    }
}
