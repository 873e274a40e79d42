/*
 * Installs and removes a per-user copy of the application without elevation. InstallAsync unpacks
 * a zip payload into a uniquely named temp folder, copies it into the install folder under local
 * application data, copies the running setup in as the uninstaller, creates shortcuts and writes
 * an uninstall entry in the current user's registry hive. Removal runs in two steps: the
 * registered uninstall command only copies the setup to a temp file and starts it as a worker.
 * That worker checks the requested path against the computed install path before deleting the
 * shortcuts, the registry entry and the folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace DradaTo.Installer;

internal static class InstallService
{
    public static string InstallPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "DradaTo");

    private static string ExecutablePath => Path.Combine(InstallPath, "DradaTo.exe");
    private static string UninstallerPath => Path.Combine(InstallPath, "DradaToUninstall.exe");
    private const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DradaTo";

    public static async Task InstallAsync(bool desktopShortcut, Action<string> progress)
    {
        // The "N" format gives 32 hex digits without hyphens, so each run stages into its own
        // fresh folder and cannot collide with a leftover one.
        string stage = Path.Combine(Path.GetTempPath(), "DradaTo-Install-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        try
        {
            progress("Unpacking native Windows components…");
            // Extraction runs on a thread pool thread; the rest of the method resumes on the
            // caller's context, which is the UI thread when the form calls it.
            await Task.Run(() => ExtractPayload(stage));
            progress("Installing DradaTo for the current user…");
            Directory.CreateDirectory(InstallPath);
            // Files are overwritten in place, so a reinstall replaces payload files but leaves any
            // other files already in the install folder.
            foreach (var source in Directory.EnumerateFiles(stage, "*", SearchOption.AllDirectories))
            {
                string relative = Path.GetRelativePath(stage, source);
                string target = Path.Combine(InstallPath, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(source, target, true);
            }
            File.Copy(Environment.ProcessPath!, UninstallerPath, true);
            progress("Creating Windows shortcuts…");
            ShellShortcut.Create(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "DradaTo.lnk"), ExecutablePath, InstallPath, ExecutablePath, "DradaTo developer workbench");
            if (desktopShortcut)
            {
                ShellShortcut.Create(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DradaTo.lnk"), ExecutablePath, InstallPath, ExecutablePath, "DradaTo developer workbench");
            }
            progress("Registering uninstall support…");
            RegisterUninstaller();
        }
        finally
        {
            // Cleanup errors are swallowed so that a locked temp file neither hides an install
            // exception nor fails an install that succeeded.
            try { Directory.Delete(stage, true); } catch { }
        }
    }

    public static void LaunchApplication()
    {
        if (File.Exists(ExecutablePath))
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ExecutablePath) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// Uninstalling runs from a temp copy because Windows keeps a running executable locked, and
    /// the worker must delete the folder that holds the uninstaller. Main expects
    /// --uninstall-worker first and the path second; --quiet may come anywhere.
    /// </summary>
    public static void LaunchUninstallWorker(bool quiet = false)
    {
        string worker = Path.Combine(Path.GetTempPath(), "DradaTo-Uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
        File.Copy(Environment.ProcessPath!, worker, true);
        var start = new System.Diagnostics.ProcessStartInfo(worker)
        {
            UseShellExecute = true,
            ArgumentList = { "--uninstall-worker", InstallPath }
        };
        if (quiet) start.ArgumentList.Add("--quiet");
        System.Diagnostics.Process.Start(start);
    }

    /// <summary>
    /// Quiet mode, for unattended removal, neither asks nor reports in a message box.
    /// </summary>
    public static void UninstallWorker(string requestedPath, bool quiet = false)
    {
        // The path arrives on the command line, so nothing is deleted unless it resolves to
        // exactly the computed install folder.
        if (!IsExpectedInstallPath(requestedPath))
        {
            if (!quiet) System.Windows.Forms.MessageBox.Show("The DradaTo install location could not be verified.", "DradaTo", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            return;
        }
        string message = "Remove DradaTo and its shortcuts? Account data stored on devbench.example will not be deleted.";
        if (!quiet && System.Windows.Forms.MessageBox.Show(message, "Uninstall DradaTo", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes) return;
        // The steps run in order with no rollback: if deleting the folder fails, the shortcuts and
        // registry entry are already gone, and only the message reports it.
        try
        {
            string startShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "DradaTo.lnk");
            string desktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DradaTo.lnk");
            if (File.Exists(startShortcut)) File.Delete(startShortcut);
            if (File.Exists(desktopShortcut)) File.Delete(desktopShortcut);
            // With false, a missing key is not an error, so a second uninstall does not fail at
            // this step.
            Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false);
            if (Directory.Exists(requestedPath)) Directory.Delete(requestedPath, true);
            if (!quiet) System.Windows.Forms.MessageBox.Show("DradaTo was removed.", "DradaTo", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            if (!quiet) System.Windows.Forms.MessageBox.Show("DradaTo could not be completely removed.\n\n" + ex.Message, "DradaTo", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }
    }

    private static bool IsExpectedInstallPath(string requestedPath)
    {
        // Trailing separators are trimmed so "…\DradaTo\" and "…\DradaTo" compare equal.
        string expected = Path.GetFullPath(InstallPath).TrimEnd(Path.DirectorySeparatorChar);
        string requested = Path.GetFullPath(requestedPath).TrimEnd(Path.DirectorySeparatorChar);
        // Example: "…\Programs\DradaTo\" trims to the expected path and passes, while "…\Programs"
        // or a sibling folder fails the equality test.
        return requested.Equals(expected, StringComparison.OrdinalIgnoreCase) && requested.EndsWith(Path.DirectorySeparatorChar + "DradaTo", StringComparison.OrdinalIgnoreCase);
    }

    private static void ExtractPayload(string destination)
    {
        using Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("DradaTo.Payload.zip") ?? OpenExternalPayload();
        using var archive = new ZipArchive(payload, ZipArchiveMode.Read);
        foreach (var entry in archive.Entries)
        {
            string target = Path.GetFullPath(Path.Combine(destination, entry.FullName));
            // Rejects entries that resolve outside the stage folder: "../x.dll" combines to a path
            // beside the stage, so the install aborts before writing it.
            if (!target.StartsWith(Path.GetFullPath(destination) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The installer payload contains an unsafe path.");
            }
            // An entry with an empty Name is a directory entry, whose full name ends in a slash.
            if (string.IsNullOrEmpty(entry.Name)) Directory.CreateDirectory(target);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, true);
            }
        }
        // The install stops unless DradaTo.exe sits at the payload root, the path the shortcuts
        // and LaunchApplication use.
        if (!File.Exists(Path.Combine(destination, "DradaTo.exe")))
        {
            throw new InvalidDataException("The native application executable is missing from the installer.");
        }
    }

    private static Stream OpenExternalPayload()
    {
        string file = Path.Combine(AppContext.BaseDirectory, "payload.zip");
        if (!File.Exists(file)) throw new InvalidOperationException("The installer payload is missing. Download the complete DradaTo setup file.");
        return File.OpenRead(file);
    }

    private static void RegisterUninstaller()
    {
        // Writing to the current user's hive needs no administrator rights; an existing key is
        // opened for writing, so a reinstall overwrites its values.
        using var key = Registry.CurrentUser.CreateSubKey(RegistryPath, true)!;
        key.SetValue("DisplayName", "DradaTo");
        key.SetValue("DisplayVersion", "1.0.0");
        key.SetValue("Publisher", "DradaTo");
        key.SetValue("DisplayIcon", ExecutablePath);
        key.SetValue("InstallLocation", InstallPath);
        // Both commands start the copied setup in --uninstall mode, which hands off to a temp
        // worker; the quiet one adds --quiet, so the worker removes DradaTo without asking.
        key.SetValue("UninstallString", '"' + UninstallerPath + "\" --uninstall");
        key.SetValue("QuietUninstallString", '"' + UninstallerPath + "\" --uninstall --quiet");
        // These DWORD flags tell Windows to offer only removal for this entry, not modify or
        // repair.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }
}
