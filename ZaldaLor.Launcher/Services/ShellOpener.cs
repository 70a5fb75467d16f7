/*
 * Opens a folder in the system's file manager.
 */
using System.Diagnostics;

namespace ZaldaLor.Launcher.Services;

public static class ShellOpener
{
    public static void Open(string folder)
    {
        // Created first, so a folder that does not exist yet, such as an uninstalled game's root,
        // still opens.
        Directory.CreateDirectory(folder);
        var opener = OperatingSystem.IsWindows() ? "explorer" : OperatingSystem.IsMacOS() ? "open" : "xdg-open";
        // The folder is passed as one argument and the started process is not waited for.
        using var _ = Process.Start(new ProcessStartInfo(opener) { ArgumentList = { folder }, UseShellExecute = false });
    }
}
