using System.Windows;
using Melrera.Passwords.Client.Core;

namespace Melrera.Passwords.Client.App.Services;

/// <summary>
/// The WPF clipboard behind <see cref="ClipboardGuard"/>. The clipboard belongs to the STA UI thread,
/// so a timed clear from another thread runs on the app's dispatcher. A clear empties the clipboard
/// only while it still holds the text set here, so a later copy by the user or another guard stays.
/// </summary>
internal sealed class WpfClipboard : IClipboard
{
    private string? _text;

    public void SetText(string text) => OnUi(() =>
    {
        Clipboard.SetText(text);
        _text = text;
    });

    public void Clear() => OnUi(() =>
    {
        if (_text is not null && Clipboard.GetText() == _text)
            Clipboard.Clear();
        _text = null;
    });

    private static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
            action();
        else
            dispatcher.Invoke(action);
    }
}
