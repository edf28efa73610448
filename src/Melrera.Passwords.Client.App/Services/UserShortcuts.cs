using System;
using System.IO;

namespace Melrera.Passwords.Client.App.Services;

/// <summary>
/// Best-effort Desktop and user Start Menu shortcuts for the one-click install, so the app is
/// findable outside the WPF shell. Failures are swallowed — shortcuts are a convenience, not
/// something the install should roll back over.
/// </summary>
internal static class UserShortcuts
{
    /// <summary>
    /// Optional arguments let callers swap the shell writer and target folders; with none given it
    /// uses the installed exe and the current user's Desktop and Programs folders.
    /// </summary>
    public static void Ensure(string? exePath = null, IShortcutWriter? writer = null, string? desktopDir = null, string? programsDir = null)
    {
        try
        {
            var exe = string.IsNullOrWhiteSpace(exePath) ? ClientUpgrade.InstallExePath() : exePath;
            // Only an .exe target gets a shortcut; an empty or non-exe path quietly writes
            // nothing.
            if (string.IsNullOrWhiteSpace(exe) || !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                return;
            var workDir = Path.GetDirectoryName(exe) ?? "";
            const string name = "SecurePassword.lnk";
            writer ??= new ShellShortcutWriter();
            // Desktop is written first, so if it throws the Start Menu shortcut is skipped too,
            // since one catch covers both.
            WriteOne(writer, Path.Combine(desktopDir ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name), exe, workDir);
            WriteOne(writer, Path.Combine(programsDir ?? Environment.GetFolderPath(Environment.SpecialFolder.Programs), name), exe, workDir);
        }
        catch (Exception) { /* best-effort */ }
    }

    private static void WriteOne(IShortcutWriter writer, string linkPath, string exe, string work)
    {
        if (string.IsNullOrWhiteSpace(linkPath))
            return;
        // The Programs folder may not exist yet for a new profile, so the parent is created before
        // writing.
        var dir = Path.GetDirectoryName(linkPath);
        if (!string.IsNullOrWhiteSpace(dir))
            Directory.CreateDirectory(dir);
        writer.Write(linkPath, exe, work);
    }
}
