using System;
using Melrera.Passwords.Client.App.ViewModels;
using Melrera.Passwords.Client.Core;

namespace Melrera.Passwords.Client.App.Services;

/// <summary>
/// Builds (or refreshes, on unlock reveal) the desktop app's item surface over the shared item
/// engine.
/// </summary>
internal static class ItemListSession
{
    public static ItemListViewModel Show(
        ItemListViewModel? current,
        IUnlockService unlock,
        Action<ItemListViewModel> wire,
        string status)
    {
        ArgumentNullException.ThrowIfNull(unlock);
        ArgumentNullException.ThrowIfNull(wire);

        ItemListViewModel item;
        // First show builds a new list, wires it before loading so handlers see the first load,
        // then loads from the unlock service.
        if (current is null)
        {
            item = new ItemListViewModel(clipboard: new WpfClipboard());
            wire(item);
            item.Reload(unlock);
        }
        else
        {
            item = current;
            // An existing list is refreshed in place to keep the user's position instead of being
            // rebuilt.
            item.RefreshKeepingPlace();
        }

        // A blank status leaves any current message in place.
        if (!string.IsNullOrWhiteSpace(status))
            item.SetIoMessage(status);
        return item;
    }
}
