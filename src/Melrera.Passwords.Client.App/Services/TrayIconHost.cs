using System.Drawing;
using System.IO;
using System.Windows;
using Melrera.Passwords.Shared;
using Size = System.Drawing.Size;
using WinForms = System.Windows.Forms;

namespace Melrera.Passwords.Client.App.Services;

/// <summary>
/// Windows notification-area icon for the client: tray/background presence. Clicking restores the
/// main window; the context menu offers open, settings, "How to connect" help, lock and exit.
/// </summary>
internal sealed class TrayIconHost : IDisposable
{
    private readonly Window _window;
    private readonly WinForms.NotifyIcon _icon;
    private readonly Icon _ownedIcon;
    private bool _disposed;

    // Construction is infallible-enough; the risky part (creating/loading the icon) lives only in
    // TryCreate so a tray failure degrades to "no tray icon" instead of blocking startup.
    private TrayIconHost(Window window, Action lockVault, Action help, Action settings, Action exit)
    {
        _window = window;
        // Loaded before the NotifyIcon exists. A throw here or below reaches TryCreate, which
        // returns null.
        _ownedIcon = LoadAppIcon();
        _icon = new WinForms.NotifyIcon
        {
            Icon = _ownedIcon,
            Text = $"SecurePassword {ProductInfo.Version}",
            Visible = true,
            ContextMenuStrip = new WinForms.ContextMenuStrip()
        };
        _icon.ContextMenuStrip.Items.Add("Open", null, (_, _) => ShowWindow());
        _icon.ContextMenuStrip.Items.Add("Settings", null, (_, _) => Dispatch(settings));
        _icon.ContextMenuStrip.Items.Add("How to connect", null, (_, _) => Dispatch(help));
        _icon.ContextMenuStrip.Items.Add("Lock", null, (_, _) => Dispatch(lockVault));
        _icon.ContextMenuStrip.Items.Add("Exit", null, (_, _) => Dispatch(exit));
        // Only a left click restores the window; a right click is left to the context menu.
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == WinForms.MouseButtons.Left)
                ShowWindow();
        };
    }

    /// <summary>
    /// Null when the tray icon cannot be created (resource failure, no shell tray available) — the
    /// caller then runs without one and behaves exactly as a plain WPF client.
    /// </summary>
    public static TrayIconHost? TryCreate(Window window, Action lockVault, Action help, Action settings, Action exit)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(lockVault);
        ArgumentNullException.ThrowIfNull(help);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(exit);
        // Any exception from construction, not just resource errors, turns into "no tray icon".
        try
        {
            return new TrayIconHost(window, lockVault, help, settings, exit);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>A balloon notification from the tray icon. Safe to call from any thread.</summary>
    public void Notify(string title, string text)
    {
        // Blank text shows nothing. _disposed is checked again inside the dispatched action
        // because Dispose can run between this check and the UI thread picking the action up.
        if (_disposed || string.IsNullOrWhiteSpace(text))
            return;
        Dispatch(() =>
        {
            if (_disposed)
                return;
            // The balloon timeout is 8000 ms.
            _icon.ShowBalloonTip(8000, title, text, WinForms.ToolTipIcon.Info);
        });
    }

    /// <summary>
    /// Restores the main window from the tray (and from a close-that-hides, which MainWindow keeps
    /// alive by design). Safe to call from any thread.
    /// </summary>
    public void ShowWindow()
    {
        Dispatch(() =>
        {
            // MainWindow has its own restore path and skips the generic show/activate below.
            if (_window is MainWindow main)
            {
                main.RestoreFromTray();
                return;
            }
            _window.Show();
            _window.WindowState = WindowState.Normal;
            _window.Activate();
        });
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        // The NotifyIcon is hidden and disposed before the icon it displays is released.
        _icon.Visible = false;
        _icon.Dispose();
        _ownedIcon.Dispose();
    }

    /// <summary>
    /// The small (Win32 *_SMALL) icon for the tray. <see cref="WinForms.SystemInformation.SmallIconSize"/>
    /// is the documented source of the small-icon size, falling back to 16 px only when it reports
    /// something unusable.
    /// </summary>
    internal static Icon LoadAppIcon()
    {
        var desired = WinForms.SystemInformation.SmallIconSize;
        // Example: a reported 0x0 becomes 16x16, while a reported 32x32 is kept as is.
        if (desired.Width < 16 || desired.Height < 16)
            desired = new Size(16, 16);

        // The sources are tried in this order: pack resource, loose .ico files, the exe's
        // associated icon, then the stock application icon.
        if (TryLoadFromPack(desired, out var fromPack))
            return fromPack!;

        foreach (var file in CandidateIconFiles())
        {
            // A missing or unreadable file only moves on to the next candidate.
            try
            {
                return new Icon(file, desired.Width, desired.Height);
            }
            catch (Exception)
            {
            }
        }

        // Last resort: the default application icon. A tray icon always needs something to show.
        var exePath = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(exePath))
        {
            var shellIcon = Icon.ExtractAssociatedIcon(exePath);
            if (shellIcon != null)
                return shellIcon;
        }
        // Cloned because Dispose releases whatever this returns, and the stock instance is shared.
        return (Icon)SystemIcons.Application.Clone();
    }

    private static bool TryLoadFromPack(Size size, out Icon? icon)
    {
        icon = null;
        try
        {
            var resource = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/app.ico"));
            if (resource == null)
                return false;
            using (resource.Stream)
            using (var copy = new MemoryStream())
            {
                // The resource is copied into a seekable buffer and rewound to 0, so the Icon
                // reads from the first byte.
                resource.Stream.CopyTo(copy);
                copy.Position = 0;
                // The size-taking constructor picks the best embedded entry for the requested
                // size, i.e. the Win32 *_SMALL extract — no second (shrinking) bitmap inside.
                icon = new Icon(copy, size.Width, size.Height);
                return true;
            }
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static IEnumerable<string> CandidateIconFiles()
    {
        // Probe order: Assets under the base directory, then the base directory itself.
        yield return Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
        yield return Path.Combine(AppContext.BaseDirectory, "app.ico");
        var exePath = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(exePath))
            yield return Path.Combine(Path.GetDirectoryName(exePath) ?? AppContext.BaseDirectory, "Assets", "app.ico");
    }

    /// <summary>
    /// Runs the action inline on the UI thread. Any other thread blocks in Invoke until the action
    /// has run.
    /// </summary>
    private void Dispatch(Action action)
    {
        if (_window.Dispatcher.CheckAccess())
            action();
        else
            _window.Dispatcher.Invoke(action);
    }
}
