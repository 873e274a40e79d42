using System;
using System.Windows.Forms;

namespace DradaTo.Installer;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Worker mode is checked first. Without a path argument it falls back to the computed
        // install folder. --uninstall only relaunches a temp copy; --quiet, which the registered
        // quiet uninstall command adds, is handed on to it.
        bool quiet = Array.Exists(args, arg => arg.Equals("--quiet", StringComparison.OrdinalIgnoreCase));
        if (args.Length > 0 && args[0].Equals("--uninstall-worker", StringComparison.OrdinalIgnoreCase))
        {
            InstallService.UninstallWorker(args.Length > 1 ? args[1] : InstallService.InstallPath, quiet);
            return;
        }
        if (args.Length > 0 && args[0].Equals("--uninstall", StringComparison.OrdinalIgnoreCase))
        {
            InstallService.LaunchUninstallWorker(quiet);
            return;
        }
        ApplicationConfiguration.Initialize();
        Application.Run(new InstallerForm());
    }
}
