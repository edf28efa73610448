using System;
using System.Linq;
using System.Windows;
using System.Windows.Interop;

namespace Melrera.Passwords.Client.App.Services;

/// <summary>
/// Native owner handle for the WPF app — visible window preferred, else the application main
/// window — for modal native dialogs. Resolved at call time on the dispatcher (never cached), so a
/// recreated window gets the right owner.
/// </summary>
internal static class WpfOwnerWindow
{
    public static nint TryGetHandle()
    {
        var app = Application.Current;
        if (app == null)
            return 0;
        try
        {
            var dispatcher = app.Dispatcher;
            // Off the UI thread, Invoke blocks until the handle is resolved there.
            return dispatcher.CheckAccess() ? HandleOnUi(app) : dispatcher.Invoke(() => HandleOnUi(app));
        }
        catch (Exception)
        {
            return 0;
        }
    }

    private static nint HandleOnUi(Application app)
    {
        var window = app.Windows.OfType<Window>().FirstOrDefault(static w => w.IsVisible) ?? app.MainWindow;
        // EnsureHandle creates the HWND even for a window that has never been shown.
        return window == null ? 0 : new WindowInteropHelper(window).EnsureHandle();
    }
}
