using System.Windows;
using Melrera.Passwords.Client.Core;

namespace Melrera.Passwords.Client.App.Services;

/// <summary>
/// The WPF clipboard behind <see cref="ClipboardGuard"/>. The clipboard belongs to the STA UI thread,
/// so a timed clear from another thread runs on the app's dispatcher.
/// </summary>
internal sealed class WpfClipboard : IClipboard
{
    public void SetText(string text) => OnUi(() => Clipboard.SetText(text));

    public void Clear() => OnUi(Clipboard.Clear);

    private static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
            action();
        else
            dispatcher.Invoke(action);
    }
}
