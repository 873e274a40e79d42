/*
 * Tests the installer end to end against a real payload archive, the current user's registry and
 * the user's folders. Each test first writes the archive with WritePayload, then installs through
 * InstallService or the InstallerForm button, then checks the files, shortcuts and uninstall entry
 * that result. The tests share the archive path, the install folder and the registry key, so each
 * one writes its own payload and does not reset the others' state. One test compares directory
 * snapshots to show a failed install changes nothing in place.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using DradaTo.Installer;
using Microsoft.Win32;

namespace DradaTo.Installer.Tests;

// Runs with HOME and XDG_DATA_HOME on a temporary folder and stubs/ole32 on LD_LIBRARY_PATH (run-tests.sh).
public class InstallServiceTests
{
    /// <summary>
    /// The payload sits beside the test binaries and every test overwrites it before it installs.
    /// </summary>
    private static readonly string Payload = Path.Combine(AppContext.BaseDirectory, "payload.zip");
    /// <summary>
    /// The uninstall entry lives under the current user's hive; it is checked after an install and
    /// must be gone after an uninstall.
    /// </summary>
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DradaTo";

    private static void WritePayload(params (string Name, string Text)[] entries)
    {
        // Deleting first is required because Create mode refuses an existing file; deleting a
        // missing file does not throw.
        File.Delete(Payload);
        using var archive = ZipFile.Open(Payload, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
        {
            // Disposing each writer closes the entry, which must happen before the next
            // CreateEntry, since a Create-mode archive allows only one open entry.
            using var writer = new StreamWriter(archive.CreateEntry(name).Open(), Encoding.UTF8);
            writer.Write(text);
        }
    }

    [Fact]
    public async System.Threading.Tasks.Task InstallPutsAppUninstallerShortcutsAndUninstallEntryInPlace()
    {
        WritePayload(("DradaTo.exe", "app"), ("lib/DradaTo.Core.dll", "core"));

        await InstallService.InstallAsync(true, _ => { });

        string path = InstallService.InstallPath;
        Assert.Equal("app", File.ReadAllText(Path.Combine(path, "DradaTo.exe")));
        Assert.Equal("core", File.ReadAllText(Path.Combine(path, "lib", "DradaTo.Core.dll")));
        Assert.True(File.Exists(Path.Combine(path, "DradaToUninstall.exe")));
        Assert.True(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "DradaTo.lnk")));
        Assert.True(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DradaTo.lnk")));
        using var key = Registry.CurrentUser.OpenSubKey(UninstallKey);
        Assert.Equal(path, key?.GetValue("InstallLocation"));
    }

    /// <summary>
    /// The first case has an entry that climbs out of the folder, and the second has no DradaTo.exe
    /// at the archive root.
    /// </summary>
    [Theory]
    [InlineData("DradaTo.exe", "../escaped.txt", "The installer payload contains an unsafe path.")]
    [InlineData("notes.txt", "lib/notes.txt", "The native application executable is missing from the installer.")]
    public async System.Threading.Tasks.Task BadPayloadFailsAndLeavesExistingInstall(string first, string second, string message)
    {
        string path = InstallService.InstallPath;
        Directory.CreateDirectory(path);
        File.WriteAllText(Path.Combine(path, "DradaTo.exe"), "old");
        // The snapshot is taken after the old file is written, so any overwrite or added file
        // makes the later comparison fail.
        string before = Snapshot(path);
        WritePayload((first, "new"), (second, "new"));

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => InstallService.InstallAsync(false, _ => { }));

        Assert.Equal(message, error.Message);
        Assert.Equal(before, Snapshot(path));
    }

    [Fact]
    public async System.Threading.Tasks.Task QuietUninstallCommandRemovesEverythingWithoutAsking()
    {
        WritePayload(("DradaTo.exe", "app"));
        await InstallService.InstallAsync(true, _ => { });
        using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey))
            Assert.EndsWith("--uninstall --quiet", (string?)key?.GetValue("QuietUninstallString"));

        // As the worker that the quiet command starts runs it, with no display to answer a dialog.
        InstallService.UninstallWorker(InstallService.InstallPath, quiet: true);

        Assert.False(Directory.Exists(InstallService.InstallPath));
        Assert.False(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DradaTo.lnk")));
        using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey)) Assert.Null(key);
    }

    // Needs a display: run-tests.sh runs the tests under xvfb-run.
    [Fact]
    public void InstallWindowStaysOpenUntilTheInstallEnds()
    {
        WritePayload(("DradaTo.exe", "app"));
        using var form = new InstallerForm();
        form.Show();
        // The accept button starts the install and is later relabelled Finish.
        var install = (System.Windows.Forms.Button)form.AcceptButton;
        install.PerformClick();

        // This close comes while the install is still running, so the form must refuse it and stay
        // undisposed.
        form.Close();
        Assert.False(form.IsDisposed);
        // This polls up to 1000 times with 10 ms sleeps, about 10 seconds, and pumps messages so
        // the install's updates to the form can run.
        for (var wait = 0; wait < 1000 && !install.Enabled; wait++) { System.Windows.Forms.Application.DoEvents(); System.Threading.Thread.Sleep(10); }
        Assert.Equal("Finish", install.Text);
        Assert.True(File.Exists(Path.Combine(InstallService.InstallPath, "DradaToUninstall.exe")));
        // Once the install has finished, closing a form opened with Show disposes it.
        form.Close();
        Assert.True(form.IsDisposed);
    }

    /// <summary>
    /// Paths are sorted so the snapshot does not depend on enumeration order; one file gives a line
    /// such as ".../DradaTo.exe=old".
    /// </summary>
    private static string Snapshot(string path) => string.Join("\n",
        Directory.GetFiles(path, "*", SearchOption.AllDirectories).OrderBy(file => file).Select(file => file + "=" + File.ReadAllText(file)));
}
