/*
 * Writes a Windows .lnk shortcut through the shell's COM link object. Create instantiates it from
 * a CLSID and sets the target, working folder, icon and description through the IShellLinkW
 * interface declared here. It then saves the file through IPersistFile and releases the object.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace DradaTo.Installer;

internal static class ShellShortcut
{
    /// <summary>
    /// For an IUnknown-based ComImport interface, methods map to native slots by declaration order,
    /// so every member must stay in place even though Create calls only four of them.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] string file, int maxPath, nint data, uint flags);
        void GetIDList(out nint itemIdList);
        void SetIDList(nint itemIdList);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] string name, int maxName);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] string directory, int maxPath);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] string arguments, int maxPath);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
        void GetHotKey(out short hotKey);
        void SetHotKey(short hotKey);
        void GetShowCmd(out int showCommand);
        void SetShowCmd(int showCommand);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] string iconPath, int iconPathLength, out int iconIndex);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int iconIndex);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(nint window, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string path);
    }

    public static void Create(string shortcutPath, string target, string workingDirectory, string icon, string description)
    {
        // Creates the shortcut's folder first, so a Start Menu or desktop folder that does not
        // exist yet is made before Save writes into it.
        Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath)!);
        // Passing true makes GetTypeFromCLSID throw on failure; the null check only satisfies the
        // nullable return type.
        var type = Type.GetTypeFromCLSID(new Guid("00021401-0000-0000-C000-000000000046"), true)
            ?? throw new InvalidOperationException("Windows Shell Link is unavailable.");
        var link = (IShellLinkW?)Activator.CreateInstance(type)
            ?? throw new InvalidOperationException("Windows Shell Link could not be created.");
        link.SetPath(target);
        link.SetWorkingDirectory(workingDirectory);
        // Index 0 selects the first icon in the given file, here the application executable.
        link.SetIconLocation(icon, 0);
        link.SetDescription(description);
        ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(shortcutPath, true);
        // Releases the COM object now instead of when the runtime wrapper is collected.
        Marshal.FinalReleaseComObject(link);
    }
}
