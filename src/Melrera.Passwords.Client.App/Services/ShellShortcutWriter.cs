/*
 * Writes a Windows shortcut file by late binding to the WScript.Shell COM object, giving the link
 * its target and working directory before saving it.
 */
using System.Runtime.InteropServices;

namespace Melrera.Passwords.Client.App.Services;

/// <summary>Writes a .lnk through the Windows shell's scripting object.</summary>
internal sealed class ShellShortcutWriter : IShortcutWriter
{
    public void Write(string linkPath, string targetPath, string workingDirectory)
    {
        var shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new PlatformNotSupportedException("The Windows shell is not available.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        try
        {
            dynamic link = shell.CreateShortcut(linkPath);
            link.TargetPath = targetPath;
            link.WorkingDirectory = workingDirectory;
            link.Save();
        }
        finally
        {
            // Releases the shell object even when creating or saving the link throws.
            Marshal.FinalReleaseComObject(shell);
        }
    }
}
