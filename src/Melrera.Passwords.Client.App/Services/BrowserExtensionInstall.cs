using System.Diagnostics;
using System.IO;
using System.Windows;
using Melrera.Passwords.Client.Autofill;
using Microsoft.Win32;

namespace Melrera.Passwords.Client.App.Services;

/// <summary>
/// The manual browser-extension install: the unpacked Chrome and Edge extension ships in
/// <c>Browser\chrome</c> beside the client, and the user loads it from the browser's extensions page.
/// </summary>
internal static class BrowserExtensionInstall
{
    public static string ChromeFolder => Path.Combine(AppContext.BaseDirectory, "Browser", "chrome");

    /// <summary>
    /// Offers to open the extension folder. False when this install has no extension folder, so the
    /// caller shows the help instead. An installed extension (its native host registered for
    /// Chrome) is asked about only when <paramref name="promptWhenAlreadyInstalled"/> is set.
    /// </summary>
    public static bool Prompt(bool promptWhenAlreadyInstalled)
    {
        if (!Directory.Exists(ChromeFolder))
            return false;
        if (!promptWhenAlreadyInstalled && IsHostRegistered())
            return true;
        var answer = MessageBox.Show(
            "Open the SecurePassword extension folder? In Chrome or Edge open the extensions page, turn on Developer mode, choose Load unpacked and select this folder.",
            "SecurePassword",
            MessageBoxButton.YesNo,
            MessageBoxImage.Information);
        if (answer == MessageBoxResult.Yes)
            OpenFolderOnly();
        return true;
    }

    /// <summary>Opens the extension folder in File Explorer when it exists.</summary>
    public static void OpenFolderOnly()
    {
        if (Directory.Exists(ChromeFolder))
            Process.Start(new ProcessStartInfo(ChromeFolder) { UseShellExecute = true });
    }

    private static bool IsHostRegistered()
    {
        using var key = Registry.CurrentUser.OpenSubKey(
            @"Software\Google\Chrome\NativeMessagingHosts\" + ExtensionAllowlist.NativeMessagingHostName);
        return key is not null;
    }
}
