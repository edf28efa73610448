using System.Windows;
using Melrera.Passwords.Client.App.Services;
using Melrera.Passwords.Client.Core;

namespace Melrera.Passwords.Client.App;

/// <summary>
/// The client's start: one instance per user, the main window with its shell, and the tray icon.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // A second launch only asks the first instance to show its window.
        using var guard = SingleInstanceGuard.TryCreate();
        if (guard is null)
        {
            SingleInstanceGuard.RequestShowExisting();
            return 0;
        }

        var app = new Application();
        var window = new MainWindow();
        app.MainWindow = window;
        using var shell = new AppShell(window);
        using var tray = TrayIconHost.TryCreate(
            window,
            () => shell.LockVault(LockReason.Explicit),
            () => { shell.ShowIntegrationHelp(); window.RestoreFromTray(); },
            () => { shell.ShowSettings(); window.RestoreFromTray(); },
            app.Shutdown);
        // With a tray icon, closing the window hides it and Exit in the tray menu ends the app.
        app.ShutdownMode = tray is null ? ShutdownMode.OnMainWindowClose : ShutdownMode.OnExplicitShutdown;
        guard.ShowRequested += (_, _) => window.Dispatcher.InvokeAsync(window.RestoreFromTray);

        UserShortcuts.Ensure();
        shell.Start(LocalVaultLocator.FindExisting());
        // A launch at sign-in starts in the tray; without a tray the window always shows.
        if (tray is null || !RegistryWindowsStartup.IsAutostart(args))
            window.Show();
        return app.Run();
    }
}
